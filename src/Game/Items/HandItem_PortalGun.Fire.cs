using UnityEngine;
using PortalGun.Game.Portals;

namespace PortalGun.Game.Items
{
    public partial class HandItem_PortalGun
    {
        // Fire places portal A the way the place-B key places B: a travelling shot from the gun when
        // shots are on, else straight along the camera ray. Use has already played the fire effect.
        private void Fire()
        {
            if (PortalShot.Enabled)
            {
                PortalShot.Fire(PortalId.A, transform);
                return;
            }
            var cam = Camera.main;
            if (cam != null)
                PortalManager.TryPlace(PortalId.A, new Ray(cam.transform.position, cam.transform.forward), Plugin.Log);
        }
    }
}
