namespace PortalGun.Input;

using System;
using UnityEngine;
using UnityEngine.InputSystem;

// Reads a named key and reports whether it went down this frame. The new input system is asked first; the
// legacy Input class, which can throw when only the new system is enabled, is the fallback.
internal static class KeyReader
{
    public static bool WasPressedThisFrame(string keyName)
    {
        // Null, empty or whitespace names count as not pressed before either input system is
        // touched.
        if (string.IsNullOrWhiteSpace(keyName))
        {
            return false;
        }

        keyName = keyName.Trim();

        try
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && Enum.TryParse(keyName, true, out Key key) && key != Key.None)
            {
                // A successful parse answers here even when false. Legacy input is used only when
                // there is no keyboard or the name does not parse as a Key.
                return keyboard[key].wasPressedThisFrame;
            }
        }
        catch (Exception)
        {
            // No keyboard, or the input system in a state it will not answer in. Fall through to legacy.
        }

        try
        {
            if (Enum.TryParse(keyName, true, out KeyCode code))
            {
                return Input.GetKeyDown(code);
            }
        }
        catch (Exception)
        {
            // Legacy input unavailable; the key counts as not pressed.
        }

        return false;
    }
}
