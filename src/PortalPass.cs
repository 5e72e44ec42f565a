using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // Straight through. A projectile's flight is a sequence of steps; where a step meets a portal mouth, the
    // projectile is carried to the far side, its position, rotation and velocity turned with it.
    internal static class PortalPass
    {
        /// <summary>
        /// Non-public projectile fields, reached by their names.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, bool> HasHitSurface = AccessTools.FieldRefAccess<Projectile, bool>("hasHitSurface");
        private static readonly AccessTools.FieldRef<Projectile, bool> Stopped = AccessTools.FieldRefAccess<Projectile, bool>("stopped");
        private static readonly AccessTools.FieldRef<Projectile, List<GameObject>> Ignores = AccessTools.FieldRefAccess<Projectile, List<GameObject>>("ignoreObjects");
        private static readonly AccessTools.FieldRef<Projectile, Vector3> ProjVel = AccessTools.FieldRefAccess<Projectile, Vector3>("velocity");

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Projectile), "CollisionCheck"),
                new HarmonyMethod(typeof(PortalPass), nameof(CollisionCheckPrefix)),
                new HarmonyMethod(typeof(PortalPass), nameof(CollisionCheckPostfix)));
            h.Patch(AccessTools.Method(typeof(HandItem_Shoot), "CreateProjectile"),
                postfix: new HarmonyMethod(typeof(PortalPass), nameof(AimShot)));
            h.Patch(AccessTools.Method(typeof(HandItem_Piton), "PitonRaycast"),
                postfix: new HarmonyMethod(typeof(PortalPass), nameof(PitonRaycastPostfix)));
        }

        private static void CollisionCheckPrefix(Projectile __instance, out bool __state)
        {
            // True only when ledges were hidden, so the postfix restores them only then.
            __state = false;
            // A portal shot steps its start past anything it ignores, so the game's check meets the first real hit.
            if (!HasHitSurface(__instance) && !Stopped(__instance) && __instance.GetComponent<PortalShot>() != null)
                PastIgnored(__instance);

            Portal a = Portal.Open[0], b = Portal.Open[1];
            if ((a == null && b == null) || HasHitSurface(__instance) || Stopped(__instance)) return;
            __state = true;
            // Ledges stay out of the game's collision check until the postfix puts them back.
            if (a != null) a.HideLedgesFromShots(true);
            if (b != null) b.HideLedgesFromShots(true);

            // Carrying needs both portals, and PortalShot projectiles are never carried.
            if (a == null || b == null || __instance.GetComponent<PortalShot>() != null) return;
            // A step may carry the shot through more than once; a few passes settle it.
            for (int i = 0; i < 4; i++)
            {
                // Tries a to b, then b to a, and stops at the first pass where neither carries,
                // after at most four passes.
                if (!Carry(__instance, a, b) && !Carry(__instance, b, a)) break;
            }
        }

        private static void CollisionCheckPostfix(bool __state)
        {
            if (!__state) return;
            if (Portal.Open[0] != null) Portal.Open[0].HideLedgesFromShots(false);
            if (Portal.Open[1] != null) Portal.Open[1].HideLedgesFromShots(false);
        }

        // When the first thing the step sweeps through is ignored by the projectile, its start is moved up to just
        // before the first thing it is not.
        private static void PastIgnored(Projectile pr)
        {
            Vector3 start = pr.lastPos;
            Vector3 step = pr.transform.position - start;
            float len = step.magnitude;
            // A step this short has no direction to sweep along.
            if (len < 0.0001f) return;
            Vector3 dir = step / len;
            RaycastHit[] hits = Physics.SphereCastAll(start, pr.hitRadius, dir, len, pr.hitMask);
            // With fewer than two hits there is nothing to step past.
            if (hits.Length < 2) return;
            // SphereCastAll returns hits in no set order.
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));

            // Hits at distance zero with a zero point are colliders the sphere already overlapped
            // at its start, and they are skipped.
            int first = 0;
            while (first < hits.Length && hits[first].distance <= 0f && hits[first].point == Vector3.zero) first++;
            // This acts only when the first real hit is an ignored one.
            if (first >= hits.Length || !Ignored(pr, hits[first].collider)) return;

            for (int i = first + 1; i < hits.Length; i++)
            {
                if (Ignored(pr, hits[i].collider)) continue;
                // Backs off 0.02 so the game's sweep still meets this collider, never starting
                // before the old start. With no such hit, lastPos is left as it was.
                pr.lastPos = start + dir * Mathf.Max(0f, hits[i].distance - 0.02f);
                return;
            }
        }

        /// <summary>
        /// A collider counts as ignored if its object, or the entity behind its hitbox, is listed.
        /// A null list or collider counts as not ignored.
        /// </summary>
        private static bool Ignored(Projectile pr, Collider c)
        {
            List<GameObject> ignore = Ignores(pr);
            if (ignore == null || c == null) return false;
            if (ignore.Contains(c.gameObject)) return true;
            var hitbox = c.GetComponent<Hitbox>();
            return hitbox != null && hitbox.GetGameEntity() != null && ignore.Contains(hitbox.GetGameEntity().gameObject);
        }

        // A shot aimed at a portal: its velocity is turned so that it flies toward what the crosshair sees beyond the
        // portal, relative to where it would have gone without one.
        private static void AimShot(HandItem_Shoot __instance, Projectile __result)
        {
            if (__result == null || PortalGunPlugin.IsGun(__instance) || Portal.Open[0] == null || Portal.Open[1] == null || Camera.main == null) return;

            Transform cam = Camera.main.transform;
            PortalPass.Aim aim;
            // A portal left with 0.1 m of reach or less gives nothing beyond it to aim at.
            if (!AimChain(cam.position, cam.forward, 500f, __instance.aimMask, "shot", out aim) || aim.left <= 0.1f) return;

            // Lifted 0.02 off the exit face so the raycast does not hit the exit's own wall.
            Vector3 origin = aim.point + aim.to.Normal * 0.02f;
            Vector3 focus;
            RaycastHit wall;
            focus = Physics.Raycast(origin, aim.dir, out wall, aim.left, __instance.aimMask, QueryTriggerInteraction.Ignore)
                ? wall.point : origin + aim.dir * aim.left;

            // Taken back through the portals, the focus becomes a point on the player's side that
            // lies straight along the path through.
            focus = PortalMath.Through(aim.to, aim.from, focus, aim.hops);

            Vector3 pos = __result.transform.position;
            Vector3 old = ProjVel(__result);
            // A standing projectile has no direction to turn.
            if (old.sqrMagnitude < 0.0001f) return;
            Vector3 toward = (focus - pos).normalized;
            Vector3 look = Physics.Raycast(cam.position, cam.forward, out RaycastHit lookHit, 500f, __instance.aimMask) ? lookHit.point : cam.position + cam.forward * 500f;
            // The turn from the crosshair's line to the actual velocity keeps the shot's own
            // offset. A shot leaving 2 degrees right of the crosshair leaves 2 degrees right of
            // the line to the focus.
            Vector3 movedDir = Quaternion.FromToRotation((look - pos).normalized, old.normalized) * toward;

            // Only the direction changes; the speed stays.
            ProjVel(__result) = movedDir * old.magnitude;
            if (__result.faceVelocity) __result.transform.rotation = Quaternion.LookRotation(movedDir);
        }

        // Moves a projectile whose last step reached the mouth of `from` out of `to`. The step must come from the
        // front, touch the opening within its rim, and meet nothing on the way to it.
        private static bool Carry(Projectile pr, Portal from, Portal to)
        {
            Vector3 n = from.Normal;
            Vector3 last = pr.lastPos, now = pr.transform.position;
            float radius = pr.hitRadius;
            float dLast = Vector3.Dot(last - from.transform.position, n), dNow = Vector3.Dot(now - from.transform.position, n);
            // The step must begin no more than 0.05 behind the plane and end within the radius
            // plus 0.02 of it.
            if (dLast < -0.05f || dNow > radius + 0.02f) return false;
            // A step starting beyond the radius and not closing on the plane never reaches it, and
            // the next line would divide by almost nothing.
            if (dLast > radius && dLast - dNow < 0.0001f) return false;

            // Fraction of the step where the sphere's front touches the plane. With dLast 1.5,
            // dNow -0.5 and radius 0.5, t is 0.5. A step that starts already touching gives 0.
            float t = dLast <= radius ? 0f : (dLast - radius) / (dLast - dNow);
            Vector3 contact = Vector3.Lerp(last, now, Mathf.Clamp01(t));
            Vector3 local = Quaternion.Inverse(from.transform.rotation) * (contact - from.transform.position);
            // The semi-axes shrink by the radius so that the whole sphere fits: with W of 1 and
            // radius 0.2, the centre must stay within 0.8 sideways.
            float fx = local.x / (from.W - radius), fy = local.y / (from.H - radius);
            if (fx * fx + fy * fy >= 1f) return false;

            Vector3 run = contact - last;
            // Sweeps from the start to the contact, stopping 0.03 short, so anything in front of
            // the mouth prevents the carry. Runs of 0.05 or less are not checked.
            if (run.magnitude > 0.05f && Physics.SphereCast(last, radius, run.normalized, out RaycastHit _, run.magnitude - 0.03f, pr.hitMask, QueryTriggerInteraction.Ignore)) return false;

            Quaternion turn = PortalMath.Turn(from, to);
            Vector3 exitNormal = to.Normal;
            Vector3 exit = PortalMath.Through(from, to, contact);
            // Pushes the exit out until it lies at least the radius plus 0.02 in front of the exit
            // plane.
            exit += exitNormal * Mathf.Max(0f, radius + 0.02f - Vector3.Dot(exit - to.transform.position, exitNormal));
            Vector3 pos = PortalMath.Through(from, to, now);
            // If the mapped end is not that far clear, the rest of the step is laid off from the
            // pushed-out exit instead.
            if (Vector3.Dot(pos - to.transform.position, exitNormal) < radius + 0.02f) pos = exit + turn * (now - contact);

            // Velocity and rotation take the same turn as the position.
            ProjVel(pr) = turn * ProjVel(pr);
            pr.transform.rotation = turn * pr.transform.rotation;
            pr.transform.position = pos;
            // The game's next sweep starts at the exit rather than across the gap between portals.
            pr.lastPos = exit;
            PortalGrapple.Carried(pr, from, to);
            return true;
        }

        // Follows the ray through up to MaxHops portals, each leg starting just past the exit of the last one.
        internal static bool AimChain(Vector3 origin, Vector3 dir, float reach, LayerMask mask, string what, out Aim aim)
        {
            // Aim is filled in even on failure; hops stays 0 then.
            aim = new Aim { turn = Quaternion.identity, left = reach, dir = dir };
            Vector3 pos = origin, d = dir;
            Portal ignore = null;
            for (int hop = 0; hop < MaxHops; hop++)
            {
                Portal next; Vector3 point; float dist;
                // After the first hop the chain goes on only through the same entry portal, so
                // every hop repeats one pair. The exit just left is ignored on the next leg.
                if (!AimThrough(pos, d, aim.left, mask, what, out next, out point, out dist, ignore) || (hop > 0 && next != aim.from)) break;
                Portal other = next.Other;
                Quaternion turn = PortalMath.Turn(next, other);
                // Newer turns multiply on the left, as in PortalMath.Turn(from, to, n).
                aim.from = next; aim.to = other; aim.hops++; aim.left -= dist; aim.turn = turn * aim.turn;
                aim.point = PortalMath.Through(next, other, point);
                // The next leg starts 0.01 past the exit point.
                aim.dir = d = turn * d; pos = aim.point + d * 0.01f; ignore = other;
            }
            return aim.hops > 0;
        }

        internal struct Aim { public Portal from, to; public int hops; public Vector3 point, dir; public float left; public Quaternion turn; }

        // The open portal whose mouth holds the point: within `within` of its plane and inside its elliptical opening.
        internal static Portal OnFace(Vector3 point, float within)
        {
            for (int i = 0; i < 2; i++)
            {
                Portal pt = Portal.Open[i];
                if (pt == null) continue;
                Vector3 local = Quaternion.Inverse(pt.transform.rotation) * (point - pt.transform.position);
                if (local.z > within || local.z < -within) continue;
                float fx = local.x / pt.W, fy = local.y / pt.H;
                if (fx * fx + fy * fy < 1f) return pt;
            }
            return null;
        }

        // Whether the segment from a to b crosses the portal's plane from the front, inside its opening.
        internal static bool Crosses(Portal p, Vector3 a, Vector3 b, out Vector3 x)
        {
            x = default;
            Vector3 n = p.Normal, o = p.transform.position;
            float da = Vector3.Dot(a - o, n), db = Vector3.Dot(b - o, n);
            if (da <= 0f || db >= 0f) return false;            // no crossing, or the path begins behind the portal
            // Fraction along a to b where the plane lies: with da 2 and db -1, x lies two thirds
            // of the way along.
            x = Vector3.Lerp(a, b, da / (da - db));
            return OnFace(x, 0.05f) == p;
        }

        // The nearest portal the ray meets head on within reach, provided no solid other than the player lies before it.
        internal static bool AimThrough(Vector3 origin, Vector3 dir, float reach, LayerMask mask, string what, out Portal from, out Vector3 point, out float dist, Portal ignore = null)
        {
            from = null; point = default; dist = 0f;
            Portal hit = null;
            for (int i = 0; i < 2; i++)
            {
                Portal pt = Portal.Open[i];
                if (pt == null || pt.Other == null || pt == ignore) continue; // without a partner there is no exit
                Vector3 n = pt.Normal;
                float head = Vector3.Dot(dir, n), side = Vector3.Dot(origin - pt.transform.position, n);
                // Skips rays that run along or away from the front, and origins on or behind the
                // plane.
                if (head >= -0.01f || side <= 0f) continue;
                // Distance along dir to the plane: an origin 3 in front with head -0.5 gives 6.
                float d = side / -head;
                // Only the nearer of the two portals is kept.
                if (d > reach || (hit != null && d >= dist)) continue;
                Vector3 q = origin + dir * d;
                if (OnFace(q, 0.02f) != pt) continue;
                hit = pt; dist = d; point = q;
            }
            if (hit == null) return false;

            Transform self = ENT_Player.playerObject == null ? null : ENT_Player.playerObject.transform;
            // Stops 0.05 short of the portal so that the wall holding it does not count. The
            // player's own colliders are passed over.
            foreach (var r in Physics.RaycastAll(origin, dir, Mathf.Max(0f, dist - 0.05f), mask, QueryTriggerInteraction.Ignore))
            {
                if (self != null && r.collider.transform.IsChildOf(self)) continue;
                // Logs at most once a second.
                if (Time.time - lastAimLog > 1f)
                {
                    lastAimLog = Time.time;
                    PortalGunPlugin.Log.LogDebug($"Portal aim ({what}): {r.collider.name} in the way at {r.distance:F2} m (portal at {dist:F2} m)");
                }
                return false;
            }
            from = hit;
            return true;
        }
        private static float lastAimLog;

        private const int MaxHops = 5;

        private static readonly AccessTools.FieldRef<HandItem_Piton, RaycastHit> PitonHit= AccessTools.FieldRefAccess<HandItem_Piton, RaycastHit>("hit");
        private static readonly AccessTools.FieldRef<HandItem_Piton, Vector3> PitonLocal = AccessTools.FieldRefAccess<HandItem_Piton, Vector3>("hitLocal");

        // A piton aimed at a portal mouth is refused there and placed on what lies beyond the partner instead.
        private static void PitonRaycastPostfix(HandItem_Piton __instance, ref bool __result)
        {
            if (!__result) return;
            RaycastHit h = PitonHit(__instance);
            Portal first = OnFace(h.point, 0.15f);
            if (first == null || Vector3.Dot(h.normal, first.Normal) < 0.7f) return; // not facing out of the portal
            // The mouth itself is refused even when nothing usable is found beyond it.
            __result = false;

            Portal other = first.Other;
            if (other == null || Camera.main == null) return;
            Transform cam = Camera.main.transform;
            Quaternion turn = PortalMath.Turn(first, other);
            Vector3 start = PortalMath.Through(first, other, h.point) + other.Normal * 0.02f;
            // The camera's forward is turned, not the direction of the first hit.
            Vector3 dir = turn * cam.forward;
            // Placement reach left after the mouth: a reach of 3 with the mouth at 1 leaves 2.
            float left = __instance.placeDistance - h.distance;
            if (left <= 0f || !Physics.Raycast(start, dir, out RaycastHit h2, left, __instance.hitMask, QueryTriggerInteraction.Ignore)) return;
            if (OnFace(h2.point, 0.15f) != null) return; // landed on a portal mouth again
            if (!TagsAllow(__instance, h2.collider)) return;

            PitonHit(__instance) = h2;
            // Kept in the hit collider's local space, offset by placeOffset along the normal.
            PitonLocal(__instance) = h2.collider.transform.InverseTransformPoint(h2.point + h2.normal * __instance.placeOffset);
            __result = true;
        }

        /// <summary>
        /// Every placement tag is required and any block tag refuses. An untagged collider is
        /// accepted only when no tags are required.
        /// </summary>
        private static bool TagsAllow(HandItem_Piton piton, Collider c)
        {
            var ot = c.GetComponent<ObjectTagger>();
            bool required = piton.placementTags != null && piton.placementTags.Length > 0;
            if (ot == null) return !required;
            if (required) foreach (string t in piton.placementTags) if (!ot.HasTag(t)) return false;
            if (piton.blockTags != null) foreach (string t in piton.blockTags) if (ot.HasTag(t)) return false;
            return true;
        }
    }
}
