using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // A grapple hook that went through a portal pair is run by the gun as if it were
    // on the hand's side of the pair, and is put back where it really is afterwards.
    // The rope is drawn in two parts, one on each side of the pair.
    internal static class PortalGrapple
    {
        /// <summary>
        /// The field names are looked up by reflection, so renaming them in the game breaks these
        /// accessors.
        /// </summary>
        private static readonly AccessTools.FieldRef<HandItem_Shoot_Grapple, Projectile_Grapple> Hook =
            AccessTools.FieldRefAccess<HandItem_Shoot_Grapple, Projectile_Grapple>("grappleProjectile");
        private static readonly AccessTools.FieldRef<Projectile, Vector3> Vel =
            AccessTools.FieldRefAccess<Projectile, Vector3>("velocity");

        private class Link
        {
            public Portal near;     // same side as the hand
            public Portal far;      // same side as the hook
            public int hops;
            public Transform stub;  // the rope between the near portal and the hand
        }
        private static readonly Dictionary<Projectile_Grapple, Link> links =
            new Dictionary<Projectile_Grapple, Link>();

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(HandItem_Shoot_Grapple), "Update"),
                new HarmonyMethod(typeof(PortalGrapple), "UpdatePrefix"),
                new HarmonyMethod(typeof(PortalGrapple), "UpdatePostfix"));
        }

        /// <summary>
        /// The portals must still be the open ones of their colour. Opening a new portal of either
        /// colour makes the link stale.
        /// </summary>
        private static bool Valid(Link l) =>
            l != null && l.hops > 0
            && l.near != null && l.far != null
            && Portal.Open[l.near.colour] == l.near
            && Portal.Open[l.far.colour] == l.far;

        private static Link Get(Projectile_Grapple g) =>
            links.TryGetValue(g, out Link v) ? v : null;

        private static void Drop(Projectile_Grapple g)
        {
            if (g != null && links.TryGetValue(g, out Link l) && l.stub != null)
                Object.Destroy(l.stub.gameObject);
            links.Remove(g);
        }

        // The hook has just come out of a portal. Coming back the way it went undoes
        // a hop, going on the same way adds one, anything else starts a new link.
        internal static void Carried(Projectile pr, Portal from, Portal to)
        {
            if (!(pr is Projectile_Grapple g)) return;
            Link l = Get(g);

            // A link whose portals are no longer the open ones of their colour fails Valid, so the
            // hook starts a fresh link from this crossing.
            if (Valid(l) && l.far == from && l.near == to) l.hops--;
            else if (Valid(l) && l.near == from && l.far == to) l.hops++;
            else
            {
                if (l != null && l.stub != null) Object.Destroy(l.stub.gameObject);
                links[g] = new Link { near = from, far = to, hops = 1 };
            }
            // A hop count that has come back to zero means the hook is on the hand's side again,
            // so the link and its rope copy go.
            if (links.TryGetValue(g, out l) && l.hops <= 0) Drop(g);
        }

        // A crossing from one portal to the other: links through that pair gain or lose a hop
        internal static void Crossed(Portal from, Portal to)
        {
            List<Projectile_Grapple> done = null;
            // Entries are collected and dropped after the loop, because the dictionary cannot be
            // changed while it is enumerated.
            foreach (KeyValuePair<Projectile_Grapple, Link> kv in links)
            {
                Link l = kv.Value;
                // A destroyed hook compares equal to null in Unity. Such links, and links whose
                // portals were replaced, are dropped.
                if (kv.Key == null || !Valid(l))
                {
                    (done ?? (done = new List<Projectile_Grapple>())).Add(kv.Key);
                    continue;
                }
                // A crossing from near to far puts the crosser on the hook's side, so one fewer
                // hop lies between them.
                if (l.near == from && l.far == to) l.hops--;
                else if (l.near == to && l.far == from) l.hops++;
                if (l.hops <= 0) (done ?? (done = new List<Projectile_Grapple>())).Add(kv.Key);
            }
            if (done != null) foreach (Projectile_Grapple g in done) Drop(g);
        }

        // For the gun's own update the hook is moved to the hand's side of the portals,
        // and put back afterwards.
        private struct State
        {
            public Projectile_Grapple hook;
            public Link link;
            public Vector3 pos, head;
            public Quaternion rot, back;
        }
        private static void UpdatePrefix(HandItem_Shoot_Grapple __instance, out State __state)
        {
            __state = new State();
            Projectile_Grapple g = Hook(__instance);
            if (g == null) return;
            Link l = Get(g);
            if (!Valid(l))
            {
                if (l != null) Drop(g);
                return;
            }
            Quaternion back = PortalMath.Turn(l.far, l.near, l.hops);
            __state = new State
            {
                hook = g,
                link = l,
                pos = g.transform.position,
                rot = g.transform.rotation,
                back = back,
            };
            g.transform.SetPositionAndRotation(
                PortalMath.Through(l.far, l.near, g.transform.position, l.hops),
                back * g.transform.rotation);
            // The velocity is turned with the hook so the gun's update sees a consistent direction
            // on the hand's side.
            Vel(g) = back * Vel(g);
        }

        private static void UpdatePostfix(HandItem_Shoot_Grapple __instance, State __state)
        {
            Projectile_Grapple g = __state.hook;
            if (g == null) return;
            Link l = __state.link;
            // This must be read before the restore below overwrites the position.
            Vector3 seen = g.transform.position; // where the gun's update left it, on the hand's side
            g.transform.SetPositionAndRotation(__state.pos, __state.rot);
            // The same rotation, inverted, undoes the prefix, so the velocity ends on the hook's
            // side as the gun's update left it.
            Vel(g) = Quaternion.Inverse(__state.back) * Vel(g);

            // If the hook has latched, a hand holding it gets a stand-in hold on the
            // hand's side of the portals instead, and the link goes.
            if (Hook(__instance) == null && g.TryGetComponent(out CL_Handhold hold))
            {
                ENT_Player player = ENT_Player.GetPlayer();
                if (player != null)
                {
                    foreach (ENT_Player.Hand hand in player.hands)
                    {
                        if (hand.handhold != hold) continue;
                        // g.transform.forward is read after the restore, so it is on the hook's
                        // side. Turning it by back lines it up with seen before stepping 0.15 back
                        // along it.
                        Vector3 at = seen
                                     - __state.back * g.transform.forward * 0.15f;
                        PortalHold grip = PortalHold.Make(hold, l.far, l.near, l.hops);
                        hand.GrabHold(grip.transform, at, null);
                    }
                }
                Drop(g);
                return;
            }

            Rope(__instance, g, l);
        }

        private static void Rope(HandItem_Shoot_Grapple gun, Projectile_Grapple g, Link l)
        {
            Transform cable = g.hookMesh != null ? g.hookMesh.transform : null;
            if (cable == null || !cable.gameObject.activeSelf || gun.tetherPosition == null)
            {
                // The copy is hidden, not destroyed, so it can be reused on a later frame.
                if (l.stub != null) l.stub.gameObject.SetActive(false);
                return;
            }
            Transform tether = gun.tetherPosition;
            Vector3 hand = tether.position;
            Vector3 handFar = PortalMath.Through(l.near, l.far, hand, l.hops);
            // The hook's own scale is the unit for the cable's z scale, kept off zero. A 3 m span
            // with a lossy y of 0.5 gives z = 6.
            float len = Mathf.Max(g.transform.lossyScale.y, 0.0001f);

            // The hook's cable, down to where it meets the far portal
            if (Cut(l.far, g.transform.position, handFar, out Vector3 end))
            {
                cable.rotation = Quaternion.LookRotation(end - cable.position);
                cable.localScale = new Vector3(1f, 1f, Vector3.Distance(cable.position, end) / len);
            }

            // And the hand's side, from the near portal to the tether
            Vector3 hookNear = PortalMath.Through(l.far, l.near, g.transform.position, l.hops);
            if (!Cut(l.near, hand, hookNear, out Vector3 mouth))
            {
                if (l.stub != null) l.stub.gameObject.SetActive(false);
                return;
            }
            // A copy of the hook's cable
            if (l.stub == null)
            {
                // The cable is cloned once per link under the same parent. Drop destroys the
                // clone.
                l.stub = Object.Instantiate(cable.gameObject, cable.parent).transform;
                l.stub.name = "PortalRope";
            }
            l.stub.gameObject.SetActive(true);
            l.stub.SetPositionAndRotation(mouth, Quaternion.LookRotation(hand - mouth));
            l.stub.localScale = new Vector3(1f, 1f, Vector3.Distance(mouth, hand) / len);
        }

        // Where the segment meets the portal's plane, if it crosses it
        private static bool Cut(Portal p, Vector3 a, Vector3 b, out Vector3 x)
        {
            x = default;
            Vector3 n = p.Normal;
            Vector3 o = p.transform.position;
            float da = Vector3.Dot(a - o, n), db = Vector3.Dot(b - o, n);
            // No cut when the segment runs parallel to the plane or both ends lie on one side. An
            // end lying on the plane counts as a cut. For example, da = 0.3 and db = -0.1 give t =
            // 0.3 / 0.4 = 0.75, so x is three quarters of the way from a to b.
            if (Mathf.Abs(da - db) < 0.0001f || da * db > 0f) return false;
            x = Vector3.Lerp(a, b, da / (da - db));
            return true;
        }
    }
}
