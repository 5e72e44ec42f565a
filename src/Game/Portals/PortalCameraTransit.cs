using System;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Moves the camera across at the same point where the body is moved.
    ///
    /// ENT_Player.MouseLook is patched. Body transform, camera root and the
    /// fixed camera positions are moved by the portal's world transform in
    /// the same step. The view direction is mapped from the value it had
    /// before the step, and an optional ease smooths the remaining offset.
    /// </summary>
    internal static class PortalCameraTransit
    {
        /// <summary>
        /// Eye steps longer than this between two samples are not treated
        /// as crossings.
        /// </summary>
        private const float MaxStep = 3f;

        public static bool Enabled = true;

        // Rate (1/s) and minimum angular speed (deg/s) of the view ease.
        public static bool EaseView = true;
        public static float EaseRate = 8f;
        public static float EaseMinSpeed = 45f;

        private static ManualLogSource _log;
        private static AccessTools.FieldRef<ENT_Player, Vector3> _prevCam;
        private static AccessTools.FieldRef<ENT_Player, Vector3> _curCam;
        private static AccessTools.FieldRef<ENT_Player, Vector3> _lastFixedPos;
        private static AccessTools.FieldRef<ENT_Player, Quaternion> _camRotation;
        private static Vector3 _lastEye;
        private static Vector3 _lastFixedEye;
        private static bool _hasEye;
        private static bool _hasFixedEye;

        // Remaining view offset, and the local rotation before and after
        // the ease applied it.
        private static Quaternion _offset = Quaternion.identity;
        private static Quaternion _baseLocal;
        private static Quaternion _appliedLocal;
        private static bool _applied;

        /// <summary>
        /// -1 means no crossing is pending, 0 means A and 1 means B.
        /// </summary>
        private static int _pending = -1;

        public static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;

            // If any of the four fields is missing, _curCam stays null and Active stays false.
            try
            {
                _prevCam = AccessTools.FieldRefAccess<ENT_Player, Vector3>(
                    "previousFixedCameraPosition");
                _curCam = AccessTools.FieldRefAccess<ENT_Player, Vector3>(
                    "currentFixedCameraPosition");
                _lastFixedPos = AccessTools.FieldRefAccess<ENT_Player, Vector3>(
                    "lastFixedPlayerPosition");
                _camRotation = AccessTools.FieldRefAccess<ENT_Player, Quaternion>(
                    "cameraRotation");
            }
            catch (Exception ex)
            {
                log.LogWarning("PortalCameraTransit: camera fields not found, using centre " +
                               "crossing (" + ex.GetType().Name + ": " + ex.Message + ")");
                // A null _curCam turns off Active and the camera shift in MoveBody.
                _curCam = null;
                return;
            }

            var mouseLook = AccessTools.DeclaredMethod(
                typeof(ENT_Player), "MouseLook", Type.EmptyTypes);
            if (mouseLook == null)
            {
                log.LogWarning("PortalCameraTransit: ENT_Player.MouseLook() not found, using " +
                               "centre crossing");
                _curCam = null;
                return;
            }

            harmony.Patch(
                mouseLook,
                prefix: new HarmonyMethod(typeof(PortalCameraTransit), nameof(MouseLookPrefix)),
                postfix: new HarmonyMethod(typeof(PortalCameraTransit), nameof(MouseLookPostfix)));
            log.LogInfo("PortalCameraTransit: patched ENT_Player.MouseLook (camera crossing)");
        }

        /// <summary>OnDisable: the body may be moved elsewhere by then.</summary>
        internal static void Reset()
        {
            // _hasEye is not cleared here. The prefix clears it itself on any frame where it is
            // not ready.
            _pending = -1;
            _hasFixedEye = false;
        }

        /// <summary>True while this class may move the camera itself.</summary>
        internal static bool Active => Enabled && _curCam != null;

        /// <summary>
        /// Enabled, walk-through on, the player parts present and the camera
        /// not taken over by a terminal.
        /// </summary>
        private static bool Ready(ENT_Player p)
        {
            return Active &&
                   PortalTransit.Enabled &&
                   PortalTransit.WalkThrough &&
                   p != null &&
                   p.cCon != null &&
                   p.camTransform != null &&
                   p.camRoot != null &&
                   !Suppressed();
        }

        /// <summary>
        /// True while the terminal owns the camera. Must be checked before any
        /// camera move, the console positions it inside the screens. A failed
        /// read counts as not suppressed.
        /// </summary>
        internal static bool Suppressed()
        {
            // If a terminal state read throws, camera moves continue rather than being blocked.
            bool now = false;
            try
            {
                now = PortalTerminalThrough.Pending ||
                      OS_Manager.activeComputer != null ||
                      OS_Manager.inUse;
            }
            catch (Exception)
            {
                now = false;
            }

            // Eye state is re-synced on every change of state, both when the terminal takes over
            // the camera and when it releases it.
            if (now != _suppressed)
            {
                _suppressed = now;
                ResyncEye();
                if (PortalTransit.DebugLog)
                {
                    _log?.LogInfo(now
                        ? "PortalCameraTransit: suppressed (terminal camera takeover)"
                        : "PortalCameraTransit: resumed, eye state re-synced");
                }
            }

            return now;
        }

        private static bool _suppressed;

        /// <summary>
        /// Forget both eye states, a move that left them in place (the
        /// terminal takeover) would otherwise register as a crossing later.
        /// The next frames seed again.
        /// </summary>
        internal static void ResyncEye()
        {
            _pending = -1;
            _hasFixedEye = false;
            _hasEye = false;
        }

        /// <summary>Called when another part moved the player through a portal.</summary>
        internal static void OnExternalTransit()
        {
            ResyncEye();
        }

        private static bool TryPair(
            out PortalFrame fa,
            out PortalSize sa,
            out PortalFrame fb,
            out PortalSize sb)
        {
            // The out values must be assigned on every path, because the second TryGet is skipped
            // when the first one fails.
            fb = default(PortalFrame);
            sb = default(PortalSize);
            PortalView va;
            PortalView vb;
            return PortalManager.TryGet(PortalId.A, out fa, out sa, out va) &&
                   PortalManager.TryGet(PortalId.B, out fb, out sb, out vb) &&
                   va != null && vb != null &&
                   va.gameObject.activeInHierarchy &&
                   vb.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Eye position for this rendered frame. At 50 frames per second or
        /// less the current fixed camera position; above that the
        /// interpolation between the last two fixed camera positions by the
        /// Time.time / fixedTime remainder, plus the body motion since the
        /// last fixed step for the rest of it.
        /// </summary>
        private static Vector3 PredictEye(ENT_Player p)
        {
            Vector3 cam = _curCam(p);
            // At or below 50 frames per second the fixed position is used as it is. A deltaTime of
            // 0.02 gives exactly 50 and takes this branch.
            if (1f / Time.deltaTime <= 50f)
            {
                return cam;
            }

            // This is a displacement since the last fixed step, not a rate.
            Vector3 moved = p.transform.position - _lastFixedPos(p);
            // Fraction of the fixed step that has elapsed, clamped to 0..1. With fixedDeltaTime
            // 0.02 and Time.time 0.005 past fixedTime, rem is 0.25, and 0.75 of the body
            // displacement is added.
            float rem = Mathf.Clamp01(
                (Time.time - Time.fixedTime) / Time.fixedDeltaTime);
            return Vector3.Lerp(_prevCam(p), cam, rem) + (1f - rem) * moved;
        }

        /// <summary>
        /// Segment test against both portals: 0 for A, 1 for B, -1 for no
        /// crossing or a step longer than MaxStep.
        /// </summary>
        private static int CrossedPortal(
            PortalFrame fa,
            PortalSize sa,
            PortalFrame fb,
            PortalSize sb,
            Vector3 from,
            Vector3 to)
        {
            // Squared lengths are compared, so MaxStep 3 becomes a limit of 9.
            if ((to - from).sqrMagnitude > MaxStep * MaxStep) return -1;

            if (TransitDetector.Crossed(fa, sa,
                NumericsConvert.ToN(from), NumericsConvert.ToN(to)))
            {
                return 0;
            }

            return TransitDetector.Crossed(fb, sb,
                NumericsConvert.ToN(from), NumericsConvert.ToN(to))
                ? 1
                : -1;
        }

        // ---- prefix: rendered crossing -----------------------------------

        /// <summary>
        /// Per-frame crossing on the predicted eye, before MouseLook reads
        /// the camera state.
        /// </summary>
        public static void MouseLookPrefix(ENT_Player __instance)
        {
            try
            {
                ENT_Player p = __instance;
                if (!Ready(p) ||
                    !TryPair(out PortalFrame fa, out PortalSize sa,
                             out PortalFrame fb, out PortalSize sb))
                {
                    // Seed next frame, stale eyes after a disable would
                    // read as a crossing across the whole room.
                    _hasEye = false;
                    return;
                }

                Vector3 eye = PredictEye(p);
                // The first sample after seeding only records the eye and never counts as a
                // crossing.
                int crossed = _hasEye ? CrossedPortal(fa, sa, fb, sb, _lastEye, eye) : -1;
                _lastEye = eye;
                _hasEye = true;

                if (crossed >= 0 && IgnoredReturn(p, crossed, fa, sa, fb, sb, eye, true))
                {
                    // The body may have been pushed out, so the eye is sampled again. The next
                    // segment must not include that push.
                    _lastEye = PredictEye(p);
                    return;
                }

                if (crossed >= 0 && Transit(p, crossed, "camera"))
                {
                    // After a transit the next segment starts on the exit side. The stored eye
                    // would otherwise span the jump.
                    _lastEye = PredictEye(p);
                }
            }
            catch (Exception ex)
            {
                _log?.LogError("PortalCameraTransit prefix failed: " + ex);
            }
        }

        // ---- fixed-timestep crossing (called from PortalTransit.FixedTick) ----

        /// <summary>
        /// True when the body was moved by the crossing, the caller must
        /// rebuild its predictor in that case.
        /// </summary>
        internal static bool FixedTick(
            ENT_Player p,
            PortalFrame fa,
            PortalSize sa,
            PortalFrame fb,
            PortalSize sb)
        {
            if (!Ready(p)) return false;

            // The fixed path uses the unpredicted fixed camera position.
            Vector3 eye = _curCam(p);
            // Read the previous eye before it is overwritten, because the segment runs from the
            // old eye to the new one.
            bool hadEye = _hasFixedEye;
            Vector3 lastEye = _lastFixedEye;
            _lastFixedEye = eye;
            _hasFixedEye = true;

            // A crossing found on the previous fixed tick is applied one tick later. If the
            // rendered prefix crossed in between, Transit has already cleared _pending and nothing
            // happens here.
            if (_pending >= 0)
            {
                int crossed = _pending;
                _pending = -1;
                if (IgnoredReturn(p, crossed, fa, sa, fb, sb, eye, false))
                {
                    return false;
                }
                return Transit(p, crossed, "fixed fallback");
            }

            if (hadEye)
            {
                // Stores -1 when there is no crossing, so _pending stays "none".
                _pending = CrossedPortal(fa, sa, fb, sb, lastEye, eye);
                if (_pending >= 0 && IgnoredReturn(p, _pending, fa, sa, fb, sb, eye, false))
                {
                    _pending = -1;
                }
            }

            return false;
        }

        // ---- crossing itself ---------------------------------------------

        private const float ExitMaxBehind = 2.5f;
        private const float ExitMargin = 0.05f;

        /// <summary>
        /// Recently teleported back through this portal and re-crossing too
        /// soon. The view stays where it is, the body is held in front of the
        /// portal and the velocity into it is removed.
        /// </summary>
        private static bool IgnoredReturn(
            ENT_Player p, int i,
            PortalFrame fa, PortalSize sa, PortalFrame fb, PortalSize sb,
            Vector3 eye, bool rendered)
        {
            PortalFrame f = i == 0 ? fa : fb;
            PortalSize s = i == 0 ? sa : sb;
            // When the body cannot be held in front of the portal, the crossing goes ahead as
            // usual.
            if (!PortalGrip.IgnoreReturn(i, f, PortalTransit.VelocityMps(p))) return false;
            if (!PortalGuard.CanHold(f, s, NumericsConvert.ToN(eye), PortalGrip.GuardMargin,
                MaxStep))
            {
                return false;
            }
            Vector3 d = NumericsConvert.ToU(PortalGuard.KeepInFront(
                f, s, NumericsConvert.ToN(eye), PortalGrip.GuardMargin, MaxStep));
            // The body is not moved when the correction is zero.
            if (d.sqrMagnitude > 0f) MoveBody(p, d);
            PortalTransit.RemoveVelocityInto(p, f);
            PortalGrip.LogIgnored(i == 0 ? "A" : "B", rendered ? "camera" : "fixed",
                d.magnitude);
            return true;
        }

        /// <summary>
        /// Move the player body by d and shift the fixed camera positions,
        /// the last fixed player position, the last fixed eye and the camera
        /// root by the distance the body actually moved.
        /// </summary>
        internal static void MoveBody(ENT_Player p, Vector3 d)
        {
            Vector3 before = p.transform.position;
            p.cCon.Move(d);
            // The delta is measured instead of using d, because CharacterController.Move stops at
            // collisions. The camera positions must follow only the distance actually moved.
            Vector3 delta = p.transform.position - before;

            // Without the field refs only the body moves.
            if (_curCam == null) return;
            _prevCam(p) += delta;
            _curCam(p) += delta;
            _lastFixedPos(p) += delta;
            _lastFixedEye += delta;

            if (p.camRoot != null)
            {
                p.camRoot.transform.position += delta;
            }
        }

        private static bool Transit(ENT_Player p, int i, string how)
        {
            // Captured before WalkTransit moves the body, so they hold the entry-side values.
            Vector3 prevEye = _prevCam(p);
            Vector3 eye = _curCam(p);
            Vector3 camRootPos = p.camRoot.transform.position;
            Quaternion view = p.camTransform.rotation;

            // Local roll without the ease applied last frame.
            float localZ = (_applied ? _baseLocal : p.camTransform.localRotation).eulerAngles.z;

            // Offset from the body centre to the eye, used for the exit placement.
            Vector3 centreToEye = eye - p.transform.TransformPoint(p.cCon.center);

            PortalTransform? step = PortalTransit.WalkTransit(p, i == 0);
            // When no step is taken, the camera state has not been touched yet.
            if (!step.HasValue) return false;
            PortalTransform t = step.Value;

            // Keeps the fixed path from crossing a second time on the next tick.
            _pending = -1;

            // Same world transform the body went through.
            _prevCam(p) = NumericsConvert.ToU(t.TransformPoint(NumericsConvert.ToN(prevEye)));
            _curCam(p) = NumericsConvert.ToU(t.TransformPoint(NumericsConvert.ToN(eye)));
            p.camRoot.transform.position = NumericsConvert.ToU(
                t.TransformPoint(NumericsConvert.ToN(camRootPos)));
            // The fixed eye restarts on the exit side, so the next fixed segment does not span the
            // two portals.
            _lastFixedEye = _curCam(p);
            _hasFixedEye = true;

            // Hold the body in front of the exit plane.
            if (PortalManager.TryGet(i == 0 ? PortalId.B : PortalId.A, out PortalFrame f,
                out PortalSize s, out PortalView w))
            {
                Vector3 c = p.transform.TransformPoint(p.cCon.center);
                Vector3 d = NumericsConvert.ToU(PortalGuard.ExitCorrection(f, s,
                    NumericsConvert.ToN(c), NumericsConvert.ToN(c + centreToEye), ExitMargin,
                    ExitMaxBehind));
                if (d.sqrMagnitude > 0f)
                {
                    MoveBody(p, d);
                    // Re-predict after the push so the next rendered segment starts from where the
                    // eye now is.
                    _lastEye = PredictEye(p);
                    if (PortalTransit.DebugLog)
                    {
                        _log?.LogInfo("Exit placement: pushed " + d.magnitude.ToString("F2") +
                                      " m in front of the exit plane");
                    }
                }
            }

            // The view on the exit side: the previous view direction mapped
            // through the portal transform.
            Vector3 forward = NumericsConvert.ToU(t.TransformDirection(
                NumericsConvert.ToN(view * Vector3.forward)));
            Vector3 up = NumericsConvert.ToU(t.TransformDirection(
                NumericsConvert.ToN(view * Vector3.up)));

            (float Pitch, float Yaw) angles = LookAngles.FromBasis(
                NumericsConvert.ToN(forward),
                NumericsConvert.ToN(up));
            float pitch = angles.Pitch;
            float yaw = angles.Yaw;

            pitch = Mathf.Clamp(pitch, p.camMinY, p.camMaxY);

            p.SetPlayerRotation(new Vector3(pitch, yaw, localZ));
            // SetPlayerRotation replaced the rotation, so the stored base and applied values no
            // longer match the camera.
            _applied = false;

            // The offset is whatever SetPlayerRotation did not reproduce of the mapped view. With
            // the ease on, it is closed over later frames. With the ease off, the view keeps what
            // SetPlayerRotation produced.
            _offset = EaseView
                ? Quaternion.LookRotation(forward, up) * Quaternion.Inverse(p.camTransform.rotation)
                : Quaternion.identity;

            if (PortalTransit.DebugLog)
            {
                _log?.LogInfo(
                    "Camera transit (" + how + "): view offset " +
                    ViewEase.AngleDeg(NumericsConvert.ToN(_offset)).ToString("F0") + " deg");
            }
            return true;
        }

        /// <summary>
        /// After MouseLook wrote camTransform.localRotation: restore the base
        /// if last frame's ease is still in place, apply the remaining view
        /// offset, write cameraRotation for the game and step the offset
        /// towards identity.
        /// </summary>
        public static void MouseLookPostfix(ENT_Player __instance)
        {
            try
            {
                ENT_Player p = __instance;
                if (p == null || p.camTransform == null) return;

                Transform cam = p.camTransform;
                // Restore only when the rotation is still the one written last frame. If MouseLook
                // wrote a new value, that value is kept. Otherwise the offset would be applied on
                // top of itself each frame.
                if (_applied && cam.localRotation == _appliedLocal) cam.localRotation = _baseLocal;
                _applied = false;

                // Below 0.001 degrees the ease counts as finished.
                if (!EaseView || ViewEase.AngleDeg(NumericsConvert.ToN(_offset)) < 0.001f)
                {
                    _offset = Quaternion.identity;
                    return;
                }

                // The base is saved before the offset is applied so that next frame can undo it.
                _baseLocal = cam.localRotation;
                cam.rotation = _offset * cam.rotation;
                _appliedLocal = cam.localRotation;
                _applied = true;

                if (_camRotation != null)
                {
                    // The game's cameraRotation is kept equal to the eased view.
                    _camRotation(p) = cam.rotation;
                }

                // Steps the offset towards identity by EaseRate, with at least EaseMinSpeed
                // degrees per second.
                _offset = NumericsConvert.ToU(ViewEase.Step(
                    NumericsConvert.ToN(_offset), Time.deltaTime, EaseRate, EaseMinSpeed));
            }
            catch (Exception ex)
            {
                _log?.LogError("PortalCameraTransit postfix failed: " + ex);
            }
        }
    }
}
