using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PortalGun.Core;

namespace PortalGun.Game.Portals;

// Holding a prop straight across a portal. The grab itself resolves through the
// portal (PortalGrabThrough), but base GrabPropUpdate derives the hold from the
// camera as the player sees it. While such a grab is active the update runs from
// a mirrored view: ENT_Player.camTransform reads return a proxy camera posed
// through the inverse of the prop's grip mapping, the player's transform reads
// return a player proxy posed the same way, and forces the update applies to the
// player are mapped back through the grip mapping. Held-prop position reads in
// ENT_Player.Movement see the prop through its mapping as well. The mirror
// unwinds as soon as the update returns.
internal static class PropHold
{
    public static bool Enabled = true;
    public static bool DebugLog = true;

    static ManualLogSource _log;

    // Per-prop grip mappings installed while the prop is held through a portal.
    static readonly Dictionary<CL_Prop, GripMapping> _maps = [];
    static readonly List<CL_Prop> _scratch = [];

    // State of the GrabPropUpdate pass running right now; see TransformOf
    static bool _curActive;
    static GripMapping _curM;
    static Transform _realCam;

    // Proxies returned to GrabPropUpdate's camera and player transform reads
    // under the mirror.
    static Transform _camProxy, _playerProxy;

    static FieldInfo _camField;
    static readonly MethodInfo GetTransform = AccessTools.PropertyGetter(typeof(Component), "transform");
    static readonly MethodInfo AddForce = AccessTools.Method(typeof(ENT_Player), "AddForce", [typeof(Vector3), typeof(string)]);
    static int _camN, _trN, _forceN;

    static int _movementMatches;

    public static bool HasMaps => _maps.Count > 0;

    public static void Install(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        _camField = AccessTools.Field(typeof(ENT_Player), "camTransform");
        var grabUpdate = AccessTools.DeclaredMethod(typeof(ENT_Player), "GrabPropUpdate", [typeof(int)]);
        if (grabUpdate == null || _camField == null)
        {
            log.LogWarning("PropHold: ENT_Player.GrabPropUpdate(int) or camTransform not found; holding props through portals disabled");
            return;
        }
        try
        {
            harmony.Patch(grabUpdate,
                prefix: new HarmonyMethod(typeof(PropHold).GetMethod(nameof(UpdatePrefix))),
                postfix: new HarmonyMethod(typeof(PropHold).GetMethod(nameof(UpdatePostfix))),
                transpiler: new HarmonyMethod(typeof(PropHold).GetMethod(nameof(UpdateTranspiler))));
            log.LogInfo($"PropHold: patched GrabPropUpdate: {_camN} camTransform read(s), {_trN} get_transform call(s), {_forceN} AddForce call(s)");
            if (_camN == 0 || _trN == 0 || _forceN == 0)
                log.LogWarning("PropHold: a GrabPropUpdate pattern matched nothing; mapped holds will misbehave (turn Props/HoldThrough off)");
        }
        catch (Exception e)
        {
            log.LogWarning($"PropHold: patching GrabPropUpdate failed ({e.Message})");
            // Without the mirrored update a mapping would hold the prop wrongly. Stopping here
            // means the Interact postfix is never installed, so no mapping is ever recorded.
            return;
        }
        var move = AccessTools.DeclaredMethod(typeof(ENT_Player), "Movement", Type.EmptyTypes);
        if (move != null)
        {
            try
            {
                harmony.Patch(move, transpiler: new HarmonyMethod(typeof(PropHold).GetMethod(nameof(MovementTranspiler))));
                log.LogInfo($"PropHold: patched ENT_Player.Movement: {_movementMatches} held-prop position read(s) mapped (expected 2)");
                if (_movementMatches == 0) log.LogWarning("PropHold: no held-prop position read matched in Movement; the close-range push stays unmapped");
            }
            catch (Exception e) { log.LogWarning($"PropHold: patching Movement failed ({e.Message})"); }
        }
        else log.LogWarning("PropHold: ENT_Player.Movement not found; the close-range push stays unmapped");
        var interact = AccessTools.DeclaredMethod(typeof(CL_Prop), "Interact", [typeof(Clickable.InteractionInfo)]);
        if (interact != null)
        {
            try
            {
                harmony.Patch(interact,
                    postfix: new HarmonyMethod(typeof(PropHold).GetMethod(nameof(InteractPostfix))));
                log.LogInfo("PropHold: patched CL_Prop.Interact");
            }
            catch (Exception e)
            {
                log.LogWarning($"PropHold: patching CL_Prop.Interact failed ({e.Message}); props cannot be grabbed through portals");
            }
        }
        else log.LogWarning("PropHold: CL_Prop.Interact not found; props cannot be grabbed through portals");
        var stop = AccessTools.DeclaredMethod(typeof(ENT_Player), "StopInteraction",
            [typeof(int), typeof(string), typeof(bool)]);
        if (stop != null)
        {
            try
            {
                harmony.Patch(stop,
                    postfix: new HarmonyMethod(typeof(PropHold).GetMethod(nameof(StopInteractionPostfix))));
            }
            catch (Exception e)
            {
                log.LogWarning($"PropHold: patching StopInteraction failed ({e.Message})");
            }
        }
    }

