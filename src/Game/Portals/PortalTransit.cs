/*
 * Carries the player between portals A and B during the physics step, either by a swept test of
 * the body centre crossing a portal plane (walk-through mode) or by a contact or gap check
 * followed by a teleport (legacy mode). Harmony patches feed it: the Movement transpiler stamps
 * the intended velocity, the controller-hit postfix buffers this step's contacts, and the
 * FixedUpdate postfix runs the tick. That state is shared through static fields stamped with
 * Time.fixedTime, so a value from an earlier step is ignored. Execute performs every transit and
 * then rewrites the player's private velocity and position fields and notifies the other portal
 * subsystems.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using PortalGun.Game.Audio;
using UnityEngine;
using Vec3 = System.Numerics.Vector3;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Moves the player through a portal pair. Patches ENT_Player.FixedUpdate (transit
    /// tick), ENT_Player.OnControllerColliderHit (contact collection) and
    /// ENT_Player.Movement (captures the intended velocity before the controller moves).
    /// </summary>
    public static class PortalTransit
    {
        /// <summary>
        /// Time.time before which legacy transit is skipped; Execute sets it to now plus Cooldown,
        /// and only the legacy path reads it.
        /// </summary>
        static float _nextAllowed;
        /// <summary>
        /// Shared log throttle: near-miss traces push it 0.5 s ahead and LogTouching pushes it 1 s
        /// ahead.
        /// </summary>
        static float _nextDiag;
        static ManualLogSource _log;
        /// <summary>
        /// Set before the lookups run, so a field that fails to resolve stays null and the lookup
        /// is not retried.
        /// </summary>
        static bool _fieldsResolved;
        /// <summary>
        /// Accessors to private ENT_Player fields; any of them may be null, and each use checks for
        /// that.
        /// </summary>
        static AccessTools.FieldRef<ENT_Player, Vector3> _vel;
        static AccessTools.FieldRef<ENT_Player, Vector3> _lastVel;
        static AccessTools.FieldRef<ENT_Player, Vector3> _corrected;
        static AccessTools.FieldRef<ENT_Player, Vector3> _lastPos;
        static AccessTools.FieldRef<ENT_Player, Vector3> _lastFixedPos;

        /// <summary>Master switch. Off: no transit, tunnels released.</summary>
        public static bool Enabled = true;
        /// <summary>
        /// Walk-through mode (default on): crossing a portal plane moves the body through.
        /// Off uses the contact/gap teleport transit.
        /// </summary>
        public static bool WalkThrough = true;
        /// <summary>
        /// Seconds after any Execute during which legacy transit cannot fire again.
        /// </summary>
        public static float Cooldown = 0.15f;

        /// <summary>
        /// Legacy (teleport) transit: gap allowance of the gap trigger, widened by the
        /// controller's skin width.
        /// </summary>
        public static float ContactEpsilon = 0.05f;
        /// <summary>Legacy (teleport) transit only: forward clearance at the exit base.</summary>
        public static float ExitClearance = 0.05f;
        /// <summary>
        /// Gates only the near-miss and floor-touch traces; the transit and patch logs ignore it.
        /// </summary>
        public static bool DebugLog = true;
        /// <summary>
        /// Plane tolerance for a controller hit to count as a contact on the portal.
        /// </summary>
        public static float ContactPlaneTol = 0.25f;

        // Controller contacts of the current fixed step, collected by ControllerHitPostfix.
        const int MaxHits = 16;
        /// <summary>
        /// Collider, point and normal arrays run in parallel, so entry i in each describes the same
        /// contact.
        /// </summary>
        static readonly Collider[] _hitColliders = new Collider[MaxHits];
        /// <summary>
        /// Time.fixedTime of the step the buffer holds; -1 until the first hit arrives.
        /// </summary>
        static float _hitTime = -1;
        static readonly Vector3[] _hitPoints = new Vector3[MaxHits];
        static readonly Vector3[] _hitNormals = new Vector3[MaxHits];
        /// <summary>
        /// Count of valid buffer entries, never above MaxHits.
        /// </summary>
        static int _hitCount;
        /// <summary>
        /// True only when the hit postfix was installed; legacy Tick then uses the contact trigger
        /// instead of the gap epsilon.
        /// </summary>
        static bool _hitHooked;

        /// <summary>
        /// FixedUpdate is required: without it the method returns before the other two patches are
        /// attempted. The hit postfix and the Movement transpiler are optional, and each has a
        /// fallback.
        /// </summary>
        public static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            // DeclaredMethod matches only a method declared on ENT_Player itself, not an inherited
            // one.
            var fixedUpdate = AccessTools.DeclaredMethod(typeof(ENT_Player), "FixedUpdate", System.Type.EmptyTypes);
            if (fixedUpdate == null)
            {
                log.LogWarning("PortalTransit: ENT_Player.FixedUpdate() not found; transit disabled");
                return;
            }
            harmony.Patch(fixedUpdate, postfix: new HarmonyMethod(typeof(PortalTransit), nameof(FixedUpdatePostfix)));
            log.LogInfo("PortalTransit: patched ENT_Player.FixedUpdate");

            // If this lookup or patch fails, _hitHooked stays false and legacy transit falls back
            // to the gap test.
            var controllerHit = AccessTools.DeclaredMethod(typeof(ENT_Player), "OnControllerColliderHit",
                new[] { typeof(ControllerColliderHit) });
            if (controllerHit == null)
            {
                log.LogWarning("PortalTransit: ENT_Player.OnControllerColliderHit not found; using the gap trigger");
            }
            else
            {
                try
                {
                    harmony.Patch(controllerHit, postfix: new HarmonyMethod(typeof(PortalTransit), nameof(ControllerHitPostfix)));
                    _hitHooked = true;
                    log.LogInfo("PortalTransit: patched ENT_Player.OnControllerColliderHit (contact trigger)");
                }
                catch (System.Exception e)
                {
                    log.LogWarning("PortalTransit: hit patch failed, using the gap trigger (" + e.Message + ")");
                }
            }

            // Without the transpiler, _capturedTime never equals the current fixed time, so every
            // reader uses the post-tick vel field.
            var movement = AccessTools.DeclaredMethod(typeof(ENT_Player), "Movement", System.Type.EmptyTypes);
            if (movement == null)
            {
                log.LogWarning("PortalTransit: ENT_Player.Movement() not found; using post-tick velocity");
                return;
            }
            try
            {
                harmony.Patch(movement, transpiler: new HarmonyMethod(typeof(PortalTransit), nameof(MovementTranspiler)));
                log.LogInfo("PortalTransit: patched ENT_Player.Movement");
            }
            catch (System.Exception e)
            {
                log.LogWarning("PortalTransit: Movement transpiler failed, using post-tick velocity (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Runs once per contact while the controller moves. The buffer is cleared lazily: three
        /// hits at fixedTime 1.00 fill slots 0–2, and the first hit at 1.02 resets the count to 0
        /// before it is stored.
        /// </summary>
        public static void ControllerHitPostfix(ControllerColliderHit hit)
        {
            if (hit == null) return;
            // The probe sees every hit, including those dropped once the buffer is full.
            MeasurementProbe.OnControllerHit(hit);
            float now = Time.fixedTime;
            if (now != _hitTime)
            {
                _hitTime = now;
                _hitCount = 0;
            }
            // Hits beyond the sixteenth in one step are discarded.
            if (_hitCount >= MaxHits) return;
            _hitPoints[_hitCount] = hit.point;
            _hitNormals[_hitCount] = hit.normal;
            _hitColliders[_hitCount] = hit.collider;
            _hitCount++;
        }

        /// <summary>
        /// Builds the collider description used only in log lines.
        /// </summary>
        static string ColliderInfo(Collider c) => c == null ? "null"
            : c.name + "(" + c.GetType().Name + ", layer " + LayerMask.LayerToName(c.gameObject.layer) + ")";

        // Contact trigger: cos of the 30 deg max tilt between hit normal and portal normal.
        public static readonly float CosMaxNormal = Mathf.Cos(30f * Mathf.Deg2Rad);

        // Velocity captured by the Movement transpiler right before CharacterController.Move,
        // stamped with the fixed time it was taken at.
        static float _capturedTime = -1f;
        /// <summary>
        /// Raw vel value (game units, not m/s) as it stood just before Move.
        /// </summary>
        static Vector3 _capturedVel;

        /// <summary>
        /// Called from inside the instrumented Movement. The stamp lets Tick, TickWalk and
        /// WalkTransit use this value only during the same fixed step.
        /// </summary>
        public static void CaptureIntendedVelocity(ENT_Player player)
        {
            ResolveFields();
            // If vel cannot be resolved, nothing is captured and the stamp keeps its old value.
            if (_vel == null) return;
            _capturedVel = _vel(player);
            _capturedTime = Time.fixedTime;
        }

        /// <summary>
        /// Instruments ENT_Player.Movement: inserts a CaptureIntendedVelocity(this) call
        /// just before each CharacterController.Move call (stack neutral).
        /// </summary>
        public static IEnumerable<CodeInstruction> MovementTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Only the Move(Vector3) overload is matched.
            var move = AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move),
                new[] { typeof(Vector3) });
            var capture = AccessTools.Method(typeof(PortalTransit), nameof(CaptureIntendedVelocity));
            int hits = 0;
            var list = new List<CodeInstruction>();
            foreach (var instr in instructions)
            {
                // Both call opcodes are accepted, and the operand must be exactly the Move method.
                if (move != null
                    && (instr.opcode == OpCodes.Callvirt || instr.opcode == OpCodes.Call)
                    && instr.operand is MethodInfo m && m == move)
                {
                    hits++;
                    // Move's own arguments are already on the stack. The inserted ldarg.0 pushes
                    // the player, and the void call consumes it, so the stack is unchanged when
                    // Move executes.
                    var ld = new CodeInstruction(OpCodes.Ldarg_0);
                    instr.MoveLabelsTo(ld); // jumps to the Move call now land on the capture
                    list.Add(ld);
                    list.Add(new CodeInstruction(OpCodes.Call, capture));
                }
                list.Add(instr);
            }
            // A count other than one is only reported; every matched call site is instrumented.
            if (hits == 0)
                _log?.LogWarning("PortalTransit: CharacterController.Move not found in Movement(); using post-tick velocity");
            else
                _log?.LogInfo($"PortalTransit: Movement transpiler instrumented {hits} Move call(s) (expected 1)");
            return list;
        }

        /// <summary>
        /// Returns null instead of throwing when the field is missing or has another type.
        /// </summary>
        static AccessTools.FieldRef<ENT_Player, Vector3> Field(string name)
        {
            try { return AccessTools.FieldRefAccess<ENT_Player, Vector3>(name); }
            catch (System.Exception e) { _log?.LogWarning($"PortalTransit: ENT_Player.{name} not found, skipping ({e.GetType().Name})"); return null; }
        }

        /// <summary>
        /// Lazy one-time resolution; safe to call on every entry point.
        /// </summary>
        static void ResolveFields()
        {
            if (_fieldsResolved) return;
            _fieldsResolved = true;
            _vel = Field("vel");
            _lastVel = Field("lastVel");
            _corrected = Field("correctedVelocity");
            _lastPos = Field("lastPlayerPosition");
            _lastFixedPos = Field("lastFixedPlayerPosition");
        }

        // Each job runs in its own try/catch so one failure doesn't stop the other.
        public static void FixedUpdatePostfix(ENT_Player __instance)
        {
            // Grip cleanup runs before the transit tick on every fixed step.
            try { PortalGrip.Cleanup(__instance); }
            catch (System.Exception e) { _log?.LogError($"PortalGrip cleanup failed: {e}"); }
            try { Tick(__instance); }
            catch (System.Exception e) { _log?.LogError($"PortalTransit tick failed: {e}"); }
        }

        /// <summary>
        /// Any missing prerequisite (disabled, no controller or camera, incomplete or inactive
        /// portal pair) calls Reset, which releases the tunnels and walk history. Otherwise the
        /// tick dispatches to walk-through or legacy mode.
        /// </summary>
        static void Tick(ENT_Player player)
        {
            if (!Enabled || player == null || player.cCon == null || player.camTransform == null)
            {
                Reset();
                return;
            }

            // Both portals must be placed, and both views must be active in the hierarchy.
            if (!PortalManager.TryGet(PortalId.A, out var fa, out var sa, out var va)
                || !PortalManager.TryGet(PortalId.B, out var fb, out var sb, out var vb)
                || va == null || vb == null || !va.gameObject.activeInHierarchy || !vb.gameObject.activeInHierarchy)
            {
                Reset();
                return;
            }

            ResolveFields();
            // Without the vel field, the tick returns and leaves the tunnels as they are.
            if (_vel == null) return;

            if (WalkThrough)
            {
                TickWalk(player, fa, sa, va, fb, sb, vb);
                return;
            }

            // Legacy mode calls Reset on every tick, so tunnels and the walk history never persist
            // in this mode.
            Reset();
            if (Time.time < _nextAllowed) return;

            var cc = player.cCon;
            Vector3 centerU = player.transform.TransformPoint(cc.center);
            float halfH = cc.height * 0.5f;
            float radius = cc.radius;

            // Prefers the pre-Move velocity from this step and otherwise uses the current vel
            // field.
            Vector3 vU = Mathf.Approximately(_capturedTime, Time.fixedTime) ? _capturedVel : _vel(player);
            var centre = centerU.ToN();
            var v = vU.ToN();

            // hits stamped on an earlier fixed step are stale
            if (_hitTime != Time.fixedTime) _hitCount = 0;

            // Pass 0 enters A and exits B; pass 1 is the reverse. A is tested first, and the first
            // portal that triggers transits.
            for (int idx = 0; idx < 2; idx++)
            {
                var entry = idx == 0 ? fa : fb;
                var esize = idx == 0 ? sa : sb;
                var exit = idx == 0 ? fb : fa;
                var xsize = idx == 0 ? sb : sa;
                // For example, an epsilon of 0.05 with a skin of 0.08 gives a 0.13 window.
                float eps = ContactEpsilon + cc.skinWidth; // CC skin widens the catch window

                var meas = TransitDetector.Evaluate(entry, esize, centre, v, halfH, radius);
                bool hit;
                string trace = "";
                TransitResult res;
                // The contact trigger needs at least one buffered hit on this portal and must also
                // pass the centre and velocity test on the measurement.
                if (_hitHooked) // real contact: the engine's own hits, on this portal
                {
                    bool contact = false;
                    for (int i = 0; i < _hitCount; i++)
                        if (TransitDetector.ContactOnPortal(entry, esize,
                            _hitPoints[i].ToN(), _hitNormals[i].ToN(), ContactPlaneTol, CosMaxNormal))
                            contact = true;
                    hit = contact && TransitDetector.CentreAndVelocityOk(meas);
                    if (!hit && DebugLog)
                    {
                        trace = _hitCount == 0 ? " hits=0"
                            : $" hits={_hitCount} first[{TransitDetector.MeasureContact(entry, _hitPoints[0].ToN(), _hitNormals[0].ToN())} on {ColliderInfo(_hitColliders[0])}]";
                        trace += $" contact={contact}";
                    }
                }
                else hit = TransitDetector.ShouldTransit(meas, eps);
                if (!hit)
                {
                    // near-miss trace, at most every 0.5 s
                    if (DebugLog && meas.Gap < 0.5f && Mathf.Abs(meas.X) < meas.HalfX + 0.5f && Mathf.Abs(meas.Y) < meas.HalfY + 0.5f && Time.time >= _nextDiag)
                    {
                        _nextDiag = Time.time + 0.5f;
                        _log?.LogInfo($"Transit near miss {(idx == 0 ? "A" : "B")}: {meas} eps={eps:F3} h={cc.height:F2} r={radius:F2}{trace}");
                    }
                    continue;
                }

                // The solver maps the centre, velocity and camera forward through the pair, using
                // ExitClearance in front of the exit.
                res = TransitSolver.Exit(entry, exit, xsize, centre, v,
                    player.camTransform.forward.ToN(), halfH, radius, ExitClearance);
                Execute(player, centerU, res, idx == 0 ? "A->B" : "B->A", vU.magnitude, new PortalTransform(entry, exit));
                return; // one transit per tick
            }
        }

        // Releases the tunnels and the walk history, and resets the camera transit.
        static void Reset() { PortalTunnel.ReleaseAll(); _hasPrev = false; PortalCameraTransit.Reset(); }

        // --- walk/noclip mode ------------------------------------------------------

        // Centre at the previous fixed step, for the swept crossing test.
        static Vector3 _prevCentre;
        /// <summary>
        /// False after Reset. The next walk tick then uses the current centre as the previous one,
        /// so the swept test gets a zero-length segment.
        /// </summary>
        static bool _hasPrev;

        // How far behind the plane the tunnel zone reaches.
        public const float TunnelDepth = 0.6f;

        // Tunnel keep depth while the camera transit is active.
        public const float KeepDepth = 1.2f;

        // Depth handed to KeepInFront when an active tunnel rescues a body from behind
        // its plane.
        public const float RescueDepth = 4.0f;

        // Sideways correction speed (m/s) of the wall slide.
        public const float FunnelSpeed = 4f;
        /// <summary>
        /// For example, a vel of 0.02 corresponds to 3.5 m/s.
        /// </summary>
        const float VelToMetersPerSecond = 175f; // ENT_Player.vel times this is m/s

        // Steers and snaps the player into floor portals.
        public static bool FloorFunnel = true;

        // Nudges the body sideways to stay within a wall portal's width while walking in.
        public static bool WallSlide = false;

        // Floor funnel: steering and snap parameters for PortalFunnel.
        public static float FloorFunnelHeight = 2.44f;
        public static float FloorFunnelGimmeDot = 0.9f;
        public static float FloorFunnelCaptureMargin = 0.6f;
        public static float FloorFunnelMaxAccel = 15f;
        public static float SnapThreshold = 0.19f;

        /// <summary>
        /// Runs in this order: first the crossing decision (delegated to the camera transit while
        /// it is active), then per-portal tunnel upkeep, then the floor funnel or wall slide. The
        /// previous centre is updated before anything can move the body.
        /// </summary>
        static void TickWalk(ENT_Player player, PortalFrame fa, PortalSize sa, PortalView va,
            PortalFrame fb, PortalSize sb, PortalView vb)
        {
            var cc = player.cCon;
            Vector3 scale = player.transform.lossyScale;
            // The radius is scaled by the larger horizontal scale; for example, 0.5 at scale (1.2,
            // 1, 0.8) gives 0.6.
            float radius = cc.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            Vector3 centerU = player.transform.TransformPoint(cc.center);
            Vector3 vU = Mathf.Approximately(_capturedTime, Time.fixedTime) ? _capturedVel : _vel(player);
            var centre = centerU.ToN();
            var prev = _hasPrev ? _prevCentre.ToN() : centre;
            _prevCentre = centerU;
            _hasPrev = true;

            // While the camera transit is active, its FixedTick replaces the crossing test; a true
            // result ends this tick before tunnel upkeep.
            if (PortalCameraTransit.Active)
            {
                if (PortalCameraTransit.FixedTick(player, fa, sa, fb, sb)) return;
            }
            else
            {
                for (int idx = 0; idx < 2; idx++)
                {
                    var frame = idx == 0 ? fa : fb;
                    var size = idx == 0 ? sa : sb;
                    if (!TransitDetector.Crossed(frame, size, prev, centre)) continue;
                    // A return through the portal just exited can be refused. If the guard can
                    // hold the body, it is clamped back in front of the plane and the other portal
                    // is still checked.
                    if (PortalGrip.IgnoreReturn(idx, frame, VelocityMps(player))
                        && PortalGuard.CanHold(frame, size, centre, PortalGrip.GuardMargin, 1f))
                    {
                        ClampBodyInFront(player, frame, size);
                        continue;
                    }
                    // WalkTransit sets up both tunnels itself, so tunnel upkeep is skipped for
                    // this step.
                    WalkTransit(player, idx == 0);
                    return;
                }
            }

            for (int idx = 0; idx < 2; idx++)
            {
                var frame = idx == 0 ? fa : fb;
                var size = idx == 0 ? sa : sb;
                var view = idx == 0 ? va : vb;
                var tunnel = PortalTunnel.Of(idx == 0 ? PortalId.A : PortalId.B);
                // A tunnel bound to a different view (for example after the portal was replaced)
                // is dropped before it is re-evaluated.
                if (tunnel.Active && tunnel.View != view) tunnel.Deactivate("");

                // Local coordinates: depth is along Forward (positive in front of the plane), and
                // x and y are along Right and Up.
                Vector3 rel = centerU - frame.Position.ToU();
                float depth = Vector3.Dot(rel, frame.Forward.ToU());
                float x = Vector3.Dot(rel, frame.Right.ToU());
                float y = Vector3.Dot(rel, frame.Up.ToU());
                // Approaching means the velocity has a component against Forward, i.e. toward the
                // plane from the front.
                bool approaching = Vector3.Dot(vU, -frame.Forward.ToU()) > 0f;
                float keep = PortalCameraTransit.Active ? KeepDepth : TunnelDepth;
                float support = TransitDetector.Support(frame.Forward, cc.height * Mathf.Abs(scale.y) * 0.5f, radius);
                // Wall means the normal is less than about 44° from horizontal.
                bool wall = Mathf.Abs(frame.Forward.Y) < 0.7f;
                float lip = wall && PortalTunnel.WallLips ? PortalTunnel.WallLipDepth : 0f;
                // Non-wall portals pad both axes by 0.75·radius; for example, a radius of 0.4
                // gives (0.3, 0.3). Wall portals pad x by the larger of that and the lip, and pad
                // y by the lip alone.
                var pad = new System.Numerics.Vector2(Mathf.Max(0.75f * radius, lip), wall ? lip : 0.75f * radius);
                // Near is a looser band than the tunnel zone. It keeps an already active tunnel
                // alive until the body clearly leaves, which prevents flicker at the edge.
                bool near = depth < support + cc.skinWidth + 0.05f && depth > -keep
                    && Mathf.Abs(x) < size.Width * 0.5f + pad.X + radius
                    && Mathf.Abs(y) < size.Height * 0.5f + pad.Y + radius;

                if (tunnel.Active && DebugLog && PortalFunnel.IsFloor(frame) && Time.time >= _nextDiag
                    && Mathf.Abs(x) < size.Width * 0.5f && Mathf.Abs(y) < size.Height * 0.5f && depth > 0f)
                    LogTouching(cc, depth, x, y);

                // Activate is called again on every step that stays inside the zone. A tunnel that
                // is not yet active starts only when the body is approaching.
                if (TransitDetector.InTunnelZone(frame, size, centre, support, TunnelDepth, pad)
                    && (tunnel.Active || approaching))
                {
                    tunnel.Activate(frame, size, view, player, centerU);
                }
                else if (!(tunnel.Active && near))
                {
                    bool rescued = false;
                    if (tunnel.Active)
                    {
                        // A non-zero push means the body must be moved back in front of the plane;
                        // the log reports it as having been behind.
                        Vector3 push = PortalGuard.KeepInFront(frame, size, centre, PortalGrip.GuardMargin, RescueDepth).ToU();
                        if (push.sqrMagnitude > 0f)
                        {
                            PortalCameraTransit.MoveBody(player, push);
                            RemoveVelocityInto(player, frame);
                            // Refreshes the previous centre so that the next swept test starts
                            // from the pushed position rather than spanning the push.
                            _prevCentre = player.transform.TransformPoint(cc.center);
                            _log?.LogWarning($"Tunnel {(idx == 0 ? "A" : "B")} rescue: centre was {-depth:F2} m behind the plane (x={x:F2} y={y:F2}); pushed {push.magnitude:F2} m in front, velocity into the plane removed");
                            rescued = true;
                        }
                    }
                    if (!rescued)
                        tunnel.Deactivate($" (d={depth:F2} x={x:F2} y={y:F2} r={radius:F2})");
                }

                // Floor portals always run the funnel when it is enabled, whatever the tunnel
                // state. Wall portals slide only with an active tunnel, while approaching within
                // radius + 0.5 m of the front.
                if (PortalFunnel.IsFloor(frame))
                {
                    if (FloorFunnel) FloorFunnelTick(player, cc, frame, size, centerU, scale);
                }
                else if (WallSlide && wall && tunnel.Active && approaching && depth > 0f && depth < radius + 0.5f)
                {
                    // For example, a width of 1.2 and a radius of 0.4 give a limit of 0.18, and a
                    // step of 4·0.02 is 0.08. At x = 0.3 the shift is clamp(0.18 − 0.3) = −0.08.
                    float limit = size.Width * 0.5f - radius - 0.02f;
                    float step = FunnelSpeed * Time.fixedDeltaTime;
                    float shift = limit > 0f && Mathf.Abs(x) > limit
                        ? Mathf.Clamp(Mathf.Sign(x) * limit - x, -step, step) : 0f;
                    if (shift != 0f) cc.Move(frame.Right.ToU() * shift);
                }
            }
        }

        /// <summary>
        /// Counts only hits stamped on the current fixed step, and marks colliders the tunnel
        /// ignores.
        /// </summary>
        static void LogTouching(CharacterController cc, float d, float x, float y)
        {
            _nextDiag = Time.time + 1f;
            var text = new System.Text.StringBuilder();
            int count = _hitTime == Time.fixedTime ? _hitCount : 0;
            for (int i = 0; i < count; i++)
                text.Append(' ').Append(ColliderInfo(_hitColliders[i]))
                    .Append(PortalTunnel.IsIgnored(_hitColliders[i]) ? "[ignored]" : "")
                    .Append(" n=").Append(_hitNormals[i].ToString("F2"));
            _log?.LogInfo($"Floor tunnel touch: d={d:F2} x={x:F2} y={y:F2} grounded={cc.isGrounded} hits={count}{text}");
        }

        /// <summary>
        /// Returns null when the portal pair is incomplete. The order matters: teleport first, then
        /// activate the exit tunnel at the new centre and release the entry tunnel. The previous
        /// centre is set to the new centre so the jump is not read as a crossing on the next step.
        /// </summary>
        internal static PortalTransform? WalkTransit(ENT_Player player, bool aToB)
        {
            if (!PortalManager.TryGet(PortalId.A, out var fa, out var sa, out var va)
                || !PortalManager.TryGet(PortalId.B, out var fb, out var sb, out var vb)
                || va == null || vb == null)
                return null;

            ResolveFields();
            var entry = aToB ? fa : fb;
            var exit = aToB ? fb : fa;
            var cc = player.cCon;
            Vector3 centerU = player.transform.TransformPoint(cc.center);
            Vector3 vU = Mathf.Approximately(_capturedTime, Time.fixedTime) ? _capturedVel
                : _vel != null ? _vel(player) : Vector3.zero;
            var res = TransitSolver.Through(entry, exit, centerU.ToN(), vU.ToN(), player.camTransform.forward.ToN());
            var xf = new PortalTransform(entry, exit);
            Execute(player, centerU, res, aToB ? "A->B" : "B->A", vU.magnitude, xf);
            PortalSfx.PlayTransit(entry.Position.ToU(), exit.Position.ToU(), aToB ? PortalId.A : PortalId.B, false);
            PortalTunnel.Of(aToB ? PortalId.B : PortalId.A).Activate(exit, aToB ? sb : sa, aToB ? vb : va, player, res.Centre.ToU());
            PortalTunnel.Of(aToB ? PortalId.A : PortalId.B).Deactivate("");
            _prevCentre = res.Centre.ToU();
            _hasPrev = true;
            // Records the index of the exit portal: 1 for B, 0 for A.
            PortalGrip.NoteExit(aToB ? 1 : 0);
            return xf;
        }

        /// <summary>
        /// Returns zero when the vel field is unresolved.
        /// </summary>
        internal static Vector3 VelocityMps(ENT_Player p)
        {
            ResolveFields();
            if (_vel == null) return Vector3.zero;
            return _vel(p) * VelToMetersPerSecond;
        }

        /// <summary>
        /// Cancels only the component pointing into the plane. For example, with Forward (0,0,1)
        /// and vel (1,0,−2), into is 2 and the result is (1,0,0); velocity leaving the plane is
        /// kept.
        /// </summary>
        internal static void RemoveVelocityInto(ENT_Player p, PortalFrame f)
        {
            ResolveFields();
            if (_vel == null) return;
            Vector3 forward = f.Forward.ToU();
            Vector3 vel = _vel(p);
            float into = -Vector3.Dot(vel, forward);
            if (into > 0f) _vel(p) = vel + forward * into;
        }

        /// <summary>
        /// Uses a guard depth of 1 and moves through the controller, then resets the swept-test
        /// history to the corrected centre.
        /// </summary>
        static void ClampBodyInFront(ENT_Player p, PortalFrame f, PortalSize size)
        {
            var cc = p.cCon;
            Vector3 centerU = p.transform.TransformPoint(cc.center);
            Vector3 push = PortalGuard.KeepInFront(f, size, centerU.ToN(), PortalGrip.GuardMargin, 1f).ToU();
            if (push.sqrMagnitude > 0f) cc.Move(push);
            RemoveVelocityInto(p, f);
            _prevCentre = p.transform.TransformPoint(cc.center);
        }

        /// <summary>
        /// Steer works in m/s, so vel is scaled up and back down before being written back. Snap
        /// uses the steered velocity and reaches out to radius + 0.5.
        /// </summary>
        static void FloorFunnelTick(ENT_Player player, CharacterController cc, PortalFrame f, PortalSize size,
            Vector3 centreU, Vector3 scale)
        {
            if (_vel == null) return;
            Vector3 vel = _vel(player);
            vel = PortalFunnel.Steer(f, size, centreU.ToN(), (vel * VelToMetersPerSecond).ToN(),
                FloorFunnelHeight, FloorFunnelGimmeDot, FloorFunnelCaptureMargin, FloorFunnelMaxAccel,
                Time.fixedDeltaTime).ToU() / VelToMetersPerSecond;
            _vel(player) = vel;
            float radius = cc.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            Vector3 snap = PortalFunnel.Snap(f, centreU.ToN(), vel.ToN(), SnapThreshold, radius + 0.5f).ToU();
            // Snaps shorter than 1e-4 m are ignored.
            if (snap.sqrMagnitude > 1e-8f) cc.Move(snap);
        }

        /// <summary>
        /// Keeps the offset between the transform origin and the controller centre. For example,
        /// with the centre 1 m above the position, the new position lands 1 m below r.Centre.
        /// </summary>
        static void Execute(ENT_Player player, Vector3 oldCentre, TransitResult r, string label, float speed,
            PortalTransform xf)
        {
            Vector3 newPos = r.Centre.ToU() - (oldCentre - player.transform.position);
            // Only yaw goes into the teleport rotation; pitch is clamped to the camera limits and
            // applied later through SetPlayerRotation.
            var (pitch, yaw) = LookAngles.FromForward(r.CameraForward);
            pitch = Mathf.Clamp(pitch, player.camMinY, player.camMaxY);
            Vector3 newVel = r.Velocity.ToU();
            Vector3 oldLastVel = _lastVel != null ? _lastVel(player) : Vector3.zero;
            _nextAllowed = Time.time + Cooldown;

            // SuppressDropHang is raised only while a gripping player is teleported, and the
            // finally block clears it even if Teleport throws.
            bool gripped = PortalGrip.Active;
            PortalGrip.SuppressDropHang = gripped;
            try { ((GameEntity)player).Teleport(newPos, Quaternion.Euler(0f, yaw, 0f), true); }
            finally { PortalGrip.SuppressDropHang = false; }
            if (gripped) PortalGrip.OnTransit(player, xf);

            // Subsystems are notified after the teleport. The first letter of the label picks the
            // direction: "A->B" gives true and portal A.
            PropHold.OnPlayerTransit(player, xf);
            ProjectileTransit.OnPlayerTransit(xf);
            GrappleThrough.OnPlayerTransit(xf);
            PlayerItemsThrough.OnPlayerTransit(label.StartsWith("A"), xf);
            PortalCameraTransit.OnExternalTransit();
            PortalTerminalThrough.OnPlayerTransit();
            PortalSightPatch.OnPlayerTransit(label.StartsWith("A") ? PortalId.A : PortalId.B);
            player.SetPlayerRotation(new Vector3(pitch, yaw, 0f));

            Vector3 pos = player.transform.position;
            if (_vel != null) _vel(player) = newVel;
            if (_lastVel != null)
                _lastVel(player) = oldLastVel.sqrMagnitude > 1e-8f && newVel.sqrMagnitude > 1e-8f
                    ? newVel.normalized * oldLastVel.magnitude : newVel;
            if (_corrected != null) _corrected(player) = newVel;
            // Both position histories are set to the post-teleport position.
            if (_lastPos != null) _lastPos(player) = pos;
            if (_lastFixedPos != null) _lastFixedPos(player) = pos;

            // A failure here is only logged, so the transit still completes.
            try { CL_GameManager.gMan?.SetPlayerDistanceCheckPosition(pos, 1f, -1f); }
            catch (System.Exception e) { _log?.LogWarning("PortalTransit: distance check reset failed (" + e.GetType().Name + ": " + e.Message + ")"); }

            _log?.LogInfo($"Transit {label}: speed {speed:F2} -> new pos ({pos.x:F2},{pos.y:F2},{pos.z:F2}) look pitch {pitch:F0} yaw {yaw:F0}");
        }
    }
}
