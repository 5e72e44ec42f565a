namespace PortalGun.Input;

// The player's gestures for the portal gun that the game's own item input does not carry.
internal interface IPortalInput
{
    bool PlaceBPressed();
}