    public static bool IsHeld(ENT_Player player, CL_Prop prop)
    {
        if (player == null || player.hands == null || prop == null) return false;
        foreach (var h in player.hands)
            if (h != null && h.grabTarget == prop) return true;
        return false;
    }

    public static bool TryGet(CL_Prop prop, out GripMapping m) => _maps.TryGetValue(prop, out m);

    static void Set(CL_Prop prop, GripMapping m, string why)
    {
        if (m.IsIdentity())
        {
            if (_maps.Remove(prop) && DebugLog) _log?.LogInfo($"PropHold: {prop.name} mapping cleared ({why})");
            return;
        }
        _maps[prop] = m;
        if (DebugLog) _log?.LogInfo($"PropHold: {prop.name} mapping set ({why})");
    }

    // A player passing through a portal while holding props: chain the transit
    // into each held prop's mapping.
    public static void OnPlayerTransit(ENT_Player player, PortalTransform t)
    {
        if (!Enabled || player == null || player.hands == null) return;
        var seen = new HashSet<CL_Prop>();
        foreach (var h in player.hands)
        {
            var p = h?.grabTarget;
            // A prop held in two hands gets the transit chained once, not twice.
            if (p == null || !seen.Add(p)) continue;
            var cur = _maps.TryGetValue(p, out var m) ? m : GripMapping.Identity;
            // Player transits go after the current mapping; a prop's own transit goes before it.
            // The composition isn't commutative, so swapping Then and After breaks chained
            // crossings.
            Set(p, cur.Then(t), "player transit");
        }
    }

    // A held prop that crosses a portal on its own keeps being held: chain the
    // reverse transit in ahead of its mapping.
    public static void OnPropTransit(ENT_Player player, CL_Prop prop, PortalFrame entry, PortalFrame exit)
    {
        if (!Enabled) return;
        if (prop == null || !IsHeld(player, prop)) return;
        var cur = _maps.TryGetValue(prop, out var m) ? m : GripMapping.Identity;
        // Exit and entry are swapped: the reverse of the prop's crossing.
        Set(prop, cur.After(new PortalTransform(exit, entry)), "prop transit");
    }

    public static void Cleanup(ENT_Player player)
    {
        if (_maps.Count == 0) return;
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        _scratch.Clear();
        foreach (var k in _maps.Keys)
            if (k == null || !IsHeld(player, k)) _scratch.Add(k);
        foreach (var k in _scratch)
        {
            _maps.Remove(k);
            if (DebugLog) _log?.LogInfo($"PropHold: {(k != null ? k.name : "(destroyed prop)")} mapping cleared (no longer held)");
        }
    }

    // Drops every mapping and lets go of the props that carried one.
    public static void ReleaseAll(string why)
    {
        if (_maps.Count == 0) return;
        var player = ENT_Player.playerObject;
        // Keys are copied before the clear. The clear comes before StopInteraction, so the Cleanup
        // its postfix triggers finds nothing to do.
        var props = new List<CL_Prop>(_maps.Keys);
        _maps.Clear();
        // Ends any mirror in progress at once.
        _curActive = false;
        if (player != null && player.hands != null)
            foreach (var h in player.hands)
                if (h != null && h.grabTarget != null && props.Contains(h.grabTarget))
                    try { player.StopInteraction(h.id, "", true); }
                    catch (Exception e) { _log?.LogWarning($"PropHold: StopInteraction failed ({e.Message})"); }
        if (DebugLog) _log?.LogInfo($"PropHold: released mapped props ({why})");
    }

