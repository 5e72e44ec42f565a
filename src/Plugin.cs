using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // Shots from the portal guns alternate between two colours, and each one opens its
    // colour's portal where it lands.
    [BepInPlugin("zendelin.portalgun", "Portal Gun", "1.2.0")]
    public class PortalGunPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        // The portal size of a charged shot
        internal const float ChargedSize = 1.5f;
        private const float FlashTime = 0.6f;   // the effects show the shot's own colour
        private const float MinChargeTime = 0.25f;

        private static bool loggedCharges;

        internal static bool IsGunId(string id) => Array.IndexOf(GunIds, id) >= 0;

        // The colour the next shot from this gun will be
        internal static int Next(string gunId)
        {
            int i = Array.IndexOf(GunIds, gunId);
            // An unknown gun id always reads as colour 0.
            return i >= 0 ? next[i] : 0;
        }

        // The colour the gun's effects show: for FlashTime after a shot the colour
        // of that shot, otherwise the colour of the next one.
        internal static int EffectColour(string gunId)
        {
            int i = Array.IndexOf(GunIds, gunId);
            if (i < 0) return 0;
            // next has already flipped when a shot is fired, so 1 - next[i] is that shot's colour.
            // A colour-0 shot at t = 10 shows colour 0 until t = 10.6, then colour 1.
            return Time.time - shotAt[i] < FlashTime ? 1 - next[i] : next[i];
        }

        private void Awake()
        {
            Log = Logger;
            var h = new Harmony("zendelin.portalgun");

            h.Patch(AccessTools.Method(typeof(HandItem_Shoot), "CreateProjectile"),
                postfix: new HarmonyMethod(typeof(PortalGunPlugin), "CreateProjectilePostfix"));
            h.Patch(AccessTools.Method(typeof(HandItem_Shoot), "Initialize"),
                postfix: new HarmonyMethod(typeof(PortalGunPlugin), "InitializePostfix"));
            h.Patch(AccessTools.Method(typeof(Projectile), "OnCollisionHit"),
                prefix: new HarmonyMethod(typeof(PortalGunPlugin), "CollisionHitPrefix"));
            // No hit effect for a shot that opened a portal
            h.Patch(AccessTools.Method(typeof(Projectile), "CreateHitEffect"),
                prefix: new HarmonyMethod(typeof(PortalGunPlugin), "HitEffectPrefix"),
                postfix: new HarmonyMethod(typeof(PortalGunPlugin), "HitEffectPostfix"));
            PortalRighting.Patch(h);
            PortalPass.Patch(h);
            PortalHold.Patch(h);
            PortalBlink.Patch(h);
            PortalHook.Patch(h);
            PortalBarnacle.Patch(h);
            PortalSight.Patch(h);
            PortalSpear.Patch(h);
            PortalRewind.Patch(h);
            PortalFling.Patch(h);
            PortalTools.Patch(h);
            PortalGrapple.Patch(h);
            PortalTravel.Patch(h);

            // A dropped gun gets its tint when it starts
            h.Patch(AccessTools.Method(typeof(Item_Object), "Start"),
                postfix: new HarmonyMethod(typeof(PortalGunPlugin), "ItemObjectStartPostfix"));

            // No portal and no colour state survives a scene change
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, m) =>
            {
                Portal.ClearAll();
                // After a load, every gun's first shot is colour 0 again.
                Array.Clear(next, 0, next.Length);
                Array.Clear(shotAt, 0, shotAt.Length);
            };

            // The per-frame components live on an object that survives scene loads
            var go = new GameObject("PortalGun_Travel");
            // The holder object outlives scene loads, so these components are added only once.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<PortalTravel>();
            go.AddComponent<PortalSight>();

            PortalView.Hook();
        }

        // ---- gun-specific behaviour ----

        // Whether a held item is one of the portal guns
        internal static bool IsGun(HandItem h)
            => h != null && h.item != null && IsGunId(h.item.prefabName);

        // Colour 0 on the first shot, then alternating.

        private static readonly AccessTools.FieldRef<HandItem_Shoot, HandItem_Shoot.ChargeShot> ChargeShotNow =
            AccessTools.FieldRefAccess<HandItem_Shoot, HandItem_Shoot.ChargeShot>("curChargeShot");

        private static void CreateProjectilePostfix(HandItem_Shoot __instance, Projectile __result)
        {
            if (!IsGun(__instance) || __result == null) return;

            // IsGun has already matched the prefab name, so i is never negative here.
            int i = Array.IndexOf(GunIds, __instance.item.prefabName);
            var shot = __result.gameObject.AddComponent<PortalShot>();
            shot.colour = next[i];

            // A charged shot opens a larger portal
            if (Charged(__instance)) shot.size = ChargedSize;
            // The flip comes after the shot takes its colour, and each gun id keeps its own
            // alternation.
            next[i] = 1 - next[i];
            shotAt[i] = Time.time;
            Tint(__instance);
        }

        // Whether the current charge level was held for at least MinChargeTime
        private static bool Charged(HandItem_Shoot gun)
        {
            if (!gun.useChargeShot) return false;

            // Charge levels are logged once per session, for the first charge gun that has a list.
            if (!loggedCharges && gun.chargeShots != null)
            {
                loggedCharges = true;
                foreach (HandItem_Shoot.ChargeShot c in gun.chargeShots)
                    Log.LogDebug(string.Format("Portal: {0} charge level {1} at {2:F2} s, {3} ammo",
                        gun.item?.prefabName, c.chargeShotName, c.chargeShotTime, c.chargeShotAmmoUse));
            }

            HandItem_Shoot.ChargeShot now = ChargeShotNow(gun);
            // When no charge level is current, the shot counts as uncharged.
            return now != null && now.chargeShotTime >= MinChargeTime;
        }

        // The projectile reports where it struck. One portal of each colour exists:
        // opening the next of a colour closes the last.
        private static void CollisionHitPrefix(Projectile __instance, RaycastHit hit, ObjectTagger tagger)
        {
            var shot = __instance.GetComponent<PortalShot>();
            if (shot == null || shot.done) return;
            // This is set before the tag test, so a shot whose first hit is a creature never opens
            // a portal on a later hit.
            shot.done = true; // only the first hit counts

            if (tagger != null)
            {
                // Creatures and hitboxes take no portal
                if (tagger.HasTag("Creature") || tagger.HasTag("Hitbox")) return;
            }

            // A charged portal that does not fit is tried again at normal size
            shot.opened = Portal.TryPlace(shot.colour, hit, shot.size)
                          || (shot.size > 1f && Portal.TryPlace(shot.colour, hit, 1f));
        }

        // A shot that opened a portal leaves no hit effect: the effect's object is
        // taken out for the call and put back after it.
        private static void HitEffectPrefix(Projectile __instance, Projectile.HitEffect effect,
                                            out GameObject __state)
        {
            __state = null;
            var shot = __instance.GetComponent<PortalShot>();
            if (shot == null || !shot.opened || effect == null) return;
            // The effect object is carried in __state so the postfix can put it back. The postfix
            // restores only what the prefix took.
            __state = effect.hitEffect;
            effect.hitEffect = null;
        }

        private static void HitEffectPostfix(Projectile.HitEffect effect, GameObject __state)
        {
            // __state is null whenever the prefix left the effect alone, so nothing is written
            // back then.
            if (__state != null && effect != null) effect.hitEffect = __state;
        }

        private static void InitializePostfix(HandItem_Shoot __instance)
        {
            if (!IsGun(__instance)) return;
            Tint(__instance);

            // The drop object may have started before the patch: give it its tint here too
            Item_Object drop = __instance.item.GetDropObject(true);
            // The component is added only if it is missing, so a drop that already started with
            // one does not get a second.
            if (drop != null && drop.GetComponent<DropTint>() == null)
                drop.gameObject.AddComponent<DropTint>();
        }

        // A gun lying in the world gets its tint too
        private static void ItemObjectStartPostfix(Item_Object __instance)
        {
            if (__instance.itemData != null && IsGunId(__instance.itemData.prefabName)
                                            && __instance.GetComponent<DropTint>() == null)
                __instance.gameObject.AddComponent<DropTint>();
        }

        // Gives the held gun its tint component
        internal static void Tint(HandItem h)
        {
            if (h.GetComponent<GunTint>() == null)
                h.gameObject.AddComponent<GunTint>();
        }

        internal static readonly string[] GunIds = { "Item_Flaregun", "Item_Handgun", "Item_Cryogun" };
        internal static readonly Color Blue = new Color(0.15f, 0.55f, 1f);
        internal static readonly Color Yellow = new Color(1f, 0.78f, 0.1f);
        /// <summary>
        /// These arrays are sized from GunIds and indexed in step with it. Static initializers run
        /// in textual order, so GunIds must stay declared above them.
        /// </summary>
        private static readonly int[] next = new int[GunIds.Length];
        private static readonly float[] shotAt = new float[GunIds.Length];
    }

    // Which colour a projectile is currently set to open when it lands.
    public class PortalShot : MonoBehaviour
    {
        public int colour;
        public bool done;
        public bool opened;
        public float size = 1f; // a charged shot's portals
    }
}
