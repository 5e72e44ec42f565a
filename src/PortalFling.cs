/*
 * Keeps exit speed after a portal by changing the player's friction in a prefix to
 * ENT_Player.Movement. Start opens a two-second window that scales friction by DragMult for exits
 * at MinSpeed or faster. Launch instead sets an apex and starts a rise, where friction is zeroed
 * and upward speed is set each tick to reach it. Landing ends either window early, and the plain
 * one also ends on a fast fall.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalGun {
  // A fast exit keeps its speed: friction is cut for the flight.
  internal static class PortalFling {
    private const float DragMult = 0.2f;
    private const float Duration = 2f;
    private const float MinSpeed = 6f;
    /// <summary>
    /// Fraction of the launch drop regained as height.
    /// </summary>
    internal const float Keep = 0.9f;
    private const float MaxRise = 100f;

    /// <summary>
    /// End time of the current window; zero or past means no effect, and started anchors the grace
    /// before landing can end it.
    /// </summary>
    private static float until;
    private static float started;
    private static bool rising;
    private static float top;
    private static float lastSet;
    private static float gravity;
    private static bool haveLast;
    private static readonly AccessTools.FieldRef<ENT_Player, float> TempFriction = AccessTools.FieldRefAccess<ENT_Player, float>("tempFrictionMult");

    internal static void Patch(Harmony h) {
      h.Patch(AccessTools.Method(typeof(ENT_Player), "Movement"),
          prefix: new HarmonyMethod(typeof(PortalFling), "MovementPrefix"));
    }

    internal static void Start(float speed) {
      rising = false;
      if (speed >= MinSpeed) { until = Time.time + Duration; started = Time.time; }
    }

    // A downward launch re-emerges above this mouth with the arc it left with.
    internal static void Launch(float drop, float bodyY) {
      rising = false;
      if (drop < 0.5f) return;
      rising = true;
      haveLast = false;
      gravity = 0f;
      drop += 0.45f;
      // With drop 4, the padded drop is 4.45 and the apex 4.005 above bodyY; height is capped at
      // MaxRise.
      top = bodyY + Mathf.Min(drop * Keep, MaxRise);
      until = Time.time + 10f;
      started = Time.time;
    }

    private static void MovementPrefix(ENT_Player __instance) {
      if (Time.time >= until) { rising = false; return; }
      // The first 0.1 s ignores ground and hanging, so the exit frame itself does not end the
      // window.
      bool landed = Time.time - started > 0.1f && (__instance.IsGrounded(false) || __instance.IsHanging());
      if (rising) { Rise(__instance, landed); return; }
      // Falling faster than 2 in scaled units ends the window; otherwise friction is cut to a
      // fifth for this tick.
      if (landed || PlayerMotion.Vel(__instance).y * PlayerMotion.VelScale < -2f) until = 0f;
      else TempFriction(__instance) *= DragMult;
    }

    private static void Rise(ENT_Player p, bool landed) {
      float vel = PlayerMotion.Vel(p).y * PlayerMotion.VelScale;
      float dt = Time.fixedDeltaTime;

      // A sudden loss far beyond gravity ends the rise; gravity itself is
      // learned from the steady losses between ticks.
      float pos = p.transform.position.y, left = top - pos;
      if (haveLast) {
        // removed is the vertical speed lost since the value last set; a loss over three ticks of
        // gravity plus 1 means something else stopped the rise.
        float removed = lastSet - vel;
        if (removed > gravity * dt * 3f + 1f && gravity > 0f) { End(); return; }
        // The first positive loss sets gravity outright, and later ones are averaged half and
        // half.
        if (removed > 0f) gravity = gravity <= 0f ? removed / dt : Mathf.Lerp(gravity, removed / dt, 0.5f);
      }
      if (landed || left <= 0.05f || vel <= 0f) { End(); return; }

      TempFriction(p) = 0f;
      // v² = 2·g·h carries the player up to the apex.
      if (gravity > 0f) {
        // With gravity 20 and 2.5 left this gives 10; until gravity is learned, the velocity is
        // left alone for the tick.
        float v = Mathf.Sqrt(2f * gravity * left);
        Vector3 vv = PlayerMotion.Vel(p);
        vv.y = v / PlayerMotion.VelScale;
        PlayerMotion.Vel(p) = vv;
        vel = v;
      }
      lastSet = vel;
      haveLast = true;
    }

    private static void End() {
      rising = false;
      until = 0f;
    }
  }
}
