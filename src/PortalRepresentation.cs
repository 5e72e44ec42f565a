/*
 * Lets the room editor place and tune a portal object: a draggable handle marks the paired
 * position, a line is drawn from the object to it, and a slider panel edits size, two color values
 * and the perpendicular mode. Each edit goes straight into the object's AbstractPortalData, which
 * saves itself as a '~'-separated string and reads that layout back.
 */
using System;
using System.CodeDom;
using System.Linq;
using UnityEngine;
using RWCustom;
using DevInterface;

namespace PortalGun
{
    internal class PortalRepresentation : PlacedObjectRepresentation
    {
        public PortalControlPanel controlPanel;
        public PortalRepresentation(DevUI owner, string IDstring, DevUINode parentNode, PlacedObject pObj, string name) : base(owner, IDstring, parentNode, pObj, name)
        {
            // The handle must be the first subnode, since Refresh reads it as subNodes[0]; its
            // saved offset replaces the default (40, 40) at once.
            subNodes.Add(new Handle(owner, "portalOther", this, new Vector2(40f, 40f)));
            (subNodes[subNodes.Count - 1] as Handle).pos = (pObj.data as AbstractPortalData).otherPos;
            fSprites.Add(new FSprite("pixel", true)); // the line
            // Indexing by 1 relies on exactly one sprite being present before the line was added;
            // anchorY 0 makes the line grow from the object's position rather than from its
            // middle.
            owner.placedObjectsContainer.AddChild(fSprites[1]);
            fSprites[1].anchorY = 0f;
            controlPanel = new PortalControlPanel(owner, "PortalPanel", this, new Vector2(0,100f), "Portal");
            subNodes.Add(controlPanel);
            // The saved panel position overrides the (0, 100) given above.
            controlPanel.pos = (pObj.data as AbstractPortalData).panelPos;
            fSprites.Add(new FSprite("pixel", true));
            owner.placedObjectsContainer.AddChild(fSprites[fSprites.Count - 1]);
            fSprites[fSprites.Count - 1].anchorY = 0f;
        }

        public override void Refresh()
        {
            base.Refresh();
            // The one-pixel line is stretched to the handle's offset length and turned toward it,
            // so a handle at (-20, 20) gives a line about 28.3 long; the handle position is then
            // copied into otherPos, which is how dragging it is saved.
            MoveSprite(1, absPos);
            fSprites[1].scaleY = (subNodes[0] as Handle).pos.magnitude;
            fSprites[1].rotation = Custom.AimFromOneVectorToAnother(absPos, (subNodes[0] as Handle).absPos);
            (pObj.data as AbstractPortalData).otherPos = (subNodes[0] as Handle).pos;
        }

        /// <summary>
        /// Maps the perpendicular mode index 0 to 3 to its name; any other value falls back to
        /// "left".
        /// </summary>
        public static string IntToPerpMode(int input)
        {
            switch (input)
            {
                case 0:
                    return "left";
                case 1:
                    return "right";
                case 2:
                    return "clockwise";
                case 3:
                    return "counter-clockwise";
            }
            return "left";
        }

        /// <summary>
        /// Settings saved with the placed object: handle and panel offsets, portal size, two color
        /// values on a 0 to 360 scale and the perpendicular mode index.
        /// </summary>
        public class AbstractPortalData : PlacedObject.Data
        {
            public Vector2 otherPos;
            public Vector2 panelPos;
            public int portalSize;
            public float portalColor1;
            public float portalColor2;
            public int portalPerpMode;

            public AbstractPortalData(PlacedObject owner) : base(owner)
            {
                // New objects start with the handle up-left and the panel up-right, take their
                // size from the mod options, and leave both colors and the mode at 0.
                otherPos = new Vector2(-20f, 20f);
                panelPos = new Vector2(20f, 20f);
                portalSize = ModOptions.portalSize.Value;
            }

