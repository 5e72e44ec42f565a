using BepInEx.Logging;

namespace PortalGun.Game.Portals
{
    /// <summary>Draws the view through the portals while installed.</summary>
    public interface IPortalRenderer
    {
        void Install(ManualLogSource log);
        void Uninstall();
    }
}
