/*
 * Copies the handgun's shot animation and shot tuning so that our hand and the player react to
 * firing the way the handgun does. Bake finds the handgun item and copies its tuning into static
 * fields. It then plays the handgun's controller on a hidden copy of its transforms, stepping by
 * hand at Hz, and records the local offsets from rest. Only two handgun paths are mapped onto our
 * rig; those offsets are rescaled, and mirrored when the reflection sign differs. Tracks, Duration
 * and Baked are cleared at the start of Bake and only filled when at least one track comes out.
 * ApplyFire reads the captured tuning, or the defaults if Bake never got that far.
 */
using System;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace PortalGun.Game.Art {
    // Copies the handgun's own shot animation onto the hand we hold. The
    // handgun's Animator is played once on an off-screen copy of its transform
    // hierarchy. The per-step offsets from rest are recorded for the transforms
    // that map onto our hand rig, scaled to our rig's scale chain.
    internal static class HandgunRecoil {
        /// <summary>
        /// Looked up by exact name first in FindHandgun; the paths below are relative to the
        /// handgun Animator's transform, as produced by Rel.
        /// </summary>
        private const string HandgunPrefab = "Item_Handgun";
        private const string HandgunMain = "Root_Placement";                       // wrapping Main (transform)
        private const string HandgunGroup = "Root_Placement/Gun_Root_Placement";    // the Group the clip writes
        /// <summary>
        /// These two are looked up under ourHand.transform with Find, so they are relative to our
        /// hand root rather than to any Animator.
        /// </summary>
        private const string OurMain = "Root_Placement";
        private const string OurGroup = "Root_Placement/Item_Hands_AutoPiton_Sprite";

        /// <summary>
        /// Sampling rate for every manual Animator step: one step is 1/60 s, so the 180 sampled
        /// steps cap the clip at 3 s.
        /// </summary>
        public const float Hz = 60f;

        /// <summary>
        /// True only after a bake that produced at least one mapped, moving track.
        /// </summary>
        public static bool Baked;
        /// <summary>
        /// Equals the last moving step divided by Hz, e.g. 12 steps gives 0.2 s.
        /// </summary>
        public static float Duration;		// stores animation's length in seconds
        /// <summary>
        /// Each track holds lastMoving + 1 entries. Entry 0 is the rest frame, so it is always a
        /// zero offset and an identity rotation.
        /// </summary>
        public static Track[] Tracks = Array.Empty<Track>(); // per mapped transform: offsets from rest for each step
        /// <summary>
        /// DPos is a local-space offset already rescaled to our rig. DRot is inverse(rest) *
        /// sampled rotation, so rest * DRot gives back the sampled pose.
        /// </summary>
        public sealed class Track {
            public string OurPath;
            public Vector3[] DPos;
            public Quaternion[] DRot;
        }


        // Handgun HandItem_Shoot values captured by Bake(). Used by ApplyFire(), with safe
        // defaults so the driver works even if the bake is skipped.
        private static float _startShake = 0.015f;  // first shake on firing
        private static float _shootShake = 0.1f;    // second shake on firing
        /// <summary>
        /// Stays zero and unused until a bake finds a projectile handgun, because ApplyFire only
        /// applies it when _projectileAttack is true.
        /// </summary>
        private static Vector2 _cameraRecoil;
        private static float _recoil = 1f;
        private static float _maxRecoilMagnitude = 0.5f;
        /// <summary>
        /// Passed to GetBuff as a buff name in ApplyFire; the null-coalescing in Bake keeps it
        /// non-null.
        /// </summary>
        private static string _recoilBuff = "";
        private static bool _canUseWhileHanging = true;
        /// <summary>
        /// Defaults to false, so without a bake the camera kick in ApplyFire never runs.
        /// </summary>
        private static bool _projectileAttack;

        /// <summary>
        /// Any exception, including one from a null or destroyed ourHand, is caught and leaves
        /// Baked false. The skeleton copy is always destroyed in finally.
        /// </summary>
        public static void Bake(ManualLogSource log, GameObject ourHand) {
            // Resets the outputs first, so every early return below leaves Baked false and Tracks
            // empty.
            Baked = false; Duration = 0f;
            Tracks = Array.Empty<Track>();
            GameObject skelHandGun = null;		// to be deleted when finished
            try {
                Item_Object handgunItem = FindHandgun(log);
                // A missing item, missing itemData, or a hand asset that is not a HandItem_Shoot
                // all end up as null here.
                HandItem_Shoot handgunShoot = handgunItem != null ? handgunItem.itemData?.handItemAsset as HandItem_Shoot : null;
                if (handgunShoot == null) { log.LogWarning("art: handgun recoil: Item_Handgun hand prefab (HandItem_Shoot) not found; using screen-space kick"); return; }

                // The tuning is copied before the Animator checks, so ApplyFire still gets the
                // handgun's values even if the animation part of the bake gives up later.
                _startShake = handgunShoot.shootStartShake;
                _shootShake = handgunShoot.shootShake;
                _recoil = handgunShoot.recoil;
                _maxRecoilMagnitude = handgunShoot.maxRecoilMagnitude;
                _cameraRecoil = handgunShoot.cameraRecoil;
                _recoilBuff = handgunShoot.recoilBuff ?? "";
                _canUseWhileHanging = handgunShoot.canUseWhileHanging;
                _projectileAttack = handgunShoot.attackType == HandItem_Shoot.AttackType.PROJECTILE;

                // Passing true includes inactive children, since the prefab may be stored
                // inactive.
                Animator handgunAnimator = handgunShoot.GetComponentInChildren<Animator>(true);
                if (handgunAnimator == null || handgunAnimator.runtimeAnimatorController == null) { log.LogWarning("art: handgun recoil: no Animator/controller on the handgun hand prefab"); return; }
                Transform handGunRoot = handgunAnimator.transform;
                // Informational only; the copied hierarchy starts at the Animator's transform
                // either way, so every path is relative to it.
                if (handGunRoot != handgunShoot.transform) log.LogInfo("art: handgun recoil: Animator is on '" + handGunRoot.name + "', not the hand root '" + handgunShoot.transform.name + "'");

                // An empty copy of the handgun's transform hierarchy for the Animator to drive.
                skelHandGun = new GameObject("PortalGun_HandgunSkeleton");
                skelHandGun.transform.position = new Vector3(0f, -50000f, 0f); // far below the world
                var srcList = new System.Collections.Generic.List<Transform>();
                var dstList = new System.Collections.Generic.List<Transform>();
                // Mirror fills srcList and dstList in the same depth-first order, so index i pairs
                // a handgun transform with its copy. srcList[c] below relies on that pairing.
                Mirror(handGunRoot, skelHandGun.transform, srcList, dstList); // clones the handgun's transform hierarchy
                var clonedRelPath = new string[dstList.Count];
                // The root gets "", and the others get paths such as
                // "Root_Placement/Gun_Root_Placement".
                for (int i = 0; i < clonedRelPath.Length; i++) clonedRelPath[i] = Rel(skelHandGun.transform, dstList[i]);

                var skelAnimator = skelHandGun.AddComponent<Animator>();
                skelAnimator.runtimeAnimatorController = handgunAnimator.runtimeAnimatorController;
                skelAnimator.applyRootMotion = false;
                // Stops the clip's animation events from being dispatched from the throwaway copy.
                skelAnimator.fireEvents = false;
                skelAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                skelAnimator.enabled = false; // stepped by hand with Update below
                skelAnimator.Rebind(); // rebinds the transform targets to our GameObject cloned hierarchy

                // Falls back to a trigger named "Use" when the shoot asset leaves the name empty.
                string useTrigger = string.IsNullOrEmpty(handgunShoot.useAnimationTriggerName) ? "Use" : handgunShoot.useAnimationTriggerName;
                bool hasTrigger = false;
                // Besides finding the trigger, this sets the controller to loaded, full ammo
                // (maxAmmo) and one-handed (0) before sampling, for whichever of these parameters
                // exist with the expected type.
                foreach (var p in skelAnimator.parameters) {
                    if (p.name == useTrigger && p.type == AnimatorControllerParameterType.Trigger) hasTrigger = true;
                    if (p.name == "Loaded" && p.type == AnimatorControllerParameterType.Bool) skelAnimator.SetBool(p.name, true);
                    else if (!string.IsNullOrEmpty(handgunShoot.ammoAnimationIntegerName) && p.name == handgunShoot.ammoAnimationIntegerName && p.type == AnimatorControllerParameterType.Int) skelAnimator.SetInteger(p.name, handgunShoot.maxAmmo);
                    else if (p.name == "TwoHanded" && p.type == AnimatorControllerParameterType.Float) skelAnimator.SetFloat(p.name, 0f);
                }
                // The trigger must exist with type Trigger; a same-named parameter of another type
                // still fails here.
                if (!hasTrigger) { log.LogWarning("art: handgun recoil: controller has no trigger '" + useTrigger + "'"); return; }

                // 60 steps is one simulated second for the idle state to settle before rest is
                // recorded.
                for (int w = 0; w < 60; w++) skelAnimator.Update(1f / Hz); // settle the idle/hold state
                int n = dstList.Count;
                var restPos = new Vector3[n]; var restRot = new Quaternion[n]; // capture resting state
                for (int i = 0; i < n; i++) { restPos[i] = dstList[i].localPosition; restRot[i] = dstList[i].localRotation; }

                skelAnimator.SetTrigger(useTrigger); // start the shot animation
                // Index 0 holds the rest pose, and indexes 1 to 180 hold one step each.
                var frames = new Vector3[181][]; var frameRots = new Quaternion[181][]; // rest plus up to 180 steps
                frames[0] = (Vector3[])restPos.Clone(); frameRots[0] = (Quaternion[])restRot.Clone();
                int lastMoving = 0;
                for (int f = 1; f <= 180; f++) {
                    skelAnimator.Update(1f / Hz);
                    var pos = new Vector3[n]; var rot = new Quaternion[n];
                    bool moving = false;
                    for (int i = 0; i < n; i++) {
                        pos[i] = dstList[i].localPosition; rot[i] = dstList[i].localRotation;
                        // The thresholds are 1e-4 units of distance and 0.05 degrees of angle; the
                        // same values decide at 124 which transforms count as constant.
                        if ((pos[i] - restPos[i]).magnitude > 1e-4f || Quaternion.Angle(rot[i], restRot[i]) > 0.05f) moving = true;
                    }
                    frames[f] = pos; frameRots[f] = rot;
                    // Keeps the last step at which anything differed from rest. Trailing still
                    // steps are trimmed, but still steps in the middle of the clip are kept.
                    if (moving) lastMoving = f;
                }
                // If nothing moved, lastMoving becomes 1, giving a duration of 1/60 s. Every
                // transform is then skipped at 124, so the bake ends with the no-tracks warning.
                lastMoving = Mathf.Max(1, lastMoving);
                float duration = lastMoving / Hz;

                // These root scales start each scale chain; the handgun side starts at the
                // Animator's transform, and our side starts at the hand root.
                var handgunMainScale = handGunRoot.localScale;  var ourMainScale = ourHand.transform.localScale;
                var tracks = new System.Collections.Generic.List<Track>();
                var sb = new StringBuilder();
                for (int c = 0; c < n; c++) {
                    float maxPos = 0f, maxAng = 0f; // measure how much each node moves & rotates over the animation
                    for (int f = 0; f <= lastMoving; f++) {
                        maxPos = Mathf.Max(maxPos, (frames[f][c] - restPos[c]).magnitude);
                        maxAng = Mathf.Max(maxAng, Quaternion.Angle(frameRots[f][c], restRot[c]));
                    }
                    if (maxPos <= 1e-4f && maxAng <= 0.05f) continue; // constants

                    string src = clonedRelPath[c];
                    // Only these two handgun paths are mapped. Every other moving transform is
                    // still listed in the log as ignored.
                    string dst = src == HandgunMain ? OurMain : (src == HandgunGroup ? OurGroup : null);
                    sb.Append(" ").Append(src.Length == 0 ? "<root>" : src).Append("(max|dPos|=").Append(maxPos.ToString("0.#####")).Append(", max angle=").Append(maxAng.ToString("0.##")).Append(dst == null ? ", ignored" : "").Append(")");
                    if (dst == null) continue; // log but ignore
                    Transform ours = ourHand.transform.Find(dst); // the matching transform on our hand rig
                    if (ours == null) { log.LogWarning("art: handgun recoil: our hand has no '" + dst + "'; track skipped"); continue; }

                    // Example: a root scale of (1,1,1) under a parent of (-1,2,1) gives (-1,2,1),
                    // whose sign is -1.
                    var sChain = ChainScale(handGunRoot, srcList[c], handgunMainScale); // product of all parent scales for both hierarchies
                    var ourChain = ChainScale(ourHand.transform, ours, ourMainScale);
                    // A negative product of the three axes means an odd number of flipped axes; a
                    // zero product counts as positive.
                    bool mirror = Sign(sChain) != Sign(ourChain); // mirror if the reflection signs differ
                    // Example: a handgun chain x of 2 against ours of 0.5 gives a ratio of 4, so a
                    // 0.01 offset becomes 0.04. When our axis is near zero, SafeDiv leaves the
                    // ratio at 1.
                    var ratio = new Vector3(SafeDiv(Mathf.Abs(sChain.x), Mathf.Abs(ourChain.x)), SafeDiv(Mathf.Abs(sChain.y), Mathf.Abs(ourChain.y)), SafeDiv(Mathf.Abs(sChain.z), Mathf.Abs(ourChain.z))); // scales the handgun's offsets to our rig's scale
                    log.LogInfo("art: handgun recoil: map '" + src + "' -> '" + dst + "': scale chain handgun " + sChain.ToString("0.###") + " ours " + ourChain.ToString("0.###") + ", ratio " + ratio.ToString("0.###") + ", " + (mirror ? "mirrored (reflection signs differ)" : "no mirror"));

                    var t = new Track { OurPath = dst, DPos = new Vector3[lastMoving + 1], DRot = new Quaternion[lastMoving + 1] };
                    var invRest = Quaternion.Inverse(restRot[c]);
                    for (int f = 0; f <= lastMoving; f++) {
                        var localOffset = frames[f][c] - restPos[c];
                        var scaledOffset = Vector3.Scale(localOffset, ratio);
                        // The rotation is expressed relative to rest in the local frame of rest,
                        // so it stays independent of each rig's rest orientation.
                        Quaternion deltaBase = invRest * frameRots[f][c];
                        // Reflects across the local YZ plane: x is negated for position, and y and
                        // z are negated for the quaternion.
                        if (mirror){scaledOffset.x = -scaledOffset.x; deltaBase = new Quaternion(deltaBase.x, -deltaBase.y, -deltaBase.z, deltaBase.w);}
                        t.DPos[f] = scaledOffset;
                        t.DRot[f] = deltaBase;
                    }
                    tracks.Add(t);
                }

                log.LogInfo("art: handgun recoil bake: prefab '" + handgunItem.itemData.prefabName + "' controller '" + handgunAnimator.runtimeAnimatorController.name + "' trigger '" + useTrigger + "' duration " + duration.ToString("0.####") + "s (" + lastMoving + " steps at " + Hz + " Hz); moving:" + (sb.Length == 0 ? " none" : sb.ToString()) + "; shootStartShake=" + _startShake + " shootShake=" + _shootShake + " cameraRecoil=" + _cameraRecoil + " recoil=" + _recoil + " maxRecoilMagnitude=" + _maxRecoilMagnitude + " attackType=" + handgunShoot.attackType + " canUseWhileHanging=" + _canUseWhileHanging);
                // Reached when every moving transform was either unmapped or missing on our hand.
                if (tracks.Count == 0) { log.LogWarning("art: handgun recoil: no mapped transform moves; using screen-space kick"); return; }

                // The outputs are published together only here, after all the checks have passed.
                Tracks = tracks.ToArray();
                Duration = duration;
                Baked = true;
            }
            catch (Exception e) { Baked = false; log.LogWarning("art: handgun recoil bake failed, using screen-space kick: " + e); }
            finally { if (skelHandGun != null) UnityEngine.Object.DestroyImmediate(skelHandGun); }
        }

        /// <summary>
        /// Needs a HandItem_Shoot hand asset. It tries a direct lookup by name first, then the
        /// databases, where an exact prefab name wins at once. Otherwise it takes the first item
        /// tagged "handgun" whose name contains "Handgun", both checks ignoring case, and returns
        /// null if there is none.
        /// </summary>
        private static Item_Object FindHandgun(ManualLogSource log) {
            try {
                var p = CL_AssetManager.GetItemObjectPrefab(HandgunPrefab, ""); // try Item_Handgun first
                if (p != null && p.itemData?.handItemAsset is HandItem_Shoot) return p;
            }
            catch (Exception e) { log.LogInfo("art: handgun recoil: GetItemObjectPrefab failed: " + e.Message); }

            // Reads the private static field by reflection; if the field or the list is absent,
            // the search returns null.
            var dbf = HarmonyLib.AccessTools.Field(typeof(CL_AssetManager), "databases"); // search scanned databases
            var dbs = dbf?.GetValue(null) as System.Collections.Generic.List<CL_AssetManager.WKDatabaseHolder>;
            if (dbs == null) return null;
            Item_Object best = null;
            foreach (var db in dbs) {
                if (db?.database?.itemPrefabs == null) continue;
                foreach (var g in db.database.itemPrefabs) {
                    var obj = g != null ? g.GetComponent<Item_Object>() : null;
                    var item = obj?.itemData;
                    if (item == null || !(item.handItemAsset is HandItem_Shoot)) continue;
                    if (item.prefabName == HandgunPrefab) return obj;
                    bool tagged = false;
                    if (item.itemTags != null) foreach (var t in item.itemTags) { if (t != null && t.IndexOf("handgun", StringComparison.OrdinalIgnoreCase) >= 0) tagged = true; }
                    if (best == null && tagged && (item.prefabName ?? "").IndexOf("Handgun", StringComparison.OrdinalIgnoreCase) >= 0) best = obj; // last resort, first tagged "Handgun" by naming convention; the log lists it.
                }
            }
            return best;
        }

        /// <summary>
        /// Pre-order depth-first: a node is added before its children. Each child copy keeps its
        /// source name and gets the source's local position, rotation and scale, with
        /// worldPositionStays false so those local values hold.
        /// </summary>
        private static void Mirror(Transform src, Transform dst, System.Collections.Generic.List<Transform> srcList, System.Collections.Generic.List<Transform> dstList) { // copies the transform hierarchy recursively
            dst.localPosition = src.localPosition; dst.localRotation = src.localRotation; dst.localScale = src.localScale;
            srcList.Add(src); dstList.Add(dst);
            for (int i = 0; i < src.childCount; i++) { var c = src.GetChild(i); var go = new GameObject(c.name); go.transform.SetParent(dst, false); Mirror(c, go.transform, srcList, dstList); }
        }
        /// <summary>
        /// Joins names parent first with "/"; the root itself yields "".
        /// </summary>
        private static string Rel(Transform root, Transform t) { // path of t relative to root, so identically named nodes stay distinct
            if (t == root) return "";
            string s = t.name;
            for (var p = t.parent; p != null && p != root; p = p.parent) s = p.name + "/" + s;
            return s;
        }
        /// <summary>
        /// Excludes t's own scale and the root's localScale, since the caller supplies the root
        /// scale as rootScale.
        /// </summary>
        private static Vector3 ChainScale(Transform root, Transform t, Vector3 rootScale) { // root scale times every parent's scale between root and t
            var s = rootScale;
            var above = new System.Collections.Generic.List<Transform>();
            for (var p = t.parent; p != null && p != root; p = p.parent) above.Add(p);
            foreach (var p in above) s = Vector3.Scale(s, p.localScale);
            return s;
        }
        private static int Sign(Vector3 s) { return (s.x * s.y * s.z) < 0f ? -1 : 1; }
        /// <summary>
        /// Callers pass absolute values, so only a near-zero divisor can occur; it yields a ratio
        /// of 1 rather than infinity.
        /// </summary>
        private static float SafeDiv(float a, float b) => b < 1e-6f ? 1f : a / b;

        // Plays the handgun's two camera shakes and camera kick, and its
        // recoil pushback on the player.
        public static void ApplyFire(bool cameraShake, bool pushback) {
            // Any exception is logged as a warning and swallowed, so a failed recoil never
            // interrupts the shot.
            try {
                // Invokes the start shake, then the shoot shake, each only if a Shake handler is
                // set. The camera kick follows only for projectile attacks.
                if (cameraShake) {
                    CL_CameraControl.Shake?.Invoke(_startShake);
                    CL_CameraControl.Shake?.Invoke(_shootShake);
                    var player = ENT_Player.playerObject;
                    if (player != null && _projectileAttack)
                        player.AddQuickRotationVelocity(new Vector3(_cameraRecoil.x, _cameraRecoil.y, 0f));
                }
                if (pushback) {
                    var player = ENT_Player.GetPlayer();
                    var cam = Camera.main;
                    // Returning here only skips the pushback, because the camera part has already
                    // run.
                    if (player == null || cam == null) return;
                    // Example: a recoil of 1 with a recoil buff of 0.5 and no addRecoil gives 1.5,
                    // so a grounded push is 0.3 opposite the camera's forward.
                    float recoil = _recoil * (1f + player.curBuffs.GetBuff(_recoilBuff) + player.curBuffs.GetBuff("addRecoil"));
                    if (player.cCon.isGrounded) {
                        player.AddForce(-cam.transform.forward * recoil * 0.2f, "");
                    }
                    else {
                        // In the air the full recoil is applied, with _maxRecoilMagnitude passed
                        // along.
                        player.AddForce(-cam.transform.forward * recoil * 1f, _maxRecoilMagnitude, "", 0.5f);
                        // Only in the air: a handgun that can't be used while hanging also drops
                        // the player's hang.
                        if (!_canUseWhileHanging)
                            player.DropHang(0.3f, 1f, false, "drop", false);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("HandgunRecoil.ApplyFire failed: " + e.Message); }
        }
    }
}
