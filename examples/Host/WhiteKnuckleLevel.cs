// The White Knuckle game stand-in's smallest level: the player (with a flare gun in the left hand) in a room with
// a floor and a wall, its inventory and crosshair, the game's item database and the managers the game keeps alive.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the whole level on each call; every call adds a new set of managers, boxes, player, UI
/// and item objects, and registers the "game" database again.
/// </summary>
public static class WhiteKnuckleLevel
{
    /// <summary>
    /// Box puts every level collider on this layer.
    /// </summary>
    public const int LevelLayer = 0;

    public static void SetUp()
    {
        // A gamemode that is already set is kept; the campaign asset is loaded only when none is
        // set.
        if (CL_GameManager.gamemode == null) CL_GameManager.gamemode = CL_AssetManager.GetGamemodeAsset("GM_Campaign", "");
        var managers = new GameObject("GameManager");
        managers.AddComponent<CL_GameManager>();
        managers.AddComponent<CL_SaveManager>();
        managers.AddComponent<WorldLoader>();
        var holds = managers.AddComponent<HandholdManager>();
        // The ledge object is switched off, so it acts as a template for HandholdManager and not
        // as a handhold in the room.
        var ledge = new GameObject("Handhold_Ledge");
        ledge.SetActive(false);
        ledge.AddComponent<CL_Handhold>();
        ledge.AddComponent<ObjectTagger>().tags.Add("Handhold");
        holds.handholdTypes.Add(new HandholdManager.HandholdType { prefab = ledge });

        // The centre at y -0.5 with a height of 1 makes the floor span y -1 to 0, so its top is at
        // y 0.
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        // The centre at (0, 4, 6) with size (20, 8, 1) makes the wall span y 0 to 8 and z 5.5 to
        // 6.5, standing on the floor and facing the player.
        Box("Wall", new Vector3(0f, 4f, 6f), new Vector3(20f, 8f, 1f));

        var body = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
        // At y 1, a 2-tall controller spans y 0 to 2 with its default centre, so it rests on the
        // floor's top.
        body.transform.position = new Vector3(0f, 1f, 0f);
        var cc = body.AddComponent<CharacterController>();
        cc.height = 2f;
        cc.radius = 0.4f;
        var player = body.AddComponent<ENT_Player>();
        body.AddComponent<ObjectTagger>().tags.Add("Player");
        var root = new GameObject("CameraRoot");
        // The camera root sits at y 1.7, which is 0.3 below the top of the controller.
        root.transform.position = body.transform.position + new Vector3(0f, 0.7f, 0f);
        player.camRoot = root.transform;
        // The MainCamera tag is what Camera.main looks up.
        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        eye.transform.SetParent(root.transform, false);
        player.cam = eye.AddComponent<Camera>();
        player.camTransform = eye.transform;
        body.AddComponent<Inventory>();
        var ui = new GameObject("UI").AddComponent<CL_UIManager>();
        ui.crosshairController = new CL_UIManager.CrosshairController { crosshairRoot = new GameObject("Crosshair").transform };
        ui.crosshairController.crosshairRoot.SetParent(ui.transform, false);
        // The item database is registered here, before the flare gun below is created and
        // initialized.
        GameItems();

        var gun = new GameObject("Item_Flaregun");
        // Parenting to the camera makes the gun follow the view.
        gun.transform.SetParent(eye.transform, false);
        gun.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        var shoot = gun.AddComponent<HandItem_Shoot>();
        shoot.item = new Item { prefabName = "Item_Flaregun" };
        player.hands[0].handItem = shoot;
        // Initialize runs only after the hand item is assigned to the player's hand.
        shoot.Initialize();
    }

    // The game's item database: the grapple piton (the portal gun's donor), its hand item with its sprite, and
    // its world model.
    static void GameItems()
    {
        var assets = new GameObject("GameAssets");
        // Because the root is inactive, its children act as prefab templates and are never live in
        // the scene.
        assets.SetActive(false);
        var hand = new GameObject("HandItem_GrapplePiton");
        hand.transform.SetParent(assets.transform, false);
        var piton = hand.AddComponent<HandItem_Piton>();
        var sprite = new GameObject("ItemItems Sprite");
        sprite.transform.SetParent(hand.transform, false);
        sprite.AddComponent<SpriteRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        var drop = new GameObject("Item_GrapplePiton");
        drop.transform.SetParent(assets.transform, false);
        var item = drop.AddComponent<Item_Object>();
        // The item data points to the hand template and back to this Item_Object, so either object
        // can be reached from the other.
        item.itemData = new Item { prefabName = "Item_GrapplePiton", itemName = "Grapple Piton", handItemAsset = piton, itemAsset = item };
        drop.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.3f);
        // The mesh is empty: the item has a renderer and material but no geometry.
        drop.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        drop.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "MAT_GrapplePiton" };
        var database = ScriptableObject.CreateInstance<WKAssetDatabase>();
        database.id = "game";
        database.itemPrefabs.Add(drop);
        CL_AssetManager.AddNewDatabase("game", database);
    }

    /// <summary>
    /// Gives only a collider with no renderer, so the box blocks movement but is invisible.
    /// </summary>
    public static GameObject Box(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = LevelLayer };
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }
}
