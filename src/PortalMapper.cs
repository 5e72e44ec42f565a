/*
 * Reuses the game's AI mapper on a room so its per-tile accessibility, passage and fall-risk steps
 * can be called one at a time.
 */
using HarmonyLib;
using Menu;
using System.CodeDom;
using System.Reflection.Emit;
using RWCustom;
using UnityEngine;
using DevInterface;

namespace PortalGun
{
    internal class PortalMapper : AImapper
    {
        /// <summary>
        /// The base setup is skipped and these fields are filled here instead, so the mapper works
        /// on the room's current aimap.
        /// </summary>
        public PortalMapper(Room rm) : base(null)
        {
            room = rm;
            x = 0;
            y = 0;
            map = rm.aimap;
            pass = 0;
            done = false;
        }

        public void UpdateTileAcc()
        {
            FindAccessibilityOfCurrentTile();
        }

        public void FindPassages()
        {
            FindPassagesOfCurrentTile();
        }
        
        public void FindFallRisk()
        {
            FindFallRiskOfCurrentTile();
        }
    }
}
