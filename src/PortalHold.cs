using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // A stand-in handhold that follows a real hold through a portal pair, so a hand can
    // hang on a hold seen through portals or carried across them. Whatever side the
    // hand is on, the player is holding the same hold.

    public class PortalHold : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<ENT_Player.Hand, ENT_Player> HandPlayer =
            AccessTools.FieldRefAccess<ENT_Player.Hand, ENT_Player>("player");

        public CL_Handhold real;
        public Portal entry, exit;
        public int hops = 1; // how many times the hold is carried through entry -> exit

        private CL_Handhold standIn;
        private float born;

        private static bool regrabbing;

        // The last interact cast that went through a portal
        private static Portal castFrom;
        private static Portal castTo;
        private static int castHops = 1;
        private static float castTime = -10f;

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ENT_Player.Hand), "EnqueueInteractCast"),
                prefix:  new HarmonyMethod(typeof(PortalHold), "CastPrefix"),
                postfix: new HarmonyMethod(typeof(PortalHold), "CastPostfix"));
            h.Patch(AccessTools.Method(typeof(ENT_Player.Hand), "GrabHold"),
                postfix: new HarmonyMethod(typeof(PortalHold), "GrabHoldPostfix"));
        }

        // A stand-in for `real`, placed where it appears after going `hops` times
        // through entry to exit. It handles like the real hold but has none of its events.
        internal static PortalHold Make(CL_Handhold real, Portal entry, Portal exit, int hops = 1)
        {
            var go = new GameObject("PortalHold_" + real.name);
            go.SetActive(false); // inactive until it is placed

            var h = go.AddComponent<PortalHold>();
            h.real = real;
            h.entry = entry;
            h.exit = exit;
            h.hops = Mathf.Max(1, hops);
            h.born = Time.time;

            CL_Handhold v = go.AddComponent<CL_Handhold>();
            v.activeEvent = new UnityEngine.Events.UnityEvent(); // any listener on the real one would fire twice
            v.stopEvent = new UnityEngine.Events.UnityEvent();
            v.hammerEvent = new UnityEngine.Events.UnityEvent();
            v.modules = null;
            v.useSharedHandholdMaterial = false; // keeps clone and original out of each other's tints
            v.secure = true;
            v.canHammer = false;
            v.handholdColorType = real.handholdColorType;
            v.dragMult = real.dragMult;
            v.velocityMult = real.velocityMult;
            v.climbMult = real.climbMult;
            v.climbGrav = real.climbGrav;
            v.strainRate = real.strainRate;
            v.jumpMult = real.jumpMult;
            v.jumpStrainMult = real.jumpStrainMult;
            v.speedMult = real.speedMult;
            v.hangVelAdjust = real.hangVelAdjust;
            v.dropOnJump = real.dropOnJump;
            v.allowAirbornJump = real.allowAirbornJump;
            h.standIn = v;

            h.Follow();
            go.SetActive(true);
            return h;
        }

        private bool Valid =>
            real != null && real.active
            && entry != null && exit != null
            && Portal.Open[entry.colour] == entry
            && Portal.Open[exit.colour] == exit;

        private void Follow()
        {
            transform.SetPositionAndRotation(
                PortalMath.Through(entry, exit, real.transform.position, hops),
                PortalMath.Turn(entry, exit, hops) * real.transform.rotation);
        }

        /// <summary>
        /// Following in both FixedUpdate and LateUpdate keeps physics and drawing on the current
        /// spot.
        /// </summary>
        private void FixedUpdate()
        {
            Tick();
        }

        private void LateUpdate()
        {
            Tick();
        }

        private void Tick()
        {
            if (!Valid)
            {
                Destroy(gameObject);
                return;
            }

            Follow();

            // A stand-in nobody holds any more is spent, once it has had a moment to be grabbed
            if (Time.time - born > 0.5f && !Held(standIn))
            {
                Destroy(gameObject);
                return;
            }
        }

        private static bool Held(CL_Handhold hh)
        {
            ENT_Player p = ENT_Player.GetPlayer();
            if (p == null) return false;
            foreach (ENT_Player.Hand hand in p.hands)
                if (hand.IsHanging() && hand.handhold == hh) return true;
            return false;
        }

        // ---- the player crossing a portal while holding on ----

        // Every hand's hold, and where it holds it, before the crossing
        internal static List<Grip> Before(ENT_Player p)
        {
            var grips = new List<Grip>();
            foreach (ENT_Player.Hand hand in p.hands)
                if (hand.IsHanging() && hand.handhold != null)
                    grips.Add(new Grip { hand = hand, hold = hand.handhold, point = hand.GetHoldWorldPosition() });
            return grips;
        }

        // After it each hand grabs the same hold as seen through the crossing: a real hold
        // becomes a stand-in, a stand-in coming back loses a hop or becomes the real hold
        // again, and one going on gains a hop.
        internal static void After(List<Grip> grips, Portal from, Portal to)
        {
            foreach (Grip g in grips)
            {
                if (g.hold == null) continue;
                Vector3 point = PortalMath.Through(from, to, g.point);
                PortalHold ph = g.hold.GetComponent<PortalHold>();
                CL_Handhold target;
                if (ph == null)
                {
                    target = Make(g.hold, from, to, 1).standIn;
                }
                else if (ph.entry == to && ph.exit == from && ph.real != null)
                {
                    if (ph.hops <= 1) target = ph.real;
                    else
                    {
                        ph.hops--;
                        ph.Follow();
                        target = ph.standIn;
                    }
                }
                else if (ph.entry == from && ph.exit == to && ph.real != null)
                {
                    ph.hops++;
                    ph.Follow();
                    target = ph.standIn;
                }
                else continue;

                // The flag stops GrabHoldPostfix from swapping this grab again.
                regrabbing = true;
                try
                {
                    g.hand.GrabHold(target.transform, point, null);
                }
                finally { regrabbing = false; }
            }
        }

        // ---- a hold grabbed through a portal ----

        // The camera and reach as they were before the cast
        private struct CamState
        {
            public Transform t;
            public Vector3 pos;
            public Quaternion rot;
            public ENT_Player p;
            public float reach;
        }

        // While the interact cast runs, a view that meets a portal is moved out of the
        // far one and turned with it, and the reach is what is left of it.
        private static void CastPrefix(ENT_Player.Hand __instance, out CamState __state)
        {
            __state = new CamState();
            ENT_Player player = HandPlayer(__instance);
            // Both colours must be open for a cast to go through.
            if (player == null || player.cam == null || Portal.Open[0] == null || Portal.Open[1] == null)
                return;

            Transform cam = player.cam.transform;
            float reach = player.GetInteractDistance(-1);
            if (!PortalPass.AimChain(cam.position, cam.forward, reach, player.interactMask, "hand",
                                     out PortalPass.Aim aim))
                return;
            // With less than 0.05 left of the reach, the cast is left as the game runs it.
            if (aim.left < 0.05f) return;

            __state = new CamState
            {
                t = cam,
                pos = cam.position,
                rot = cam.rotation,
                p = player,
                reach = player.interactDistance,
            };
            cam.SetPositionAndRotation(
                ClearOfWall(aim.point, aim.dir, aim.to.Normal, player.InteractSphereRadius()),
                aim.turn * cam.rotation);
            // The reach is scaled by the share left past the portal. A reach of 3 with 1.2 left
            // multiplies interactDistance by 0.4.
            player.interactDistance *= aim.left / reach;
            castFrom = aim.from;
            castTo = aim.to;
            castHops = aim.hops;
            castTime = Time.time;
        }

        // A point along dir past the portal, far enough out that a sphere of this radius
        // does not touch the wall it is in
        internal static Vector3 ClearOfWall(Vector3 point, Vector3 dir, Vector3 normal, float radius)
        {
            float clear = radius + 0.03f;
            float along = Mathf.Max(Vector3.Dot(dir, normal), 0.001f);
            // A grazing view has its step capped at twice the clearance, and the normal term makes
            // up the rest. With radius 0.2 the clearance is 0.23: head-on gives a step of 0.23 and
            // no push, while along = 0.05 gives a step of 0.46 and a push of 0.207.
            float step = Mathf.Min(clear / along, clear * 2f);
            return point + dir * step + normal * Mathf.Max(0f, clear - along * step);
        }

        private static void CastPostfix(CamState __state)
        {
            // A null t means the prefix left the camera alone.
            if (__state.t == null) return;
            __state.t.SetPositionAndRotation(__state.pos, __state.rot);
            __state.p.interactDistance = __state.reach;
        }

        // A real hold grabbed shortly after a cast through a portal is swapped for a
        // stand-in on the hand's side, if that is nearer the camera.
        private static void GrabHoldPostfix(ENT_Player.Hand __instance, Transform target, Vector3 worldspacePos)
        {
            if (regrabbing) return;
            // Only a grab within 0.3 s of a cast through a portal is considered.
            if (Time.time - castTime > 0.3f || castFrom == null || castTo == null) return;

            CL_Handhold hold = __instance.handhold;
            if (hold == null || hold.GetComponent<PortalHold>() != null) return; // only a hold, not our own stand-ins

            ENT_Player player = HandPlayer(__instance);
            if (player == null) return;

            // Grab points more than 0.05 behind the exit portal's plane were not seen through it.
            if (Vector3.Dot(worldspacePos - castTo.transform.position, castTo.Normal) < -0.05f) return;

            Vector3 point = PortalMath.Through(castTo, castFrom, worldspacePos, castHops);
            Vector3 cam = player.cam.transform.position;
            // The swap happens only when the hand-side copy of the point is nearer the camera.
            if (Vector3.Distance(cam, point) >= Vector3.Distance(cam, worldspacePos)) return;

            PortalHold grip = Make(hold, castTo, castFrom, castHops);
            regrabbing = true;
            try
            {
                __instance.DropHand(true);
                __instance.GrabHold(grip.transform, point, null);
            }
            finally { regrabbing = false; }
            PortalGunPlugin.Log.LogDebug(string.Format("Portal: hand {0} grabbed {1} through a portal",
                __instance.id, hold.name));
        }

        internal struct Grip
        {
            public ENT_Player.Hand hand;
            public CL_Handhold hold;
            public Vector3 point; // where it was held
        }
    }
}
