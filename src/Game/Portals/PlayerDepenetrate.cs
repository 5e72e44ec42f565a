using HarmonyLib;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Frees the player's capsule when collision with a portal's wall comes back: a portal that
    /// closes with the player in its hole pushes them out to its front, and a tunnel that closes
    /// moves the capsule out of the colliders it now overlaps.
    /// </summary>
    internal static class PlayerDepenetrate
    {
        private const float Skin = 0.02f;
        private static readonly Collider[] Overlaps = new Collider[16];
        private static AccessTools.FieldRef<ENT_Player, Vector3> _vel;

        /// <summary>Puts the capsule in front of the closing portal's plane and drops the velocity into it.</summary>
        public static void Eject(ENT_Player p, PortalFrame closing)
        {
            if (p == null || p.cCon == null) return;
            CharacterController cc = p.cCon;
            Vector3 n = closing.Forward.ToU();
            Measure(cc, out Vector3 centre, out float halfH, out float radius);
            float support = TransitDetector.Support(closing.Forward, halfH, radius);
            float depth = Vector3.Dot(centre - closing.Position.ToU(), n);
            if (depth >= support + Skin) return;
            p.transform.position += n * (support + Skin - depth);
            try { _vel ??= AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel"); }
            catch { return; }
            Vector3 v = _vel(p);
            float into = Vector3.Dot(v, n);
            if (into < 0f) _vel(p) = v - n * into;
            Plugin.Log?.LogInfo($"Depenetrate: player pushed {support + Skin - depth:F2} m out of the closing portal");
        }

        /// <summary>Moves the capsule out of the colliders it overlaps, up to `iterations` passes.</summary>
        public static void Resolve(ENT_Player p, int iterations)
        {
            if (p == null || p.cCon == null) return;
            CharacterController cc = p.cCon;
            int layer = cc.gameObject.layer;
            for (int it = 0; it < iterations; it++)
            {
                Measure(cc, out Vector3 centre, out float halfH, out float radius);
                Vector3 axis = Vector3.up * Mathf.Max(0f, halfH - radius);
                int count = Physics.OverlapCapsuleNonAlloc(centre - axis, centre + axis, radius, Overlaps, ~0,
                    QueryTriggerInteraction.Ignore);
                bool moved = false;
                for (int i = 0; i < count; i++)
                {
                    Collider c = Overlaps[i];
                    if (c == null || c == cc || c.isTrigger || c.transform.IsChildOf(p.transform)) continue;
                    if (Physics.GetIgnoreLayerCollision(layer, c.gameObject.layer) || Physics.GetIgnoreCollision(cc, c)) continue;
                    if (!Physics.ComputePenetration(cc, cc.transform.position, cc.transform.rotation,
                            c, c.transform.position, c.transform.rotation, out Vector3 dir, out float dist)) continue;
                    p.transform.position += dir * (dist + Skin);
                    moved = true;
                }
                if (!moved) return;
            }
        }

        private static void Measure(CharacterController cc, out Vector3 centre, out float halfH, out float radius)
        {
            Vector3 scale = cc.transform.lossyScale;
            centre = cc.transform.TransformPoint(cc.center);
            halfH = cc.height * 0.5f * Mathf.Abs(scale.y);
            radius = cc.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }
    }
}
