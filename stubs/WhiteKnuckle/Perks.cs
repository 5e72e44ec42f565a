// Stand-in for the White Knuckle game's perks: the perk and its modules, the hand whitelist module and the
// hold-drop teleport module (hold the drop key to aim a blink, release to go there).
using System.Collections.Generic;
using UnityEngine;

public class Perk : ScriptableObject
{
    public string title, id;
    public List<PerkModule> modules = new List<PerkModule>();

    public bool AllowItemInHand(Item item, ENT_Player.Hand hand)
    {
        foreach (PerkModule m in modules)
            if (m is PerkModule_InteractionWhitelist w && w.itemWhitelist.Count > 0 && !w.itemWhitelist.Contains(item.prefabName)) return false;
        return true;
    }
}

public class PerkModule : ScriptableObject { }

public class PerkModule_InteractionWhitelist : PerkModule
{
    public List<string> hands = new List<string>(), whitelist = new List<string>(), blacklist = new List<string>(),
        itemWhitelist = new List<string>(), itemBlacklist = new List<string>();
}

public class PerkModule_HoldDrop_Teleport : PerkModule
{
    public float distance = 10f;
    public LayerMask blinkMask = ~(1 << 2);
    public ParticleSystem blinkTargetEffect;
    private Vector3 target;

    public void HoldDrop(ENT_Player.Hand hand)
    {
        target = HandItem_BlinkEye.TeleportCast(distance, blinkMask).Item1;
        if (blinkTargetEffect != null) blinkTargetEffect.transform.position = target;
    }

    public void ReleaseDrop(ENT_Player.Hand hand)
    {
        ENT_Player.playerObject.Teleport(target);
    }
}
