namespace PortalGun.Core;

/// <summary>
/// The outcome of a placement solve; the name is printed in the log.
/// </summary>
public enum PlacementStatus
{
    Ok, NoSurface, NotFlat, Obstructed, TooSmall, Overlap
}
