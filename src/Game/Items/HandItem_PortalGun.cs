/*
 * Portal gun hand item hooks: Use runs the base use, then the portal A fire effect, then Fire.
 * Start tells the portal sound code that the item is held.
 */
using System;
using PortalGun.Game.Art;
using PortalGun.Game.Portals;

namespace PortalGun.Game.Items
{
    public partial class HandItem_PortalGun : HandItem
    {
        public override void Use()
        {
            base.Use();
            PortalGunArt.OnFire(PortalId.A);
            // An exception from Fire is logged here instead of leaving Use.
            try { Fire(); }
            catch (Exception e) { Plugin.Log.LogError($"PortalGun Use failed: {e}"); }
        }

        public override void Start()
        {
            base.Start();
            Audio.PortalSfx.OnHeld(this.item);
        }

        public override void StopUse()
        {
            base.StopUse();
        }
    }
}
