/*
 * Logs a diagnostic snapshot of the running game: Unity layer names, scene cameras and their
 * roles, the player's position and collision masks, what the camera centre hits, held items, and
 * the player's perks alongside the portal gun and donor item prefabs. Run calls each probe through
 * Section, which catches and logs any exception so a failing probe cannot stop the ones after it.
 * Inside Perks, the finer-grained Try does the same for each perk, each hand and each step. Perks
 * passes data between its steps through locals: the item whitelist tags gathered from perk modules
 * drive the reference listing, and the prefab fetched in one step is reused by later ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalGun.Game
{
    /// <summary>
    /// One-shot reconnaissance run on a game thread. Verbose on purpose: every
    /// section is wrapped so a failure in one cannot abort the rest. All
    /// findings go to the BepInEx log.
    /// </summary>
    internal static class ReconProbe
    {
        /// <summary>
        /// Sections run in the listed order and share nothing but the log, so reordering or
        /// removing one changes only the output.
        /// </summary>
        public static void Run(ManualLogSource log)
        {
            log.LogInfo("=== PortalGun probe ===");
            Section(log, "versions", () => log.LogInfo(
                $"Application.version={Application.version} unity={Application.unityVersion}"));
            Section(log, "layers", () => Layers(log));
            Section(log, "cameras", () => Cameras(log));
            Section(log, "player", () => Player(log));
            Section(log, "aim raycast", () => Aim(log));
            Section(log, "held items", () => Held(log));
            Section(log, "perks", () => Perks(log));
            log.LogInfo("=== end probe ===");
        }

        /// <summary>
        /// Distinguishes a null list, shown as "null", from an empty one, shown as an empty string,
        /// so the log shows which case the game data holds.
        /// </summary>
        static string JoinList(List<string> l) => l == null ? "null" : string.Join(",", l);

        /// <summary>
        /// Unlike Section, this reports only the exception message and not the stack trace. It
        /// always uses a "perks:" prefix, because its only callers are Perks and DumpItem.
        /// </summary>
        static void Try(ManualLogSource log, string what, Action a)
        {
            try { a(); } catch (Exception e) { log.LogError($"perks: '{what}' failed: {e.Message}"); }
        }

        /// <summary>
        /// Logs an item prefab's data record and every ObjectTagger beneath it, including inactive
        /// children because of the true argument. The two parts are wrapped separately, so a
        /// failure reading itemData still lets the tagger list print.
        /// </summary>
        static void DumpItem(ManualLogSource log, string label, Item_Object io)
        {
            if (io == null) { log.LogInfo($"item[{label}]: prefab not found"); return; }
            Try(log, label + " itemData", () =>
            {
                Item d = io.itemData;
                log.LogInfo(d == null
                    ? $"item[{label}]: itemData null"
                    : $"item[{label}]: itemName={d.itemName} prefabName={d.prefabName} itemTags={JoinList(d.itemTags)}");
            });
            Try(log, label + " taggers", () =>
            {
                foreach (ObjectTagger t in io.GetComponentsInChildren<ObjectTagger>(true))
                    log.LogInfo($"item[{label}]: tagger {GameDebug.Path(t.transform)} tags={string.Join(",", t.tags ?? new List<string>())}");
            });
        }

        /// <summary>
        /// Runs dependent steps in order: the perk listing fills wl, the prefab lookups set gun and
        /// donor, and the hand, live-item and whitelist-reference steps then read those locals.
        /// Each later step skips its parts when a lookup left them null or empty.
        /// </summary>
        static void Perks(ManualLogSource log)
        {
            ENT_Player p = ENT_Player.GetPlayer();
            if (p == null) { log.LogInfo("perk: no player"); return; }

            List<string> wl = new List<string>();
            Try(log, "perk list", () =>
            {
                if (p.perks == null) { log.LogInfo("perk: perks null"); return; }
                log.LogInfo($"perk: count={p.perks.Count}");
                foreach (Perk pk in p.perks)
                {
                    if (pk == null) { log.LogInfo("perk: <null>"); continue; }
                    // Each perk gets its own Try, so one perk with a broken module list does not
                    // hide the rest.
                    Try(log, "perk " + pk.title, () =>
                    {
                        log.LogInfo($"perk: title={pk.title} id={pk.id} modules={pk.modules?.Count ?? -1}");
                        if (pk.modules == null) return;
                        foreach (PerkModule m in pk.modules)
                        {
                            if (m == null) { log.LogInfo($"perk[{pk.id}]: module <null>"); continue; }
                            log.LogInfo($"perk[{pk.id}]: module {m.GetType().Name}");
                            // Only interaction-whitelist modules carry item tag lists; other
                            // module types are logged by type name alone.
                            PerkModule_InteractionWhitelist wm = m as PerkModule_InteractionWhitelist;
                            if (wm == null) continue;
                            log.LogInfo($"perk[{pk.id}]: whitelistmodule hands={wm.hands} whitelist={JoinList(wm.whitelist)} " +
                                        $"blacklist={JoinList(wm.blacklist)} itemWhitelist={JoinList(wm.itemWhitelist)} itemBlacklist={JoinList(wm.itemBlacklist)}");
                            // Tags from every whitelist module are merged into wl, duplicates
                            // included. The whitelist reference step below matches prefab tags
                            // against this list.
                            if (wm.itemWhitelist != null) wl.AddRange(wm.itemWhitelist);
                        }
                    });
                }
            });

            Item_Object gun = null, donor = null;
            // gun and donor are assigned inside the lambdas. If a lookup throws, the variable
            // stays null and the later gun-dependent logs are skipped rather than failing.
            Try(log, "gun prefab", () => { gun = CL_AssetManager.GetItemObjectPrefab("Item_PortalGun"); DumpItem(log, "portalgun", gun); });
            Try(log, "donor prefab", () => { donor = CL_AssetManager.GetItemObjectPrefab(Plugin.DonorItem); DumpItem(log, "donor " + Plugin.DonorItem, donor); });

            Try(log, "hands", () =>
            {
                // CanHoldItem is located by name through Harmony reflection, which also finds
                // non-public methods. When the lookup returns null, the CanHoldItem lines are
                // omitted.
                MethodInfo canHold = AccessTools.Method(typeof(ENT_Player.Hand), "CanHoldItem");
                log.LogInfo($"hand: CanHoldItem method found={canHold != null}");
                for (int i = 0; i < p.hands.Length; i++)
                {
                    ENT_Player.Hand h = p.hands[i];
                    int idx = i;
                    if (h == null) { log.LogInfo($"hand {idx}: null"); continue; }
                    Try(log, "hand " + idx, () =>
                    {
                        Item held = h.inventoryHand?.currentItem;
                        log.LogInfo(held == null
                            ? $"hand {idx}: empty"
                            : $"hand {idx}: held itemName={held.itemName} prefabName={held.prefabName} itemTags={JoinList(held.itemTags)}");
                        if (canHold != null)
                        {
                            if (held != null)
                                log.LogInfo($"hand {idx}: CanHoldItem(held)={canHold.Invoke(h, new object[] { held })}");
                            if (gun != null)
                                log.LogInfo($"hand {idx}: CanHoldItem(portalgun)={canHold.Invoke(h, new object[] { gun.itemData })}");
                        }
                        // Asks every non-null perk separately, so the log shows which perk permits
                        // or refuses the portal gun in that hand.
                        if (gun != null && p.perks != null)
                            foreach (Perk pk in p.perks)
                                if (pk != null)
                                    log.LogInfo($"hand {idx}: perk '{pk.title}' AllowItemInHand(portalgun)={pk.AllowItemInHand(gun.itemData, h)}");
                    });
                }
            });

            Try(log, "live items", () =>
            {
                Inventory inv = Inventory.instance;
                if (inv == null) { log.LogInfo("item: no Inventory.instance"); return; }
                int n = 0;
                foreach (Item it in inv.GetItems(true, true, true))
                {
                    // Live items are matched by prefabName alone, regardless of where they sit.
                    if (it == null || it.prefabName != "Item_PortalGun") continue;
                    n++;
                    // sameAsPrefabData tests reference identity, reporting whether the live item
                    // is the very object the prefab holds rather than a separate one.
                    log.LogInfo($"item: live portalgun sameAsPrefabData={gun != null && ReferenceEquals(it, gun.itemData)} itemTags={JoinList(it.itemTags)}");
                }
                log.LogInfo($"item: live portalgun instances={n}");
            });

            Try(log, "whitelist reference", () =>
            {
                // Without whitelist tags there is nothing to match, so the database scan is
                // skipped.
                if (wl.Count == 0) { log.LogInfo("item: no perk itemWhitelist tags; skipping reference list"); return; }
                // databases is read as a static field through reflection using GetValue(null). A
                // missing field, or one of a different type, yields null, and the step ends with a
                // message.
                FieldInfo f = AccessTools.Field(typeof(CL_AssetManager), "databases");
                List<CL_AssetManager.WKDatabaseHolder> dbs = f?.GetValue(null) as List<CL_AssetManager.WKDatabaseHolder>;
                if (dbs == null) { log.LogInfo("item: databases not accessible"); return; }
                int shown = 0;
                foreach (CL_AssetManager.WKDatabaseHolder holder in dbs)
                {
                    if (holder?.database?.itemPrefabs == null) continue;
                    foreach (GameObject go in holder.database.itemPrefabs)
                    {
                        Item_Object io = go != null ? go.GetComponent<Item_Object>() : null;
                        Item d = io?.itemData;
                        // A prefab qualifies when any of its tags appears in wl. Prefabs lacking
                        // an Item_Object, itemData or tags are skipped.
                        if (d?.itemTags == null || !d.itemTags.Exists(t => wl.Contains(t))) continue;
                        // Caps the listing at 30 entries. With 31 matches, the 31st finds shown at
                        // 30 and returns before logging, so the shown summary below is not
                        // printed.
                        if (shown++ >= 30) return;
                        log.LogInfo($"item: whitelisted-ref prefabName={d.prefabName} tags={JoinList(d.itemTags)}");
                    }
                }
                log.LogInfo($"item: whitelisted-ref shown={shown}");
            });
        }

        /// <summary>
        /// Logs the whole exception, stack trace included, so a failing section can be located; the
        /// run then moves on.
        /// </summary>
        static void Section(ManualLogSource log, string name, Action a)
        {
            try { a(); }
            catch (Exception e) { log.LogError($"probe section '{name}' failed: {e}"); }
        }

        /// <summary>
        /// Formats a mask as its raw integer followed by the layer names GameDebug.MaskNames gives
        /// for it.
        /// </summary>
        static string Mask(LayerMask m) => $"{m.value} [{GameDebug.MaskNames(m.value)}]";

        static void Layers(ManualLogSource log)
        {
            // Unity has 32 layers, indices 0 to 31. Unnamed layers return an empty name and are
            // skipped.
            for (int i = 0; i < 32; i++)
            {
                string n = LayerMask.LayerToName(i);
                if (!string.IsNullOrEmpty(n)) log.LogInfo($"layer {i}: {n}");
            }
        }

        static void Cameras(ManualLogSource log)
        {
            // Camera.allCameras omits disabled cameras, so the Resources
            // sweep brings in the scene cameras it missed.
            HashSet<Camera> seen = new HashSet<Camera>();
            List<Camera> all = new List<Camera>(Camera.allCameras);
            foreach (Camera c in all) seen.Add(c);
            foreach (Camera c in Resources.FindObjectsOfTypeAll<Camera>())
                if (c != null && c.gameObject.scene.IsValid() && seen.Add(c)) all.Add(c);

            ENT_Player p = ENT_Player.playerObject;
            // A camera can hold several roles at once, for example Camera.main and player.cam. An
            // empty is=[] means no role matched.
            foreach (Camera c in all)
            {
                List<string> roles = new List<string>();
                if (c == Camera.main) roles.Add("Camera.main");
                if (p != null)
                {
                    if (c == p.cam) roles.Add("player.cam");
                    if (c == p.overlayCam) roles.Add("player.overlayCam");
                    if (c == p.inventoryCam) roles.Add("player.inventoryCam");
                }
                // A camera with a render texture reports that texture's name and size; otherwise
                // it draws to the screen.
                string target = c.targetTexture != null
                    ? $"{c.targetTexture.name} {c.targetTexture.width}x{c.targetTexture.height}"
                    : "screen";
                log.LogInfo(
                    $"camera {GameDebug.Path(c.transform)} " +
                    $"enabled={c.enabled} activeInHierarchy={c.gameObject.activeInHierarchy} depth={c.depth} tag={c.tag} " +
                    $"cull={c.cullingMask} [{GameDebug.MaskNames(c.cullingMask)}] clear={c.clearFlags} target={target} " +
                    $"fov={c.fieldOfView} near={c.nearClipPlane} far={c.farClipPlane} is=[{string.Join(",", roles)}]");
            }
        }

        static void Player(ManualLogSource log)
        {
            ENT_Player p = ENT_Player.GetPlayer();
            if (p == null) { log.LogInfo("player: null"); return; }
            log.LogInfo($"player position={p.transform.position}");
            CL_GameManager gm = CL_GameManager.gMan;
            if (gm != null) log.LogInfo($"corrected height={gm.GetPlayerCorrectedHeight()}");
            log.LogInfo($"interactMask={Mask(p.interactMask)}");
            log.LogInfo($"inventoryItemMask={Mask(p.inventoryItemMask)}");
            log.LogInfo($"jumpMask={Mask(p.jumpMask)}");
            log.LogInfo($"parentMask={Mask(p.parentMask)}");
            log.LogInfo($"stepMask={Mask(p.stepMask)}");
        }

        static void Aim(ManualLogSource log)
        {
            Camera cam = Camera.main;
            if (cam == null) { log.LogInfo("aim: no Camera.main"); return; }
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            // Casts straight out from the main camera's centre for 50 m against all layers (~0),
            // ignoring triggers, to find what the player is looking at.
            if (!Physics.Raycast(ray, out RaycastHit hit, 50f, ~0, QueryTriggerInteraction.Ignore))
            {
                log.LogInfo("aim: no hit within 50 m");
                return;
            }

            Collider c = hit.collider;
            log.LogInfo(
                $"aim hit: {c.name} path={GameDebug.Path(c.transform)} " +
                $"layer={LayerMask.LayerToName(c.gameObject.layer)}({c.gameObject.layer}) " +
                $"normal={hit.normal} dist={hit.distance} colliderType={c.GetType().Name} " +
                $"rigidbody={c.attachedRigidbody != null}");

            // Collects taggers on the hit object and its ancestors, so tags set higher in the
            // hierarchy are seen too.
            ObjectTagger[] taggers = c.GetComponentsInParent<ObjectTagger>();
            if (taggers.Length == 0) log.LogInfo("tags: no ObjectTagger in parents");
            foreach (ObjectTagger t in taggers)
                log.LogInfo($"tagger {GameDebug.Path(t.transform)}: [{string.Join(",", t.tags)}]");

            M_Level lvl = c.GetComponentInParent<M_Level>();
            log.LogInfo("host M_Level: " + (lvl != null ? lvl.gameObject.name : "none"));

            ENT_Player p = ENT_Player.playerObject;
            if (p != null)
            {
                // Repeats the same ray with only the jumpMask layers. same collider=false means
                // the first hit's layer is outside jumpMask, so this cast passed through to
                // something else or to nothing.
                bool r = Physics.Raycast(ray, out RaycastHit rh, 50f, p.jumpMask, QueryTriggerInteraction.Ignore);
                log.LogInfo(r
                    ? $"jumpMask cast hit {rh.collider.name}, same collider={rh.collider == c}"
                    : "jumpMask cast: no hit");
            }
        }

        static void Held(ManualLogSource log)
        {
            ENT_Player p = ENT_Player.playerObject;
            if (p == null) { log.LogInfo("held: no player"); return; }
            for (int i = 0; i < p.hands.Length; i++)
            {
                // The null-conditionals let a null hand slot or a missing inventory hand log as
                // empty instead of throwing.
                Item held = p.hands[i]?.inventoryHand?.currentItem;
                log.LogInfo(held == null
                    ? $"hand {i}: empty"
                    : $"hand {i}: prefabName={held.prefabName}");
            }
        }
    }
}
