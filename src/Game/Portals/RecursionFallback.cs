namespace PortalGun.Game.Portals
{
    /// <summary>What a portal shows at the deepest recursion level.</summary>
    public enum RecursionFallback
    {
        /// <summary>Solid black.</summary>
        Black,
        /// <summary>The portal's own image from the previous frame.</summary>
        PreviousFrame,
        /// <summary>Flat portal colour.</summary>
        Color,
    }
}
