namespace PortalGun.Game.Portals
{
    /// <summary>Outline of a placed portal: an animated oval border, or the plain rectangular rim.</summary>
    public enum PortalShape
    {
        Oval,
        Rectangle,
    }
}
