namespace PortalGun.Input;

using System;

// The place-B gesture: the configured key going down this frame.
// The key is a function read every frame, so the config can be edited live without restarting the game.
internal sealed class ConfigKeyPortalInput : IPortalInput
{
    private readonly Func<string> _keyName;

    public ConfigKeyPortalInput(Func<string> keyName)
    {
        _keyName = keyName;
    }

    public bool PlaceBPressed()
    {
        // Re-read on every call, so a blank or unknown key name just reports not pressed.
        return KeyReader.WasPressedThisFrame(_keyName());
    }
}
