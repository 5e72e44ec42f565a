// Stand-in for Futile (Futile, FAtlasManager, FNode, FSprite, TriangleMesh, FContainer) and Rain
// World's camera and sound classes (RoomCamera, RoomPalette, VirtualMicrophone, DynamicSoundLoop,
// ChunkDynamicSoundLoop, ChunkSoundEmitter). Nothing is rendered or played: sprites hold their data.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class FutileException : Exception
{
    public FutileException(string message) : base(message) { }
}

public static class Futile
{
    public static FAtlasManager atlasManager = new FAtlasManager();
    public static Vector3 mousePosition => Input.mousePosition;
}

public class FAtlasManager
{
    /// <summary>The game's own atlas elements that the mod draws with, and the images loaded since.</summary>
    readonly Dictionary<string, Texture2D> elements = new Dictionary<string, Texture2D> { { "pixel", null }, { "Symbol_Singularity", null }, { "JokeRifle", null } };

    /// <summary>Loads a mod's image (path without ".png") as an atlas element of that name.</summary>
    public void LoadImage(string imagePath)
    {
        if (elements.ContainsKey(imagePath)) return;
        string file = AssetManager.ResolveFilePath(imagePath + ".png");
        if (file == null) throw new FutileException("Couldn't load the atlas or image at: " + imagePath);
        Texture2D texture = new Texture2D(1, 1);
        texture.LoadImage(File.ReadAllBytes(file));
        elements[imagePath] = texture;
    }

    public bool DoesContainElementWithName(string elementName) => elements.ContainsKey(elementName);
}

public class FNode
{
    public float x, y, rotation, scaleX = 1f, scaleY = 1f;
    public FContainer container;
    public float scale { get => scaleX; set => scaleX = scaleY = value; }

    public void RemoveFromContainer() => container?.RemoveChild(this);

    public void ScaleAroundPointRelative(Vector2 localPoint, float relativeScaleX, float relativeScaleY)
    {
        x = localPoint.x + (x - localPoint.x) * relativeScaleX;
        y = localPoint.y + (y - localPoint.y) * relativeScaleY;
        scaleX *= relativeScaleX;
        scaleY *= relativeScaleY;
    }

    public void RotateAroundPointRelative(Vector2 localPoint, float relativeDegrees)
    {
        float radians = -relativeDegrees * Mathf.Deg2Rad;
        Vector2 d = new Vector2(x - localPoint.x, y - localPoint.y);
        x = localPoint.x + d.x * Mathf.Cos(radians) - d.y * Mathf.Sin(radians);
        y = localPoint.y + d.x * Mathf.Sin(radians) + d.y * Mathf.Cos(radians);
        rotation += relativeDegrees;
    }
}

public class FContainer : FNode
{
    /// <summary>
    /// Futile's FContainer keeps a list of its children and puts them on the stage, but this stub
    /// keeps no list: adding only sets the node's container field.
    /// </summary>
    public void AddChild(FNode node)
    {
        node.RemoveFromContainer();
        node.container = this;
    }
    public void RemoveChild(FNode node)
    {
        node.container = null;
    }
}

public class FSprite : FNode
{
    public string elementName;
    public float anchorX = 0.5f, anchorY = 0.5f, alpha = 1f;
    public Color color = Color.white;
    public FSprite(string elementName, bool quadType = true)
    {
        if (!Futile.atlasManager.DoesContainElementWithName(elementName)) throw new FutileException("Couldn't find element named '" + elementName + "'");
        this.elementName = elementName;
    }
    public void SetAnchor(float x, float y) { anchorX = x; anchorY = y; }
}

public class TriangleMesh : FSprite
{
    public Vector2[] vertices;
    public TriangleMesh(string elementName, int vertexCount) : base(elementName) { vertices = new Vector2[vertexCount]; }
}

public class RoomPalette
{
    public Color blackColor = Color.black;
}

public class VirtualMicrophone
{
    /// <summary>
    /// Does nothing in this stub.
    /// </summary>
    public void AllQuiet() { }
}

public class RoomCamera
{
    public class SpriteLeaser
    {
        public IDrawable drawableObject;
        public FSprite[] sprites;
        public bool deleteMeNextFrame;
        public SpriteLeaser(IDrawable obj, RoomCamera rCam)
        {
            drawableObject = obj;
            obj.InitiateSprites(this, rCam);
            obj.ApplyPalette(this, rCam, rCam.currentPalette);
        }
        public void CleanSpritesAndRemove()
        {
            deleteMeNextFrame = true;
            foreach (FSprite sprite in sprites) sprite?.RemoveFromContainer();
        }
    }

    public RainWorldGame game;
    public Room room;
    public Vector2 pos;
    public AbstractCreature followAbstractCreature;
    public VirtualMicrophone virtualMicrophone = new VirtualMicrophone();
    public RoomPalette currentPalette = new RoomPalette();
    public List<SpriteLeaser> spriteLeasers = new List<SpriteLeaser>();
    readonly Dictionary<string, FContainer> containers = new Dictionary<string, FContainer>();

    /// <summary>
    /// cameraNumber is ignored here.
    /// </summary>
    public RoomCamera(RainWorldGame game, int cameraNumber) { this.game = game; }

    public FContainer ReturnFContainer(string layerName)
    {
        if (!containers.TryGetValue(layerName, out FContainer container)) containers[layerName] = container = new FContainer();
        return container;
    }

    public void NewObjectInRoom(IDrawable obj) => spriteLeasers.Add(new SpriteLeaser(obj, this));

    public void MoveCamera(Room newRoom, int camPos)
    {
        room = newRoom;
        pos = newRoom.cameraPositions[camPos];
        spriteLeasers.Clear();
        foreach (IDrawable drawable in newRoom.drawableObjects) NewObjectInRoom(drawable);
    }

    /// <summary>Has every drawable object in view place its sprites.</summary>
    public void DrawUpdate(float timeStacker)
    {
        spriteLeasers.RemoveAll(s => s.deleteMeNextFrame);
        foreach (SpriteLeaser sLeaser in spriteLeasers.ToArray()) sLeaser.drawableObject.DrawSprites(sLeaser, this, timeStacker, pos);
    }
}

public class ChunkSoundEmitter
{
    public SoundID soundId;
    /// <summary>The sound file of this ID among the active mods, as the game's sound loader finds it.</summary>
    public string file;
    public ChunkSoundEmitter(BodyChunk chunk, SoundID soundId)
    {
        this.soundId = soundId;
        file = soundId == null ? null : AssetManager.ResolveFilePath("soundeffects/" + soundId.value + ".wav");
    }
}

public class DynamicSoundLoop
{
    public SoundID sound;
    public float Volume = 1f;
    /// <summary>
    /// Does nothing here, while in the game Update drives the loop's playback and volume.
    /// </summary>
    public void Update() { }
}

public class ChunkDynamicSoundLoop : DynamicSoundLoop
{
    public ChunkDynamicSoundLoop(BodyChunk chunk) { }
}
