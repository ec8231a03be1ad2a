// Replacement of BepInEx's Chainloader (working: finds [BepInPlugin] classes and adds them to a GameObject).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static partial class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    public static GameObject ManagerObject { get; private set; }

    public static List<PluginInfo> Start(string configPath, params Assembly[] assemblies)
    {
        Paths.ConfigPath = configPath;
        if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
        var loaded = new List<PluginInfo>();
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
            var info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            loaded.Add(info);
        }
        return loaded;
    }
}
