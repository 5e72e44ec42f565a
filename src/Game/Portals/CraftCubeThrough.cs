using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    // The craft cube (amalgamator) grabbing through a portal.
    //
    // HandItem_Crafter.Update finds targets with Physics.SphereCastAll and pulls what it holds
    // toward its aim point. The cast is extended through the portal pair, and each entity picked
    // up that way gets a grip mapping (the crossings on its path) so its position, velocity and
    // force are translated between the seen side and real space.
    internal static class CraftCubeThrough
    {
        private static ManualLogSource _log;
        private static AccessTools.FieldRef<HandItem_Crafter, List<GameEntity>> _picked;
        private static HandItem_Crafter _crafter;
        private static int _castN, _posN, _velN, _forceN, _tossN;

        public static bool Enabled = true;
        private static readonly Dictionary<GameEntity, Entry> Maps = new Dictionary<GameEntity, Entry>();
        // Grips found through portals by the last cast, adopted when the item is actually picked up.
        private static readonly Dictionary<GameEntity, GripMapping> Pending = new Dictionary<GameEntity, GripMapping>();
        /// <summary>
        /// These lists are reused across frames to avoid allocating on each call.
        /// </summary>
        private static readonly List<GameEntity> VanillaEnts = new List<GameEntity>();
        private static readonly List<RaycastHit> Extras = new List<RaycastHit>();
        private static readonly List<GameEntity> Scratch = new List<GameEntity>();
        private static readonly List<HandItem_Crafter> Crafters = new List<HandItem_Crafter>();
        /// <summary>
        /// M maps an entity's real position to the position seen through the portals, and Inv maps
        /// it back.
        /// </summary>
        private sealed class Entry
        {
            public GripMapping M;
            public GripMapping Inv;
        }

        public static void Install(ConfigFile cfg, Harmony harmony, ManualLogSource log)
        {
            _log = log;
            if (cfg != null)
                Enabled = cfg.Bind("Items", "CraftCubeThrough", true,
                    "The craft cube (amalgamator) picks up and holds items through portals.").Value;
            if (!Enabled) return;
            try
            {
                _picked = AccessTools.FieldRefAccess<HandItem_Crafter, List<GameEntity>>("pickedupEntities");
                MethodInfo update = AccessTools.DeclaredMethod(typeof(HandItem_Crafter), "Update", Type.EmptyTypes);
                MethodInfo tryDrop = AccessTools.DeclaredMethod(typeof(HandItem_Crafter), "OnTryDrop", Type.EmptyTypes);
                MethodInfo stop = AccessTools.DeclaredMethod(typeof(HandItem_Crafter), "StopUse", Type.EmptyTypes);
                if (_picked == null || update == null || tryDrop == null || stop == null)
                {
                    log.LogWarning("CraftCubeThrough: HandItem_Crafter members not found; disabled");
                    return;
                }
                harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(CraftCubeThrough), nameof(UpdatePrefix)),
                    transpiler: new HarmonyMethod(typeof(CraftCubeThrough), nameof(UpdateTranspiler)));
                // UpdateTranspiler runs inside the Patch call above, so these counters already
                // hold the counts for the patched Update when they are logged here.
                log.LogInfo($"CraftCubeThrough: patched Update: {_castN} SphereCastAll (expected 1), {_posN} entity position read(s) (expected 1), {_velN} linearVelocity set(s) (expected 1), {_forceN} SetForce call(s) (expected 1)");
                // A wrong count only warns; the patch stays in place, so a game update that adds
                // or removes one of these calls changes behaviour silently apart from this line.
                if (_castN != 1 || _posN != 1 || _velN != 1 || _forceN != 1)
                    log.LogWarning("CraftCubeThrough: an Update pattern count is off; held items may misbehave (turn Items/CraftCubeThrough off)");
                harmony.Patch(tryDrop, transpiler: new HarmonyMethod(typeof(CraftCubeThrough), nameof(TossTranspiler)));
                log.LogInfo($"CraftCubeThrough: patched OnTryDrop: {_tossN} linearVelocity set(s) (expected 1)");
                harmony.Patch(stop, postfix: new HarmonyMethod(typeof(CraftCubeThrough), nameof(StopPostfix)));
                // Transits move the held entities, so their grip mappings are updated with them.
                MethodInfo playerTransit = AccessTools.DeclaredMethod(typeof(PropHold), "OnPlayerTransit");
                if (playerTransit != null)
                    harmony.Patch(playerTransit, postfix: new HarmonyMethod(typeof(CraftCubeThrough), nameof(PlayerTransitPostfix)));
                else
                    log.LogWarning("CraftCubeThrough: PropHold.OnPlayerTransit not found; held items lose their mapping when the player transits");
                MethodInfo propTransit = AccessTools.DeclaredMethod(typeof(PropHold), "OnPropTransit");
                if (propTransit != null)
                    harmony.Patch(propTransit, postfix: new HarmonyMethod(typeof(CraftCubeThrough), nameof(PropTransitPostfix)));
                else
                    log.LogWarning("CraftCubeThrough: PropHold.OnPropTransit not found; props transiting while held keep a stale mapping");
                MethodInfo entityTransit = AccessTools.DeclaredMethod(typeof(EntityTransit), "Transit");
                if (entityTransit != null)
                    harmony.Patch(entityTransit, postfix: new HarmonyMethod(typeof(CraftCubeThrough), nameof(EntityTransitPostfix)));
                else
                    log.LogWarning("CraftCubeThrough: EntityTransit.Transit not found; non-prop entities transiting while held keep a stale mapping");
            }
            catch (Exception e) { log.LogWarning($"CraftCubeThrough: install failed ({e.Message})"); }
        }

        // Stores a grip mapping; an identity mapping removes the entry instead.
        private static void Set(GameEntity e, GripMapping m, string why)
        {
            // Identity grips are never stored. This keeps Maps.Count at zero when nothing crosses
            // a portal, and the hot paths test for that.
            if (m.IsIdentity())
            {
                if (Maps.Remove(e) && PortalTransit.DebugLog)
                    _log?.LogInfo($"CraftCubeThrough: {e.name} mapping cleared ({why})");
                return;
            }
            // The inverse is built once here, so per-frame velocity and force writes do not invert
            // the grip each call.
            Maps[e] = new Entry { M = m, Inv = m.Inverse() };
            if (PortalTransit.DebugLog)
                _log?.LogInfo($"CraftCubeThrough: {e.name} mapping set ({why})");
        }

        // Whether any live crafter still holds this entity.
        private static bool IsHeld(GameEntity e)
        {
            if (e == null || _picked == null) return false;
            for (int i = Crafters.Count - 1; i >= 0; i--)
            {
                HandItem_Crafter c = Crafters[i];
                // Destroyed crafters compare equal to null and are pruned. The loop runs backwards
                // so RemoveAt does not skip entries.
                if (c == null) { Crafters.RemoveAt(i); continue; }
                List<GameEntity> held = _picked(c);
                if (held != null && held.Contains(e)) return true;
            }
            return false;
        }

        // Current grip mapping (identity if none), for carrying it through a transit hop.
        private static GripMapping CurrentMapping(GameEntity e) => Maps.TryGetValue(e, out Entry m) ? m.M : GripMapping.Identity;

        // The player crossed: every mapped or held entity takes the crossing into its mapping.
        private static void PlayerTransitPostfix(PortalTransform t)
        {
            Scratch.Clear();
            // The keys are copied first because Set writes to Maps and would invalidate the
            // enumeration.
            foreach (GameEntity e in Maps.Keys) Scratch.Add(e);
            if (_picked != null)
                for (int i = Crafters.Count - 1; i >= 0; i--)
                {
                    HandItem_Crafter c = Crafters[i];
                    if (c == null) { Crafters.RemoveAt(i); continue; }
                    List<GameEntity> held = _picked(c);
                    if (held == null) continue;
                    foreach (GameEntity e in held)
                        if (e != null && !Scratch.Contains(e)) Scratch.Add(e);
                }
            foreach (GameEntity e in Scratch)
                if (e != null) Set(e, CurrentMapping(e).Then(t), "player transit");
        }
        // A prop hopped a portal; EntityTransit covers other entities.
        private static void PropTransitPostfix(CL_Prop prop, PortalFrame entry, PortalFrame exit) => EntityTransited(prop, entry, exit);
        private static void EntityTransitPostfix(EntityTransit.State s, PortalFrame entry, PortalFrame exit)
        {
            if (s != null) EntityTransited(s.Ent, entry, exit);
        }

        private static void EntityTransited(GameEntity e, PortalFrame entry, PortalFrame exit)
        {
            if (e == null || Crafters.Count == 0) return;
            bool mapped = Maps.ContainsKey(e);
            // An item held without a grip still gets one when it transits, so it stays where the
            // crafter sees it.
            if (!mapped && !IsHeld(e)) return;
            // The reverse crossing (exit to entry) is composed in, so the entity's new real
            // position still maps to the same seen position after its hop.
            Set(e, CurrentMapping(e).After(new PortalTransform(exit, entry)), mapped ? "entity transit" : "held item transited");
        }

        // The craft is over: forget the grips so the next use starts from a clean slate.
        private static void StopPostfix() { Maps.Clear(); Pending.Clear(); }

        // Records the crafter and drops the mappings of entities it no longer holds.
        public static void UpdatePrefix(HandItem_Crafter __instance)
        {
            // CastAll has no instance parameter and reads this field for the held list, which
            // relies on this prefix running before the cast in the same Update.
            _crafter = __instance;
            if (!Crafters.Contains(__instance)) Crafters.Add(__instance);
            // With no grips there is nothing to prune, and the held list is not read.
            if (Maps.Count == 0) return;
            List<GameEntity> held = _picked(__instance);
            Scratch.Clear();
            foreach (GameEntity e in Maps.Keys)
                if (e == null || !held.Contains(e)) Scratch.Add(e);
            // Removal happens after the loop because a Dictionary cannot change while its keys are
            // enumerated.
            foreach (GameEntity e in Scratch) Maps.Remove(e);
        }

        // Replacement for UnityEngine.Physics.SphereCastAll at the crafter's call: the vanilla hits
        // plus the entities reached only through the portal pair, whose grips are kept pending.
        public static RaycastHit[] CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
            => CastAllImpl(Physics.SphereCastAll(origin, radius, direction, maxDistance, layerMask), origin, radius, direction, maxDistance, layerMask);
        public static RaycastHit[] CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
            => CastAllImpl(Physics.SphereCastAll(origin, radius, direction, maxDistance, layerMask, qti), origin, radius, direction, maxDistance, layerMask);
        private static RaycastHit[] CastAllImpl(RaycastHit[] vanilla, Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            // Stale grips must not survive a cast that found nothing to grab.
            Pending.Clear();
            if (!Enabled) return vanilla;
            PortalPairCache.Refresh();
            float d = direction.magnitude;
            // A zero-length direction would divide by zero when normalized below.
            if (!PortalPairCache.Both || d < 1e-6f) return vanilla;
            List<GameEntity> held = _crafter != null && _picked != null ? _picked(_crafter) : null;
            VanillaEnts.Clear();
            for (int i = 0; i < vanilla.Length; i++)
            {
                Collider c = vanilla[i].collider;
                if (c == null) continue;
                GameEntity ent = c.GetComponentInParent<GameEntity>();
                if (ent != null) VanillaEnts.Add(ent);
            }
            // Re-cast from each front crossing of a portal, up to three crossings; each hit's
            // distance is shifted onto the original ray, and the entity's grip carries the
            // mapping for every crossing on its path.
            Extras.Clear();
            Vector3 rayOrigin = origin, rayDir = direction / d;
            float cur = maxDistance, off = 0f;
            GripMapping path = GripMapping.Identity;
            // No more than three crossings are followed along one cast.
            for (int hop = 0; hop < 3; hop++)
            {
                int best = -1;
                float bestT = 0f;
                for (int f = 0; f < 2; f++)
                {
                    PortalFrame frame = f == 0 ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                    PortalSize size = f == 0 ? PortalPairCache.SizeA : PortalPairCache.SizeB;
                    // Only front faces count, so a ray just leaving the exit portal cannot
                    // re-enter it from behind.
                    if (PortalRay.TryHitFront(rayOrigin.ToN(), rayDir.ToN(), cur, frame, size, out float t, 0f)
                        && (best < 0 || t < bestT))
                    { best = f; bestT = t; }
                }
                if (best < 0) break;
                PortalFrame entry = best == 0 ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                PortalFrame exit = best == 0 ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                PortalTransform xf = new PortalTransform(entry, exit);
                Vector3 hit = rayOrigin + rayDir * bestT;
                rayDir = xf.TransformDirection(rayDir.ToN()).ToU().normalized;
                // The 0.001 nudge keeps the re-cast from starting on the exit portal's surface.
                // off and cur include it so distances stay continuous along the ray.
                rayOrigin = xf.TransformPoint(hit.ToN()).ToU() + rayDir * 0.001f;
                off += bestT + 0.001f;
                cur -= bestT + 0.001f;
                path = path.Then(xf);
                if (cur <= 0f) break;
                RaycastHit[] extra = Physics.SphereCastAll(rayOrigin, radius, rayDir, cur, layerMask);
                for (int i = 0; i < extra.Length; i++)
                {
                    RaycastHit h = extra[i];
                    if (h.collider == null || ProjectileTransit.Skippable(h, radius)) continue;
                    GameEntity ent = h.collider.GetComponentInParent<GameEntity>();
                    // The vanilla cast wins on entities it already reaches.
                    if (ent == null || VanillaEnts.Contains(ent)) continue;
                    // Hops run in order along the ray, so the first and shortest path to an entity
                    // keeps its grip.
                    if (Pending.ContainsKey(ent)) continue;
                    // Entities the crafter already holds are not regripped.
                    if (held != null && held.Contains(ent)) continue;
                    // The path maps a seen point forward through each crossing to where the entity
                    // really is. The grip needs the reverse direction, real position back to where
                    // the crafter sees it along its original ray, so the inverse is stored.
                    Pending[ent] = path.Inverse();
                    // The hit distance is moved onto the original ray so the crafter ranks it
                    // against vanilla hits. With maxDistance 10 and a portal hit at 4, off becomes
                    // 4.001; a body 2 past the exit reports 6.001.
                    h.distance += off;
                    Extras.Add(h);
                }
            }
            // With no portal hits, the vanilla array is returned unchanged.
            if (Extras.Count == 0) return vanilla;
            RaycastHit[] result = new RaycastHit[vanilla.Length + Extras.Count];
            vanilla.CopyTo(result, 0);
            Extras.CopyTo(result, vanilla.Length);
            return result;
        }

        // Position the crafter sees for a component: the transform position mapped through its
        // grip, or the plain position if it has none.
        public static Vector3 SeenPosition(Component c)
        {
            Vector3 p = c.transform.position;
            // Only components that are themselves a GameEntity are looked up. Any other component
            // reads its plain position.
            if (!Enabled || !(c is GameEntity ge)) return p;
            if (!Maps.TryGetValue(ge, out Entry e))
            {
                // Picked up now: adopt the grip its portal cast reported.
                if (Pending.Count == 0 || !Pending.TryGetValue(ge, out GripMapping m)) return p;
                Pending.Remove(ge);
                Set(ge, m, "picked up through a portal");
                // Set drops identity grips instead of storing them, so the entry may still be
                // missing here.
                if (!Maps.TryGetValue(ge, out e)) return p;
            }
            return e.M.TransformPoint(p.ToN()).ToU();
        }
        // Velocity meant for a gripped body on its seen side, back into real space.
        private static Vector3 ToReal(GameEntity e, Vector3 v)
        {
            // Inv turns a seen-side direction back into real space.
            if (e != null && Maps.Count > 0 && Maps.TryGetValue(e, out Entry m)) v = m.Inv.TransformDirection(v.ToN()).ToU();
            return v;
        }
        public static void SetVelocity(Rigidbody rb, Vector3 v)
        {
            if (Maps.Count > 0 && rb != null && rb.TryGetComponent(out GameEntity e)) v = ToReal(e, v);
            rb.linearVelocity = v;
        }
        public static void SetForce(GameEntity e, Vector3 v) => e.SetForce(ToReal(e, v));

        // Update is rewired: the sphere cast also reaches through portals, the held entity's
        // position read goes through its grip, and the velocity and force writes are translated
        // back into real space.
        private static bool IsCall(CodeInstruction ins, string name, Type decl)
        {
            if (ins.opcode != OpCodes.Callvirt && ins.opcode != OpCodes.Call) return false;
            if (!(ins.operand is MethodInfo m) || m.Name != name) return false;
            // Inherited members are named via their declaring type, so that is what is matched.
            return decl.IsAssignableFrom(m.DeclaringType);
        }
        public static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            MethodInfo setForce = AccessTools.Method(typeof(CraftCubeThrough), nameof(SetForce));
            MethodInfo setVel = AccessTools.Method(typeof(CraftCubeThrough), nameof(SetVelocity));
            MethodInfo seenPos = AccessTools.Method(typeof(CraftCubeThrough), nameof(SeenPosition));
            // The counters are reset on each transpile so they reflect only the latest patch.
            _castN = _posN = _velN = _forceN = 0;
            var outList = new List<CodeInstruction>(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                CodeInstruction ins = list[i];
                // Collect the hits through portals alongside the vanilla ones.
                if (ins.opcode == OpCodes.Call && ins.operand is MethodInfo sm && sm.Name == "SphereCastAll"
                    && sm.DeclaringType == typeof(Physics))
                {
                    ParameterInfo[] pars = sm.GetParameters();
                    // The overload is picked by the exact parameter types. A SphereCastAll
                    // overload with no matching CastAll gives null and keeps the vanilla call.
                    MethodInfo repl = AccessTools.Method(typeof(CraftCubeThrough), nameof(CastAll),
                        Array.ConvertAll(pars, p => p.ParameterType));
                    if (repl != null && pars.Length >= 5)
                    {
                        // CastAll takes the same arguments in the same order, so swapping the call
                        // instruction leaves the stack as it was.
                        var cg = new CodeInstruction(OpCodes.Call, repl);
                        ins.MoveLabelsTo(cg);
                        outList.Add(cg);
                        _castN++;
                        continue;
                    }
                }
                // component.transform.position -> the position the crafter sees for it.
                if (IsCall(ins, "get_transform", typeof(Component)) && i + 1 < list.Count
                    && IsCall(list[i + 1], "get_position", typeof(Transform)))
                {
                    // The Component left on the stack by the pair becomes SeenPosition's argument.
                    // Labels from both instructions move over, so jumps to either one still land.
                    var p = new CodeInstruction(OpCodes.Call, seenPos);
                    ins.MoveLabelsTo(p);
                    list[i + 1].MoveLabelsTo(p);
                    outList.Add(p);
                    i++;
                    _posN++;
                    continue;
                }
                if (IsCall(ins, "set_linearVelocity", typeof(Rigidbody)))
                {
                    // A static method taking (rb, v) consumes the same stack as the instance
                    // setter.
                    var v = new CodeInstruction(OpCodes.Call, setVel);
                    ins.MoveLabelsTo(v);
                    outList.Add(v);
                    _velN++;
                    continue;
                }
                if (IsCall(ins, "SetForce", typeof(GameEntity)))
                {
                    // As with velocity, the entity and the value already on the stack become the
                    // arguments of the static replacement.
                    var f = new CodeInstruction(OpCodes.Call, setForce);
                    ins.MoveLabelsTo(f);
                    outList.Add(f);
                    _forceN++;
                    continue;
                }
                outList.Add(ins);
            }
            return outList;
        }
        // The throw velocity set in OnTryDrop is translated into real space the same way.
        public static IEnumerable<CodeInstruction> TossTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo setVel = AccessTools.Method(typeof(CraftCubeThrough), nameof(SetVelocity));
            _tossN = 0;
            foreach (CodeInstruction ins in instructions)
            {
                if (IsCall(ins, "set_linearVelocity", typeof(Rigidbody)))
                {
                    _tossN++;
                    var v = new CodeInstruction(OpCodes.Call, setVel);
                    ins.MoveLabelsTo(v);
                    yield return v;
                    continue;
                }
                yield return ins;
            }
        }
    }
}