    // A grab that resolved through a portal carries that mapping from the first
    // update on; a direct grab of a mapped prop clears it. Other hands still
    // holding the prop under a different mapping let go of it.
    public static void InteractPostfix(CL_Prop __instance, Clickable.InteractionInfo info)
    {
        if (!Enabled) return;
        if (info.hand == null || __instance == null) return;
        try
        {
            bool through = PortalGrabThrough.TryGetRecordUnder(info.hand, __instance.transform, out var t);
            // A direct grab of a prop with no mapping changes nothing.
            if (!through && !_maps.ContainsKey(__instance)) return;
            var m = through ? GripMapping.Identity.Then(t) : GripMapping.Identity;
            var cur = _maps.TryGetValue(__instance, out var existing) ? existing : GripMapping.Identity;
            var player = ENT_Player.playerObject;
            // Hands holding the prop under a mapping within 0.001 keep it. A prop carries a single
            // mapping, so other hands let go.
            if (!cur.Matches(m, 0.001f) && player != null && player.hands != null)
                foreach (var h in player.hands)
                    if (h != null && !ReferenceEquals(h, info.hand) && h.grabTarget == __instance)
                        player.StopInteraction(h.id, "", true);
            // Set runs after the loop. Each StopInteraction there runs Cleanup, which could
            // otherwise drop the mapping just made.
            Set(__instance, m, through ? "grabbed through a portal" : "grabbed directly");
        }
        catch (Exception e)
        {
            _log?.LogWarning($"PropHold: grab bookkeeping failed ({e.Message})");
        }
    }

    // Sweep the mappings of props no longer held whenever an interaction stops.
    public static void StopInteractionPostfix(ENT_Player __instance)
    {
        try { Cleanup(__instance); }
        catch (Exception e) { _log?.LogWarning($"PropHold: cleanup failed ({e.Message})"); }
    }

    // Hold the prop through its mapping: pose the camera and player proxies
    // through the inverse mapping so GrabPropUpdate runs from the mirrored view.
    public static void UpdatePrefix(ENT_Player __instance, int hand)
    {
        // Reset before any early return. Harmony skips the postfix when the original throws, so a
        // mirror left on by a failed pass would otherwise leak into the next hand's update.
        _curActive = false;
        if (!Enabled || _maps.Count == 0) return;
        // The uint cast rejects negative and too-large hand indexes in one compare.
        if (__instance.hands == null || (uint)hand >= (uint)__instance.hands.Length) return;
        var g = __instance.hands[hand].grabTarget;
        if (g == null || !_maps.TryGetValue(g, out var m)) return;
        var cam = __instance.camTransform;
        if (cam == null) return;
        EnsureProxies();
        // Posing through the inverse lets GrabPropUpdate, which builds the hold from camera and
        // player, place the prop in the prop's own frame.
        var inv = m.Inverse();
        Pose(_camProxy, cam, inv);
        Pose(_playerProxy, __instance.transform, inv);
        _curM = m;
        _realCam = cam;
        _curActive = true;
    }

    static void Pose(Transform proxy, Transform real, GripMapping inv)
    {
        proxy.SetPositionAndRotation(NumericsConvert.ToU(inv.TransformPoint(NumericsConvert.ToN(real.position))), NumericsConvert.ToU(inv.TransformRotation(NumericsConvert.ToN(real.rotation))));
        // Proxies have no parent, so local scale equals world scale here.
        proxy.localScale = real.lossyScale;
    }

    static void EnsureProxies()
    {
        if (_camProxy == null) _camProxy = MakeProxy("PortalGun_PropHoldCam");
        if (_playerProxy == null) _playerProxy = MakeProxy("PortalGun_PropHoldPlayer");
    }

    static Transform MakeProxy(string name)
    {
        // HideAndDontSave with DontDestroyOnLoad keeps the proxies across scene loads.
        // EnsureProxies still rebuilds them if Unity destroyed them, since == null is true for
        // destroyed objects.
        var go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go.transform;
    }

    // The mirror unwinds as soon as the update returns.
    public static void UpdatePostfix() => _curActive = false;

    // Which camera transform a caller sees; only the held prop's passes get the
    // view-side proxy.
    public static Transform ProxyCam(Transform t) => _curActive && ReferenceEquals(t, _realCam) ? _camProxy : t;

    // The player's transform while a held prop's mapped GrabPropUpdate runs is
    // the player proxy; every other component gets its real transform.
    public static Transform TransformOf(Component c) => _curActive && c is ENT_Player ? _playerProxy : c.transform;

    // Forces the update applies to the player were computed in the mirrored
    // frame; map them back through the grip mapping before applying.
    public static void AddForceMapped(ENT_Player p, Vector3 v, string source)
    {
        // Forces are directions, so only rotation and scale of the mapping apply, never its
        // translation.
        if (_curActive) v = NumericsConvert.ToU(_curM.TransformDirection(NumericsConvert.ToN(v)));
        ((GameEntity)p).AddForce(v, source);
    }

