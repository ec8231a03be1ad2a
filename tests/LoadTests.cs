// Issue 2: loading through the host path applies every Harmony patch class and writes every bound key with its default.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace quadeto.Tests;

/// <summary>
/// Checks that loading the plug-in through the shared host applies its Harmony patches and writes
/// its config file. One test takes every type carrying a class-level HarmonyPatch attribute and
/// requires each to own at least one prefix, postfix, transpiler or finalizer registered under the
/// plug-in GUID. The other parses the config text captured at load into section/key pairs and
/// compares each bound entry with its default as TOML text.
/// </summary>
public class LoadTests
{
    [Fact]
    public void EveryPatchClassIsApplied()
    {
        Assert.NotNull(Host.Plugin);
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false));
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == Plugin.PluginGuid).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        Assert.NotEmpty(applied);
        Assert.Empty(patchClasses.Where(t => !applied.Contains(t)).Select(t => t.FullName));
    }

    [Fact]
    public void ConfigFileHoldsEveryBoundKeyWithItsDefault()
    {
        var file = new Dictionary<string, string>();
        string section = null;
        foreach (string line in Host.ConfigAtLoad.Split('\n').Select(l => l.Trim()))
        {
            // Splitting at the first " = " keeps a value whole even if it contains '='; a
            // "[Section]" line sets the prefix for the keys after it, and '#' lines are skipped.
            int eq = line.IndexOf(" = ");
            if (line.StartsWith('[')) section = line[1..^1];
            else if (!line.StartsWith('#') && eq > 0) file[section + "/" + line[..eq]] = line[(eq + 3)..];
        }
        ConfigFile config = Host.Plugin.Config;
        foreach (ConfigDefinition def in config.Keys)
            Assert.Equal(TomlTypeConverter.ConvertToString(config[def].DefaultValue, config[def].SettingType), file[def.Section + "/" + def.Key]);
        Assert.Equal(config.Keys.Count, file.Count);
        Assert.Equal("0.5", file["General/WeightMultiplier"]);
        Assert.Equal("80", file["Networking/QueueSizeKilobytes"]);
        Assert.DoesNotContain("Server/ModHandshakeTimeoutSeconds", file.Keys);
    }
}
