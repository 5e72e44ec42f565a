// Stand-in for Rain World's dev tools (DevInterface): the node tree the mod's placed-object
// representation builds on. Nodes hold their sprites and positions; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace DevInterface
{
    public class DevUI
    {
        public Room room;
        public Vector2 mousePos;
        public FContainer placedObjectsContainer = new FContainer();
        public DevUI(Room room) { this.room = room; }
    }

    public class DevUINode
    {
        public DevUI owner;
        public DevUINode parentNode;
        public string IDstring;
        public List<DevUINode> subNodes = new List<DevUINode>();
        public List<FSprite> fSprites = new List<FSprite>();
        public DevUINode(DevUI owner, string IDstring, DevUINode parentNode) { this.owner = owner; this.IDstring = IDstring; this.parentNode = parentNode; }
        public RoomSettings RoomSettings => owner.room.roomSettings;
        public virtual void Refresh() { foreach (DevUINode node in subNodes) node.Refresh(); }
        public void MoveSprite(int sprite, Vector2 pos) { fSprites[sprite].x = pos.x; fSprites[sprite].y = pos.y; }
    }

    public class PositionedDevUINode : DevUINode
    {
        public Vector2 pos;
        public PositionedDevUINode(DevUI owner, string IDstring, DevUINode parentNode, Vector2 pos) : base(owner, IDstring, parentNode) { this.pos = pos; }
        public Vector2 absPos => parentNode is PositionedDevUINode p ? p.absPos + pos : pos;
    }

    public class Handle : PositionedDevUINode
    {
        public Handle(DevUI owner, string IDstring, DevUINode parentNode, Vector2 pos) : base(owner, IDstring, parentNode, pos) { fSprites.Add(new FSprite("pixel")); }
    }

    public class PlacedObjectRepresentation : PositionedDevUINode
    {
        public PlacedObject pObj;
        public PlacedObjectRepresentation(DevUI owner, string IDstring, DevUINode parentNode, PlacedObject pObj, string name) : base(owner, IDstring, parentNode, pObj.pos)
        {
            this.pObj = pObj;
            fSprites.Add(new FSprite("pixel"));
        }
    }

    public class Panel : PositionedDevUINode
    {
        public Vector2 size;
        public Panel(DevUI owner, string IDstring, DevUINode parentNode, Vector2 pos, Vector2 size, string title) : base(owner, IDstring, parentNode, pos) { this.size = size; }
    }

    public class Slider : PositionedDevUINode
    {
        public string NumberText;
        public float nubPos;
        /// <summary>
        /// Unlike the game's Slider, this constructor ignores title, inheritButton and titleWidth
        /// and builds no label or nub nodes, so NumberText stays null.
        /// </summary>
        public Slider(DevUI owner, string IDstring, DevUINode parentNode, Vector2 pos, string title, bool inheritButton, float titleWidth) : base(owner, IDstring, parentNode, pos)
        {
        }
        public void RefreshNubPos(float nubPos) => this.nubPos = nubPos;
        public virtual void NubDragged(float nubPos) { }
    }

    public class Page : DevUINode
    {
        public List<DevUINode> tempNodes = new List<DevUINode>();
        public Page(DevUI owner, string IDstring, DevUINode parentNode) : base(owner, IDstring, parentNode) { }
    }

    public class ObjectsPage : Page
    {
        public ObjectsPage(DevUI owner, string IDstring, DevUINode parentNode) : base(owner, IDstring, parentNode) { }

        /// <summary>Builds the dev-tools node of a placed object (a new one when pObj is null).</summary>
        public void CreateObjRep(PlacedObject.Type tp, PlacedObject pObj) => On.DevInterface.ObjectsPage.CreateObjRep_((self, t, p) => self.CreateObjRepBody(t, p), this, tp, pObj);

        void CreateObjRepBody(PlacedObject.Type tp, PlacedObject pObj)
        {
            if (pObj == null)
            {
                pObj = new PlacedObject(tp, null) { pos = owner.room.game.cameras[0].pos + owner.mousePos };
                RoomSettings.placedObjects.Add(pObj);
            }
            // The game picks a representation class by object type, with its own panels and
            // handles for many types, but this stub always builds a plain
            // PlacedObjectRepresentation.
            PlacedObjectRepresentation rep = new PlacedObjectRepresentation(owner, tp + "_Rep", this, pObj, tp.ToString());
            tempNodes.Add(rep);
            subNodes.Add(rep);
        }
    }
}
