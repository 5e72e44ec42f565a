namespace PortalGun.Game.Portals
{
    /// <summary>The two portals of the pair. The value indexes every two-slot array.</summary>
    public enum PortalId
    {
        A = 0,
        B = 1,
        /// <summary>The portal the gun's fire places.</summary>
        Primary = A,
    }
}