            public override void FromString(string s)
            {
                base.FromString(s);
                // Entries are read in the order BaseSaveString writes them, with the invariant
                // culture so '.' is the decimal separator; from index 8 on they are kept as
                // unrecognized attributes. Three or fewer parts leave every field unchanged.
                string[] array = System.Text.RegularExpressions.Regex.Split(s, "~");
                if (array.Length > 3)
                {
                    this.panelPos.x = float.Parse(array[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    this.panelPos.y = float.Parse(array[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    this.otherPos.x = float.Parse(array[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    this.otherPos.y = float.Parse(array[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    this.portalSize = int.Parse(array[4], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    this.portalPerpMode = int.Parse(array[5], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    this.portalColor1 = float.Parse(array[6], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    this.portalColor2 = float.Parse(array[7], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    this.unrecognizedAttributes = SaveUtils.PopulateUnrecognizedStringAttrs(array, 8);
                }
            }

            protected string BaseSaveString()
            {
                // Writes eight '~'-separated fields; defaults with size 3 give
                // "20~20~-20~20~3~0~0~0".
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}~{1}~{2}~{3}~{4}~{5}~{6}~{7}", new object[]
                {
                    this.panelPos.x,
                    this.panelPos.y,
                    this.otherPos.x,
                    this.otherPos.y,
                    this.portalSize,
                    this.portalPerpMode,
                    this.portalColor1,
                    this.portalColor2
                });
            }

            public override string ToString()
            {
                string text = this.BaseSaveString();
                // The text passes through SaveState.SetCustomData and then gets the unrecognized
                // attributes back on the end, so extra entries read in FromString are kept.
                text = SaveState.SetCustomData(this, text);
                return SaveUtils.AppendUnrecognizedStringAttrs(text, "~", this.unrecognizedAttributes);
            }

        }

        public class PortalControlPanel : Panel
        {
            /// <summary>
            /// A 250 by 120 panel whose four sliders sit 20 units apart from the bottom; each
            /// slider picks its field by its ID string.
            /// </summary>
            public PortalControlPanel(DevUI owner, string IDstring, DevUINode parentNode, Vector2 pos, string title) : base(owner, IDstring, parentNode, pos, new Vector2(250f, 120f), title)
            {
                subNodes.Add(new PortalSlider(owner, "PortalSize", this, new Vector2(5f, 5f), "Size"));
                subNodes.Add(new PortalSlider(owner, "PortalColor2", this, new Vector2(5f, 25f), "Color2"));
                subNodes.Add(new PortalSlider(owner, "PortalColor1", this, new Vector2(5f, 45f), "Color1"));
                subNodes.Add(new PortalSlider(owner, "PortalPerp", this, new Vector2(5f, 65f), "PerpendicularMode"));
            }

            public class PortalSlider : Slider
            {
                /// <summary>
                /// Sliders are 110 wide and reach the owning PortalRepresentation through
                /// parentNode.parentNode, so they only work nested as slider, panel,
                /// representation.
                /// </summary>
                public PortalSlider(DevUI owner, string IDstring, DevUINode parentNode, Vector2 pos, string title) : base(owner, IDstring, parentNode, pos, title, false, 110f)
                {
                    
                }
                
                public override void Refresh()
                {
                    base.Refresh();
                    // Each field is scaled into the 0 to 1 nub range: size over 40, mode over 3,
                    // colors over 360; e.g. size 10 puts the nub at 0.25. An unknown ID leaves it
                    // at 0.
                    float nubPos = 0f;
                    switch (IDstring)
                    {
                        case "PortalSize":
                            nubPos = ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalSize / 40f;
                            NumberText = ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalSize.ToString();
                            break;
                        case "PortalPerp":
                            nubPos = ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalPerpMode / 3f;
                            NumberText = "left";
                            switch (((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalPerpMode)
                            {
                                case 0:
                                    NumberText = "left";
                                    break;
                                case 1:
                                    NumberText = "right";
                                    break;
                                case 2:
                                    NumberText = "clockwise";
                                    break;
                                case 3:
                                    NumberText = "counter-clockwise";
                                    break;
                            }
                            break;
                        case "PortalColor1":
                            nubPos = ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalColor1 / 360f;
                            NumberText = ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalColor1.ToString();
                            break;
                        case "PortalColor2":
                            nubPos = ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalColor2 / 360f;
                            NumberText = ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalColor2.ToString();
                            break;
                    }
                    RefreshNubPos(nubPos);
                }

                public override void NubDragged(float nubPos)
                {
                    // Inverse of Refresh's scaling: size is truncated, so a nub at 0.99 gives 39
                    // and 40 is reached only at the far end, while the mode is rounded, so 0.4
                    // gives 1.2 and mode 1.
                    switch (IDstring)
                    {
                        case "PortalSize":
                            ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalSize = (int)(nubPos * 40f);
                            break;
                        case "PortalPerp":
                            ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalPerpMode = Mathf.RoundToInt(nubPos * 3f);
                            break;
                        case "PortalColor1":
                            ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalColor1 = nubPos * 360f;
                            break;
                        case "PortalColor2":
                            ((parentNode.parentNode as PortalRepresentation).pObj.data as AbstractPortalData).portalColor2 = nubPos * 360f;
                            break;
                    }
                    // Refreshing the representation redraws its line and copies the handle back,
                    // then this slider updates its own nub and text from the new value.
                    parentNode.parentNode.Refresh();
                    Refresh();
                }
            }
        }
    }
}
