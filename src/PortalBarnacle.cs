/*
 * Lets barnacle tongues find, grab, draw and pull the player through a linked portal pair, by
 * patching five tongue methods with Harmony and reaching private tongue fields through field refs.
 * FindTargetPostfix records in links the portal a target lies behind. ScanPostfix turns a tongue
 * tip resting on that portal's face into a grab, by raycasting on from the far portal. While a
 * grabbed link's portals stay the open ones, UpdatePostfix draws the tongue to the face,
 * RetractPrefix holds off retraction inside Update, and PullPrefix pulls toward the mouth's image.
 * Crossed rewrites links when the held player walks through a portal.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalGun {
  internal static class PortalBarnacle {
    // One tongue rides the portal it grabbed through; once that gate closes the
    // link is dropped.
    private class Link {
      /// <summary>
      /// near is the portal on the tongue's side and far is the one the player is reached through;
      /// grabbed is set once the tongue holds the player through this pair.
      /// </summary>
      public Portal near, far;
      public bool grabbed;
    }

    /// <summary>
    /// Keyed by tongue. UpdatePostfix removes an entry once the tongue is OFF or the link is no
    /// longer current, and Crossed removes a grabbed one when the player walks back.
    /// </summary>
    private static readonly Dictionary<Barnacle_Tongue_Basic, Link> links
        = new Dictionary<Barnacle_Tongue_Basic, Link>();
    // Tongues currently holding the player.
    private static readonly HashSet<Barnacle_Tongue_Basic> holding = new HashSet<Barnacle_Tongue_Basic>();

    /// <summary>
    /// Each ref reads and writes a private field by name, so every string must match a field on the
    /// given type.
    /// </summary>
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Core, Barnacle_Tongue_Interface_Module_Basic> Iface = AccessTools.FieldRefAccess<Barnacle_Tongue_Core, Barnacle_Tongue_Interface_Module_Basic>("barnacleInterface");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> AimPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("aimPoint");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> AimTarget = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("aimTarget");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> TargetPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("targetPoint");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> ReachPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("reachPoint");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, bool> TargetFound = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, bool>("targetFound");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, bool> CanBite = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, bool>("canBite");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Barnacle_Tongue_Core.TongueState> State = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Barnacle_Tongue_Core.TongueState>("state");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, GameEntity> Grabbed = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, GameEntity>("grabbedEntity");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> GrabbedLocal = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("grabbedLocalPosition");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> PullStrength = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("pullStrength");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> ReelTimer = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("reelTimer");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Transform> Visual = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Transform>("visualObject");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Material> TongueMat = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Material>("tongueMaterial");

    /// <summary>
    /// Update gets both a prefix and a postfix so that RetractPrefix can tell whether Retract is
    /// being called from inside that tongue's own Update.
    /// </summary>
    internal static void Patch(Harmony h) {
      var type = typeof(Barnacle_Tongue_Basic);
      h.Patch(AccessTools.Method(type, "FindTarget"),
          postfix: new HarmonyMethod(typeof(PortalBarnacle), "FindTargetPostfix"));
      h.Patch(AccessTools.Method(type, "ScanForHitEntity"),
          postfix: new HarmonyMethod(typeof(PortalBarnacle), "ScanPostfix"));
      h.Patch(AccessTools.Method(type, "Update"),
          prefix: new HarmonyMethod(typeof(PortalBarnacle), "UpdatePrefix"),
          postfix: new HarmonyMethod(typeof(PortalBarnacle), "UpdatePostfix"));
      h.Patch(AccessTools.Method(type, "Retract"),
          prefix: new HarmonyMethod(typeof(PortalBarnacle), "RetractPrefix"));
      h.Patch(AccessTools.Method(type, "PullTarget"),
          prefix: new HarmonyMethod(typeof(PortalBarnacle), "PullPrefix"));
    }

    /// <summary>
    /// A link is current only while both portals exist and each is still the one held in
    /// Portal.Open for its colour; a newer portal of either colour makes it stale.
    /// </summary>
    private static bool Current(Link l) {
      return l != null && l.near != null && l.far != null
          && Portal.Open[l.near.colour] == l.near && Portal.Open[l.far.colour] == l.far;
    }

    // A leg from the front of the face to behind it, crossing inside the portal.
    private static bool CrossesFace(Portal p, Vector3 a, Vector3 b, out Vector3 x) {
      x = default(Vector3);
      Vector3 n = p.Normal, at = p.transform.position;
      float da = Vector3.Dot(a - at, n), db = Vector3.Dot(b - at, n);
      // a must lie strictly in front of the face and b strictly behind it; a leg running the other
      // way or parallel is rejected.
      if (da <= 0f || db >= 0f) return false;
      // The plane crossing sits at fraction da/(da-db): with da 2 and db -1 it is two thirds of
      // the way from a, and it must then land on this portal's face within 0.05.
      x = Vector3.Lerp(a, b, da / (da - db));
      return PortalPass.OnFace(x, 0.05f) == p;
    }

    // ---- finding ------------------------------------------------------------

    // The barnacle's own picker, plus one lane it never looks down: the player
    // seen through a portal pair.
    private static void FindTargetPostfix(Barnacle_Tongue_Basic __instance) {
      Barnacle_Tongue_Interface_Module_Basic ift = Iface(__instance);
      ENT_Player p = ENT_Player.playerObject;
      // Without the interface module, a player and both portals open, the barnacle's own result
      // stands.
      if (ift == null || p == null || Portal.Open[0] == null || Portal.Open[1] == null) return;
      Vector3 eye = __instance.tongue.position;

      // A target already found on a portal face links through that portal.
      if (TargetFound(__instance)) {
        // The 0.15 tolerance lets an aim point just off the face still count, and returning here
        // skips the search through portals.
        Portal direct = PortalPass.OnFace(AimPoint(__instance), 0.15f);
        if (direct != null) { links[__instance] = new Link { near = direct, far = direct.Other }; return; }
      }

      DEN_Barnacle owner = ift.GetBarnacle();
      // The search runs only for tongues that target the player (aimForPlayer, or hard mode with
      // hardModeAdjustsDifficulty), and only when the owner's sight cannot see the player
      // directly.
      if (!(CL_GameManager.IsHardmode() && __instance.hardModeAdjustsDifficulty || __instance.aimForPlayer)
          || owner == null || owner.sight == null
          || owner.sight.CanSeeTarget(p.transform, false)) return;

      Transform aim = __instance.aimEye != null ? __instance.aimEye : __instance.tongue;
      // Each open portal is tried as the entrance in turn, and the first that passes every check
      // wins.
      for (int i = 0; i < 2; i++) {
        Portal from = Portal.Open[i], to = from.Other;
        // seen is the player's position mapped from the exit to behind the entrance, the spot the
        // tongue aims at as if the pair were a window.
        Vector3 seen = PortalMath.Through(to, from, p.transform.position);
        Vector3 line = seen - eye;
        // The image must lie within scanDistance and no more than 60 degrees off the aim
        // transform's forward.
        if (line.magnitude > ift.scanDistance) continue;
        if (Vector3.Angle(aim.forward, line) > 60f) continue;
        Vector3 crossing;
        if (!CrossesFace(from, eye, seen, out crossing)) continue;
        // The eye-to-face leg stops 0.05 short of the crossing so geometry at the face plane is
        // not hit; any hit drops this portal.
        if (Physics.Linecast(eye, crossing - line.normalized * 0.05f,
            (int)ift.hitMask, QueryTriggerInteraction.Ignore)) continue;
        RaycastHit hit;
        // The exit leg starts 0.05 out from the far face; it may hit nothing or hit the player,
        // but any other collider blocks the lane.
        if (Physics.Linecast(PortalMath.Through(from, to, crossing) + to.Normal * 0.05f,
            p.transform.position, out hit, (int)ift.hitMask, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<ENT_Player>() == null) continue;

        // The tongue's own aim fields are written as if its scan had found the target: AimTarget
        // is the image, AimPoint the crossing on the entrance face.
        AimTarget(__instance) = seen;
        AimPoint(__instance) = crossing;
        TargetFound(__instance) = true;
        links[__instance] = new Link { near = from, far = to };
        return;
      }
    }

    /// <summary>
    /// A direct grab of the player is only noted in holding; otherwise a seeking, empty tongue with
    /// a current, unused link may grab through it.
    /// </summary>
    private static void ScanPostfix(Barnacle_Tongue_Basic __instance) {
      ENT_Player p = ENT_Player.playerObject;
      if (p == null) return;
      if (Grabbed(__instance) == p) { holding.Add(__instance); return; }
      if (Grabbed(__instance) != null || State(__instance) != Barnacle_Tongue_Core.TongueState.SEEKING_TARGET) return;
      Link l;
      if (!links.TryGetValue(__instance, out l) || !Current(l) || l.grabbed) return;
      Vector3 far = ReachPoint(__instance), aim = TargetPoint(__instance);
      // Goes on only once the tongue tip is within 0.35 of its target point and that point lies on
      // the link's near face.
      if (Vector3.Distance(far, aim) > 0.35f || PortalPass.OnFace(aim, 0.15f) != l.near) return;

      Barnacle_Tongue_Interface_Module_Basic ift = Iface(__instance);
      // across is the tongue's direction turned by the pair; the ray starts 0.05 out from the far
      // face and reaches 1.5 times scanDistance on the player mask.
      Vector3 across = PortalMath.Turn(l.near, l.far) * (aim - __instance.tongue.position).normalized;
      RaycastHit hit;
      if (!Physics.Raycast(PortalMath.Through(l.near, l.far, aim) + l.far.Normal * 0.05f, across,
          out hit, ift.scanDistance * 1.5f, (int)ift.playerMask, QueryTriggerInteraction.Ignore)) return;
      if (hit.collider.GetComponentInParent<ENT_Player>() != p) return;

      // Mirror what the tongue's own scan does on a hit.
      Grabbed(__instance) = p;
      // The grab point is kept in the struck collider's local space, so it moves with that
      // collider.
      GrabbedLocal(__instance) = hit.collider.transform.InverseTransformPoint(hit.point);
      // DRAGGING with PullStrength at zero lets PullPrefix ramp the pull up from nothing.
      State(__instance) = Barnacle_Tongue_Core.TongueState.DRAGGING;
      PullStrength(__instance) = 0f;
      l.grabbed = true;
      holding.Add(__instance);

      DEN_Barnacle owner = ift.GetBarnacle();
      Damageable.DamageInfo d = Damageable.DamageInfo.CreateDamageInfo(__instance.hitDamage, __instance.hitDamageSource);
      d.intensity = __instance.hitIntensity;
      d.position = hit.point;
      d.sourceEntity = owner;
      p.Damage(d);
      owner.clipHandler.PlaySound("barnacle:grabbed-object");
      owner.OnGrab();

      // When grabOnHit is off the hit only damages; the grab and link flag are undone before
      // Retract, so a later scan may grab through the same link again.
      if (!__instance.grabOnHit) {
        Grabbed(__instance) = null;
        l.grabbed = false;
        __instance.Retract();
        return;
      }
      if (__instance.dropPlayerOnHit) p.DropHang(0.4f, 1f, false, "drop", true);
      PortalGunPlugin.Log.LogDebug("Portal: barnacle grabbed you through a portal");
    }

    /// <summary>
    /// Holds only for a current, grabbed link whose tongue grips the current player object; every
    /// holding-phase patch gates on this.
    /// </summary>
    private static bool HeldThrough(Barnacle_Tongue_Basic t, out Link l) {
      l = null;
      return links.TryGetValue(t, out l) && l.grabbed && Current(l)
          && Grabbed(t) != null && Grabbed(t) == ENT_Player.playerObject;
    }

    /// <summary>
    /// The tongue whose Update is running, set by UpdatePrefix and cleared by UpdatePostfix; null
    /// between updates.
    /// </summary>
    private static Barnacle_Tongue_Basic updating;

    // ---- holding ------------------------------------------------------------

    private static void UpdatePrefix(Barnacle_Tongue_Basic __instance) { updating = __instance; }

    private static void UpdatePostfix(Barnacle_Tongue_Basic __instance) {
      updating = null;
      Link l;
      // Stale links are pruned first so HeldThrough below sees only live ones, and a tongue no
      // longer gripping the player leaves holding.
      if (State(__instance) == Barnacle_Tongue_Core.TongueState.OFF
          || links.TryGetValue(__instance, out l) && !Current(l)) links.Remove(__instance);
      if (Grabbed(__instance) != ENT_Player.playerObject) holding.Remove(__instance);

      if (!HeldThrough(__instance, out l)) return;
      ENT_Player p = ENT_Player.playerObject;
      Vector3 tip = __instance.tongue.position;
      // The player's collider centre is mapped back through the pair into the tongue's room, so
      // the line from the tip to it can be tested against the near face.
      Vector3 seen = PortalMath.Through(l.far, l.near, p.cCon.bounds.center);

      Vector3 far, crossing;
      // If that line misses the face, the tongue is drawn to the portal's centre instead.
      far = CrossesFace(l.near, tip, seen, out crossing) ? crossing : l.near.transform.position;

      // The visual reaches the face instead of the true body, and the bite is
      // off since the player sits in the far room.
      ReachPoint(__instance) = far;
      Transform v = Visual(__instance);
      // The visual is aimed at the end point and stretched along z to that distance, and the same
      // length goes to the material as _Length; the inequality check avoids a zero-length
      // LookRotation.
      if (v != null && far != v.position) {
        v.rotation = Quaternion.LookRotation(far - v.position);
        v.localScale = new Vector3(1f, 1f, Vector3.Distance(v.position, far));
        TongueMat(__instance)?.SetFloat("_Length", v.localScale.z);
      }
      CanBite(__instance) = false;
    }

    private static bool RetractPrefix(Barnacle_Tongue_Basic __instance) {
      Link l;
      // Returning false skips Retract; the skip applies only to calls from inside this tongue's
      // own Update while it holds through a portal, and any other call retracts.
      if (updating != __instance || !HeldThrough(__instance, out l)) return true;
      Barnacle_Tongue_Interface_Module_Basic ift = Iface(__instance);
      // Retract is allowed once the player's image through the pair is more than twice
      // scanDistance from the tongue, so with scanDistance 10 the hold lasts up to 20.
      return Vector3.Distance(PortalMath.Through(l.far, l.near, ENT_Player.playerObject.transform.position),
          __instance.tongue.position) > ift.scanDistance * 2f;
    }

    private static bool PullPrefix(Barnacle_Tongue_Basic __instance) {
      Link l;
      // Replaces PullTarget entirely for a hold through a portal by returning false; other holds
      // run the original.
      if (!HeldThrough(__instance, out l)) return true;
      Barnacle_Tongue_Interface_Module_Basic ift = Iface(__instance);
      ENT_Player p = ENT_Player.playerObject;

      // Hard mode eases faster (0.8 against 0.3) toward a target 1.5 times stronger.
      float lerp = CL_GameManager.IsHardmode() ? 0.8f : 0.3f;
      float target = ift.pullStrength * (CL_GameManager.IsHardmode() ? 1.5f : 1f);
      PullStrength(__instance) = Mathf.Lerp(PullStrength(__instance), target,
          Time.deltaTime * lerp * ift.tongueReelIncreaseRate);
      // While ReelTimer is positive the pull is zeroed and the timer counts down.
      if (ReelTimer(__instance) > 0f) {
        PullStrength(__instance) = 0f;
        ReelTimer(__instance) -= Time.deltaTime;
      }

      // mouth is the tongue position mapped out of the far portal, so the player is pulled toward
      // the portal they must enter.
      Vector3 mouth = PortalMath.Through(l.near, l.far, __instance.tongue.position);
      // speedup is distance over scanDistance, never below 1: at twice scanDistance it is 2.
      float speedup = Mathf.Max(Vector3.Distance(mouth, p.transform.position) / ift.scanDistance, 1f);
      p.SetGrappled(true, ift.GetBarnacle());
      p.TonguePull((mouth - p.transform.position).normalized * Time.deltaTime * PullStrength(__instance) * speedup);
      return false;
    }

    // Holds on another entity are forgotten; a hold crossing back drops its
    // link, one crossing away gains one.
    internal static void Crossed(ENT_Player p, Portal from, Portal to) {
      // Destroyed tongues and ones not gripping this player leave holding before links are
      // rewritten.
      holding.RemoveWhere(delegate(Barnacle_Tongue_Basic t) { return t == null || Grabbed(t) != p; });
      foreach (Barnacle_Tongue_Basic t in holding) {
        Link l;
        // The new link is marked grabbed at once, so HeldThrough applies on the next Update
        // without a fresh scan.
        if (links.TryGetValue(t, out l) && l.grabbed) links.Remove(t);
        else links[t] = new Link { near = from, far = to, grabbed = true };
      }
    }
  }
}
