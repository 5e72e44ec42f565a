// Stand-in for Rain World's Remix options (OptionInterface, ConfigHolder, Configurable,
// ConfigAcceptableRange/List, ConfigurableInfo, MachineConnector) and its MixedUI elements
// (Menu.Remix.MixedUI), which hold their values and draw nothing; plus the namespaces Menu, HUD,
// Smoke and MoreSlugcats that the mod imports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Menu.Remix.MixedUI;
using UnityEngine;

public abstract class ConfigAcceptableBase { }

public class ConfigAcceptableRange<T> : ConfigAcceptableBase
{
    /// <summary>
    /// Both bounds are dropped, so values are neither clamped nor checked here. Remix keeps a
    /// configurable inside its acceptable range.
    /// </summary>
    public ConfigAcceptableRange(T minValue, T maxValue) { }
}

public class ConfigAcceptableList<T> : ConfigAcceptableBase
{
    public ConfigAcceptableList(params T[] acceptableValues) { }
}

public class ConfigurableInfo
{
    public ConfigurableInfo(string description, ConfigAcceptableBase acceptable = null, string autoTab = "", params object[] tags) { }
}

public abstract class ConfigurableBase
{
    public abstract void FromString(string value);
}

public class Configurable<T> : ConfigurableBase
{
    public T Value;
    public Configurable(string key, T defaultValue, ConfigurableInfo info) { Value = defaultValue; }
    public override void FromString(string value)
    {
        // Saved colours are ignored and keep their defaults here, whereas Remix reads colour
        // values back from their stored hex strings.
        if (typeof(T) == typeof(Color)) return;
        Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}

public class ConfigHolder
{
    public OptionInterface owner;
    public Dictionary<string, ConfigurableBase> configurables = new Dictionary<string, ConfigurableBase>();
    public ConfigHolder(OptionInterface owner) { this.owner = owner; }
    public Configurable<T> Bind<T>(string key, T defaultValue, ConfigAcceptableBase accept) => Bind(key, defaultValue, new ConfigurableInfo("", accept));
    public Configurable<T> Bind<T>(string key, T defaultValue, ConfigurableInfo info = null)
    {
        Configurable<T> configurable = new Configurable<T>(key, defaultValue, info);
        configurables[key] = configurable;
        return configurable;
    }

    /// <summary>Reads the saved values from ModConfigs/&lt;mod id&gt;.txt, lines "key = value".</summary>
    public void Reload(string modId)
    {
        string file = Path.Combine(Application.persistentDataPath, "ModConfigs", modId + ".txt");
        if (!File.Exists(file)) return;
        foreach (string line in File.ReadAllLines(file))
        {
            string[] pair = line.Split(new[] { " = " }, 2, StringSplitOptions.None);
            if (pair.Length == 2 && configurables.TryGetValue(pair[0], out ConfigurableBase configurable)) configurable.FromString(pair[1]);
        }
    }
}

public class OptionInterface
{
    public ConfigHolder config;
    public OpTab[] Tabs;
    public OptionInterface() { config = new ConfigHolder(this); }
    public virtual void Initialize() { }
}

public static class MachineConnector
{
    static readonly Dictionary<string, OptionInterface> registered = new Dictionary<string, OptionInterface>();

    /// <summary>Registers a mod's options under its mod id: the saved values are read and the options screen is built.</summary>
    public static bool SetRegisteredOI(string modID, OptionInterface oi)
    {
        if (!ModManager.ActiveMods.Exists(m => m.id == modID)) return false;
        registered[modID] = oi;
        oi.config.Reload(modID);
        oi.Initialize();
        return true;
    }

    public static OptionInterface GetRegisteredOI(string modID) => registered.TryGetValue(modID, out OptionInterface oi) ? oi : null;
}

namespace HUD { internal static class HUDNamespace { } }
namespace Smoke { internal static class SmokeNamespace { } }
namespace MoreSlugcats { internal static class MoreSlugcatsNamespace { } }

namespace Menu.Remix.MixedUI
{
    public abstract class UIelement
    {
        public Vector2 pos;
        public string description = "";
    }

    public abstract class UIconfig : UIelement
    {
        public ConfigurableBase cfgEntry;
    }

    public class OpTab
    {
        public OptionInterface owner;
        public string name;
        public List<UIelement> items = new List<UIelement>();
        public OpTab(OptionInterface owner, string name = "") { this.owner = owner; this.name = name; }
        public void AddItems(params UIelement[] elements) => items.AddRange(elements);
    }

    public class OpLabel : UIelement
    {
        /// <summary>
        /// The text and size arguments are dropped; only the position is kept.
        /// </summary>
        public OpLabel(float posX, float posY, string text = "TEXT", bool bigText = false) { pos = new Vector2(posX, posY); }
    }

    public class OpUpdown : UIconfig
    {
        public OpUpdown(Configurable<int> config, Vector2 pos, float sizeX) { cfgEntry = config; this.pos = pos; }
    }

    public class OpCheckBox : UIconfig
    {
        public OpCheckBox(Configurable<bool> config, Vector2 pos) { cfgEntry = config; this.pos = pos; }
    }

    public class OpColorPicker : UIconfig
    {
        public OpColorPicker(Configurable<Color> config, Vector2 pos) { cfgEntry = config; this.pos = pos; }
    }

    public class ListItem
    {
        public string name;
        public int value;
        public ListItem(string name, int value = 0) { this.name = name; this.value = value; }
    }

    public class OpComboBox : UIconfig
    {
        public List<ListItem> list;
        public OpComboBox(Configurable<string> config, Vector2 pos, float width, List<ListItem> list) { cfgEntry = config; this.pos = pos; this.list = list; }
    }
}
