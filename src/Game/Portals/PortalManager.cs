using System;
using BepInEx.Logging;
using PortalGun.Core;
using PortalGun.Game.Audio;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Owns live portal pairs. The single authority for portal lifecycle — every creation path
    /// goes through <see cref="TryPlace"/> or <see cref="PlaceAtHit"/>,
    /// so behaviour cannot drift between entry points.
    /// </summary>
    public static class PortalManager
    {
        /// <summary>
        /// Mutable and shared by reference, so writes through Get change the stored state. Active
        /// is kept apart from View because a placement can succeed while View stays null.
        /// </summary>
        private sealed class Slot
        {
            public bool Active;
            public PortalFrame Frame;
            public PortalSize Size;
            public PortalView View;
        }

        /// <summary>
        /// Indexed by (int)PortalId through Get, so an id that does not cast to 0 or 1 throws.
        /// </summary>
        private static readonly Slot[] Slots = { new Slot(), new Slot() };
        private static ManualLogSource _log;

        private static Slot Get(PortalId id) => Slots[(int)id];

        /// <summary>True if the id's portal is alive; outputs its frame, resolved size, and view.</summary>
        public static bool TryGet(PortalId id, out PortalFrame frame, out PortalSize size, out PortalView view)
        {
            // The outputs are filled even when the portal is inactive, so they can hold the last
            // placement's values; only the return value says whether they are live.
            Slot s = Get(id);
            frame = s.Frame;
            size = s.Size;
            view = s.View;
            return s.Active;
        }

        public static bool IsActive(PortalId id) => Get(id).Active;

        /// <summary>
        /// The single placement authority: camera-origin ray → swept-box solve → spawn.
        /// </summary>
        public static bool TryPlace(PortalId id, Ray ray, ManualLogSource log)
        {
            // Kept so Clear and NotifyViewDestroyed, which take no logger, can still log.
            _log = log;
            var player = ENT_Player.playerObject;
            var cam = Camera.main;
            if (player == null || cam == null || player.cCon == null)
            {
                log?.LogInfo($"Portal {id}: no player or camera");
                return false;
            }

            // Camera-origin ray, layer-filtered exactly like the player's jump check (jumpMask),
            // but picking the nearest hit whose collider is not a dynamic prop — so a thin crate
            // floating over a wall can't block the shot. The placement solver still has final veto.
            if (!RaycastIgnoringProps(ray, Plugin.ItemRange, player.jumpMask, out RaycastHit hit))
            {
                log?.LogInfo($"Portal {id}: NoSurface (no hit within {Plugin.ItemRange} m)");
                return false;
            }

            return PlaceAtHit(id, hit, log);
        }

        /// <summary>Where a shot from the player's current view would land, without placing anything.</summary>
        /// <remarks>For the held preview: lets a mode follow what the crosshair is aimed at.</remarks>
        public static bool AimCast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            // The hit stays default when there is no player.
            hit = default;
            var player = ENT_Player.playerObject;
            return player != null && RaycastIgnoringProps(ray, maxDistance, player.jumpMask, out hit);
        }

        /// <summary>Places (or replaces) one portal from an already-resolved surface hit. Shared by the gun and world items.</summary>
        public static bool PlaceAtHit(PortalId id, RaycastHit hit, ManualLogSource log)
        {
            // Placement runs first. Effects sit in their own try so an effects error can never
            // turn a placed portal into a false result.
            bool ok = PlaceAtHitCore(id, hit, log);
            try
            {
                // Effects in world space regardless of outcome, so both paths get the feedback.
                var s = Get(id);
                // A success with no view plays no effect at all.
                if (ok && s.View != null)
                    PortalEffects.OnPlaced(id, s.Frame, s.Size, s.View.transform.parent);
                else if (!ok)
                {
                    // With no M_Level above the collider, the fail effect gets a null parent.
                    var host = hit.collider != null ? hit.collider.GetComponentInParent<M_Level>() : null;
                    PortalEffects.OnFail(id, hit.point, hit.normal, host != null ? host.transform : null);
                }
            }
            catch (Exception fx) { log?.LogWarning("Portal effects failed: " + fx.Message); }
            return ok;
        }

        private static bool PlaceAtHitCore(PortalId id, RaycastHit hit, ManualLogSource log)
        {
            _log = log;
            var player = ENT_Player.playerObject;
            var cam = Camera.main;
            // Repeated here because world items call PlaceAtHit directly, without going through
            // TryPlace.
            if (player == null || cam == null || player.cCon == null) return false;

            PortalSize size = PortalSize.Default(Plugin.PortalScale);

            // Hitting a trigger, a water volume or a layer the player passes through means we were about
            // to make a portal on something that can't hold one. Refuse here rather than inside the
            // placement solver, which has no notion of those.
            Collider ignore = ENT_Player.playerObject != null ? ENT_Player.playerObject.cCon : null;
            // hit.collider is read without a null check, so callers must pass a hit that has a
            // collider.
            if (hit.collider.isTrigger
                || LayerMask.LayerToName(hit.collider.gameObject.layer) == "Water"
                || (ignore != null && Physics.GetIgnoreLayerCollision(ignore.gameObject.layer, hit.collider.gameObject.layer)))
            {
                log?.LogInfo($"Portal {id}: rejected, {hit.collider.name} (layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}) is not solid to the player");
                PortalSfx.PlayInvalid();
                return false;
            }

            // Never on the start pad.
            if (hit.collider.name.StartsWith("LU_StartPad", StringComparison.Ordinal))
            {
                log?.LogInfo($"Portal {id}: rejected, {hit.collider.name} is the start pad");
                PortalSfx.PlayInvalid();
                return false;
            }

            // A portal on a moving surface would be left behind when the surface moved away.
            if (MovingSurfaces.RejectMoving && MovingSurfaces.IsMoving(hit.collider, out string why))
            {
                log?.LogInfo($"Portal {id}: rejected, {hit.collider.name} is a moving surface ({why})");
                PortalSfx.PlayInvalid();
                return false;
            }

            M_Level level = hit.collider.GetComponentInParent<M_Level>();
            string levelName = level != null ? level.gameObject.name : "none";

            PortalFrame surfaceFrame = PortalFrame.FromSurface(
                hit.point.ToN(),
                hit.normal.ToN(),
                player.transform.forward.ToN(),
                System.Numerics.Vector3.UnitY
            );

            var settings = Plugin.BuildPlacementSettings();

            // The opposite portal, used by the overlap veto so the two portals never intersect.
            Slot other = Get(id == PortalId.A ? PortalId.B : PortalId.A);

            // Both solves share the same probe, clearance and overlap callbacks. Only the frame
            // and settings change, and the probe length always comes from the first settings.
            PlacementResult Solve(PortalFrame fr, PlacementSettings st) => PlacementSolver.Solve(
                    fr, size, st,
                    (origin, dir) =>
                    {
                        bool sampled = RaycastIgnoringProps(new Ray(origin.ToU(), dir.ToU()), settings.ProbeHeight + 1f, player.jumpMask, out RaycastHit wallHit);
                        return sampled
                            ? new ProbeResult(true, wallHit.distance, wallHit.normal.ToN())
                            : ProbeResult.Miss;
                    },
                    (f, half, depth) =>
                    {
                        // Sample the whole mounted volume, centred half a depth beyond the wall plane.
                        System.Numerics.Vector3 c = f.Position + f.Forward * (0.03f + depth * 0.5f);
                        Quaternion rot = Quaternion.LookRotation(f.Forward.ToU(), f.Up.ToU());
                        // Hits beyond the 32-entry buffer are dropped. Triggers are excluded by
                        // the query itself.
                        int n = Physics.OverlapBoxNonAlloc(
                            c.ToU(),
                            new Vector3(half.X, half.Y, depth * 0.5f),
                            _overlapHits,
                            rot,
                            player.jumpMask,
                            QueryTriggerInteraction.Ignore);
                        // The first collider that is not a dynamic prop blocks the spot. The check
                        // passes only when the box is empty or holds nothing but props.
                        for (int i = 0; i < n; i++)
                        {
                            Collider col = _overlapHits[i];
                            if (IsDynamicProp(col)) continue;   // a thin prop in the box is not the surface
                            return false;
                        }
                        return true;
                    },
                    f => !other.Active || !PortalOverlap.Overlaps(f, size, other.Frame, other.Size));

            PlacementResult placed = Solve(surfaceFrame, settings);
            // Used only in the log line below.
            float floorLift = 0f;

            // No-gap insurance: a wall portal hanging over a drop slides down (capped) to meet the floor.
            if (placed.Status == PlacementStatus.Ok && Plugin.FloorSnap > 0f && Mathf.Abs(placed.Frame.Forward.Y) < PortalFrame.FloorThreshold)
            {
                float? drop = FloorDrop(placed.Frame, size, player.jumpMask, Plugin.FloorSnap);
                if (drop.HasValue)
                {
                    // A fresh build, so changing NudgeFraction does not touch the settings of the
                    // first solve.
                    PlacementSettings tuned = Plugin.BuildPlacementSettings();
                    tuned.NudgeFraction = 0f; // keep the solved height
                    // Re-solved at the lowered height. If this fails, the unlowered placement is
                    // kept.
                    PlacementResult again = Solve(
                        placed.Frame.WithPosition(placed.Frame.Position - System.Numerics.Vector3.UnitY * drop.Value),
                        tuned);
                    if (again.Status == PlacementStatus.Ok)
                    {
                        // Probe counts are summed, but the nudge reported is the first solve's.
                        placed = new PlacementResult(PlacementStatus.Ok, again.Frame,
                            placed.ProbeCount + again.ProbeCount, placed.NudgeDistance);
                        floorLift = drop.Value;
                    }
                }
            }

            System.Numerics.Vector3 p = placed.Frame.Position;
            System.Numerics.Vector3 normal = placed.Frame.Forward;
            log?.LogInfo(
                $"Portal {id}: {placed.Status} pos=({p.X:F2},{p.Y:F2},{p.Z:F2}) " +
                $"normal=({normal.X:F2},{normal.Y:F2},{normal.Z:F2}) " +
                $"up=({placed.Frame.Up.X:F2},{placed.Frame.Up.Y:F2},{placed.Frame.Up.Z:F2}) " +
                $"view=({cam.transform.forward.x:F2},{cam.transform.forward.y:F2},{cam.transform.forward.z:F2}) " +
                $"size={size} nudge={placed.NudgeDistance:F2} floorSnap={floorLift:F2} probes={placed.ProbeCount} level={levelName}");

            if (placed.Status != PlacementStatus.Ok)
            {
                PortalSfx.PlayInvalid();
                return false;
            }

            // The old portal is torn down only after a successful solve, so a failed shot leaves
            // the existing portal in place.
            DestroyView(Get(id));
            var s = Get(id);
            s.Frame = placed.Frame;
            s.Size = size;
            // Create may return null. The slot is still marked active below, and PortalPairCache
            // then treats the portal as absent.
            s.View = PortalView.Create(id, placed.Frame, size, hit.collider, log);

            if (s.View != null)
            {
                // Every surface the portal is smeared across gets the hole, not just the one the placement
                // ray happened to hit.
                SurfaceColliders(placed.Frame, size, hit.collider, player, s.View.ExtraHosts);
                // Measure the decal lift before the probe, which reads it.
                s.View.MeasureDecalLift(placed.Frame, size, log);
                DecalProbe.Run(id, placed.Frame, size, s.View, s.View.DecalLift, log);
                if (s.View.ExtraHosts.Count > 0)
                    log?.LogInfo($"Portal {id}: surface also has {string.Join(", ", s.View.ExtraHosts.ConvertAll(c => c.name))}");
            }

            // Set after the view and its hosts are ready, so readers never see an active slot
            // half-built.
            s.Active = true;
            MeasurementProbe.OnPlaced(id, hit.collider, levelName, log);

            if (s.View != null)
                PortalSfx.PlayOpen(s.View.transform.position);

            return true;
        }

        /// <summary>
        /// How far the frame may drop to reach a walkable floor below its bottom edge, or null if it
        /// should stay where it is.
        /// </summary>
        private static float? FloorDrop(PortalFrame f, PortalSize size, int mask, float maxDrop)
        {
            System.Numerics.Vector3 botCenter = f.Position - f.Up * (size.Height * 0.5f);
            // Three floor samples at left, centre and right of the bottom edge, inset 0.05 from
            // each side. For example, width 1.0 gives offsets -0.45, 0 and +0.45, all 0.1 in front
            // of the wall.
            float[] floorYs = new float[3];
            for (int i = 0; i < 3; i++)
            {
                System.Numerics.Vector3 origin = botCenter + f.Forward * 0.1f
                    + f.Right * ((i - 1) * (size.Width * 0.5f - 0.05f));
                // Starts 0.02 above the edge and reaches 0.02 further, so the reach below the edge
                // is exactly maxDrop.
                bool hit = RaycastIgnoringProps(
                    new Ray(new Vector3(origin.X, origin.Y + 0.02f, origin.Z), Vector3.down),
                    maxDrop + 0.02f, mask, out RaycastHit floor);
                // Only a walkable floor counts.
                floorYs[i] = (hit && floor.normal.y > PortalFrame.FloorThreshold) ? floor.point.y : float.NaN;
            }

            // A NaN entry marks a sample with no walkable floor within range.
            return FloorSnap.Drop(botCenter.Y, floorYs, maxDrop);
        }

        /// <summary>Dynamic rigidbody = ignore for overlap/surface gathering (prop-friendly mounting).</summary>
        private static bool IsDynamicProp(Collider c)
            => c != null && c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic;

        // === Layer-filtered raycast ===

        // Reused, never reallocated, because these can run every frame.
        private static readonly RaycastHit[] _rayHits = new RaycastHit[32];
        private static readonly Collider[] _overlapHits = new Collider[32];
        private static readonly RaycastHit[] _surfaceHits = new RaycastHit[16];

        /// <summary>Nearest static hit; dynamic props are transparent to the ray.</summary>
        private static bool RaycastIgnoringProps(Ray ray, float maxDistance, int mask, out RaycastHit best)
        {
            best = default;
            // RaycastNonAlloc returns hits in no set order, so the nearest is picked explicitly.
            // Hits past 32 are lost.
            int n = Physics.RaycastNonAlloc(ray, _rayHits, maxDistance, mask, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _rayHits[i];
                if (IsDynamicProp(h.collider)) continue;
                // any guards the first hit, because best.distance is zero until something is
                // chosen.
                if (!any || h.distance < best.distance) { best = h; any = true; }
            }
            return any;
        }

        // === Surface gathering ===

        /// <summary>
        /// The surfaces the portal is actually smeared across, besides the host it was placed on.
        /// </summary>
        /// <remarks>
        /// Points are taken in the wall plane at the centre and a quarter of the size towards each corner,
        /// cast back against the wall from a little in front of it.
        /// </remarks>
        private static void SurfaceColliders(PortalFrame f, PortalSize size, Collider host, ENT_Player player, System.Collections.Generic.List<Collider> into)
        {
            // The mask holds every layer the player's controller collides with, so only surfaces
            // solid to the player are gathered.
            int pl = player.cCon.gameObject.layer;
            int mask = 0;
            for (int i = 0; i < 32; i++)
                if (!Physics.GetIgnoreLayerCollision(pl, i))
                    mask |= 1 << i;

            Vector3 origin = f.Position.ToU();
            Vector3 normal = f.Forward.ToU();
            Vector3 right = f.Right.ToU();
            Vector3 up = f.Up.ToU();

            // These are quarter extents, not half. For example, a 1.2 × 2.0 portal samples ±0.3
            // and ±0.5 from the centre.
            float quarterW = size.Width * 0.25f, quarterH = size.Height * 0.25f;
            var points = new[]
            {
                Vector3.zero,
                right * quarterW + up * quarterH,
                right * quarterW - up * quarterH,
                -right * quarterW + up * quarterH,
                -right * quarterW - up * quarterH,
            };

            foreach (var p in points)
            {
                // The ray starts 0.1 in front of the plane and runs 0.35, so it reaches 0.25
                // behind the wall surface.
                int n = Physics.RaycastNonAlloc(origin + p + normal * 0.1f, -normal, _surfaceHits, 0.35f, mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = _surfaceHits[i].collider;
                    // The host and colliders already found are skipped, so each extra surface is
                    // added once.
                    if (c == null || c == host || into.Contains(c)) continue;
                    if (c is CharacterController) continue;                          // the player's own cCon
                    if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;
                    if (c.transform.IsChildOf(player.transform)) continue;
                    if (c.GetComponentInParent<PortalView>() != null) continue;     // the portal's own view
                    into.Add(c);
                }
            }
        }

        /// <summary>Clears both portals. Safe to call any time.</summary>
        public static void Clear()
        {
            // Each view is destroyed before its slot goes inactive. Calling this with nothing
            // placed only logs.
            foreach (var s in Slots)
            {
                DestroyView(s);
                s.Active = false;
            }
            _log?.LogInfo("Portals cleared");
        }

        private static void CloseTunnel(PortalId id, PortalFrame frame)
        {
            // Releases run even when the tunnel is inactive. Only the deactivation and ejection
            // depend on it.
            PropTransit.ReleasePortal(id);      // a prop held by this portal must not outlive it
            EntityTransit.ReleasePortal(id);
            PortalTunnel t = PortalTunnel.Of(id);
            if (!t.Active) return;
            t.Deactivate(" (portal closed)");
            // The player is pushed out using the closing portal's frame, which the caller still
            // holds.
            PlayerDepenetrate.Eject(ENT_Player.playerObject, frame);
        }

        private static void DestroyView(Slot s)
        {
            // Release everything tied to the portal before the view goes.
            PortalGrip.ReleaseAll("portal closed or re-placed");
            PropHold.ReleaseAll("portal closed or re-placed");
            GrappleThrough.ReleaseAll("portal closed or re-placed");
            if (s.View != null)
            {
                // Runs while s.Frame still describes the closing portal.
                CloseTunnel(s.View.Id, s.Frame);
                s.View.DestroyedByManager = true;
                PortalView.SpawnCloseFx(s.View);
                PortalSfx.PlayClose(s.View.transform.position);
                // Unity destroys the object at the end of the frame, but the slot stops
                // referencing it at once.
                UnityEngine.Object.Destroy(s.View.gameObject);
            }
            // Active is left to the caller: a re-place sets it true again, and Clear sets it
            // false.
            s.View = null;
        }

        /// <summary>Called when a portal view goes away without the manager destroying it.</summary>
        internal static void NotifyViewDestroyed(PortalView view, string why = "host destroyed")
        {
            Slot s = Get(view.Id);
            // A stale view reporting late must not close the portal that replaced it.
            if (s.View != view) return; // already replaced or cleared

            s.View = null; // GameObject already gone — don't try to destroy it
            s.Active = false;
            PortalGrip.ReleaseAll("portal closed");
            PropHold.ReleaseAll("portal closed");
            GrappleThrough.ReleaseAll("portal closed");
            // s.Frame still holds the closed portal's frame, since a closed slot never overwrites
            // it.
            CloseTunnel(view.Id, s.Frame);

            // A host that merely moved closes quietly; every other path fizzles.
            if (why != "host moved")
                PortalSfx.PlayFizzle();

            _log?.LogInfo($"portal {view.Id} closed ({why})");
        }
    }
}
