// Stand-in for the White Knuckle game's item asset databases (WKAssetDatabase) and the inventory lamp module.
using System.Collections.Generic;
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<GameObject> itemPrefabs = new List<GameObject>();
}

// An item's lamp: its CL_Lamp shows in hand, in the bag or in the world as set.
public class ItemExecutionModule : ScriptableObject { }

public class ItemExecutionModule_Lamp : ItemExecutionModule
{
    public CL_Lamp lampObject;
    public float rotateRate;
    public bool showWhenInHand = true, showWhenInBag, showWhenOutsideInventory;
}
