/*
 * Makes creatures see and follow the player through an open pair of portals, and carries creatures
 * across. Two PortalImage objects, one per colour, are placed each physics step and each frame
 * where the player appears to someone looking into that portal. The CanSeeTarget prefix judges an
 * image target by casting through its portal to the real player. The GetTargetEntity postfix
 * returns the player for an image target. Every quarter second Retarget switches a creature
 * between the player and an image, depending on which it can see, and PassCreatures moves
 * creatures that walk into a portal out of the other one.
 */
using System.Collections.Generic;
using System.Reflection;
using DarkMachine.AI;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    public class PortalSight : MonoBehaviour
    {
        /// <summary>
        /// The index matches Portal.Open and the image's colour. Awake fills it, so Awake must have
        /// run before PlaceImages or Retarget reads it.
        /// </summary>
        internal static readonly PortalImage[] Images = new PortalImage[2];
        private static readonly FieldInfo MemoryTime = AccessTools.Field(typeof(AISightComponent), "memoryTime");
        private static readonly FieldInfo LastSeen = AccessTools.Field(typeof(AISightComponent), "lastSeenPosition");
        private static readonly MethodInfo GetSightTarget = AccessTools.Method(typeof(AISightComponent), "GetSightTarget");
        private static readonly FieldInfo SightHistory = AccessTools.Field(typeof(AISightComponent), "sightHistory");
        private static readonly FieldInfo BugTarget = AccessTools.Field(typeof(DEN_Bloodbug), "bloodbugTarget");

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(AISightComponent), "CanSeeTarget", new[] { typeof(Vector3), typeof(Transform), typeof(float), typeof(Transform), typeof(bool), typeof(bool) }), prefix: new HarmonyMethod(typeof(PortalSight), nameof(CanSeePrefix)));
            h.Patch(AccessTools.Method(typeof(AIGameEntity), "GetTargetEntity"), postfix: new HarmonyMethod(typeof(PortalSight), nameof(TargetEntityPostfix)));
        }

        /// <summary>
        /// When the game finds no entity for a target that carries a PortalImage, the player is
        /// returned, so code that uses the target entity acts on the player.
        /// </summary>
        private static void TargetEntityPostfix(AIGameEntity __instance, ref GameEntity __result)
        {
            if (__result == null && __instance.target != null && __instance.target.GetComponent<PortalImage>() != null)
            {
                __result = ENT_Player.playerObject;
            }
        }

        private void Awake()
        {
            for (int i = 0; i < 2; i++)
            {
                GameObject go = new GameObject(i == 0 ? "PortalImage_Blue" : "PortalImage_Yellow");
                // Kept across scene loads, so the two images are made once for this component's
                // life.
                DontDestroyOnLoad(go);
                Images[i] = go.AddComponent<PortalImage>();
                Images[i].colour = i;
            }
        }

        /// <summary>
        /// Image i belongs to portal i. It sits at the player's position carried from the partner
        /// portal into portal i, turned the same way. Its portal is set to null when there is no
        /// player or portal i has no partner.
        /// </summary>
        private static void PlaceImages()
        {
            ENT_Player p = ENT_Player.playerObject;
            for (int i = 0; i < 2; i++)
            {
                Portal mine = Portal.Open[i];
                bool active = p != null && mine != null && mine.Other != null;
                Images[i].portal = active ? mine : null;
                if (active)
                {
                    Portal o = mine.Other;
                    Images[i].transform.SetPositionAndRotation(PortalMath.Through(o, mine, p.transform.position), PortalMath.Turn(o, mine) * p.transform.rotation);
                }
            }
        }

        /// <summary>
        /// True when a ray from the eye through near's opening, continued out of the far portal,
        /// first hits the player. c is where the player appears behind near. df must be positive,
        /// meaning the eye is in front of near, and dc negative, meaning the image is behind it. a
        /// is where the eye-to-c segment crosses near's plane: with df 3 and dc -1, a lies three
        /// quarters of the way from the eye to c.
        /// </summary>
        internal static bool SeesThrough(Vector3 eye, Portal near, float range, LayerMask mask)
        {
            ENT_Player p = ENT_Player.playerObject;
            if (p == null || near == null || near.Other == null)
            {
                return false;
            }
            Portal far = near.Other;
            Vector3 c = PortalMath.Through(far, near, p.transform.position);
            if (Vector3.Distance(eye, c) > range)
            {
                return false;
            }
            Vector3 n = near.Normal;
            Vector3 o = near.transform.position;
            float df = Vector3.Dot(eye - o, n);
            float dc = Vector3.Dot(c - o, n);
            if (df <= 0f || dc >= 0f)
            {
                return false;
            }
            Vector3 a = Vector3.Lerp(eye, c, df / (df - dc));
            // The crossing point must fall on near's opening, not just anywhere on its plane.
            if (PortalPass.OnFace(a, 0.05f) != near)
            {
                return false;
            }
            Vector3 d = (c - eye).normalized;
            float da = Vector3.Distance(eye, a);
            // The ray stops 0.05 short of the face, so the wall around the opening does not count
            // as a blocker.
            if (Physics.Raycast(eye, d, da - 0.05f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The ray continues from the matching point on the far portal, lifted 0.02 off its
            // face, in the turned direction. Its length is the unused range plus 0.5.
            Vector3 castFrom = PortalMath.Through(near, far, a) + far.Normal * 0.02f;
            Vector3 castD = PortalMath.Turn(near, far) * d;
            if (!Physics.Raycast(castFrom, castD, out RaycastHit h, range - da + 0.5f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            return h.collider.transform == p.transform || h.collider.GetComponentInParent<ENT_Player>() == p;
        }

        /// <summary>
        /// The straight-line counterpart: the player must be within range, and the first solid hit
        /// must belong to the player.
        /// </summary>
        private static bool SeesDirect(Vector3 eye, float range, LayerMask mask)
        {
            ENT_Player p = ENT_Player.playerObject;
            if (p == null)
            {
                return false;
            }
            Vector3 d = p.transform.position - eye;
            if (d.magnitude > range)
            {
                return false;
            }
            return Physics.Raycast(eye, d, out RaycastHit hit, range, mask, QueryTriggerInteraction.Ignore) && (hit.collider.transform == p.transform || hit.collider.GetComponentInParent<ENT_Player>() == p);
        }

        // Replaces the check only where the target is a portal's copy, in which case the test is whether the eye can see the player through that portal, recorded and timed the same way the game's own sight works.
        private static bool CanSeePrefix(AISightComponent __instance, Vector3 origin, Transform target, float dist, bool checkMemory, ref bool __result)
        {
            // Null targets and anything that is not an image go to the game's own check. For an
            // image, the prefix sets the result itself and returns false, so the original is
            // skipped.
            if (target == null)
            {
                return true;
            }
            PortalImage img = target.GetComponent<PortalImage>();
            if (img == null)
            {
                return true;
            }
            __result = false;
            if (CL_GameManager.noTarget || !__instance.active || img.portal == null)
            {
                return false;
            }
            // Outside the vision cone, only memory can keep the target.
            if (__instance.useVisionCone && !__instance.IsPositionInVisionCone(target.position))
            {
                __result = checkMemory && __instance.CanRemember();
                return false;
            }
            // The history dictionary is created when still null, before GetSightTarget is called
            // for the image.
            if (SightHistory.GetValue(__instance) == null)
            {
                SightHistory.SetValue(__instance, new Dictionary<Transform, AISightComponent.SightTarget>());
            }
            AISightComponent.SightTarget h = (AISightComponent.SightTarget)GetSightTarget.Invoke(__instance, new object[] { target });
            float lengthFactor = Vector3.Distance(origin, target.position) / dist;
            // With spotTime zero, sight is immediate. Otherwise the image must have been seen for
            // spotTime scaled by its share of the range, and seen again within twice spotTime.
            // With spotTime 1, dist 20 and the image 10 away, half a second of sight is needed.
            bool timed = __instance.spotTime == 0f || (h.GetTimeSinceFirstSeen() >= __instance.spotTime * lengthFactor && h.GetTimeSinceLastSeen() < __instance.spotTime * 2f);
            ENT_Player p = ENT_Player.playerObject;
            float reach = dist;
            if (p != null)
            {
                // The player's visibility shortens the reach by the blend: visibility 0.5 with a
                // blend of 1 halves it.
                reach *= Mathf.Lerp(1f, p.GetVisibility(), __instance.visibilityBlend * (__instance.CanRemember() ? __instance.rememberVisibilityBlendMult : 1f));
            }
            bool see = SeesThrough(origin, img.portal, reach, __instance.sightMask);
            if (see)
            {
                // The last-seen position stored is the image's, and memory is renewed only once
                // the timing is met.
                LastSeen.SetValue(__instance, target.position);
                if (timed)
                {
                    MemoryTime.SetValue(__instance, Time.time + __instance.memoryLength);
                }
            }
            else
            {
                // When the player is not seen, memory alone keeps the target, and only if memory
                // is enabled and checking it was asked for.
                see = __instance.useMemory && checkMemory && __instance.CanRemember();
            }
            // This step's result is recorded in the history either way, and the timing test reads
            // that history on the next call.
            h.UpdateTarget(see);
            __result = see && timed;
            return false;
        }

        /// <summary>
        /// Refreshed once a second and reused by each retarget pass in between.
        /// </summary>
        private readonly List<AIGameEntity> creatures = new List<AIGameEntity>();
        /// <summary>
        /// lastPos and lastPosTime hold each creature's position at its last step inside a portal
        /// box and when that was; together they give its speed along the normal. passCooldown holds
        /// the time of its last pass.
        /// </summary>
        private readonly Dictionary<AIGameEntity, Vector3> lastPos = new Dictionary<AIGameEntity, Vector3>();
        private readonly Dictionary<AIGameEntity, float> passCooldown = new Dictionary<AIGameEntity, float>();
        private readonly Dictionary<AIGameEntity, float> lastPosTime = new Dictionary<AIGameEntity, float>();
        /// <summary>
        /// OverlapBoxNonAlloc returns at most 64 colliders per portal per step.
        /// </summary>
        private readonly Collider[] overlap = new Collider[64];
        private float nextFind;
        private float nextRetarget;

        /// <summary>
        /// Images are placed again after the frame's updates, so they track the player between
        /// physics steps.
        /// </summary>
        private void LateUpdate()
        {
            PlaceImages();
        }

        private void FixedUpdate()
        {
            PlaceImages();
            ENT_Player p = ENT_Player.playerObject;
            bool both = Portal.Open[0] != null && Portal.Open[1] != null;
            if (Time.time >= nextFind)
            {
                nextFind = Time.time + 1f;
                creatures.Clear();
                creatures.AddRange(FindObjectsByType<AIGameEntity>(FindObjectsSortMode.None));
            }
            // Retargeting runs every 0.25 seconds for living creatures; both tells it whether the
            // pair is open.
            if (Time.time >= nextRetarget && p != null)
            {
                nextRetarget = Time.time + 0.25f;
                foreach (AIGameEntity ai in creatures)
                {
                    if (ai != null && !ai.dead)
                    {
                        Retarget(ai, p, both);
                    }
                }
            }
            // Creatures are passed in both directions, and only while both portals are open.
            if (both)
            {
                PassCreatures(Portal.Open[0], Portal.Open[1]);
            }
            if (both)
            {
                PassCreatures(Portal.Open[1], Portal.Open[0]);
            }
        }

        /// <summary>
        /// Only creatures that target nothing, the player or an image are changed; any other target
        /// is left alone. want starts as the current target and ends as the player, an image, or
        /// unchanged.
        /// </summary>
        private static void Retarget(AIGameEntity ai, ENT_Player pl, bool open)
        {
            if (ai is DEN_Barnacle || ai.sight == null || ai.sight.eyeObject == null)
            {
                return;
            }
            AITargetComponent tgt = ai.targetComponent;
            // A bloodbug keeps its target in its own object, which is read and written through its
            // transform, entity and tagger fields instead of the target component.
            object bb = ai is DEN_Bloodbug ? BugTarget?.GetValue(ai) : null;
            FieldInfo bbTr = bb?.GetType().GetField("transform");
            Transform cur = bb != null ? bbTr.GetValue(bb) as Transform : tgt != null ? tgt.target?.targetTransform : null;
            bool isImg = cur != null && cur.GetComponent<PortalImage>() != null;
            if (cur != null && cur != pl.transform && !isImg)
            {
                return;
            }
            Vector3 eye = ai.sight.eyeObject.position;
            float range = ai.sight.sightDistance;
            if (ai is DEN_Bloodbug bug)
            {
                range = bug.sightDistance;
            }
            Transform want = cur;
            ObjectTagger owner = default;
            // If the pair is not open, an image target falls back to the player. If the creature
            // can see the player directly, an image target also goes back to the player, and a
            // player target stays.
            if (!open)
            {
                if (isImg)
                {
                    want = pl.transform;
                }
            }
            else if (SeesDirect(eye, range, ai.sight.sightMask))
            {
                if (isImg)
                {
                    want = pl.transform;
                }
            }
            else
            {
                // Otherwise the first portal the creature can see the player through makes that
                // portal's image the target. If there is none, want stays as it was.
                for (int h = 0; h < 2; h++)
                {
                    if (Images[h].portal != null && SeesThrough(eye, Images[h].portal, range, ai.sight.sightMask))
                    {
                        want = Images[h].transform;
                        break;
                    }
                }
                // A creature with no target only picks up an image if the player passes its target
                // component's scan tags and carries none of its ignore tags.
                if (cur == null && want != null && bb == null && tgt != null && (!ObjectTagger.TagCheck(pl.gameObject, tgt.targetScanTags, out owner) || owner.HasTagInList(tgt.targetIgnoreTags)))
                {
                    want = null;
                }
            }
            if (want == cur || want == null)
            {
                return;
            }
            if (bb != null)
            {
                bbTr.SetValue(bb, want);
                bb.GetType().GetField("entity")?.SetValue(bb, pl);
                bb.GetType().GetField("tagger")?.SetValue(bb, pl.GetTagger());
                return;
            }
            if (tgt != null)
            {
                // With no target yet, the component is pointed at the player first, so tgt.target
                // is set before its transform is replaced with want.
                if (cur == null)
                {
                    tgt.SetTarget(pl.transform);
                }
                tgt.target.targetTransform = want;
            }
            // ai.target follows only if it was empty or matched the old target.
            if (ai.target == null || ai.target == cur)
            {
                ai.target = want;
            }
        }

        /// <summary>
        /// Moves creatures that are entering from to the matching place at to. The box has
        /// half-extents W and H across the face and reaches 1.5 units out from it. Turrets,
        /// barnacles, dead creatures and non-kinematic rigid bodies are skipped.
        /// </summary>
        private void PassCreatures(Portal from, Portal to)
        {
            Vector3 n = from.Normal;
            int num = Physics.OverlapBoxNonAlloc(from.transform.position + n * 0.75f, new Vector3(from.W, from.H, 0.75f), overlap, from.transform.rotation, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < num; i++)
            {
                AIGameEntity ai = overlap[i].GetComponentInParent<AIGameEntity>();
                if (ai == null || ai.dead || ai is DEN_Barnacle || ai is DEN_Turret || ai is DEN_GantryTurret)
                {
                    continue;
                }
                Rigidbody rb = ai.GetComponent<Rigidbody>();
                if (rb != null && !rb.isKinematic)
                {
                    continue;
                }
                // After a pass the creature is ignored for 0.3 seconds. This also stops a second
                // collider of the same creature from passing it again in the same step.
                if (passCooldown.TryGetValue(ai, out float last) && Time.time - last < 0.3f)
                {
                    continue;
                }
                Vector3 pos = ai.transform.position;
                // A missing sample, or one older than one and a half fixed steps, counts as no
                // movement, so a creature is never passed on its first step inside the box.
                if (!lastPos.TryGetValue(ai, out Vector3 prevPos) || !lastPosTime.TryGetValue(ai, out float seenAt) || Time.time - seenAt > Time.fixedDeltaTime * 1.5f)
                {
                    prevPos = pos;
                }
                lastPos[ai] = pos;
                lastPosTime[ai] = Time.time;
                // vel is the speed along the normal and is negative toward the face; at least 0.3
                // units per second toward it is needed. With a fixed step of 0.02 and 0.01 moved
                // inward, vel is -0.5.
                float vel = Vector3.Dot(pos - prevPos, n) / Time.fixedDeltaTime;
                if (vel > -0.3f)
                {
                    continue;
                }
                Bounds bnds = overlap[i].bounds;
                // behind is the collider's half-size along the normal, so the test uses its
                // nearest side. That side must be within 0.2 plus one and a half steps of travel
                // from the portal, which is 0.215 for vel -0.5 at a step of 0.02.
                float behind = Vector3.Dot(new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z)), bnds.extents);
                if (Vector3.Dot(bnds.center - from.transform.position, n) - behind > 0.2f - vel * Time.fixedDeltaTime * 1.5f)
                {
                    continue;
                }
                // The collider's center, projected onto the portal plane, must lie on from's
                // opening.
                if (PortalPass.OnFace(from.transform.position + Vector3.ProjectOnPlane(bnds.center - from.transform.position, n), 0.05f) != from)
                {
                    continue;
                }
                Quaternion rot = PortalMath.Turn(from, to);
                Vector3 m = to.Normal;
                Vector3 absNormal = new Vector3(Mathf.Abs(m.x), Mathf.Abs(m.y), Mathf.Abs(m.z));
                // The collider's center is carried through and pushed out along to's normal until
                // its near side clears by 0.05. An extent of 0.5 with the center 0.2 out gives
                // half 0.55 and a push of 0.35. The creature's pivot keeps its turned offset from
                // that center.
                Vector3 np = PortalMath.Through(from, to, bnds.center);
                float up = Vector3.Dot(np - to.transform.position, m);
                float half = Vector3.Dot(absNormal, bnds.extents) + 0.05f;
                if (up < half)
                {
                    np += m * (half - up);
                }
                ai.transform.position = np + rot * (pos - bnds.center);
                ai.transform.rotation = rot * ai.transform.rotation;
                if (rb != null)
                {
                    rb.position = ai.transform.position;
                    rb.rotation = ai.transform.rotation;
                }
                passCooldown[ai] = Time.time;
                // The new position is stored, so the jump is not read as velocity on the next
                // step.
                lastPos[ai] = ai.transform.position;
                PortalGunPlugin.Log.LogDebug("Portal: " + ai.name + " went " + (from.colour == 0 ? "blue>yellow" : "yellow>blue"));
            }
        }
    }

    // One per portal; stands in for the player as seen through the portal of the same colour.
    public class PortalImage : MonoBehaviour
    {
        public Portal portal;
        public int colour;
    }
}
