// Stand-in for the White Knuckle game's managers: game mode and roaches (CL_GameManager), assets, session
// saves, levels and the world loader.
using System.Collections.Generic;
using UnityEngine;

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static M_Gamemode gamemode;
    public static bool noTarget;
    public static bool hardmode;
    private static int roaches;

    private void Awake() => gMan = this;

    public static bool IsHardmode() => hardmode;
    public static int GetRoaches(bool includeBanked) => roaches;
    public static void SetRoaches(int n, bool bank) => roaches = n;
    public float GetPlayerCorrectedHeight() => ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position.y : 0f;
    public void SetPlayerDistanceCheckPosition(Vector3 position, float a, float b) { }

    public void SetGamemode(M_Gamemode mode) => gamemode = mode;
}

public class M_Gamemode : ScriptableObject
{
    public string gamemodeScene = "Game-Main";
}

public static class CL_AssetManager
{
    private static readonly Dictionary<string, M_Gamemode> modes = new Dictionary<string, M_Gamemode>();
    private static List<WKDatabaseHolder> databases = new List<WKDatabaseHolder>();

    public class WKDatabaseHolder
    {
        public WKAssetDatabase database;
    }

    public static void AddNewDatabase(string id, WKAssetDatabase database) => databases.Add(new WKDatabaseHolder { database = database });

    // The item prefab of that prefab name, from the named database or any.
    public static Item_Object GetItemObjectPrefab(string prefabName, string database = "")
    {
        GameObject go = GetAssetGameObject(prefabName, database);
        return go != null ? go.GetComponent<Item_Object>() : null;
    }

    public static GameObject GetAssetGameObject(string name, string database = "")
    {
        foreach (WKDatabaseHolder h in databases)
        {
            if (h.database == null || database != "" && h.database.id != database) continue;
            foreach (GameObject go in h.database.itemPrefabs)
            {
                if (go == null) continue;
                Item_Object io = go.GetComponent<Item_Object>();
                if (go.name == name || io != null && io.itemData != null && io.itemData.prefabName == name) return go;
            }
        }
        return null;
    }

    // The game mode asset of that name.
    public static M_Gamemode GetGamemodeAsset(string name, string database)
    {
        if (!modes.TryGetValue(name, out M_Gamemode m) || m == null)
        {
            m = ScriptableObject.CreateInstance<M_Gamemode>();
            m.name = name;
            modes[name] = m;
        }
        return m;
    }
}

// The run's save: where the player stands and what the run holds.
public class CL_SaveManager : MonoBehaviour
{
    public static CL_SaveManager instance;
    public static bool loadSessionSaveOnLoad;
    public static SessionSave lastLoaded;

    private void Awake()
    {
        instance = this;
        lastLoaded = null;
        if (loadSessionSaveOnLoad)
        {
            loadSessionSaveOnLoad = false;
            lastLoaded = LoadSessionFromFile();
        }
    }

    // A loaded session puts the player back where it was saved.
    private void Start()
    {
        ENT_Player p = ENT_Player.playerObject;
        if (lastLoaded == null || p == null) return;
        p.Teleport(lastLoaded.playerPosition, p.transform.rotation, false);
        p.health = lastLoaded.health;
    }

    [System.Serializable]
    public class SessionSave
    {
        public Vector3 playerPosition;
        public float health;
        public string gamemode;
    }

    public SessionSave SaveSession(bool a, bool b, bool c, string name, bool d)
    {
        ENT_Player p = ENT_Player.playerObject;
        return new SessionSave
        {
            playerPosition = p != null ? p.transform.position : Vector3.zero,
            health = p != null ? p.health : 0f,
            gamemode = CL_GameManager.gamemode != null ? CL_GameManager.gamemode.name : "",
        };
    }

    // No save file in the stand-in: nothing to load.
    public SessionSave LoadSessionFromFile() => null;
}

public class M_Level : MonoBehaviour
{
    public Transform entrance;
    public Region region;

    // The level's area and how it looks.
    public class Region
    {
        public bool useCustomFXSettings;
        public FXSettings fxData;
    }

    public Transform GetParentRoot() => transform.parent != null ? transform.parent : transform;
    public Transform GetLevelEntrance() => entrance != null ? entrance : transform;
}

public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    public static bool isLoaded;
    public BranchInfo branch = new BranchInfo();

    private void Awake() { instance = this; isLoaded = true; }

    public BranchInfo GetCurrentBranch() => branch;

    // The level whose bounds hold the player: the stand-in's branch has the player in its last level.
    public static LevelInfo GetCurrentLevelFromBounds()
    {
        if (instance == null || instance.branch.levelTracker.Count == 0) return null;
        return instance.branch.levelTracker[instance.branch.levelTracker.Count - 1];
    }

    public class BranchInfo
    {
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
    }

    public class LevelInfo
    {
        public M_Level level;
        public M_Level GetLevel() => level;
    }
}
