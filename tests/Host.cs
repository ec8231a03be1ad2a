// Shared test host: loads the plug-in once per run the way the example does (Chainloader, config in a temp folder).
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quadeto.Tests;

public static class Host
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "quadeto-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly Plugin Plugin = (Plugin)Chainloader.Start(ConfigDir, typeof(Plugin).Assembly).Single().Instance;
    public static readonly string ConfigPath = Plugin.Config.ConfigFilePath;
    public static readonly string ConfigAtLoad = File.ReadAllText(ConfigPath);

    public static void Frame(int count = 1, float dt = 0.02f) => EngineHost.Frames(count, dt);
}
