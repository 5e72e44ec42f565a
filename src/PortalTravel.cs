/*
 * Moves the player and loose rigidbodies between the two open portals each physics step, and sends
 * a player found sinking through a portal's surface to the cheat-rooms gamemode. FixedUpdate
 * refreshes the per-colour doorway state, turns off collision between the player's controller and
 * the surface colliders of any portal they stand in, and records recent velocities. The eye check
 * runs from LateUpdate with the camera position, and again in FixedUpdate with the stored eye
 * offset; when the eye crosses a portal plane it calls Cross, which uses Exact for wall-to-wall
 * pairs and Go otherwise, both ending in Teleport. Bodies are found with an overlap box in front
 * of each portal. The noclip round trip keeps its state in static fields: the run is serialized to
 * JSON before leaving, and a Harmony prefix on LoadSessionFromFile hands it back on return.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PortalGun
{
    // Walk into your own portal -- or throw a body into one -- and come out the other side.
    // Falling is kept.
    public class PortalTravel : MonoBehaviour
    {
        /// <summary>
        /// Field refs that read and write the player's private fall-tracking fields, so Teleport
        /// can put them back after the game's own teleport has run.
        /// </summary>
        private static readonly AccessTools.FieldRef<ENT_Player, bool> Falling = AccessTools.FieldRefAccess<ENT_Player, bool>("falling");
        private static readonly AccessTools.FieldRef<ENT_Player, float> FallStart = AccessTools.FieldRefAccess<ENT_Player, float>("fallStartHeight");
        private static readonly AccessTools.FieldRef<ENT_Player, float> CurFall = AccessTools.FieldRefAccess<ENT_Player, float>("curFallDistance");
        private static readonly AccessTools.FieldRef<ENT_Player, float> IgnoreFall = AccessTools.FieldRefAccess<ENT_Player, float>("ignoreFallDamageTime");
        /// <summary>
        /// Read as an IList in Teleport; if the field isn't found this is null and the grapplers
        /// are left alone.
        /// </summary>
        private static readonly FieldInfo GrapplersField = AccessTools.Field(typeof(GameEntity), "grapplers");

        /// <summary>
        /// Seconds during which a rigidbody that has just been sent through is skipped by
        /// CheckBodies.
        /// </summary>
        private const float Cooldown = 0.2f;
        private const float MinExitSpeed = 2f;
        private const float Reach = 0.15f; // how deep a body has to cross before it comes out the other side
        /// <summary>
        /// Extra margin around the opening used for entering a doorway and for sizing the body
        /// search box.
        /// </summary>
        private const float DoorReach = 0.35f;
        private static PortalTravel instance;
        private Vector3 prevVel;
        /// <summary>
        /// Time, scaled velocity and current fall distance (0 when not falling) for each physics
        /// step; Hardest searches it for the sample moving fastest into the entry portal.
        /// </summary>
        private readonly Queue<(float t, Vector3 vel, float fall)> recent = new Queue<(float, Vector3, float)>();
        private readonly Portal[] doorOf = new Portal[2]; // which portal each doorway belongs to
        /// <summary>
        /// Indexed by portal colour, as Portal.Open is: inDoor is whether the player is in that
        /// doorway now, doorFront whether they entered it from the front, and doorTime the last
        /// time they were in it from the front; -10 reads as long ago.
        /// </summary>
        private readonly bool[] inDoor = new bool[2];
        private readonly bool[] doorFront = new bool[2];
        private readonly float[] doorTime = new float[] { -10f, -10f };
        /// <summary>
        /// The controller the ignored colliders belong to; if a different controller shows up, the
        /// set starts over empty.
        /// </summary>
        private CharacterController ignoredFor;
        private readonly HashSet<Collider> ignored = new HashSet<Collider>();
        /// <summary>
        /// Last Time.time each body was sent through, checked against Cooldown.
        /// </summary>
        private readonly Dictionary<Rigidbody, float> bodyCooldown = new Dictionary<Rigidbody, float>();
        /// <summary>
        /// Each body's velocity at the previous step; when it pointed further into the portal than
        /// the current one, that earlier velocity is used.
        /// </summary>
        private readonly Dictionary<Rigidbody, Vector3> bodyPrevVel = new Dictionary<Rigidbody, Vector3>();
        /// <summary>
        /// OverlapBoxNonAlloc fills at most this many colliders; any beyond 64 in the box are not
        /// seen that step.
        /// </summary>
        private readonly Collider[] overlap = new Collider[64];
        private const float MemoryTime = 0.2f;
        private const float MemoryMax = 1f;
        /// <summary>
        /// Signed distance of the eye from each portal's plane at the last check; 1 counts as in
        /// front, so a crossing needs a change from above 0 to 0 or below.
        /// </summary>
        private readonly float[] lastEye = new float[] { 1f, 1f };

        private const float NoclipDepth = 1.5f;  // that deep behind a portal's surface...
        private const float NoclipTime = 0.25f;  // ...for this long, in one of its openings, is not walking through one
        /// <summary>
        /// Seconds after the last front-side doorway visit during which depth behind the surface
        /// still counts toward noclip.
        /// </summary>
        private const float NoclipWindow = 1f;
        private const string CheatMode = "GM_Cheatrooms";
        private static M_Gamemode returnTo; // the run you left to walk through a wall
        private static string heldRun; // ...and the save data it was playing, kept in memory
        /// <summary>
        /// Set by BackToRun; LoadSessionPrefix swaps in the held run only while this is set.
        /// </summary>
        private static bool restoring;
        private static ENT_Player cheatPlayer; // the player that came with you into the cheat rooms
        private readonly float[] noclipFor = new float[2];
        private Vector3 lastSafe; // the last grounded spot away from the portals
        /// <summary>
        /// Stops a second noclip from being handled until CarryOver, Rearm or a failed step clears
        /// it.
        /// </summary>
        private bool caught;
        /// <summary>
        /// Opening margin used once already in a doorway, and for the eye test.
        /// </summary>
        private const float InRing = 0.79999995f;

        /// <summary>
        /// Camera position minus body position from the last LateUpdate, so FixedUpdate can test
        /// the eye at the body's new position before the camera has moved.
        /// </summary>
        private Vector3 eyeOffset;
        private bool haveEyeOffset;

        private void Start()
        {
            // The static entry points (Opened, Forget, EyeCheck) work on whichever instance
            // started last.
            instance = this;
            PortalGunPlugin.Log.LogInfo("Portal travel running");
        }

        private void FixedUpdate()
        {
            ENT_Player p = ENT_Player.GetPlayer();
            if (p != null && p.cCon != null)
            {
                // Doorways comes first so inDoor is current for the eye test.
                Doorways(p, Time.fixedDeltaTime);
                if (haveEyeOffset)
                    Eye(p, p.transform.position + eyeOffset);
                // Go reads prevVel before it is overwritten here, so during a crossing it still
                // holds the previous step's velocity.
                prevVel = PlayerMotion.Vel(p) * PlayerMotion.VelScale;
                Remember(p);
            }
            // Runs even with no player, so thrown bodies still pass through.
            CheckBodies();
        }

        private void LateUpdate()
        {
            EyeCheck();
        }

        /// <summary>
        /// Refreshes doorway state right after a portal opens, without advancing the noclip timers.
        /// </summary>
        internal static void Opened()
        {
            ENT_Player p = ENT_Player.GetPlayer();
            if (instance == null || p == null || p.cCon == null) return;
            instance.Doorways(p, Time.fixedDeltaTime, watch: false);
        }

        private void Remember(ENT_Player p)
        {
            recent.Enqueue((Time.time, PlayerMotion.Vel(p) * PlayerMotion.VelScale, Falling(p) ? CurFall(p) : 0f));
            // With a 0.02 s step this keeps about 10 samples normally and about 50 while in either
            // doorway.
            float window = inDoor[0] || inDoor[1] ? MemoryMax : MemoryTime;
            while (recent.Count > 0 && Time.time - recent.Peek().t > window) recent.Dequeue();
        }

        /// <summary>
        /// Replaces v with any remembered velocity that goes further into the portal (a more
        /// negative dot with its normal), and raises drop only from samples that took over. For
        /// example, with v at -3 along the normal and samples -5 (fall 2), -4 (fall 6), -8 (fall
        /// 1), it takes -5 and then -8, so drop becomes at least 2 and the 6 m sample is never
        /// counted.
        /// </summary>
        private void Hardest(Portal from, ref Vector3 v, ref float drop)
        {
            foreach ((float _, Vector3 remembered, float fall) in recent)
            {
                if (Vector3.Dot(remembered, from.Normal) >= Vector3.Dot(v, from.Normal)) continue;
                v = remembered;
                drop = Mathf.Max(drop, fall);
            }
        }

        // A portal closing takes its doorway and the memory of it.
        internal static void Forget(Portal p)
        {
            if (instance == null) return;
            for (int i = 0; i < 2; i++)
            {
                if (instance.doorOf[i] != p) continue;
                instance.doorOf[i] = null;
                instance.inDoor[i] = false;
            }
        }

        /// <summary>
        /// Signed distance of the controller's centre from the portal plane along its normal;
        /// positive means in front.
        /// </summary>
        private static float InFront(ENT_Player p, Portal portal)
        {
            return Vector3.Dot(p.cCon.bounds.center - portal.transform.position, portal.Normal);
        }

        /// <summary>
        /// For each colour, updates whether the player is in that portal's doorway, shows or hides
        /// its ring, and watches for noclip, then records a safe spot and updates the ignored
        /// colliders.
        /// </summary>
        private void Doorways(ENT_Player p, float dt, bool watch = true)
        {
            bool both = Portal.Open[0] != null && Portal.Open[1] != null;
            for (int i = 0; i < 2; i++)
            {
                Portal portal = Portal.Open[i];
                // A new portal in that slot, or a closed one, starts with a clean doorway and eye
                // state.
                if (doorOf[i] != portal)
                {
                    doorOf[i] = portal;
                    inDoor[i] = false;
                    lastEye[i] = 1f;
                }
                bool wasIn = inDoor[i];
                // A doorway counts only while both portals are open.
                inDoor[i] = portal != null && both && InDoorway(p, portal, inDoor[i], dt);
                // Which side the player entered from is taken once, on the step they come in.
                if (inDoor[i] && !wasIn) doorFront[i] = InFront(p, portal) > 0f;
                if (inDoor[i] && doorFront[i]) doorTime[i] = Time.time;
                if (portal == null) continue;
                // The ring stays up while in the doorway, while in front, or for 1 s after a
                // front-side doorway visit.
                bool wide = inDoor[i] || InFront(p, portal) > 0f || (doorFront[i] && Time.time - doorTime[i] < 1f);
                if (portal.ring != null && portal.ring.activeSelf != wide) portal.ring.SetActive(wide);
                if (watch)
                    WatchNoclip(p, i, portal, dt);
            }
            // Only grounded spots outside every doorway and not behind any opening are kept for
            // the noclip teleport back.
            if (!inDoor[0] && !inDoor[1] && p.IsGrounded(false) && !BehindAPortal(p)) lastSafe = p.transform.position;
            ApplyIgnore(p.cCon);
        }

        /// <summary>
        /// Counts how long the player has stayed more than NoclipDepth behind this portal's
        /// surface, inside its opening, after having come at it from the front. With a 0.02 s step,
        /// 13 steps in a row give 0.26 s, which reaches NoclipTime; any step that misses a
        /// condition resets the count to 0.
        /// </summary>
        private void WatchNoclip(ENT_Player p, int i, Portal portal, float dt)
        {
            bool seen = doorFront[i] && (inDoor[i] || Time.time - doorTime[i] < NoclipWindow);
            float deep = -InFront(p, portal);
            bool inside = Inside(portal, p.cCon.bounds.center, 1.35f);
            noclipFor[i] = seen && inside && deep > NoclipDepth ? noclipFor[i] + dt : 0f;
            // Once caught is set, further calls return here until something clears it.
            if (noclipFor[i] < NoclipTime || caught) return;
            caught = true;
            PortalGunPlugin.Log.LogInfo($"Portal: noclip through {(portal.colour == 0 ? "blue" : "yellow")}'s surface ({deep:F1} m behind it without going through): off to the cheat rooms");
            // Without a game manager nothing can be switched, so the count is reset and the player
            // stays where they are.
            if (CL_GameManager.gMan == null) { caught = false; noclipFor[i] = 0f; return; }
            // Noclip while already in the cheat rooms means going back to the held run.
            if (CL_GameManager.gamemode != null && CL_GameManager.gamemode.name == CheatMode)
            {
                BackToRun();
                return;
            }
            M_Gamemode trap = CL_AssetManager.GetGamemodeAsset(CheatMode, "");
            // No cheat-room gamemode asset: reset and do nothing.
            if (trap == null) { caught = false; noclipFor[i] = 0f; return; }
            // Back onto the level first: wherever the body is is what gets saved.
            try
            {
                // A zero lastSafe is taken as never set, and the player is then saved where they
                // are; SyncTransforms makes physics see the move before the save.
                if (lastSafe != Vector3.zero) { p.Teleport(lastSafe, p.transform.rotation, false); Physics.SyncTransforms(); }
                heldRun = JsonUtility.ToJson(CL_SaveManager.instance.SaveSession(false, false, false, "", false));
                returnTo = CL_GameManager.gamemode;
                PortalGunPlugin.Log.LogInfo($"Portal: run kept (in memory) at {lastSafe} to come back to ({returnTo?.name})");
            }
            catch (System.Exception e)
            {
                // With these cleared, a later noclip in the cheat rooms finds no run to return to.
                returnTo = null;
                heldRun = null;
                PortalGunPlugin.Log.LogWarning("Portal: couldn't keep the run before the cheat rooms: " + e.Message);
            }
            // What the player had -- roaches, perks, buffs, the health -- is carried over by hand
            // once the new player is there.
            ENT_Player.SaveData carry = new ENT_Player.SaveData();
            // Everything carried is read from the old player before the scene load replaces it.
            carry.SaveDataIntoClass(p);
            float health = p.health;
            int roaches = CL_GameManager.GetRoaches(false);
            CL_GameManager.gMan.SetGamemode(trap);
            SceneManager.LoadScene("Game-Main");
            // The copied data is applied to the new player once it exists.
            StartCoroutine(CarryOver(p, carry, health, roaches));
        }

        private IEnumerator CarryOver(ENT_Player old, ENT_Player.SaveData carry, float health, int roaches)
        {
            // Waits for up to about 60 s of real time for a player object other than the old one
            // and a loaded world; after a timeout it goes on, and the check below skips the copy.
            for (float t = 0f; t < 60f && (ENT_Player.playerObject == null || ENT_Player.playerObject == old || !WorldLoader.isLoaded); t += Time.unscaledDeltaTime) yield return null;
            // Scene up doesn't mean the new player has finished setting itself up.
            yield return new WaitForSecondsRealtime(1f);
            ENT_Player p = ENT_Player.playerObject;
            if (p != null && p != old)
            {
                try
                {
                    carry.LoadDataIntoPlayer(p, true, true, true, "other");
                    // Health is kept between 1 and the new player's maximum.
                    p.health = Mathf.Clamp(health, 1f, p.maxHealth);
                    CL_GameManager.SetRoaches(roaches, false);
                    // BackToRun only returns to the run if the current player is still this one.
                    cheatPlayer = p;
                    PortalGunPlugin.Log.LogInfo("Portal: your items, perks, buffs, health and roaches came with you to the cheat rooms");
                }
                catch (System.Exception e) { PortalGunPlugin.Log.LogWarning("Portal: couldn't carry your things to the cheat rooms: " + e.Message); }
            }
            // Cleared whether or not the copy worked, so noclip is watched again.
            caught = false;
            ClearNoclip();
        }

        /// <summary>
        /// True when the controller's centre is more than 0.1 behind either open portal's plane and
        /// within its opening with a 2.35 margin.
        /// </summary>
        private static bool BehindAPortal(ENT_Player p)
        {
            Vector3 c = p.cCon.bounds.center;
            for (int i = 0; i < 2; i++)
            {
                Portal portal = Portal.Open[i];
                if (portal == null) continue;
                Vector3 local = Quaternion.Inverse(portal.transform.rotation) * (c - portal.transform.position);
                if (local.z < -.1f && portal.InOpening(local, 2.35f)) return true;
            }
            return false;
        }

        // Back to the run the noclip was taken out of, from the save data kept when you left it.
        private void BackToRun()
        {
            // Nothing to go back to, or the player isn't the one that came from the run: the state
            // is dropped and the player stays.
            if (returnTo == null || heldRun == null || ENT_Player.playerObject != cheatPlayer)
            {
                PortalGunPlugin.Log.LogInfo("Portal: noclip in the cheat rooms, but no run to go back to");
                returnTo = null;
                heldRun = null;
                caught = false;
                ClearNoclip();
                return;
            }
            PortalGunPlugin.Log.LogInfo($"Portal: noclip in the cheat rooms: back to your run ({returnTo.name})");
            M_Gamemode run = returnTo;
            // returnTo is cleared here, while heldRun is cleared by LoadSessionPrefix once it has
            // been used.
            returnTo = null;
            CL_GameManager.gMan.SetGamemode(run);
            // With restoring set, the LoadSessionFromFile call is answered from heldRun by
            // LoadSessionPrefix instead of from a file.
            CL_SaveManager.loadSessionSaveOnLoad = true;
            restoring = true;
            // Falls back to the main game scene when the gamemode names no scene.
            SceneManager.LoadScene(string.IsNullOrEmpty(run.gamemodeScene) ? "Game-Main" : run.gamemodeScene);
            StartCoroutine(MassBack(ENT_Player.playerObject));
            StartCoroutine(Rearm());
        }

        // The death floor goes back to the level below yours (or 15 below your level's entrance).
        private IEnumerator MassBack(ENT_Player old)
        {
            float t = 0f;
            while (t < 60f && (ENT_Player.playerObject == null || ENT_Player.playerObject == old || !WorldLoader.isLoaded || DEN_DeathFloor.instance == null)) { yield return null; t += Time.unscaledDeltaTime; }
            yield return new WaitForSecondsRealtime(1.5f);
            float height = MassHeight();
            // NaN means no level could be found, and the floor is left where it is.
            if (float.IsNaN(height)) yield break;
            t = 0f;
            while (t < 1f)
            {
                if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.SetHeight(height);
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            PortalGunPlugin.Log.LogInfo($"Portal: the mass set back to the room below yours (height {height:F1})");
        }

        /// <summary>
        /// Finds the current level in the branch's level tracker and returns the entrance height of
        /// the one before it. For example, at index 3 it uses index 2's entrance; at index 0, or
        /// when IndexOf gives -1, it uses the current entrance minus 15. NaN when there is no
        /// loader, branch or current level.
        /// </summary>
        private static float MassHeight()
        {
            if (WorldLoader.instance == null) return float.NaN;
            WorldLoader.BranchInfo branch = WorldLoader.instance.GetCurrentBranch();
            WorldLoader.LevelInfo current = WorldLoader.GetCurrentLevelFromBounds();
            M_Level level = current?.GetLevel();
            if (branch == null || level == null) return float.NaN;
            int index = branch.levelTracker.IndexOf(current);
            M_Level below = index > 0 ? branch.levelTracker[index - 1]?.GetLevel() : null;
            if (below != null) return below.GetLevelEntrance().position.y;
            return level.GetLevelEntrance().position.y - 15f;
        }

        /// <summary>
        /// A second noclip is not acted on until 3 s of real time after returning.
        /// </summary>
        private IEnumerator Rearm()
        {
            yield return new WaitForSecondsRealtime(3f);
            caught = false;
            ClearNoclip();
        }

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(CL_SaveManager), nameof(CL_SaveManager.LoadSessionFromFile)),
                prefix: new HarmonyMethod(typeof(PortalTravel), nameof(LoadSessionPrefix)));
        }

        /// <summary>
        /// Returning false makes Harmony skip the real file load and use __result; both fields are
        /// cleared, so this happens once per return.
        /// </summary>
        private static bool LoadSessionPrefix(ref CL_SaveManager.SessionSave __result)
        {
            if (!restoring || heldRun == null) return true;
            __result = JsonUtility.FromJson<CL_SaveManager.SessionSave>(heldRun);
            restoring = false;
            heldRun = null;
            return false;
        }

        private void ClearNoclip()
        {
            for (int i = 0; i < 2; i++)
            {
                doorFront[i] = false;
                // -10 puts every NoclipWindow check well out of date.
                doorTime[i] = -10f;
                noclipFor[i] = 0f;
            }
        }

        /// <summary>
        /// Treats the controller as a capsule: two sphere centres halfSpine above and below the
        /// centre, each of the controller's x-extent radius. gap is how far the nearer sphere's
        /// surface is in front of the plane, negative once past it.
        /// </summary>
        private bool InDoorway(ENT_Player p, Portal portal, bool already, float dt)
        {
            CharacterController cc = p.cCon;
            Vector3 normal = portal.Normal;
            Vector3 origin = portal.transform.position;
            Bounds b = cc.bounds;
            float radius = b.extents.x;
            float halfSpine = Mathf.Max(0f, b.extents.y - radius);
            Vector3 top = b.center + Vector3.up * halfSpine;
            Vector3 bottom = b.center - Vector3.up * halfSpine;
            float gap = Mathf.Min(Vector3.Dot(top - origin, normal), Vector3.Dot(bottom - origin, normal)) - radius;
            // More than 2.5 past the plane is never a doorway.
            if (gap < -2.5f) return false;
            // Once in, the player stays in while gap is under 0.65 and the centre is within the
            // opening, looser than the entry test.
            if (already) return gap < 0.65f && Inside(portal, b.center, InRing);
            if (InFront(p, portal) <= 0f) return false;
            float approach = Vector3.Dot(PlayerMotion.Vel(p) * PlayerMotion.VelScale, normal);
            // The entry distance grows with speed toward the portal, covering two steps of travel:
            // at 10 m/s in and a 0.02 s step, reach is 0.35 + 10 × 0.02 × 2 = 0.75.
            float reach = DoorReach + Mathf.Max(0f, -approach) * dt * 2f;
            // Both sphere centres must be within the opening plus DoorReach.
            return gap < reach && Inside(portal, top, DoorReach) && Inside(portal, bottom, DoorReach);
        }

        private static bool Inside(Portal portal, Vector3 point, float margin)
        {
            // The point is moved into the portal's local space before the opening test.
            return portal.InOpening(Quaternion.Inverse(portal.transform.rotation) * (point - portal.transform.position), margin);
        }

        /// <summary>
        /// Keeps collisions off between the controller and the surface colliders of the portals the
        /// player is in the doorway of, changing only colliders that entered or left that set since
        /// the last call.
        /// </summary>
        private void ApplyIgnore(CharacterController cc)
        {
            HashSet<Collider> front = new HashSet<Collider>();
            for (int i = 0; i < 2; i++)
            {
                if (inDoor[i] && doorOf[i] != null) front.UnionWith(doorOf[i].surface);
            }
            // Destroyed colliders are dropped before IgnoreCollision sees them.
            front.RemoveWhere(c => c == null);
            if (ignoredFor != cc)
            {
                ignored.Clear();
                ignoredFor = cc;
            }
            foreach (Collider c in ignored)
            {
                // Colliders no longer in front collide with the player again.
                if (c != null && !front.Contains(c)) Physics.IgnoreCollision(cc, c, false);
            }
            foreach (Collider c in front)
            {
                if (!ignored.Contains(c)) Physics.IgnoreCollision(cc, c, true);
            }
            ignored.Clear();
            ignored.UnionWith(front);
        }

        /// <summary>
        /// Runs from LateUpdate, after the camera has its final position for the frame.
        /// </summary>
        internal static void EyeCheck()
        {
            if (instance == null) return;
            ENT_Player p = ENT_Player.GetPlayer();
            if (p == null || p.cCon == null || p.cam == null) return;
            instance.Eye(p);
        }

        private void Eye(ENT_Player p)
        {
            eyeOffset = p.cam.transform.position - p.transform.position;
            haveEyeOffset = true;
            Eye(p, p.cam.transform.position);
        }

        /// <summary>
        /// The same portal slot is checked only while doorOf still matches the open portal.
        /// </summary>
        private void Eye(ENT_Player p, Vector3 eye)
        {
            for (int i = 0; i < 2; i++)
            {
                Portal portal = doorOf[i];
                if (portal == null || portal != Portal.Open[i]) continue;
                float signed = Vector3.Dot(eye - portal.transform.position, portal.Normal);
                // A crossing needs the eye to go from in front to on or behind the plane while the
                // player is in that doorway, with the eye inside the opening and an exit portal
                // present.
                bool crossed = lastEye[i] > 0f && signed <= 0f && inDoor[i] && Inside(portal, eye, InRing) && portal.Other != null;
                // Updated even without a crossing, so the next check compares with this one.
                lastEye[i] = signed;
                if (crossed)
                {
                    Cross(p, portal, portal.Other);
                    // At most one crossing per check.
                    return;
                }
            }
        }

        private void Cross(ENT_Player p, Portal from, Portal to)
        {
            ClearNoclip();
            // Wall to wall keeps the exact offset; anything else gets the full reset.
            if (Mathf.Abs(from.Normal.y) < .3f && Mathf.Abs(to.Normal.y) < .3f) Exact(p, from, to);
            else Go(p, from, to);
            // Old entry velocities must not feed the next crossing.
            recent.Clear();
            // The player now counts as in the exit's doorway from the front, so its surface is
            // ignored straight away.
            inDoor[to.colour] = true;
            doorFront[to.colour] = true;
            doorTime[to.colour] = Time.time;
            inDoor[from.colour] = false;
            ApplyIgnore(p.cCon);
            // Computed at the new position, so going back needs a fresh crossing of the exit
            // plane.
            lastEye[to.colour] = Vector3.Dot(p.transform.position + eyeOffset - to.transform.position, to.Normal);
            lastEye[from.colour] = 1f;
        }

        private void Exact(ENT_Player p, Portal from, Portal to)
        {
            // Turns velocity, yaw and the offset from the entry portal by the portal-to-portal
            // rotation; pitch is kept as it was.
            Quaternion turn = PortalMath.Turn(from, to);
            Vector3 velocity = turn * (PlayerMotion.Vel(p) * PlayerMotion.VelScale);
            float yaw = (turn * p.transform.rotation).eulerAngles.y;
            float pitch = p.GetCurrentPlayerRotation().x;
            // Euler angles come as 0–360, so 350 becomes -10.
            if (pitch > 180f) pitch -= 360f;
            Vector3 point = to.transform.position + turn * (p.transform.position - from.transform.position);
            // Portals of different sizes: keep the body inside the exit opening.
            if (!Mathf.Approximately(from.size, to.size))
            {
                Bounds here = p.cCon.bounds;
                Vector3 into = point - p.transform.position;
                Vector3 local = Quaternion.Inverse(to.transform.rotation) * (here.center + into - to.transform.position);
                float w = here.extents.x, h = here.extents.y;
                // The body's centre is clamped into the exit's W and H less its own half extents,
                // then the target point is moved by the same amount.
                local.x = Mathf.Clamp(local.x, -Mathf.Max(0f, to.W - w), Mathf.Max(0f, to.W - w));
                local.y = Mathf.Clamp(local.y, -Mathf.Max(0f, to.H - h), Mathf.Max(0f, to.H - h));
                point += to.transform.position + to.transform.rotation * local - (here.center + into);
            }
            Teleport(p, from, to, point, yaw, pitch);
            // The velocity is stored divided by VelScale, the inverse of how it is read.
            PlayerMotion.Vel(p) = velocity / PlayerMotion.VelScale;
            PortalFling.Start(velocity.magnitude);
            prevVel = velocity;
        }

        /// <summary>
        /// Turns the camera by the portal rotation and splits the result into a yaw and a pitch the
        /// player controller can hold. When the forward is within about 11.5° of vertical, the
        /// camera's up (or down, when looking up) sets the yaw, and the body's forward as a last
        /// resort. Pitch is minus the arcsine of forward.y, so forward.y = 0.5 gives -30, clamped
        /// to the camera limits; PortalRighting gets what the yaw and pitch leave out.
        /// </summary>
        internal static void TurnedView(ENT_Player p, Quaternion turn, out float yaw, out float pitch)
        {
            Quaternion view = turn * p.camTransform.rotation;
            Vector3 forward = view * Vector3.forward;
            Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (flat.sqrMagnitude < 0.04f)
                flat = Vector3.ProjectOnPlane(forward.y > 0f ? -(view * Vector3.up) : view * Vector3.up, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
            yaw = Quaternion.LookRotation(flat.normalized, Vector3.up).eulerAngles.y;
            pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(forward.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, p.camMinY, p.camMaxY);
            PortalRighting.Begin(Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, 0f)) * view);
        }

        // Every position change of the player goes through here: falling is kept, and so are
        // the grapplers the game's own teleport would drop.
        private void Teleport(ENT_Player p, Portal from, Portal to, Vector3 pos, float yaw, float pitch)
        {
            bool falling = Falling(p);
            float fallStart = FallStart(p);
            float ignoreFall = IgnoreFall(p);
            float startY = p.transform.position.y;
            List<PortalHold.Grip> grips = PortalHold.Before(p);
            // The grapplers are taken out before the game's teleport and added back after it,
            // without duplicates.
            IList grapplers = GrapplersField?.GetValue(p) as IList;
            List<object> kept = new List<object>();
            if (grapplers != null)
            {
                foreach (object g in grapplers) kept.Add(g);
                grapplers.Clear();
            }
            p.Teleport(pos, Quaternion.Euler(0f, yaw, 0f), true);
            if (grapplers != null)
            {
                foreach (object g in kept)
                {
                    if (!grapplers.Contains(g)) grapplers.Add(g);
                }
            }
            p.SetPlayerRotation(new Vector3(pitch, yaw, 0f));
            PortalRighting.ApplyNow(p);
            Falling(p) = falling;
            // The fall start moves by the height change, so the distance already fallen carries
            // over: starting at 20 with the body at 10 and arriving at 40 gives 50, still 10 m of
            // fall.
            FallStart(p) = fallStart + (p.transform.position.y - startY);
            IgnoreFall(p) = ignoreFall;
            PortalHold.After(grips, from, to);
            Crossed(p, from, to);
            PortalSound.Player(p.transform.position);
        }

        /// <summary>
        /// Lets the hook, barnacle, rewind and grapple features follow a crossing.
        /// </summary>
        internal static void Crossed(ENT_Player p, Portal from, Portal to)
        {
            PortalHook.Crossed(p, from, to);
            PortalBarnacle.Crossed(p, from, to);
            PortalRewind.Crossed(from, to);
            PortalGrapple.Crossed(from, to);
        }

        /// <summary>
        /// Crossing used when either portal is not a wall: the entry velocity is the hardest one
        /// into the portal over the previous step and the remembered window, the exit speed is at
        /// least MinExitSpeed, and the body is set just clear of the exit.
        /// </summary>
        private void Go(ENT_Player p, Portal from, Portal to)
        {
            CharacterController cc = p.cCon;
            Quaternion turn = PortalMath.Turn(from, to);
            Vector3 outNormal = to.Normal;
            Vector3 inVel = PlayerMotion.Vel(p) * PlayerMotion.VelScale;
            if (Vector3.Dot(prevVel, from.Normal) < Vector3.Dot(inVel, from.Normal)) inVel = prevVel;
            float drop = Falling(p) ? CurFall(p) : 0f;
            Hardest(from, ref inVel, ref drop);
            Vector3 outVel = ExitSpeed(turn * inVel, outNormal);
            Bounds b = cc.bounds;
            float radius = b.extents.x;
            float halfSpine = Mathf.Max(0f, b.extents.y - radius);
            Vector3 local = Quaternion.Inverse(from.transform.rotation) * (b.center - from.transform.position);
            // The capsule's reach along each exit axis: the radius plus the spine times how close
            // that axis is to vertical; out of a floor portal facing up, depth is radius +
            // halfSpine.
            float across = radius + Mathf.Abs(Vector3.Dot(Vector3.up, to.transform.right)) * halfSpine;
            float along = radius + Mathf.Abs(Vector3.Dot(Vector3.up, to.transform.up)) * halfSpine;
            float depth = radius + Mathf.Abs(Vector3.Dot(Vector3.up, outNormal)) * halfSpine;
            // x is mirrored, as for bodies, and clamped so the capsule stays within the exit's
            // width and height.
            float x = Mathf.Clamp(-local.x, -Mathf.Max(0f, to.W - across), Mathf.Max(0f, to.W - across));
            float y = Mathf.Clamp(local.y, -Mathf.Max(0f, to.H - along), Mathf.Max(0f, to.H - along));
            // The skin width plus 0.05 keeps the controller from starting inside the exit surface.
            Vector3 centre = to.transform.position + to.transform.rotation * new Vector3(x, y, 0f) + outNormal * (depth + cc.skinWidth + 0.05f);
            TurnedView(p, turn, out float yaw, out float pitch);
            Teleport(p, from, to, centre - (b.center - p.transform.position), yaw, pitch);
            PlayerMotion.Vel(p) = outVel / PlayerMotion.VelScale;
            PortalFling.Start(outVel.magnitude);
            // Coming up out of an upward-facing portal starts a launch carrying the drop, and the
            // fall is ended.
            if (outNormal.y > 0.5f && outVel.y > 0f)
            {
                PortalFling.Launch(drop, p.transform.position.y);
                Falling(p) = false;
            }
            prevVel = outVel;
            PortalGunPlugin.Log.LogDebug($"Portal: player {(from.colour == 0 ? "blue>yellow" : "yellow>blue")} in {inVel.magnitude:F1} m/s out {outVel.magnitude:F1} m/s, fell {drop:F1} m");
        }

        private void CheckBodies()
        {
            Portal blue = Portal.Open[0];
            Portal yellow = Portal.Open[1];
            // Without both portals, the remembered body velocities are dropped.
            if (blue == null || yellow == null)
            {
                bodyPrevVel.Clear();
                return;
            }
            CheckBodies(blue, yellow);
            CheckBodies(yellow, blue);
            // Iterates a copy of the keys, since entries are removed or changed in the loop.
            foreach (Rigidbody rb in new List<Rigidbody>(bodyPrevVel.Keys))
            {
                if (rb == null || rb.isKinematic) bodyPrevVel.Remove(rb);
                else bodyPrevVel[rb] = rb.linearVelocity;
            }
        }

        /// <summary>
        /// Finds non-kinematic, non-player bodies in a 1.5 m deep box in front of from that are
        /// near the surface, moving in or only slowly out, and centred within the opening, and
        /// moves them out of to with turned position, rotation and velocity.
        /// </summary>
        private void CheckBodies(Portal from, Portal to)
        {
            Vector3 normal = from.Normal;
            Vector3 boxCentre = from.transform.position + normal * 0.75f;
            Vector3 boxHalf = new Vector3(from.W + DoorReach, from.H + DoorReach, 0.75f);
            int count = Physics.OverlapBoxNonAlloc(boxCentre, boxHalf, overlap, from.transform.rotation, -1, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < count; j++)
            {
                Rigidbody rb = overlap[j].attachedRigidbody;
                if (rb == null || rb.isKinematic || rb.GetComponentInParent<ENT_Player>() != null) continue;
                if (!bodyPrevVel.ContainsKey(rb)) bodyPrevVel[rb] = rb.linearVelocity;
                if (bodyCooldown.TryGetValue(rb, out float last) && Time.time - last < Cooldown) continue;
                float approach = Vector3.Dot(rb.linearVelocity, normal);
                // Bodies moving out faster than 0.5 m/s are left alone.
                if (approach > 0.5f) continue;
                Bounds b = overlap[j].bounds;
                // Half the body's bounds measured along the portal normal.
                float half = Vector3.Dot(new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z)), b.extents);
                // The near face must be within Reach, plus 1.5 steps of travel at its approach
                // speed.
                if (Vector3.Dot(b.center - from.transform.position, normal) - half > Reach + Mathf.Max(0f, -approach) * Time.fixedDeltaTime * 1.5f) continue;
                Vector3 local = Quaternion.Inverse(from.transform.rotation) * (b.center - from.transform.position);
                float ex = local.x / (from.W + DoorReach);
                float ey = local.y / (from.H + DoorReach);
                // The centre must lie within an ellipse of half-axes W + DoorReach and H +
                // DoorReach; with W = 1, x = 1.2 gives ex ≈ 0.89, so ey must stay below about
                // 0.46.
                if (ex * ex + ey * ey >= 1f) continue;
                Quaternion turn = PortalMath.Turn(from, to);
                Vector3 inVel = rb.linearVelocity;
                if (bodyPrevVel.TryGetValue(rb, out Vector3 before) && Vector3.Dot(before, normal) < Vector3.Dot(inVel, normal)) inVel = before;
                Vector3 outNormal = to.Normal;
                float outHalf = Vector3.Dot(new Vector3(Mathf.Abs(outNormal.x), Mathf.Abs(outNormal.y), Mathf.Abs(outNormal.z)), b.extents);
                Vector3 offset = rb.position - b.center;
                Vector3 exitLocal = new Vector3(-local.x, local.y, 0f);
                Vector3 exitCentre = to.transform.position + to.transform.rotation * exitLocal + outNormal * (outHalf + 0.05f);
                // Both the rigidbody and its transform are set so the move takes effect at once.
                rb.position = exitCentre + turn * offset;
                rb.transform.position = rb.position;
                rb.rotation = turn * rb.rotation;
                rb.transform.rotation = rb.rotation;
                rb.linearVelocity = ExitSpeed(turn * inVel, outNormal);
                rb.angularVelocity = turn * rb.angularVelocity;
                bodyCooldown[rb] = Time.time;
                bodyPrevVel[rb] = rb.linearVelocity;
                PortalGunPlugin.Log.LogDebug($"Portal: {rb.name} {(from.colour == 0 ? "blue>yellow" : "yellow>blue")} out {rb.linearVelocity.magnitude:F1} m/s");
                PortalSound.Thing(rb.position);
            }
        }

        // Whatever comes out is pushed clear of the exit at least this fast.
        private static Vector3 ExitSpeed(Vector3 vOut, Vector3 nOut)
        {
            float along = Vector3.Dot(vOut, nOut);
            // When the outward part is under MinExitSpeed it is raised to exactly that: along -1
            // adds 3 along the normal. A NaN along fails the test and returns vOut unchanged.
            if (!(along < MinExitSpeed)) return vOut;
            return vOut + nOut * (MinExitSpeed - along);
        }
    }
}
