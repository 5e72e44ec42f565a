namespace PortalGun
{
    /// <summary>
    /// Home of the body chunk helpers that src/Portal.3.cs imports with using static; the chunk
    /// moves themselves are Portal members.
    /// </summary>
    internal static class BodyChunkHandler
    {
    }
}
