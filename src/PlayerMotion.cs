/*
 * Holds a scale constant and a Harmony reference that reads and writes ENT_Player's private "vel"
 * field in place.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    internal static class PlayerMotion
    {
        internal const float VelScale = 175f;

        internal static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");
    }
}
