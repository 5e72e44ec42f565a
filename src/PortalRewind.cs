/*
 * Lets the rewind device's playback follow the player back through portals. Crossed pushes a Mark
 * onto a per-device stack each time the player passes a portal while not rewinding. The mark keeps
 * the last recorded spot before the trip and the rotation that undoes it. During rewind, the
 * FixedExecute prefix first drops marks whose spot has left the recording. When playback reaches a
 * mark's spot, it teleports the player back across and turns their view and velocity. HoleStep
 * then checks whether the step toward the next spot passes through a portal opening: if so it
 * makes that step itself and skips the game's, otherwise it leaves the step to the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    internal static class PortalRewind
    {
        /// <summary>
        /// One stack per device, newest mark last. A device's list is created on its first fixed
        /// step, so Crossed only marks devices that have already run at least once.
        /// </summary>
        private static readonly Dictionary<Item_Object_Rewind, List<Mark>> marks = new Dictionary<Item_Object_Rewind, List<Mark>>();
        private static readonly AccessTools.FieldRef<Item_Object_Rewind, bool> Rewinding = AccessTools.FieldRefAccess<Item_Object_Rewind, bool>("rewinding");
        private static readonly AccessTools.FieldRef<Item_Object_Rewind, float> Cooldown = AccessTools.FieldRefAccess<Item_Object_Rewind, float>("cooldown");
        private static readonly AccessTools.FieldRef<Item_Object_Rewind, float> Overcharge = AccessTools.FieldRefAccess<Item_Object_Rewind, float>("overcharge");
        private static readonly AccessTools.FieldRef<Item_Object_Rewind, float> RewindTime = AccessTools.FieldRefAccess<Item_Object_Rewind, float>("curRewindTime");
        /// <summary>
        /// The stream is read as a non-generic IList, so entries are plain objects, and the
        /// playback check compares them with == as references.
        /// </summary>
        private static readonly FieldInfo Stream = AccessTools.Field(typeof(Item_Object_Rewind), "timestream");
        /// <summary>
        /// Taken from the type of whichever entry Spot sees first, then reused for every later
        /// entry.
        /// </summary>
        private static FieldInfo spotPos;
        /// <summary>
        /// Time of the last blocked-step log, so that message is written at most once a second.
        /// </summary>
        private static float lastBlockLog;

        /// <summary>
        /// Recorded at the moment of a crossing. It holds the newest stream entry at that time, the
        /// rotation from the arrival portal's frame back to the departure portal's, and both
        /// portals with their poses so playback can check that they have not moved.
        /// </summary>
        private class Mark
        {
            public object lastBefore;
            public Quaternion back;
            public Portal from, to;
            public Vector3 fromPos, toPos;
            public Quaternion fromRot, toRot;
        }

        /// <summary>
        /// True only while p is still the open portal of its colour and lies within 0.05 units and
        /// 2 degrees of the recorded pose. A closed, replaced or moved portal fails.
        /// </summary>
        private static bool Same(Portal p, Vector3 pos, Quaternion rot)
        {
            return p != null && Portal.Open[p.colour] == p && Vector3.Distance(p.transform.position, pos) < 0.05f && Quaternion.Angle(p.transform.rotation, rot) < 2f;
        }

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Item_Object_Rewind), "FixedExecute"), prefix: new HarmonyMethod(typeof(PortalRewind), nameof(FixedPrefix)));
        }

        private static Vector3 Spot(object entry)
        {
            if (spotPos == null)
            {
                spotPos = AccessTools.Field(entry.GetType(), "pos");
            }
            return (Vector3)spotPos.GetValue(entry);
        }

        /// <summary>
        /// Returning true lets the game's FixedExecute run for this step; returning false skips it.
        /// </summary>
        private static bool FixedPrefix(Item_Object_Rewind __instance)
        {
            if (!marks.ContainsKey(__instance))
            {
                marks[__instance] = new List<Mark>();
            }
            List<Mark> stack = marks[__instance];
            System.Collections.IList ts = Stream.GetValue(__instance) as System.Collections.IList;
            if (ts == null || ts.Count == 0)
            {
                stack.Clear();
                return true;
            }
            // Marks whose spot has been dropped from the recording can never be reached by
            // playback, so they are pruned before anything else.
            stack.RemoveAll(m => !ts.Contains(m.lastBefore));
            if (!Rewinding(__instance) || Cooldown(__instance) > 0f)
            {
                return true;
            }
            ENT_Player p = ENT_Player.playerObject;
            if (p == null)
            {
                return true;
            }
            // Playback consumes the recording from its end, so when the top mark's spot is last,
            // the player is back at the moment of that crossing.
            if (stack.Count > 0 && stack[stack.Count - 1].lastBefore == ts[ts.Count - 1])
            {
                Mark m = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                if (!Same(m.from, m.fromPos, m.fromRot) || !Same(m.to, m.toPos, m.toRot))
                {
                    // A portal has moved or ended since the mark was made: the step it stood for is not that one, so the rest of the playback does not lead there.
                    ts.Clear();
                    stack.Clear();
                    PortalGunPlugin.Log.LogInfo("Portal: rewind stopped, a portal has moved since");
                    return true;
                }
                // The player is placed one unit below the recorded spot and turned by the mark's
                // back rotation, and the velocity is rotated by the same rotation.
                Vector3 g = Spot(m.lastBefore) - Vector3.up;
                PortalTravel.TurnedView(p, m.back, out float yaw, out float pitch);
                p.Teleport(g, Quaternion.Euler(0f, yaw, 0f), true);
                p.SetPlayerRotation(new Vector3(pitch, yaw, 0f));
                PortalRighting.ApplyNow(p);
                PlayerMotion.Vel(p) = m.back * PlayerMotion.Vel(p);
                PortalGunPlugin.Log.LogDebug("Portal: rewound back through a portal");
            }
            // Even after a jump back, HoleStep still runs this step toward the spot that is now
            // last.
            return HoleStep(__instance, ts, p);
        }

        /// <summary>
        /// Sweeps from the player toward the next spot. With no hit, or with any hit outside a
        /// portal opening, it returns true and the game's step handles the move. When every hit is
        /// inside an opening, it moves the player itself and keeps the device's bookkeeping:
        /// overcharge decays by one fixed step, rewind time grows by one, and the spot is removed.
        /// </summary>
        private static bool HoleStep(Item_Object_Rewind t, System.Collections.IList ts, ENT_Player p)
        {
            // With neither portal open there is no opening to pass, so the game's step runs.
            if (Portal.Open[0] == null && Portal.Open[1] == null)
            {
                return true;
            }
            // One unit below the spot, as in the trip back.
            Vector3 target = Spot(ts[ts.Count - 1]) - Vector3.up;
            Vector3 from = p.GetControllerPosition();
            Vector3 path = target - from;
            // Triggers are excluded for the sweep, and the global setting is restored right after
            // it.
            bool q = Physics.queriesHitTriggers;
            Physics.queriesHitTriggers = false;
            // The sphere is half the controller radius and the sweep reaches 0.3 units past the
            // target, using the device's own world mask.
            RaycastHit[] hits = Physics.SphereCastAll(from, p.cCon.radius * 0.5f, path.normalized, path.magnitude + 0.3f, t.rewindWorldMask);
            Physics.queriesHitTriggers = q;
            if (hits.Length == 0)
            {
                return true;
            }
            foreach (RaycastHit hit in hits)
            {
                if (!InHole(hit, from))
                {
                    if (Time.time - lastBlockLog > 1f)
                    {
                        lastBlockLog = Time.time;
                        marks.TryGetValue(t, out List<Mark> tripMarks);
                        PortalGunPlugin.Log.LogDebug($"Portal: rewind step blocked by {hit.collider.name} at {hit.point} (from {from} to {target}); trip marks {(tripMarks == null ? -1 : tripMarks.Count)}");
                    }
                    return true;
                }
            }
            Overcharge(t) = Mathf.Max(Overcharge(t) - Time.fixedDeltaTime, 0f);
            p.ClearGrapple();
            // The rate passed to MoveTo is 14 divided by 1 plus the decayed overcharge, so an
            // overcharge of 1 gives 7.
            p.MoveTo(target, Time.fixedDeltaTime, 14f / (1f + Overcharge(t)));
            RewindTime(t) += Time.fixedDeltaTime;
            ts.RemoveAt(ts.Count - 1);
            return false;
        }

        /// <summary>
        /// A hit counts as part of an opening in two cases: it is on a portal object, or it is on a
        /// wall in an open, linked portal's surface list and its point falls inside an ellipse
        /// around that portal.
        /// </summary>
        private static bool InHole(RaycastHit h, Vector3 castFrom)
        {
            if (h.collider.GetComponentInParent<Portal>() != null)
            {
                return true;
            }
            // A hole face on a wall the sweep starts inside gives a zero-distance hit at a point off the face's plane, and the point alone rejects the step; the device holds still there.
            Vector3 point = h.distance <= 0f ? castFrom : h.point;
            for (int i = 0; i < 2; i++)
            {
                Portal w = Portal.Open[i];
                if (w == null || w.Other == null || !w.surface.Contains(h.collider))
                {
                    continue;
                }
                // In the portal's local frame, z runs along its facing; points from 2.5 behind to
                // 0.6 in front are kept.
                Vector3 l = Quaternion.Inverse(w.transform.rotation) * (point - w.transform.position);
                if (l.z > 0.6f || l.z < -2.5f)
                {
                    continue;
                }
                // The ellipse's half-axes are W and H plus 0.65. With W 1 and H 1.5, a point at
                // local x 1.2, y 1.0 gives u about 0.73 and v about 0.47, a sum of squares near
                // 0.75, so it is inside.
                float u = l.x / (w.W + 0.35f + 0.3f);
                float v = l.y / (w.H + 0.35f + 0.3f);
                if (u * u + v * v < 1f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called on each crossing. back maps the destination portal's frame onto the departure
        /// portal's.
        /// </summary>
        internal static void Crossed(Portal from, Portal to)
        {
            Quaternion back = PortalMath.Turn(to, from);
            foreach (KeyValuePair<Item_Object_Rewind, List<Mark>> pair in marks)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                System.Collections.IList ts = Stream.GetValue(pair.Key) as System.Collections.IList;
                if (ts == null || ts.Count == 0)
                {
                    continue;
                }
                // While rewinding, crossing back through the pair in the top mark means the player
                // has already returned across. Spots after the mark's are cut so playback resumes
                // from it, and the mark is dropped so FixedPrefix does not jump a second time.
                // With 6 spots and the mark at index 2, i is 3 and spots 5, 4 and 3 go. If the
                // mark's spot is gone, IndexOf gives -1 and the stream is emptied.
                if (Rewinding(pair.Key))
                {
                    List<Mark> stack = pair.Value;
                    if (stack.Count > 0)
                    {
                        Mark m = stack[stack.Count - 1];
                        if (m.from == to && m.to == from)
                        {
                            int i = ts.IndexOf(m.lastBefore) + 1;
                            while (ts.Count > i)
                            {
                                ts.RemoveAt(ts.Count - 1);
                            }
                            stack.RemoveAt(stack.Count - 1);
                        }
                    }
                    continue;
                }
                PortalGunPlugin.Log.LogDebug($"Portal: trip marked on a timepiece's recording ({ts.Count} spots)");
                // The newest spot at the moment of crossing becomes the mark's anchor for
                // playback.
                pair.Value.Add(new Mark
                {
                    lastBefore = ts[ts.Count - 1],
                    back = back,
                    from = from,
                    to = to,
                    fromPos = from.transform.position,
                    fromRot = from.transform.rotation,
                    toPos = to.transform.position,
                    toRot = to.transform.rotation
                });
            }
        }
    }
}
