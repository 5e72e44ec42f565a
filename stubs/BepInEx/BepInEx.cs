// Stand-in for BepInEx 5 (BepInEx.dll): the plugin attribute (BepInPlugin), BaseUnityPlugin with Logger and Config,
// Paths, and Bootstrap.Chainloader.ManagerObject. The loader itself is the host's part.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            try { this.Version = new Version(Version); } catch (Exception) { this.Version = null; }
        }
        internal static BepInPlugin FromType(Type t) => (BepInPlugin)GetCustomAttribute(t, typeof(BepInPlugin));
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = BepInPlugin.FromType(GetType());
            if (meta == null) throw new InvalidOperationException("Plugin " + GetType().FullName + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = meta };
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Paths.ConfigPath == null ? null : Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>Folder of the .cfg files. Null (the stand-in's default) keeps every config in memory only.</summary>
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject s_Manager;
        /// <summary>The GameObject that carries the plugins (the host adds them to it; created on first use).</summary>
        public static GameObject ManagerObject
        {
            get { if (s_Manager == null) { s_Manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(s_Manager); } return s_Manager; }
            set => s_Manager = value;
        }
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } = new System.Collections.Generic.Dictionary<string, PluginInfo>();
    }
}