    // Held-prop position reads in Movement see the prop where its mapping puts it.
    public static Vector3 SeenPosition(Transform t)
    {
        var p = t.position;
        if (!Enabled || _maps.Count == 0) return p;
        // GetComponentInParent lets a child transform of the prop resolve to the prop's mapping.
        var prop = t.GetComponentInParent<CL_Prop>();
        if (prop != null && _maps.TryGetValue(prop, out var m)) return NumericsConvert.ToU(m.TransformPoint(NumericsConvert.ToN(p)));
        return p;
    }

    // Maps a point on a held prop through that prop's grip mapping.
    public static Vector3 MapAnchor(Transform tr, Vector3 p)
    {
        if (_maps.Count == 0 || tr == null) return p;
        var prop = tr.GetComponentInParent<CL_Prop>();
        if (prop != null && _maps.TryGetValue(prop, out var m)) return NumericsConvert.ToU(m.TransformPoint(NumericsConvert.ToN(p)));
        return p;
    }

    static bool IsGetTransform(CodeInstruction ins)
    {
        if (ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
            if (ins.operand is MethodInfo mi && mi.Name == "get_transform" && typeof(Component).IsAssignableFrom(mi.DeclaringType)) return true;
        return false;
    }

    static bool IsAddForce(CodeInstruction ins)
    {
        if (ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
            if (ins.operand is MethodInfo mi && AddForce != null && mi.Name == AddForce.Name
                && mi.DeclaringType.IsAssignableFrom(typeof(ENT_Player)))
            {
                var ps = mi.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(Vector3) && ps[1].ParameterType == typeof(string)) return true;
            }
        return false;
    }

    // GrabPropUpdate: field reads of ENT_Player.camTransform go through ProxyCam,
    // get_transform calls through TransformOf and AddForce calls through
    // AddForceMapped.
    public static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var mCam = AccessTools.Method(typeof(PropHold), nameof(ProxyCam));
        var mTr = AccessTools.Method(typeof(PropHold), nameof(TransformOf));
        var mForce = AccessTools.Method(typeof(PropHold), nameof(AddForceMapped));
        // Harmony reruns transpilers whenever the method is patched again, so the counters restart
        // rather than accumulate.
        _forceN = _trN = _camN = 0;
        foreach (var ins in instructions)
        {
            if (ins.opcode == OpCodes.Ldfld && ins.operand is FieldInfo f && f == _camField)
            {
                // The original field load stays. ProxyCam then takes that Transform off the stack
                // and leaves a Transform back, so the stack shape is unchanged.
                yield return ins;
                _camN++;
                yield return new CodeInstruction(OpCodes.Call, mCam);
            }
            else if (IsGetTransform(ins))
            {
                _trN++;
                // The instance already on the stack becomes TransformOf's argument. Labels move so
                // branches into this call still land on it. Non-player components keep their real
                // transform.
                var c = new CodeInstruction(OpCodes.Call, mTr);
                ins.MoveLabelsTo(c);
                yield return c;
            }
            else if (IsAddForce(ins))
            {
                _forceN++;
                // The instance call's stack (player, Vector3, string) lines up with
                // AddForceMapped's parameters, so the call is swapped in place.
                var c = new CodeInstruction(OpCodes.Call, mForce);
                ins.MoveLabelsTo(c);
                yield return c;
            }
            else yield return ins;
        }
    }

    // Movement(): reads of a hand's grabTarget.transform.position go through
    // SeenPosition.
    public static IEnumerable<CodeInstruction> MovementTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var field = AccessTools.Field(typeof(ENT_Player.Hand), "grabTarget");
        var mPos = AccessTools.Method(typeof(PropHold), nameof(SeenPosition));
        var list = new List<CodeInstruction>(instructions);
        int hits = 0;
        for (int i = 0; i < list.Count; i++)
        {
            var ins = list[i];
            if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                && ins.operand is MethodInfo mi && mi.Name == "get_position"
                && mi.DeclaringType == typeof(Transform)
                && i >= 2 && IsGetTransform(list[i - 1]) && list[i - 2].opcode == OpCodes.Ldfld
                && list[i - 2].operand is FieldInfo f && f == field)
            {
                var c = new CodeInstruction(OpCodes.Call, mPos);
                ins.MoveLabelsTo(c);
                list[i] = c;
                hits++;
            }
        }
        // Install reads this after Patch returns, since Harmony runs the transpiler during Patch.
        _movementMatches = hits;
        return list;
    }
}
