// The White Knuckle game stand-in's smallest level: the player (with a flare gun in the left hand) in a room with
// a floor and a wall, and the managers the game keeps alive.
using System.Collections.Generic;
using UnityEngine;

public static class WhiteKnuckleLevel
{
    public const int LevelLayer = 0;

    public static void SetUp()
    {
        var managers = new GameObject("GameManager");
        managers.AddComponent<CL_GameManager>();
        managers.AddComponent<CL_SaveManager>();
        managers.AddComponent<WorldLoader>();
        var holds = managers.AddComponent<HandholdManager>();
        var ledge = new GameObject("Handhold_Ledge");
        ledge.SetActive(false);
        ledge.AddComponent<CL_Handhold>();
        ledge.AddComponent<ObjectTagger>().tags.Add("Handhold");
        holds.handholdTypes.Add(new HandholdManager.HandholdType { prefab = ledge });

        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        Box("Wall", new Vector3(0f, 4f, 6f), new Vector3(20f, 8f, 1f));

        var body = new GameObject("Player");
        body.transform.position = new Vector3(0f, 1f, 0f);
        var cc = body.AddComponent<CharacterController>();
        cc.height = 2f;
        cc.radius = 0.4f;
        var player = body.AddComponent<ENT_Player>();
        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = new Vector3(0f, 0.7f, 0f);
        player.cam = eye.AddComponent<Camera>();
        player.camTransform = eye.transform;

        var gun = new GameObject("Item_Flaregun");
        gun.transform.SetParent(eye.transform, false);
        gun.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        var shoot = gun.AddComponent<HandItem_Shoot>();
        shoot.item = new Item { prefabName = "Item_Flaregun" };
        player.hands[0].handItem = shoot;
        shoot.Initialize();
    }

    public static GameObject Box(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = LevelLayer };
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }
}
