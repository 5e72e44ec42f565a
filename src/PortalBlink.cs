/*
 * Makes the blink eye aim, land and turn the player through portals. While the item is in use,
 * LateUpdatePostfix traces the aim through the portal chain, sets the blink target past the exit,
 * and keeps the pair and hop count in static fields. StopUse is bracketed: the prefix snapshots
 * that aim and the target, and the postfix, if the player ended near that target, turns view and
 * velocity by the pair and reports one crossing per hop.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalGun {
  internal static class PortalBlink {
    /// <summary>
    /// Aim from the latest in-use frame; null means the aim did not pass through a portal. It is
    /// cleared at the start of each such LateUpdate and after a turned blink.
    /// </summary>
    private static Portal aimFrom, aimTo;
    private static int aimHops;

    private static readonly AccessTools.FieldRef<HandItem_BlinkEye, Vector3> Target = AccessTools.FieldRefAccess<HandItem_BlinkEye, Vector3>("blinkTargetPosition");

    internal static void Patch(Harmony h) {
      h.Patch(AccessTools.Method(typeof(HandItem_BlinkEye), "LateUpdate"),
          postfix: new HarmonyMethod(typeof(PortalBlink), "LateUpdatePostfix"));
      h.Patch(AccessTools.Method(typeof(HandItem_BlinkEye), "StopUse"),
          prefix: new HarmonyMethod(typeof(PortalBlink), "StopUsePrefix"),
          postfix: new HarmonyMethod(typeof(PortalBlink), "StopUsePostfix"));
    }

    private struct State { public Portal from, to; public int hops; public Vector3 target; }

    private static void LateUpdatePostfix(HandItem_BlinkEye __instance) {
      if (!__instance.used) return;
      aimTo = null; aimFrom = null;
      ENT_Player p = ENT_Player.playerObject;
      if (p == null || Portal.Open[0] == null || Portal.Open[1] == null) return;

      Vector3 eye = p.cam.transform.position, dir = __instance.transform.forward;
      PortalPass.Aim aim;
      // When AimChain fails, the target stays as the item set it.
      if (!PortalPass.AimChain(eye, dir, __instance.blinkDistance, __instance.blinkMask, "blink", out aim)) return;

      Portal from = aim.from, to = aim.to;
      float r = p.cCon.radius;
      Vector3 exitDir = aim.dir;
      // The exit point is pushed off the wall by the collider radius plus 0.02 so the body fits
      // there.
      Vector3 pick = PortalHold.ClearOfWall(aim.point, exitDir, to.Normal, r + 0.02f);
      float left = aim.left;
      Vector3 next = pick;
      // Distance left after the portals is swept with a sphere of the player's radius, stopping at
      // the hit or else using the whole remainder.
      if (left > 0f) {
        // Back faces count for the sweep past the exit.
        bool back = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        RaycastHit hit;
        next = Physics.SphereCast(pick, r, exitDir, out hit, left, (int)__instance.blinkMask)
            ? pick + exitDir * hit.distance : pick + exitDir * left;
        // The global setting is restored so other queries keep their behaviour.
        Physics.queriesHitBackfaces = back;
      }
      Target(__instance) = next;
      __instance.blinkTargetEffect.transform.position = next;
      aimFrom = from; aimTo = to; aimHops = aim.hops;
    }

    private static void StopUsePrefix(HandItem_BlinkEye __instance, out State __state) {
      // Harmony hands __state to StopUsePostfix, so the postfix sees the aim and target as they
      // were before StopUse ran.
      __state = new State { from = aimFrom, to = aimTo, hops = aimHops, target = Target(__instance) };
    }

    private static void StopUsePostfix(State __state) {
      if (__state.from == null || __state.to == null) return;
      ENT_Player p = ENT_Player.playerObject;
      // Only a blink that landed on the portal target is turned.
      if (p == null || Vector3.Distance(p.transform.position, __state.target) > 0.5f) return;

      // Hops below 1 count as 1, both for the turn and for the number of crossings reported.
      Quaternion turn = PortalMath.Turn(__state.from, __state.to, Mathf.Max(1, __state.hops));
      float yaw, pitch;
      PortalTravel.TurnedView(p, turn, out yaw, out pitch);
      p.SetPlayerRotation(new Vector3(pitch, yaw, 0f));
      PortalRighting.ApplyNow(p);
      PlayerMotion.Vel(p) = turn * PlayerMotion.Vel(p);
      for (int i = 0; i < Mathf.Max(1, __state.hops); i++)
        PortalTravel.Crossed(p, __state.from, __state.to);

      aimTo = null; aimFrom = null;
      PortalGunPlugin.Log.LogDebug("Portal: blinked through " + (__state.from.colour == 0 ? "blue>yellow" : "yellow>blue"));
    }
  }
}
