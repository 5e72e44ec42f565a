// Stand-in for Unity's UnityEngine.InputLegacyModule (Input, KeyCode) and the Unity.InputSystem package
// (UnityEngine.InputSystem: Keyboard, Key, KeyControl). Keys are pressed by the host and tests through
// EngineLoop.Press/Hold; both APIs read the same key state, matched by name (case-insensitive, spaces ignored).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<string> s_Held = new HashSet<string>(), s_PressNext = new HashSet<string>(), s_Prev = new HashSet<string>();
        static HashSet<string> s_Now = new HashSet<string>();
        static readonly HashSet<string> s_Down = new HashSet<string>(), s_Up = new HashSet<string>();

        // Canonical key name: lower case, no spaces; legacy and input-system aliases folded together.
        internal static string Norm(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var n = name.Replace(" ", "").Replace("_", "").ToLowerInvariant();
            if (n.StartsWith("alpha") && n.Length == 6) return n.Substring(5);
            if (n.StartsWith("digit") && n.Length == 6) return n.Substring(5);
            if (n.StartsWith("keypad") && n.Length == 7) return "numpad" + n.Substring(6);
            if (n.StartsWith("[") && n.EndsWith("]")) return "numpad" + n.Trim('[', ']');
            switch (n)
            {
                case "return": case "enter": return "enter";
                case "uparrow": case "up": return "uparrow";
                case "downarrow": case "down": return "downarrow";
                case "leftarrow": case "left": return "leftarrow";
                case "rightarrow": case "right": return "rightarrow";
                case "leftcontrol": case "leftctrl": return "leftctrl";
                case "rightcontrol": case "rightctrl": return "rightctrl";
                case "leftalt": case "leftoption": return "leftalt";
                case "rightalt": case "rightoption": case "altgr": return "rightalt";
                case "leftcommand": case "leftapple": case "leftwindows": case "leftmeta": return "leftmeta";
                case "rightcommand": case "rightapple": case "rightwindows": case "rightmeta": return "rightmeta";
                case "backquote": case "`": return "backquote";
                case "esc": return "escape";
                case "mouse0": case "leftbutton": return "mouse0";
                case "mouse1": case "rightbutton": return "mouse1";
                case "mouse2": case "middlebutton": return "mouse2";
                case "-": return "minus";
                case "=": case "equals": return "equals";
                case ",": return "comma";
                case ".": return "period";
                case "/": return "slash";
                case ";": return "semicolon";
                case "'": return "quote";
                case "\\": return "backslash";
            }
            return n;
        }

        internal static void Press(string key) => s_PressNext.Add(Norm(key));
        internal static void Hold(string key, bool down) { if (down) s_Held.Add(Norm(key)); else s_Held.Remove(Norm(key)); }
        internal static void BeginFrame()
        {
            s_Now = new HashSet<string>(s_Held); s_Now.UnionWith(s_PressNext); s_PressNext.Clear();
            s_Down.Clear(); s_Up.Clear();
            foreach (var k in s_Now) if (!s_Prev.Contains(k)) s_Down.Add(k);
            foreach (var k in s_Prev) if (!s_Now.Contains(k)) s_Up.Add(k);
        }
        internal static void EndFrame() { s_Prev.Clear(); s_Prev.UnionWith(s_Now); }
        internal static void ResetAll() { s_Held.Clear(); s_PressNext.Clear(); s_Prev.Clear(); s_Now.Clear(); s_Down.Clear(); s_Up.Clear(); mousePosition = Vector3.zero; }
        internal static bool IsDown(string n) => s_Now.Contains(n);
        internal static bool WentDown(string n) => s_Down.Contains(n);
        internal static bool WentUp(string n) => s_Up.Contains(n);

        /// <summary>
        /// Mouse0 to Mouse6 are read from the same pressed-name state as keys, so a click exists
        /// only when the host presses or holds a name such as "mouse0"; Unity reads the real mouse
        /// buttons.
        /// </summary>
        public static bool GetKey(KeyCode key) => IsDown(Norm(key.ToString()));
        public static bool GetKeyDown(KeyCode key) => WentDown(Norm(key.ToString()));
        /// <summary>
        /// An unknown key name simply reads as not pressed here, while Unity's Input.GetKey(string)
        /// throws an ArgumentException for a name it does not know.
        /// </summary>
        public static bool GetKey(string name) => IsDown(Norm(name));
        public static bool GetKeyDown(string name) => WentDown(Norm(name));
        public static bool GetKeyUp(string name) => WentUp(Norm(name));
        /// <summary>
        /// Settable here so the host can place the pointer; Unity's Input.mousePosition is
        /// read-only and follows the real mouse.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, LeftWindows = LeftMeta, RightWindows = RightMeta,
        LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
    }

    public class InputControl { public string name { get; internal set; } }
    public class ButtonControl : InputControl
    {
        internal string m_Key;
        public bool wasPressedThisFrame => Input.WentDown(m_Key);
    }
    public class KeyControl : ButtonControl { public Key keyCode { get; internal set; } }

    public class InputDevice : InputControl { }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard s_Current = new Keyboard { name = "Keyboard" };
        /// <summary>
        /// Always returns the same instance here, whereas Unity's Keyboard.current is null when no
        /// keyboard device is present.
        /// </summary>
        public static Keyboard current => s_Current;
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out var c)) m_Keys[key] = c = new KeyControl { keyCode = key, name = key.ToString(), m_Key = Input.Norm(key.ToString()) };
                return c;
            }
        }
    }

}
