// Replacement of BepInEx's plug-in base, metadata attribute, PluginInfo and Paths (working).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public partial class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.Parse(Version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

public partial class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public string Location { get; internal set; }

    public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
}

public static partial class Paths
{
    /// <summary>
    /// A relative path, so it resolves against the working directory; BepInEx sets it under its own
    /// root folder beside the game when it starts.
    /// </summary>
    public static string ConfigPath { get; internal set; } = Path.Combine("BepInEx", "config");
}

public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException("Plugin type must have a BepInPlugin attribute");
        Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info
            : new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
        Logger = Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
