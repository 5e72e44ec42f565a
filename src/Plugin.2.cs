/*
 * Entry point of the portal gun mod under BepInEx. Awake binds the mod's configuration, copies
 * each value into static settings on the portal subsystems and keeps them current through
 * SettingChanged handlers. It then calls each subsystem's Install with a Harmony instance, each
 * call in its own try/catch. Static accessors let other code read the render, placement and item
 * settings through the most recently awakened Plugin, with fixed defaults when none exists. Update
 * runs the leaderboard guard, retries item registration, handles the debug keys and places portal
 * B from the held gun. LateUpdate ticks the entity, prop-clone, sound and light subsystems under
 * EntityPerf timing, and OnDestroy releases their state.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using PortalGun.Game;
using PortalGun.Game.Items;
using PortalGun.Game.Art;
using PortalGun.Game.Portals;
using PortalGun.Game.Audio;
using PortalGun.Game.UI;
using PortalGun.Input;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// The GUID given to BepInPlugin is reused verbatim as the Harmony id in every Install call in
    /// Awake, so all patches made through those Harmony instances share one owner id.
    /// </summary>
    [BepInPlugin("com.modder.whiteknuckle.portalgun", "Portal Gun", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned from BepInEx's Logger at the top of Awake and null before that. It is static so
        /// subsystems can log without holding the plugin.
        /// </summary>
        public static ManualLogSource Log { get; private set; }

        private ConfigEntry<string> _probeKey;
        private ConfigEntry<bool> _enableProbe;
        private ConfigEntry<bool> _disableLeaderboards;
        private ConfigEntry<string> _donorItem;
        private ConfigEntry<float> _itemRange;
        private ConfigEntry<string> _giveKey;
        private ConfigEntry<bool> _enableGiveKey;
        private ConfigEntry<float> _sizeScale;
        private ConfigEntry<string> _placeBKey;
        private ConfigEntry<float> _maxAngleDeg;
        private ConfigEntry<float> _depthTolerance;
        private ConfigEntry<float> _nudgeFraction;
        private ConfigEntry<string> _clearPortalsKey;
        private ConfigEntry<bool>   _indicatorEnabled;
        private ConfigEntry<bool> _transitEnabled;
        private ConfigEntry<bool> _transitWalkThrough;
        private ConfigEntry<bool> _transitDebugLog;
        private ConfigEntry<float> _transitCooldown;
        private ConfigEntry<float> _transitContactEpsilon;
        private ConfigEntry<float> _transitExitClearance;
        /// <summary>
        /// Built at the end of Awake from the PlaceBKey entry. UpdateInner polls PlaceBPressed on
        /// it each frame.
        /// </summary>
        private IPortalInput _portalInput;
        /// <summary>
        /// Next unscaled time at which UpdateInner reapplies LeaderboardGuard. It starts at 0, so
        /// the first Update after load applies the guard.
        /// </summary>
        private float _nextGuard;
        /// <summary>
        /// Next unscaled time for a registration retry. It starts at 0, so the first Update tries
        /// at once, and later tries are spaced one second apart until PortalGunItemRegistry reports
        /// Registered.
        /// </summary>
        private float _nextRegister;

        /// <summary>
        /// Set in Awake and read by the static accessors below. When it is null, each accessor
        /// returns a hard-coded default equal to its Bind default instead of touching a config
        /// entry.
        /// </summary>
        private static Plugin _instance;
        /// <summary>
        /// Once _instance is set, the entry is read directly, so this assumes _floorSnap has
        /// already been bound. That happens near the end of Awake, after all the Install calls.
        /// </summary>
        public static float FloorSnap => _instance != null ? _instance._floorSnap.Value : 0.5f;
        /// <summary>
        /// Boolean accessors written as `_instance == null || value` yield true when no plugin
        /// exists, matching their true Bind defaults.
        /// </summary>
        public static bool GrabbableEdges => _instance == null || _instance._grabbableEdges.Value;
        public static string DonorItem => _instance != null ? _instance._donorItem.Value : "Item_GrapplePiton";
        public static float PortalScale => _instance != null ? _instance._sizeScale.Value : 1f;
        public static bool RenderEnabled => _instance == null || _instance._renderEnabled.Value;
        public static float ResolutionScale => _instance != null ? _instance._renderScale.Value : 1f;
        /// <summary>
        /// The value is clamped to the range the config text advertises, so 200 reads as 128 and 0
        /// or a negative number reads as 1. Without a plugin the default is 24.
        /// </summary>
        public static int GridResolution => _instance != null ?
            Mathf.Clamp(_instance._renderGrid.Value, 1, 128) : 24;
        public static bool PortalFxEnabled => _instance == null || _instance._portalFx.Value;
        public static float ClipOffset => _instance != null ? _instance._renderClipOffset.Value : -0.012f;
        public static bool ObliqueClip => _instance == null || _instance._renderOblique.Value;
        /// <summary>
        /// The value is floored at 1 so the far plane is never pulled inward; 0.5 reads as 1.
        /// Without a plugin the default is 10.
        /// </summary>
        public static float ObliqueFarScale => _instance != null ?
            Mathf.Max(1f, _instance._obliqueFarScale.Value) : 10f;
        /// <summary>
        /// This clamp repeats the AcceptableValueRange given at Bind time, so an out-of-range value
        /// edited into the file still reads within 1 to 6.
        /// </summary>
        public static int RecursionDepth => _instance != null ?
            Mathf.Clamp(_instance._recursionDepth.Value, 1, 6) : 2;
        public static RecursionFallback RecursionFallbackMode => _instance != null ?
            _instance._recursionFallback.Value : RecursionFallback.Black;

        /// <summary>
        /// Builds a fresh PlacementSettings on each call from the three flatness and nudge entries.
        /// Changed config values therefore take effect at the next placement without any
        /// SettingChanged handler.
        /// </summary>
        public static PlacementSettings BuildPlacementSettings()
        {
            var s = new PlacementSettings();
            // Without a plugin, the object is returned exactly as its constructor left it.
            if (_instance == null) return s;
            s.MaxAngleDeg = _instance._maxAngleDeg.Value;
            s.DepthTolerance = _instance._depthTolerance.Value;
            s.NudgeFraction = _instance._nudgeFraction.Value;
            return s;
        }

        public static float ItemRange => _instance != null ? _instance._itemRange.Value : 100f;
        /// <summary>
        /// These render, placement and debug entries are declared and bound late in Awake. They are
        /// read only through the static accessors above and by the MeasurementProbe wiring.
        /// </summary>
        private ConfigEntry<bool> _renderEnabled;
        private ConfigEntry<float> _renderScale;
        private ConfigEntry<int> _renderGrid;
        private ConfigEntry<float> _renderClipOffset;
        private ConfigEntry<bool> _portalFx;
        private ConfigEntry<bool> _renderOblique;
        private ConfigEntry<float> _obliqueFarScale;
        private ConfigEntry<int> _recursionDepth;
        private ConfigEntry<RecursionFallback> _recursionFallback;
        private ConfigEntry<bool> _measurementProbe;
        private ConfigEntry<float> _floorSnap;
        private ConfigEntry<bool> _grabbableEdges;

        /// <summary>
        /// The order matters. Log and _instance come first, then each subsystem's statics are
        /// seeded before its Install call, then the renderer and indicator are set up once their
        /// entries exist. The leaderboard guard is applied last.
        /// </summary>
        private void Awake()
        {
            // Set before any Bind or Install call so those calls, and anything they reach that
            // logs through Plugin.Log, get a non-null logger.
            Log = Logger;
            _instance = this;
            Log.LogInfo("Portal Gun 0.1.0 loading. Unity " + Application.unityVersion +
                        ", game build " + Application.version);

            _probeKey = Config.Bind("Debug", "ProbeKey", "F8",
                "Key that runs the recon probe and logs the result.");
            // .Value is read once here and no SettingChanged handler is attached, so editing
            // TunnelLayer later does not reach PortalTunnel.ConfiguredLayer from this code.
            PortalTunnel.ConfiguredLayer = Config.Bind("Debug", "TunnelLayer", -1,
                "Physics layer for the invisible portal tunnel colliders (only the player collides with it). " +
                "-1 = first unnamed layer from 8 to 31.").Value;
            // These four subsystems bind their own entries on the shared Config. PortalSfx.Load
            // runs only after PortalSfx.BindConfig, so any setting it reads is already bound.
            PortalGunArt.BindConfig(Config);
            PortalShot.BindConfig(Config);
            PortalEffects.BindConfig(Config);
            PortalSfx.BindConfig(Config);
            PortalSfx.Load();
            _enableProbe = Config.Bind("Debug", "EnableProbe", true, "Enable the recon probe key.");
            _donorItem = Config.Bind("Item", "DonorItem", "Item_GrapplePiton",
                "Existing item whose prefabs are cloned for the portal gun");
            _itemRange = Config.Bind("Item", "Range", 100f,
                "Maximum raycast range of the portal gun, in meters.");
            _giveKey = Config.Bind("Debug", "GiveKey", "F9",
                "Key that spawns a portal gun into the inventory.");
            _enableGiveKey = Config.Bind("Debug", "EnableGiveKey", true, "Enable the give key.");
            _sizeScale = Config.Bind("Portal", "SizeScale", 1f,
                "Portal size multiplier (1 = Portal 2 proportions relative to the player).");
            _placeBKey = Config.Bind("Portal", "PlaceBKey", "R",
                "Key that places portal B while holding the portal gun (fire places portal A).");
            _maxAngleDeg = Config.Bind("Portal", "FlatAngleDeg", 2f,
                "Max angle between the surface normal at any sample and the portal normal, in degrees. Portals only go on flat surfaces.");
            _depthTolerance = Config.Bind("Portal", "FlatDepthTolerance", 0.02f,
                "Max gap or penetration of the surface at any sample, in meters.");
            _nudgeFraction = Config.Bind("Portal", "NudgeFraction", 1f,
                "How far a portal may slide to fit, as a fraction of its half size (1 keeps the aimed point inside the portal).");
            _clearPortalsKey = Config.Bind("Debug", "ClearPortalsKey", "F10",
                "Key that closes both portals.");
            _indicatorEnabled = Config.Bind("Indicator", "Enabled", true,
                "Replace the held hand's interact icon with the portal indicator while holding the portal gun.");
            _transitEnabled = Config.Bind("Transit", "Enabled", true,
                "Move the player through the portals on contact. Disable to turn off all portal gameplay effects.");
            _transitWalkThrough = Config.Bind("Transit", "WalkThrough", true,
                "Walk into portals: the player passes into the portal hole and is moved when their centre crosses the plane. Off = Phase 4 contact teleport.");
            // Throughout Awake, a static is first seeded from the entry's current value and then
            // kept in sync by a SettingChanged handler. Without the seed, the static would keep
            // its initial value until the first edit.
            PortalTransit.WalkThrough = _transitWalkThrough.Value;
            _transitWalkThrough.SettingChanged += (_, __) => PortalTransit.WalkThrough = _transitWalkThrough.Value;
            _transitCooldown = Config.Bind("Transit", "Cooldown", 0.15f,
                "Seconds after a transit before another is allowed.");
            _transitContactEpsilon = Config.Bind("Transit", "ContactEpsilon", 0.05f,
                "Gap in meters between the player capsule and the portal plane that still counts as contact.");
            _transitExitClearance = Config.Bind("Transit", "ExitClearance", 0.05f,
                "Extra distance in meters the player is placed in front of the exit portal.");
            _transitDebugLog = Config.Bind("Transit", "DebugLog", true,
                "Log transit near-misses (with contact info), at most twice a second.");
            PortalTransit.DebugLog = _transitDebugLog.Value;
            _transitDebugLog.SettingChanged += (_, __) => PortalTransit.DebugLog = _transitDebugLog.Value;
            // Entries bound into locals are captured by the ApplyFunnel closure below instead of
            // being stored as fields.
            var camXingBind = Config.Bind("Transit", "CameraCrossing", true,
                "Phase 6.3: transit on the frame the rendered camera crosses the portal plane (seamless view). " +
                "Off = transit when the body centre crosses.");
            var easeBind = Config.Bind("Transit", "EaseView", true,
                "Keep the roll and out-of-range pitch a portal pair gives the view and ease it upright " +
                "(Portal 2 style). Off = snap upright.");
            var easeRateBind = Config.Bind("Transit", "EaseRate", 8f,
                "View easing: exponential return rate (1/s).");
            var easeMinBind = Config.Bind("Transit", "EaseMinSpeed", 45f,
                "View easing: minimum return speed (deg/s), so it finishes.");
            var wallLipsBind = Config.Bind("Funnel", "WallLips", true,
                "Angled collision lips around wall portal holes so the player slides into the hole " +
                "instead of catching on the frame.");
            var lipDepthBind = Config.Bind("Funnel", "WallLipDepth", 0.4f,
                "Depth (m) of the wall portal lips (45 degree ramps).");
            var wallSlideBind = Config.Bind("Funnel", "WallSlide", false,
                "Scripted sideways slide into wall portals (older approach, for comparison with WallLips).");
            var floorFunnelBind = Config.Bind("Funnel", "FloorFunnel", true,
                "Portal 2 style: steer a falling player toward the centre of a floor portal.");
            var floorFunnelHeightBind = Config.Bind("Funnel", "FloorFunnelHeight", 2.44f,
                "Funnel only within this height (m) above the floor portal (Portal 2: 128 u).");
            var floorFunnelGimmeDotBind = Config.Bind("Funnel", "FloorFunnelGimmeDot", 0.9f,
                "Heading gate: dot(velocity direction, down into the portal) must be at least this.");
            var floorFunnelMarginBind = Config.Bind("Funnel", "FloorFunnelCaptureMargin", 0.6f,
                "Funnel only when the predicted landing point is within this margin (m) of the portal rectangle.");
            var floorFunnelAccelBind = Config.Bind("Funnel", "FloorFunnelMaxAccel", 15f,
                "Max sideways acceleration (m/s^2) of the floor funnel. Tuned by feel.");
            var snapBind = Config.Bind("Funnel", "SnapThreshold", 0.19f,
                "Within this lateral distance (m) of a floor portal centre, snap to the centre (Portal 2: 10 u).");
            // Copies thirteen transit, camera-crossing and funnel settings into
            // PortalCameraTransit, PortalTunnel and PortalTransit in one pass. Because it is
            // hooked to the file-wide Config.SettingChanged, it reruns on any setting change, not
            // just a change to one of its own entries.
            void ApplyFunnel()
            {
                PortalCameraTransit.Enabled = camXingBind.Value;
                PortalCameraTransit.EaseView = easeBind.Value;
                PortalCameraTransit.EaseRate = easeRateBind.Value;
                PortalCameraTransit.EaseMinSpeed = easeMinBind.Value;
                PortalTunnel.WallLips = wallLipsBind.Value;
                PortalTunnel.WallLipDepth = lipDepthBind.Value;
                PortalTransit.WallSlide = wallSlideBind.Value;
                PortalTransit.FloorFunnel = floorFunnelBind.Value;
                PortalTransit.FloorFunnelHeight = floorFunnelHeightBind.Value;
                PortalTransit.FloorFunnelGimmeDot = floorFunnelGimmeDotBind.Value;
                PortalTransit.FloorFunnelCaptureMargin = floorFunnelMarginBind.Value;
                PortalTransit.FloorFunnelMaxAccel = floorFunnelAccelBind.Value;
                PortalTransit.SnapThreshold = snapBind.Value;
            }
            // Called once directly so the statics are correct before the first setting change and
            // before PortalTransit.Install below.
            ApplyFunnel();
            Config.SettingChanged += (_, __) => ApplyFunnel();
            // These four statics are seeded ahead of PortalTransit.Install, so the patches it
            // installs see configured values from the start.
            PortalTransit.Enabled = _transitEnabled.Value;
            PortalTransit.Cooldown = _transitCooldown.Value;
            PortalTransit.ContactEpsilon = _transitContactEpsilon.Value;
            PortalTransit.ExitClearance = _transitExitClearance.Value;
            _transitEnabled.SettingChanged += (_, __) => PortalTransit.Enabled = _transitEnabled.Value;
            _transitCooldown.SettingChanged += (_, __) => PortalTransit.Cooldown = _transitCooldown.Value;
            _transitContactEpsilon.SettingChanged += (_, __) =>
                PortalTransit.ContactEpsilon = _transitContactEpsilon.Value;
            _transitExitClearance.SettingChanged += (_, __) =>
                PortalTransit.ExitClearance = _transitExitClearance.Value;
            // A new Harmony object with the same id is created for each subsystem. If one Install
            // throws, the error is logged and the following subsystems still install.
            try { PortalTransit.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PortalTransit install failed: " + e); }
            var keepGrip = Config.Bind("Transit", "KeepGrip", true,
                "Keep handhold grips when passing through a portal.");
            PortalGrip.Enabled = keepGrip.Value;
            keepGrip.SettingChanged += (_, __) => PortalGrip.Enabled = keepGrip.Value;
            var pullClamp = Config.Bind("Transit", "GripPullClamp", true,
                "Aim the hang pull at a point on the player's side of a portal when hanging through it " +
                "(fixes shaking against the portal surface); also disables the grip return guard. " +
                "Off = old guard behaviour.");
            PortalGrip.PullClamp = pullClamp.Value;
            pullClamp.SettingChanged += (_, __) => PortalGrip.PullClamp = pullClamp.Value;
            // The value is still copied into PortalGrip.ReturnSpeed and kept in sync, like the
            // other grip settings.
            var gripReturnSpeed = Config.Bind("Transit", "GripReturnSpeed", 1.0f,
                "No longer used: while hanging through a portal every crossing straight back through " +
                "the portal just exited is ignored (the hang pull settling); the guard disarms the " +
                "moment the grip is released.");
            PortalGrip.ReturnSpeed = gripReturnSpeed.Value;
            gripReturnSpeed.SettingChanged += (_, __) => PortalGrip.ReturnSpeed = gripReturnSpeed.Value;
            // The returned entry is discarded. Binding only keeps the GripReturnWindow key present
            // in the config file.
            Config.Bind("Transit", "GripReturnWindow", 0.5f,
                "No longer used: the return guard now disarms immediately when the grip ends " +
                "(kept for config compatibility).");
            // PortalGrip's Enabled, PullClamp and ReturnSpeed are all set before its Install call.
            try { PortalGrip.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PortalGrip install failed: " + e); }
            var grabThrough = Config.Bind("Transit", "GrabThrough", true,
                "Grab handholds seen through a portal within reach (reach is measured along the path " +
                "through the portal). Needs KeepGrip.");
            // GrabThrough is a separate flag on PortalGrabThrough. This code does not combine it
            // with KeepGrip; any dependency between them lives in those classes.
            PortalGrabThrough.Enabled = grabThrough.Value;
            grabThrough.SettingChanged += (_, __) => PortalGrabThrough.Enabled = grabThrough.Value;
            try { PortalGrabThrough.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PortalGrabThrough install failed: " + e); }
            var propsOn = Config.Bind("Props", "Enabled", true,
                "Move physics props through portals (6.8).");
            PropTransit.Enabled = propsOn.Value;
            propsOn.SettingChanged += (_, __) => PropTransit.Enabled = propsOn.Value;
            var propsLog = Config.Bind("Props", "DebugLog", true,
                "Log prop tracking, tunnel enter/exit and prop transits.");
            PropTransit.DebugLog = propsLog.Value;
            propsLog.SettingChanged += (_, __) => PropTransit.DebugLog = propsLog.Value;
            // Like TunnelLayer, this is read once at load with no change handler.
            PropTunnel.ConfiguredLayer = Config.Bind("Debug", "PropTunnelLayer", -1,
                "Physics layer for the invisible prop tunnel colliders (collide with everything except the " +
                "player). -1 = next unnamed layer from 8 to 31 after the player tunnel layer. Read once at " +
                "first use.").Value;
            var straddle = Config.Bind("Props", "StraddleCopy", true,
                "Draw a copy of a prop on the other side while it straddles a portal");
            PropClone.Enabled = straddle.Value;
            straddle.SettingChanged += (_, __) => PropClone.Enabled = straddle.Value;
            // The entity straddle copy shares PropClone with the prop copy but has its own
            // EntitiesEnabled flag, so the two can be toggled independently.
            var entStraddle = Config.Bind("Entities", "StraddleCopy", true,
                "Draw the part of a creature that is behind a portal at the other portal");
            PropClone.EntitiesEnabled = entStraddle.Value;
            entStraddle.SettingChanged += (_, __) => PropClone.EntitiesEnabled = entStraddle.Value;
            // PropTransit, PropClone and the prop debug log are configured before
            // PropTransit.Install runs.
            try { PropTransit.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PropTransit install failed: " + e); }
            var holdThrough = Config.Bind("Props", "HoldThrough", true,
                "Keep holding a prop when it and the player are on opposite sides of a portal; grab props through portals (6.9)");
            PropHold.Enabled = holdThrough.Value;
            // Turning HoldThrough off also calls PropHold.ReleaseAll, so props held across a
            // portal are let go at once rather than staying held while the feature is disabled.
            holdThrough.SettingChanged += (_, __) =>
            {
                PropHold.Enabled = holdThrough.Value;
                if (!holdThrough.Value) PropHold.ReleaseAll("HoldThrough turned off");
            };
            // propsLog drives both PropTransit.DebugLog and PropHold.DebugLog, through two
            // separate handlers on the same entry.
            PropHold.DebugLog = propsLog.Value;
            propsLog.SettingChanged += (_, __) => PropHold.DebugLog = propsLog.Value;
            try { PropHold.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PropHold install failed: " + e); }
            var entOn = Config.Bind("Entities", "Enabled", true,
                "Move entities (roaches, bloodbugs, other non-prop game entities) through portals (6.11a).");
            EntityTransit.Enabled = entOn.Value;
            // Disabling entity transit also calls EntityTransit.ReleaseAll, so entities the
            // subsystem is currently tracking are released immediately.
            entOn.SettingChanged += (_, __) =>
            {
                EntityTransit.Enabled = entOn.Value;
                if (!entOn.Value) EntityTransit.ReleaseAll();
            };
            var entHole = Config.Bind("Entities", "HoleRaycasts", true,
                "Entity floor and wall raycasts pass through portal openings instead of hitting the wall behind them.");
            PortalHoleCast.Enabled = entHole.Value;
            entHole.SettingChanged += (_, __) => PortalHoleCast.Enabled = entHole.Value;
            // Read once here with no change handler, which is why the description asks for a
            // restart.
            PortalGunItemRegistry.ArtifactTag = Config.Bind("Item", "ArtifactTag", true,
                "Give the portal gun the \"Artifact\" item tag (Phantom limb can hold it; kept through " +
                "checkpoint respawns). Read at registration, so restart to apply.").Value;
            var decalProbe = Config.Bind("Debug", "DecalProbe", false,
                "At each portal placement, log renderers overlapping the portal rect near the wall " +
                "(finds decals drawing over the portal).");
            DecalProbe.Enabled = decalProbe.Value;
            decalProbe.SettingChanged += (_, __) => DecalProbe.Enabled = decalProbe.Value;
            var entPerf = Config.Bind("Debug", "EntityPerf", false,
                "Log a one-line per-second summary of entity-through-portal cost (ms per second and " +
                "call counts per subsystem).");
            EntityPerf.Enabled = entPerf.Value;
            entPerf.SettingChanged += (_, __) => EntityPerf.Enabled = entPerf.Value;
            var entLog = Config.Bind("Entities", "DebugLog", false,
                "Log each entity transit (name, type, portal ids).");
            EntityTransit.DebugLog = entLog.Value;
            entLog.SettingChanged += (_, __) => EntityTransit.DebugLog = entLog.Value;
            var seeThrough = Config.Bind("Entities", "SeeThroughPortals", true,
                "Creatures (denizens, fliers, navigators, bloodbugs, drones, turrets) see, acquire and chase " +
                "the player through portals (6.11b). Does not apply to barnacles or always-aware chasers.");
            PortalSightPatch.Enabled = seeThrough.Value;
            // Switching sight-through-portals off also calls PortalSightPatch.ClearAll, so this
            // handler covers both the flag and the cleanup.
            seeThrough.SettingChanged += (_, __) =>
            {
                PortalSightPatch.Enabled = seeThrough.Value;
                if (!seeThrough.Value) PortalSightPatch.ClearAll("SeeThroughPortals turned off");
            };
            var roachFix = Config.Bind("Entities", "RoachFallFix", true,
                "Cap roach fall speed so they cannot tunnel through floors, and stop the 10 m fall " +
                "despawn from removing roaches that went through a portal.");
            EntityTransit.RoachFallFix = roachFix.Value;
            roachFix.SettingChanged += (_, __) => EntityTransit.RoachFallFix = roachFix.Value;
            // EntityTransit's Enabled, DebugLog and RoachFallFix flags are seeded before its
            // Install call, along with PortalHoleCast and PortalSightPatch.
            try { EntityTransit.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("EntityTransit install failed: " + e); }
            var projOn = Config.Bind("Weapons", "ProjectilesThrough", true,
                "Projectiles (rebar, boomerang, homing, ...) fly through portals; returning ones steer toward " +
                "the player through portals (6.12a). Grapple hooks are covered by GrapplesThrough.");
            ProjectileTransit.Enabled = projOn.Value;
            projOn.SettingChanged += (_, __) => ProjectileTransit.Enabled = projOn.Value;
            // The Weapons DebugLog entry is shared: it feeds ProjectileTransit, PortalThroughCast
            // and PortalTrails, each through its own handler.
            var projLog = Config.Bind("Weapons", "DebugLog", false,
                "Log each projectile transit.");
            ProjectileTransit.DebugLog = projLog.Value;
            projLog.SettingChanged += (_, __) => ProjectileTransit.DebugLog = projLog.Value;
            PortalThroughCast.DebugLog = projLog.Value;
            projLog.SettingChanged += (_, __) => PortalThroughCast.DebugLog = projLog.Value;
            var hitOn = Config.Bind("Weapons", "HitscanThrough", true,
                "Hitscan guns and turrets shoot through portals; turret tracers go into the portal on " +
                "the turret's side (6.12b).");
            PortalThroughCast.HitscanEnabled = hitOn.Value;
            hitOn.SettingChanged += (_, __) => PortalThroughCast.HitscanEnabled = hitOn.Value;
            var meleeOn = Config.Bind("Weapons", "MeleeThrough", true,
                "Melee swings reach through portals (6.12b).");
            PortalThroughCast.MeleeEnabled = meleeOn.Value;
            meleeOn.SettingChanged += (_, __) => PortalThroughCast.MeleeEnabled = meleeOn.Value;
            var grapOn = Config.Bind("Weapons", "GrapplesThrough", true,
                "Grapple piton and grappling hook work through portals: hooks fly through, latch beyond a " +
                "portal and pull the player toward the exit (6.12c).");
            GrappleThrough.Enabled = grapOn.Value;
            grapOn.SettingChanged += (_, __) => GrappleThrough.Enabled = grapOn.Value;
            var cutOn = Config.Bind("Weapons", "GrappleCutAtPortalEdge", true,
                "A grappling hook connected through a portal lets go when its rope no longer passes " +
                "through a portal opening (6.12c).");
            GrappleThrough.CutAtEdge = cutOn.Value;
            cutOn.SettingChanged += (_, __) => GrappleThrough.CutAtEdge = cutOn.Value;
            var aimImg = Config.Bind("Debug", "PitonAimImage", false,
                "Testing only: draw the piton aim icon at the image point (behind the portal wall) instead of the real hit.");
            PortalThroughCast.PitonAimImage = aimImg.Value;
            aimImg.SettingChanged += (_, __) => PortalThroughCast.PitonAimImage = aimImg.Value;
            var pitonOn = Config.Bind("Weapons", "PitonsThrough", true,
                "Pitons can be placed (and strike) through portals (6.12c).");
            PortalThroughCast.PitonEnabled = pitonOn.Value;
            pitonOn.SettingChanged += (_, __) => PortalThroughCast.PitonEnabled = pitonOn.Value;
            var trailsOn = Config.Bind("Render", "PortalTrails", true,
                "Draw projectile trails in portal views: layers drawn by another (non-hands, non-UI) camera " +
                "are added to the portal cameras' culling mask.");
            PortalTrails.Enabled = trailsOn.Value;
            trailsOn.SettingChanged += (_, __) => PortalTrails.Enabled = trailsOn.Value;
            PortalTrails.DebugLog = projLog.Value;
            projLog.SettingChanged += (_, __) => PortalTrails.DebugLog = projLog.Value;
            // The five weapon and camera subsystems are installed only after all their flags above
            // are set. WeaponsThrough receives Config so it can bind entries of its own.
            try { ProjectileTransit.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("ProjectileTransit install failed: " + e); }
            try { WeaponsThrough.Install(Config, new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("WeaponsThrough install failed: " + e); }
            try { PortalThroughCast.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PortalThroughCast install failed: " + e); }
            try { GrappleThrough.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("GrappleThrough install failed: " + e); }
            try { PortalCameraTransit.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PortalCameraTransit install failed: " + e); }
            var sndOn = Config.Bind("Sound", "Enabled", true,
                "Sounds near a portal are also heard coming out of the other portal (6.13): a mirror audio " +
                "source at the mapped position.");
            PortalSound.Enabled = sndOn.Value;
            sndOn.SettingChanged += (_, __) => PortalSound.Enabled = sndOn.Value;
            var sndReach = Config.Bind("Sound", "Reach", 25f,
                "A sound source is mirrored through a portal only when it is within this distance (m) of the portal.");
            PortalSound.Reach = sndReach.Value;
            sndReach.SettingChanged += (_, __) => PortalSound.Reach = sndReach.Value;
            // Per the description, a change here affects only proxies created after the change.
            var sndMax = Config.Bind("Sound", "MaxProxies", 24,
                "Maximum number of mirror audio sources alive at once; further sounds are not mirrored. " +
                "Applies to newly created proxies.");
            PortalSound.MaxProxies = sndMax.Value;
            sndMax.SettingChanged += (_, __) => PortalSound.MaxProxies = sndMax.Value;
            var sndVol = Config.Bind("Sound", "VolumeScale", 1f,
                "Volume multiplier for sound heard through portals (the source's own volume is clamped to 1 after scaling).");
            PortalSound.VolumeScale = sndVol.Value;
            sndVol.SettingChanged += (_, __) => PortalSound.VolumeScale = sndVol.Value;
            var sndScan = Config.Bind("Sound", "ScanInterval", 0.25f,
                "Seconds between scans for looping and owned audio sources near a portal.");
            PortalSound.ScanInterval = sndScan.Value;
            sndScan.SettingChanged += (_, __) => PortalSound.ScanInterval = sndScan.Value;
            var sndFull = Config.Bind("Sound", "FullScanInterval", 2f,
                "Seconds between full refreshes of the list of audio sources (the expensive scene search). " +
                "New looping sources are noticed within this time; the cheap distance filter over the list " +
                "runs every ScanInterval.");
            PortalSound.FullScanInterval = sndFull.Value;
            sndFull.SettingChanged += (_, __) => PortalSound.FullScanInterval = sndFull.Value;
            var sndHear = Config.Bind("Sound", "HearingThrough", true,
                "Creature hearing (noise events) also passes through portals, with the radius shortened by the distance to the portal.");
            PortalSound.HearingThrough = sndHear.Value;
            sndHear.SettingChanged += (_, __) => PortalSound.HearingThrough = sndHear.Value;
            var sndLog = Config.Bind("Sound", "DebugLog", false,
                "Log mirror start/stop (clip, source path, portal, distance) and the audio listener object.");
            PortalSound.DebugLog = sndLog.Value;
            sndLog.SettingChanged += (_, __) => PortalSound.DebugLog = sndLog.Value;
            // PortalSound is installed after all seven of its settings are seeded.
            try { PortalSound.Install(new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PortalSound install failed: " + e); }
            // These five subsystems receive Config and bind their own entries, so none of their
            // settings are wired in this file.
            try { PortalTerminalThrough.Install(Config, new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PortalTerminalThrough install failed: " + e); }
            try { PlayerItemsThrough.Install(Config, new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PlayerItemsThrough install failed: " + e); }
            try { MovingSurfaces.Install(Config, new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("MovingSurfaces install failed: " + e); }
            try { CraftCubeThrough.Install(Config, new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("CraftCubeThrough install failed: " + e); }
            try { PortalLights.Install(Config, new Harmony("com.modder.whiteknuckle.portalgun"), Log); }
            catch (Exception e) { Log.LogError("PortalLights install failed: " + e); }
            // Stored as a field and read through RenderEnabled, not pushed into a static.
            _renderEnabled = Config.Bind("Render", "Enabled", true,
                "See through portals (camera per portal rendered to a texture). false = flat colored portals.");
            var nearBoxBind = Config.Bind("Render", "NearBox", true,
                "Phase 6.4: shallow box behind the portal surface with the same image, so the camera's near " +
                "plane never shows the wall when pressed against a portal.");
            var nearBoxDepthBind = Config.Bind("Render", "NearBoxDepth", 0.3f,
                "Near box depth (m) behind the surface; must exceed the camera near-clip distance. " +
                "Applies to newly placed portals.");
            var nearBoxRangeBind = Config.Bind("Render", "NearBoxRange", 1f,
                "Show the near box while the camera is within this distance (m) of the portal.");
            // NearBoxDepth is floored at 0.02 m, so a configured 0.01 becomes 0.02. This keeps the
            // box from collapsing onto the portal surface.
            void ApplyNearBox()
            {
                PortalView.NearBox = nearBoxBind.Value;
                PortalView.NearBoxDepth = Mathf.Max(0.02f, nearBoxDepthBind.Value);
                PortalView.NearBoxRange = nearBoxRangeBind.Value;
            }
            // Applied now, but subscribed to Config.SettingChanged only further down, after
            // ApplyScreenShader's handler.
            ApplyNearBox();
            var screenShaderBind = Config.Bind("Render", "ScreenShader", true,
                "Use the embedded screen-space portal shader (exact up close). false or missing " +
                "bundle = per-vertex UVs. Applies to newly placed portals.");
            var screenShaderFlipBind = Config.Bind("Render", "ScreenShaderFlipY", false,
                "Flip the portal image vertically in the screen-space shader (applied live).");
            void ApplyScreenShader()
            {
                PortalView.UseScreenShader = screenShaderBind.Value;
                PortalView.ScreenShaderFlipY = screenShaderFlipBind.Value;
            }
            ApplyScreenShader();
            // Each Apply function has its own handler on the file-wide event. Any single setting
            // change reruns ApplyFunnel, ApplyScreenShader, ApplyNearBox and ApplyVisual in full.
            Config.SettingChanged += (_, __) => ApplyScreenShader();
            Config.SettingChanged += (_, __) => ApplyNearBox();

            var shapeBind = Config.Bind("Visual", "Shape", PortalShape.Oval,
                "Portal shape: Oval (animated border, open/close animation) or Rectangle (the plain rim). " +
                "Applies at the next placement. Collision, transit and placement stay rectangular either way.");
            var borderWidthBind = Config.Bind("Visual", "BorderWidth", 0.06f,
                "Oval border width in meters. Applies at the next placement.");
            var borderGlowBind = Config.Bind("Visual", "BorderGlow", 2f,
                "Oval border brightness multiplier (above 1 is HDR, so the game's bloom picks it up). Applied live.");
            var borderWobbleBind = Config.Bind("Visual", "BorderWobble", 0.012f,
                "Oval border outer-edge wobble amplitude in meters. Applied live.");
            var openTimeBind = Config.Bind("Visual", "OpenTime", 0.215f,
                "Oval portal open animation time in seconds (0 = off).");
            var closeTimeBind = Config.Bind("Visual", "CloseTime", 0.15f,
                "Oval portal close animation time in seconds (0 = off).");
            var edgeSegmentsBind = Config.Bind("Visual", "EdgeSegments", 8,
                "Oval floor/ceiling portals: number of straight grabbable segments in the chamfered ring " +
                "around the oval (minimum 4; 8 = octagon). Applies at the next placement.");
            // Each visual value is clamped before use. An EdgeSegments of 3 becomes 4, a
            // BorderWidth of 0 becomes 0.005, and negative glow, wobble or animation times become
            // 0.
            void ApplyVisual()
            {
                PortalView.EdgeSegments = Mathf.Max(4, edgeSegmentsBind.Value);
                // The enum is reduced to a single flag: Oval sets it, and any other shape value
                // clears it.
                PortalView.Oval = shapeBind.Value == PortalShape.Oval;
                PortalView.BorderWidth = Mathf.Max(0.005f, borderWidthBind.Value);
                PortalView.BorderGlow = Mathf.Max(0f, borderGlowBind.Value);
                PortalView.BorderWobble = Mathf.Max(0f, borderWobbleBind.Value);
                PortalView.OpenTime = Mathf.Max(0f, openTimeBind.Value);
                PortalView.CloseTime = Mathf.Max(0f, closeTimeBind.Value);
            }
            ApplyVisual();
            Config.SettingChanged += (_, __) => ApplyVisual();
            _renderScale = Config.Bind("Render", "ResolutionScale", 1f,
                "Portal render texture size relative to the screen (0.1 to 2).");
            _renderGrid = Config.Bind("Render", "GridResolution", 24,
                "Portal surface tessellation (cells per side, 1 to 128). " +
                "Higher is more exact under perspective; applies to newly placed portals.");
            _renderClipOffset = Config.Bind("Render", "ClipOffset", -0.012f,
                "Oblique near plane offset in front of the exit portal, in meters. Negative values move the clip " +
                "plane behind the exit surface so straddling props have no seam (wall surfaces there are " +
                "back-facing to the portal camera and culled); must exceed the portal surface offset (0.01).");
            _renderOblique = Config.Bind("Render", "ObliqueNearClip", true,
                "true: clip everything behind the exit portal's surface with an oblique near plane (exact). " +
                "false: plain near plane at the exit's nearest corner (leaves geometry behind the exit wall " +
                "visible at an angle: black wedges, extra fog planes).");
            _obliqueFarScale = Config.Bind("Render", "ObliqueFarScale", 10f,
                "Far plane multiplier used when building the oblique projection, so its tilted far plane " +
                "does not cut into the view.");
            _portalFx = Config.Bind("Render", "PortalFX", true,
                "Run the game's fog/FX and lamp-lighting setup for the portal cameras so the view through a " +
                "portal matches the world. Costs extra frame time per visible portal.");
            // The AcceptableValueRange gives BepInEx the 1 to 6 bounds, and the RecursionDepth
            // accessor clamps to the same range again.
            _recursionDepth = Config.Bind("Render", "RecursionDepth", 2,
                new ConfigDescription(
                    "Phase 6.5: portals seen through portals. Number of cameras per portal chain " +
                    "(1 = no recursion, the portal is hidden in its own view; 2 = one level of recursion " +
                    "then the fallback). Levels whose inner portal is off-screen are skipped. Needs the " +
                    "screen shader.",
                    new AcceptableValueRange<int>(1, 6)));
            _recursionFallback = Config.Bind("Render", "RecursionFallback", RecursionFallback.Black,
                "What the portal shows at the deepest recursion level: Black = solid black, " +
                "PreviousFrame = its own image from the previous frame (smears when moving), " +
                "Color = flat portal color.");
            _floorSnap = Config.Bind("Placement", "FloorSnap", 0.5f,
                "Wall portals within this distance (m) above a floor are moved down so their bottom edge " +
                "sits on the floor. 0 = off.");
            _grabbableEdges = Config.Bind("Portals", "GrabbableEdges", true,
                "Wall portals: the bottom edge can be grabbed. Floor and ceiling portals: all four edges.");
            _measurementProbe = Config.Bind("Debug", "Phase6Probe", false,
                "Log Phase 6 probe data (prefix 'P6 probe:'): collider meshes, shader properties, camera " +
                "target, frame times, contact offsets.");
            MeasurementProbe.Enabled = _measurementProbe.Value;
            _measurementProbe.SettingChanged += (_, __) => MeasurementProbe.Enabled = _measurementProbe.Value;
            // Called after all Render entries are bound, so accessors such as RecursionDepth and
            // ClipOffset can read their entries by this point.
            PortalRenderer.Instance.Install(Log);
            // The provider lambda reads _indicatorEnabled each time it is invoked, so edits apply
            // without a handler.
            PortalIndicator.EnabledProvider = () => _indicatorEnabled.Value;
            PortalIndicator.Subscribe();
            // The key is supplied as a lambda, so a changed PlaceBKey is picked up on the next
            // poll.
            _portalInput = new ConfigKeyPortalInput(() => _placeBKey.Value);

            _disableLeaderboards = Config.Bind("General", "DisableLeaderboards", true,
                "Required while the mod is loaded; runs with the mod are not leaderboard-eligible.");
            // Applied here with the logger. UpdateInner reapplies it every second with a null
            // logger, as long as the entry stays true.
            if (_disableLeaderboards.Value) LeaderboardGuard.Apply(Log);
        }

        /// <summary>
        /// Scans every hand of the player object for a held item whose prefab name is
        /// Item_PortalGun. A missing player or missing hands array returns false.
        /// </summary>
        private static bool PortalGunHeld()
        {
            var player = ENT_Player.playerObject;
            if (player == null || player.hands == null) return false;
            for (var i = 0; i < player.hands.Length; i++)
            {
                var hand = player.hands[i];
                // The null-conditional chain treats a null hand, inventory hand or current item as
                // "not held" instead of throwing.
                if (hand?.inventoryHand?.currentItem?.prefabName == "Item_PortalGun")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Releases the tunnel, prop and entity state, shuts down clone, sound and light helpers,
        /// then uninstalls the renderer.
        /// </summary>
        void OnDestroy()
        {
            PortalTunnel.ReleaseAll();
            PropTransit.ReleaseAll();
            EntityTransit.ReleaseAll();
            PropClone.Shutdown();
            PortalSound.Shutdown();
            PortalLights.Shutdown();
            PortalRenderer.Instance.Uninstall();
        }

        /// <summary>
        /// The whole body is timed as PluginLate. The prop-clone draw inside it is also timed
        /// separately as PropDraw, so its cost appears in both totals.
        /// </summary>
        void LateUpdate()
        {
            long ePerf = EntityPerf.Begin();
            try
            {
                // EntityTransit.LateTick and EntityPerf.Flush are not wrapped in their own try. An
                // exception from either leaves the block, and the finally still closes the
                // PluginLate timer.
                EntityTransit.LateTick();
                EntityPerf.Flush(Log);
                long pdPerf = EntityPerf.Begin();
                // The draw, sound and light ticks each catch and log their own exceptions, so a
                // failure in one does not skip the others.
                try { PropClone.Draw(Log); }
                catch (Exception e) { Log.LogError("PropClone failed: " + e); }
                // Ends the PropDraw timer after the catch, so the time is recorded even when the
                // draw throws.
                EntityPerf.End(EntityPerf.Sys.PropDraw, pdPerf);
                try { PortalSound.LateTick(); }
                catch (Exception e) { Log.LogError("PortalSound failed: " + e); }
                try { PortalLights.LateTick(); }
                catch (Exception e) { Log.LogError("PortalLights failed: " + e); }
            }
            finally
            {
                EntityPerf.End(EntityPerf.Sys.PluginLate, ePerf);
            }
        }

        /// <summary>
        /// Times the whole of UpdateInner as PluginUpdate. The finally records the sample even when
        /// UpdateInner throws.
        /// </summary>
        void Update()
        {
            long pluginP = EntityPerf.Begin();
            try { UpdateInner(); }
            finally { EntityPerf.End(EntityPerf.Sys.PluginUpdate, pluginP); }
        }

        private void UpdateInner()
        {
            MeasurementProbe.Update(Log);

            // Unscaled time keeps this one-second cadence running while the game's time scale is
            // zero, for example when paused.
            if (Time.unscaledTime >= _nextGuard)
            {
                _nextGuard = Time.unscaledTime + 1f;
                // A null logger is passed for these repeated applications, in contrast to the
                // logged call at the end of Awake.
                if (_disableLeaderboards.Value) LeaderboardGuard.Apply(null);
            }

            // Registration is retried once per second until it succeeds. After that, Registered
            // short-circuits the check and TryRegister is not called again.
            if (!PortalGunItemRegistry.Registered && Time.unscaledTime >= _nextRegister)
            {
                _nextRegister = Time.unscaledTime + 1f;
                PortalGunItemRegistry.TryRegister(Log);
            }

            // The give key is gated by its enable flag. The clear key below has no such flag, so
            // it always closes both portals when pressed.
            if (_enableGiveKey.Value && KeyReader.WasPressedThisFrame(_giveKey.Value))
                PortalGunItemRegistry.TryGive(Log);
            if (KeyReader.WasPressedThisFrame(_clearPortalsKey.Value))
                PortalManager.Clear();
            // PlaceBPressed is evaluated first, so the hand scan in PortalGunHeld runs only on
            // frames where the key was pressed.
            if (_portalInput.PlaceBPressed() && PortalGunHeld())
            {
                var cam = Camera.main;
                // The fire art reacts on every accepted press, whether or not a camera is
                // available for the fallback placement below.
                PortalGunArt.OnFire(PortalId.B);
                // With PortalShot enabled, placement goes through Fire with a null second
                // argument. Otherwise it falls back to an instant TryPlace along the main camera's
                // forward ray, which happens only when Camera.main exists.
                if (PortalShot.Enabled)
                {
                    PortalShot.Fire(PortalId.B, null);
                }
                else if (cam != null)
                {
                    // A failed placement is logged and swallowed, so the probe-key check below
                    // still runs this frame.
                    try
                    {
                        PortalManager.TryPlace(PortalId.B,
                            new Ray(cam.transform.position, cam.transform.forward), Log);
                    }
                    catch (Exception e) { Log.LogError("Portal B placement failed: " + e); }
                }
            }
            // The recon probe runs only when both its enable flag is set and its key was pressed
            // this frame.
            if (_enableProbe.Value && KeyReader.WasPressedThisFrame(_probeKey.Value))
                ReconProbe.Run(Log);
        }
    }
}
