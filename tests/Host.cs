// Shared test host: loads the plug-in once per run the way the example does (Chainloader, config in a temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quadeto.Tests;

public static class Host
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "quadeto-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly Plugin Plugin = (Plugin)Chainloader.Start(ConfigDir, typeof(Plugin).Assembly).Single().Instance;
    public static readonly string ConfigPath = Plugin.Config.ConfigFilePath;
    public static readonly string ConfigAtLoad = File.ReadAllText(ConfigPath);

    public static void Frame(int count = 1, float dt = 0.02f) => EngineHost.Frames(count, dt);

    public static ConfigEntry<T> Entry<T>(string section, string key) => (ConfigEntry<T>)Plugin.Config[new ConfigDefinition(section, key)];

    // One frame with the key held.
    public static void Press(KeyCode key)
    {
        EngineHost.SetKey(key, true);
        Frame();
        EngineHost.SetKey(key, false);
    }

    // What `action` writes to the console.
    public static string Log(Action action)
    {
        TextWriter console = System.Console.Out, log = new StringWriter();
        System.Console.SetOut(log);
        try { action(); }
        finally { System.Console.SetOut(console); }
        return log.ToString();
    }
}

// Per-test setup: objects to destroy and config values to restore (latest first) when the test ends.
public abstract class Fixture : IDisposable
{
    protected readonly List<Object> _objects = new();
    protected readonly List<Action> _restore = new();

    protected Fixture() => Assert.NotNull(Host.Plugin);

    public virtual void Dispose()
    {
        Undo();
        Destroy();
    }

    protected void Undo()
    {
        for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
    }

    // Also destroys live objects the test left behind (clones and the like) that Leftover picks.
    protected void Destroy()
    {
        _objects.AddRange(EngineHost.LiveObjects.Where(Leftover));
        for (int i = _objects.Count - 1; i >= 0; i--)
            if (_objects[i]) Object.DestroyImmediate(_objects[i]);
        Player.m_localPlayer = null;
    }

    protected virtual bool Leftover(GameObject go) => false;

    protected T Track<T>(T obj) where T : Object { _objects.Add(obj); return obj; }

    protected GameObject Make(string name, params Type[] types) => Track(new GameObject(name, types));

    protected void Set<T>(string section, string key, T value)
    {
        ConfigEntry<T> entry = Host.Entry<T>(section, key);
        T old = entry.Value;
        _restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    protected ItemDrop Item(string prefab, string name = null, int max = 50)
    {
        ItemDrop drop = EngineHost.MakePrefab(Track(new GameObject(prefab))).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name ?? prefab, m_maxStackSize = max };
        return drop;
    }
}
