/*
 * Builds and registers a portal gun item by cloning the pickup and hand prefabs of the donor item
 * named by Plugin.DonorItem, then gives copies of it to the player. TryRegister is meant to be
 * called repeatedly: it returns false while the donor cannot be fetched, counts only failures
 * inside Build, and stops trying after five of them. Build creates the clones under an inactive
 * holder, moves the donor hand's state onto HandItem_PortalGun, edits the item data and tags,
 * applies the art, adds a one-item database and checks that lookup finds the new item. TryGive
 * works only after registration and puts a clone of the registered item data into the inventory.
 * The remaining methods write diagnostic logs.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using PortalGun.Game.Art;

namespace PortalGun.Game.Items;

/// <summary>
/// Creates a second item type, "Item_PortalGun", by templating the game's own pistol.
///
/// There is no public constructor for items anywhere: every item is either loaded from a prefab
/// or cloned from another item. So we borrow:
///
///   - the pistol's 3rd-person pickup prefab (Item_Object) becomes ours, with its item data
///     re-pointed at a clone carrying our name, prefab name, and our own hand-item;
///   - the pistol's first-person hand prefab (HandItem) is duplicated wholesale, then one
///     monobehaviour is swapped: the clone gets HandItem_PortalGun instead of the pistol's HandItem;
///   - the clones are parented under an inactive GameObject we own, so nothing ever instantiates
///     them by accident.
///
/// Duplicated renderers share sprite/material references with the game's originals.
/// </summary>
internal static class PortalGunItemRegistry
{
    /// <summary>
    /// Used both as the pickup clone's name and as the lookup key checked after registration and in
    /// TryGive.
    /// </summary>
    public const string PrefabName = "Item_PortalGun";

    /// <summary>
    /// Selects the fields of a single type level, public or not. The copy and repoint loops walk
    /// the base types themselves, so each field is visited once.
    /// </summary>
    private const BindingFlags Fields =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Counts only exceptions thrown by Build; failed donor lookups do not add to it.
    /// </summary>
    private static int _failures;
    private const int MaxFailures = 5;

    /// <summary>
    /// Read when Build runs; setting it to false before registration leaves the donor's tags
    /// unchanged.
    /// </summary>
    public static bool ArtifactTag = true;

    public static bool Registered { get; private set; }

    /// <summary>
    /// Registers the item exactly once, as soon as the game's database exists.
    /// Returns false (and stops trying after repeated failures) while unavailable.
    /// </summary>
    public static bool TryRegister(ManualLogSource log)
    {
        // Once registration succeeds, every call returns true at once; after five failed builds,
        // every call returns false without trying again.
        if (Registered)
            return true;
        if (_failures >= MaxFailures)
            return false;

        Item_Object donor;
        try
        {
            // Either an exception or a null donor here leads to a plain false with no failure
            // counted, so a later call tries again.
            donor = CL_AssetManager.GetItemObjectPrefab(Plugin.DonorItem);
        }
        catch (Exception)
        {
            // Asset database not ready yet; a later call will get there.
            return false;
        }

        if (donor == null)
            return false;

        try
        {
            // Registered is set only after Build completes, including its lookup check.
            Build(donor, log);
            Registered = true;
            return true;
        }
        catch (Exception ex)
        {
            _failures++;
            log.LogError($"PortalGun registration failed ({_failures}/{MaxFailures}): {ex}");
            return false;
        }
    }

    private static void Build(Item_Object donor, ManualLogSource log)
    {
        // Templates are parked under an inactive holder, so they are never "active" by accident.
        var holder = new UnityEngine.GameObject("PortalGun_Templates");
        // The holder survives scene loads, and because it is inactive, components on clones placed
        // under it do not Awake or Update.
        UnityEngine.Object.DontDestroyOnLoad(holder);
        holder.SetActive(false);

        try
        {
            var donorHand = donor.itemData.handItemAsset;
            if (donorHand == null)
                throw new InvalidOperationException("donor has no handItemAsset");

            // --- first-person hand prefab -------------------------------------------------
            var handClone = UnityEngine.Object.Instantiate(donorHand.gameObject, holder.transform);
            handClone.name = "HandItem_PortalGun";

            // Captured before the new component is added; this is the clone's own copy of the
            // donor's HandItem.
            var donorHandItem = handClone.GetComponent<HandItem>();
            LogComponents(log, handClone);
            LogArt(log, handClone, true);

            // Order matters here. The new component is added and filled before the old one is
            // removed, because CopyFields and RepointReferences both read the old component.
            var ours = handClone.AddComponent<HandItem_PortalGun>();
            CopyFields(donorHandItem, ours);
            RepointReferences(handClone, donorHandItem, ours, log);
            // DestroyImmediate removes the old component now rather than at the end of the frame,
            // so the template never carries both behaviours.
            UnityEngine.Object.DestroyImmediate(donorHandItem);

            // --- third-person item prefab -------------------------------------------------
            var itemClone = UnityEngine.Object.Instantiate(donor.gameObject, holder.transform);
            itemClone.name = PrefabName;

            LogArt(log, itemClone, false);

            var itemObject = itemClone.GetComponent<Item_Object>();
            // The object returned by GetClone is edited and assigned back to the clone. Its
            // itemAsset then points to the pickup clone, and its handItemAsset to
            // HandItem_PortalGun.
            var data = itemObject.itemData.GetClone();
            data.itemName = "Portal Gun";
            data.prefabName = PrefabName;
            data.itemAsset = itemObject;
            data.handItemAsset = ours;
            itemObject.itemData = data;

            // A donor without tags gets an empty list, so the tag steps below have something to
            // add to.
            if (data.itemTags == null)
                data.itemTags = new System.Collections.Generic.List<string>();

            log.LogInfo("PortalGun item tags from donor: [" + string.Join(", ", data.itemTags) + "]");

            // Tag the gun as an artifact in every spelling the game checks.
            if (ArtifactTag)
            {
                // A tag is added only if it is absent, so data that already carries it gains no
                // duplicate.
                foreach (var tag in new[] { "artifact", "Artifact", "savewithdisk" })
                    if (!data.itemTags.Contains(tag))
                        data.itemTags.Add(tag);
            }

            log.LogInfo("PortalGun item tags: [" + string.Join(", ", data.itemTags) + "]");

            // The pickup prefab's object taggers get the artifact tag as well.
            if (ArtifactTag)
            {
                // Only taggers that already have a tag list are changed; a null list is skipped
                // rather than created.
                foreach (var tagger in itemClone.GetComponentsInChildren<ObjectTagger>(true))
                    if (tagger.tags != null && !tagger.tags.Contains("Artifact"))
                        tagger.tags.Add("Artifact");
            }

            PortalGunArt.Apply(handClone, itemClone, log);

            // Registers a runtime database, under the id portalgun, that holds only the pickup
            // clone.
            var database = UnityEngine.ScriptableObject.CreateInstance<WKAssetDatabase>();
            database.id = "portalgun";
            database.itemPrefabs.Add(itemClone);
            CL_AssetManager.AddNewDatabase("portalgun", database);

            // Verify the lookup every give/hold path will use.
            var probe = CL_AssetManager.GetItemObjectPrefab(PrefabName);
            log.LogInfo($"PortalGun registered. lookup returns ours: {probe == itemObject} (donor {Plugin.DonorItem})");
            // If the lookup returns some other object, this throw reaches the catch below, which
            // destroys the holder; TryRegister then counts the failure.
            if (probe != itemObject)
                throw new InvalidOperationException("registered prefab lookup did not return our item");
        }
        catch
        {
            // Any failure destroys the holder, and every clone with it, then rethrows so that
            // TryRegister can count the failure.
            UnityEngine.Object.Destroy(holder);
            throw;
        }
    }

    // ----- art diagnostics (harmless; lets us confirm what the game is actually drawing) ------

    private static string RelPath(UnityEngine.Transform root, UnityEngine.Transform t)
    {
        // Builds a slash-separated path from just below root down to t. Example: for root/Arm/Gun
        // with t as Gun, the result is Arm/Gun; t equal to root gives <root>. A t that is not
        // under root gets its full path up to the scene root.
        if (t == root)
            return "<root>";
        var path = t.name;
        for (var p = t.parent; p != null && p != root; p = p.parent)
            path = p.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Prints up to three decimals and drops trailing zeros: 1.23456 becomes 1.235, and 2 stays 2.
    /// </summary>
    private static string V3(UnityEngine.Vector3 v)
        => $"({v.x:0.###},{v.y:0.###},{v.z:0.###})";

    private static string TexStr(UnityEngine.Texture t)
        => t == null ? "null" : $"{t.name} {t.width}x{t.height}";

    /// <summary>
    /// The hand branch logs sprite renderers and the Animator, then returns; the item branch logs
    /// renderers, colliders and the first Rigidbody. Each part has its own try, and so does each
    /// renderer, so one failing object or property leaves the rest of the log intact.
    /// </summary>
    private static void LogArt(ManualLogSource log, UnityEngine.GameObject root, bool isHand)
    {
        var rootTr = root.transform;

        if (isHand)
        {
            try
            {
                foreach (var sr in root.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true))
                {
                    try
                    {
                        var spr = sr.sprite;
                        var t = sr.transform;
                        var sprStr = "sprite=null";
                        if (spr != null)
                        {
                            var texStr = "tex=null";
                            // Texture access has its own try, so a failing texture still lets the
                            // rest of the sprite line be logged.
                            try
                            {
                                var tex = spr.texture;
                                texStr = "tex=" + TexStr(tex) + " filter=" + (tex != null ? tex.filterMode.ToString() : "?");
                            }
                            catch (Exception e)
                            {
                                texStr = "tex=err " + e.Message;
                            }

                            sprStr = $"sprite={spr.name} {texStr} rect={spr.rect} ppu={spr.pixelsPerUnit} pivot={spr.pivot} bounds={V3(spr.bounds.size)}";
                        }

                        var mat = sr.sharedMaterial;
                        log.LogInfo(
                            $"art: SR {RelPath(rootTr, t)} enabled={sr.enabled} active={t.gameObject.activeSelf} " +
                            $"{sprStr} sortLayer={sr.sortingLayerName} order={sr.sortingOrder} " +
                            $"mat={(mat != null ? mat.name + "/" + (mat.shader != null ? mat.shader.name : "null") : "null")} " +
                            $"color={sr.color} flip={sr.flipX}/{sr.flipY} " +
                            $"lpos={V3(t.localPosition)} lrot={V3(t.localRotation.eulerAngles)} lscale={V3(t.localScale)} wscale={V3(t.lossyScale)} " +
                            $"layer={UnityEngine.LayerMask.LayerToName(t.gameObject.layer)}");
                    }
                    catch (Exception e)
                    {
                        log.LogInfo($"art: SR {sr.name} failed: {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                log.LogInfo($"art: SpriteRenderer scan failed: {e.Message}");
            }

            try
            {
                var animator = root.GetComponent<UnityEngine.Animator>();
                if (animator == null)
                {
                    log.LogInfo("art: no Animator on hand root");
                }
                else
                {
                    var controller = animator.runtimeAnimatorController;
                    log.LogInfo("art: Animator controller=" + (controller != null ? controller.name : "null")
                                + " layers=" + SafeLayers(animator));
                    if (controller != null)
                    {
                        // Logs each clip's name, length and number of animation events.
                        foreach (var clip in controller.animationClips)
                            log.LogInfo($"art: clip {(clip != null ? clip.name : "null")} length={(clip != null ? clip.length.ToString("0.###") : "?")} events={(clip != null ? clip.events.Length : 0)}");
                    }

                    try
                    {
                        var names = new System.Collections.Generic.List<string>();
                        foreach (var p in animator.parameters)
                            names.Add($"{p.name}:{p.type}");
                        log.LogInfo("art: Animator params [" + string.Join(", ", names) + "]");
                    }
                    catch (Exception e)
                    {
                        log.LogInfo("art: Animator params unavailable: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                log.LogInfo($"art: Animator scan failed: {e.Message}");
            }

            return;
        }

        try
        {
            foreach (var rend in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                try
                {
                    var t = rend.transform;
                    var meshStr = "";
                    var mf = rend.GetComponent<UnityEngine.MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                        meshStr = $" mesh={mf.sharedMesh.name} verts={mf.sharedMesh.vertexCount} meshBounds={V3(mf.sharedMesh.bounds.size)}";

                    var mats = new System.Collections.Generic.List<string>();
                    foreach (var m in rend.sharedMaterials)
                    {
                        if (m == null)
                        {
                            mats.Add("null");
                            continue;
                        }

                        UnityEngine.Texture tex = null;
                        // Materials whose texture read throws are logged with a null texture
                        // instead of stopping the line.
                        try { tex = m.mainTexture; } catch { }
                        mats.Add(m.name + "/" + (m.shader != null ? m.shader.name : "null") + "/" + TexStr(tex));
                    }

                    log.LogInfo(
                        $"art: item R {RelPath(rootTr, t)} type={rend.GetType().Name}{meshStr} " +
                        $"boundsSize={V3(rend.bounds.size)} mats=[{string.Join("; ", mats)}] " +
                        $"lscale={V3(t.localScale)} wscale={V3(t.lossyScale)} " +
                        $"layer={UnityEngine.LayerMask.LayerToName(t.gameObject.layer)}");
                }
                catch (Exception e)
                {
                    log.LogInfo($"art: item R {rend.name} failed: {e.Message}");
                }
            }
        }
        catch (Exception e)
        {
            log.LogInfo($"art: item renderer scan failed: {e.Message}");
        }

        try
        {
            foreach (var c in root.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                log.LogInfo(
                    $"art: item C {RelPath(rootTr, c.transform)} type={c.GetType().Name} boundsSize={V3(c.bounds.size)} trigger={c.isTrigger}");
            }
        }
        catch (Exception e)
        {
            log.LogInfo($"art: item collider scan failed: {e.Message}");
        }

        try
        {
            // Searches inactive children as well and reports only the first Rigidbody found.
            var rb = root.GetComponentInChildren<UnityEngine.Rigidbody>(true);
            log.LogInfo(rb != null
                ? $"art: item Rigidbody mass={rb.mass}"
                : "art: item has no Rigidbody");
        }
        catch (Exception e)
        {
            log.LogInfo($"art: item rigidbody scan failed: {e.Message}");
        }
    }

    private static string SafeLayers(UnityEngine.Animator an)
    {
        // If reading layerCount throws, its message is returned in place of the count.
        try { return an.layerCount.ToString(); }
        catch (Exception e) { return "err " + e.Message; }
    }

    private static void LogComponents(ManualLogSource log, UnityEngine.GameObject root)
    {
        foreach (var t in root.GetComponentsInChildren<UnityEngine.Transform>(true))
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var c in t.GetComponents<UnityEngine.Component>())
                names.Add(c != null ? c.GetType().Name : "<missing>");
            log.LogInfo($"donor hand template {GameDebug.Path(t)}: {string.Join(", ", names)}");
        }
    }

    private static void CopyFields(HandItem from, HandItem to)
    {
        // Starts at HandItem and climbs to just below MonoBehaviour. Fields declared on HandItem
        // and its bases are copied; fields declared only on a subclass of either instance are not.
        for (var type = typeof(HandItem); type != null && type != typeof(UnityEngine.MonoBehaviour); type = type.BaseType)
        {
            foreach (var field in type.GetFields(Fields))
                field.SetValue(to, field.GetValue(from));
        }
    }

    /// <summary>
    /// Anything else in the cloned hand prefab pointing at the old pistol component
    /// must point at our behaviour instead.
    /// </summary>
    private static void RepointReferences(UnityEngine.GameObject root, UnityEngine.Component oldC,
                                          UnityEngine.Component newC, ManualLogSource log)
    {
        foreach (var comp in root.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
        {
            if (comp == null || comp == oldC || comp == newC)
                continue;

            for (Type t = comp.GetType(); t != null && t != typeof(UnityEngine.MonoBehaviour); t = t.BaseType)
            {
                foreach (var field in t.GetFields(Fields))
                {
                    // Constants cannot be set, and only fields whose type can hold the new
                    // component are candidates.
                    if (field.IsLiteral || !field.FieldType.IsAssignableFrom(newC.GetType()))
                        continue;
                    // GetValue returns object, so this compares references with the old component.
                    if (field.GetValue(comp) != oldC)
                        continue;

                    // Covers fields on every other MonoBehaviour in the clone, including
                    // components on inactive children.
                    field.SetValue(comp, newC);
                    log.LogInfo($"repointed {comp.GetType().Name}.{field.Name}");
                }
            }
        }
    }

    /// <summary>
    /// Puts a clone of our item into the inventory. The game then uses our hand prefab
    /// when it is held. Returns false if the world/player is not ready.
    /// </summary>
    public static bool TryGive(ManualLogSource log)
    {
        // Each failure path logs and returns false: not registered, no inventory, a failed lookup
        // or an exception.
        if (!Registered)
        {
            log.LogInfo("PortalGun give: not registered yet");
            return false;
        }

        var inventory = Inventory.instance;
        if (inventory == null)
        {
            log.LogInfo("PortalGun give: no inventory");
            return false;
        }

        try
        {
            var prefab = CL_AssetManager.GetItemObjectPrefab(PrefabName);
            if (prefab == null)
            {
                log.LogWarning("PortalGun give: prefab lookup failed");
                return false;
            }

            // Each call adds a new clone of the registered item data, so every call gives one more
            // gun.
            inventory.AddItemToInventoryCenter(prefab.itemData.GetClone());
            log.LogInfo("PortalGun given to inventory");
            return true;
        }
        catch (Exception ex)
        {
            log.LogError($"PortalGun give failed: {ex}");
            return false;
        }
    }
}
