// Issue 11: multiplayer and admin — version handshake, config sync, admin spawn command and menu (F7), network tuning.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace quadeto.Tests;

/// <summary>
/// Exercises the plug-in's multiplayer code on in-process ZNet instances paired over local sockets:
/// the mod-manifest handshake, server-driven config sync, the admin spawn console command and F7
/// menu, and ZDO send tuning. State sits in the static Made and Nets lists and the static player,
/// so Clean runs after each test and also inside helpers like Handshake, VanillaKicked and Sent
/// that build and tear down their own pair. RPCs move only when ZNet.DeliverAll or Deliver runs,
/// and ZNet.Activate picks which side is the current instance, so tests call these in a set order.
/// Dispose sets the shared config back to 0.5, true, true, 80 and 100 and saves it.
/// </summary>
public class NetworkTests : IDisposable
{
    /// <summary>
    /// Every object built by World and the helpers; Clean destroys them, and the list is static
    /// because the helpers are static.
    /// </summary>
    static readonly List<Object> Made = new();
    /// <summary>
    /// Every ZNet created through Net, so Clean can find and leave each one.
    /// </summary>
    static readonly List<ZNet> Nets = new();
    static Player player;
    static ConfigEntry<bool> Enabled => Host.Entry<bool>("Networking", "Enabled");
    static ConfigEntry<int> Queue => Host.Entry<int>("Networking", "QueueSizeKilobytes");
    static ConfigEntry<int> Rate => Host.Entry<int>("Networking", "UpdateRatePercent");

    /// <summary>
    /// Reading Host.Plugin forces the host's static initializer, so the plug-in is loaded before
    /// any test here runs.
    /// </summary>
    static NetworkTests() => _ = Host.Plugin;

    public void Dispose()
    {
        // Clean comes first so leaving clients puts back their pre-sync values; the assignments
        // after it then undo values a test changed directly, and Save writes them to disk.
        Clean();
        (Plugin.WeightMultiplier.Value, Plugin.RequireMatchingQuadetoVersion.Value) = (0.5f, true);
        (Enabled.Value, Queue.Value, Rate.Value) = (true, 80, 100);
        Host.Plugin.Config.Save();
    }

    // Leaves clients first (each as the current side, so its config is restored), then servers; destroys what the test made.
    static void Clean()
    {
        AdminSpawnMenuController.Reset();
        // OrderBy on IsServer sorts false before true, which is what puts clients first; Where(n
        // => n) uses Unity's null check to skip ZNets already destroyed.
        foreach (ZNet n in Nets.Where(n => n).OrderBy(n => n.IsServer()).ToList()) Leave(n);
        Nets.Clear();
        // Spawned drops are clones named "Wood(Clone)"; the Wood prefab itself is in Made.
        foreach (ItemDrop d in ItemDrop.s_instances.Where(d => d.name == "Wood(Clone)").ToList()) Object.DestroyImmediate(d.gameObject);
        foreach (Object o in Made) if (o) Object.DestroyImmediate(o);
        Made.Clear();
        // Clearing the singletons keeps the next test from reaching components destroyed above.
        ObjectDB.instance = null; Hud.instance = null; Console.instance = null; Menu.instance = null; GameCamera.instance = null;
        ZNet.instance = null; Player.m_localPlayer = null;
    }

    static ZNet Net(bool server, long uid) { ZNet n = ZNet.Create(server, uid); Nets.Add(n); return n; }
    /// <summary>
    /// The server gets uid 1 and the client 2; the returned peer is the server's view of the
    /// client, which Handshake later looks for in s.GetPeers().
    /// </summary>
    static ZNetPeer Pair(out ZNet s, out ZNet c) => ZNet.Connect(s = Net(true, 1), c = Net(false, 2));
    static void Leave(ZNet n) { ZNet.Activate(n); Object.DestroyImmediate(n.gameObject); }
    static GameObject Keep(GameObject o) { Made.Add(o); return o; }
    /// <summary>
    /// Reads the first ObjectDB item, which in World is always Wood.
    /// </summary>
    static float WoodWeight() => ObjectDB.instance.m_items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_weight;
    static ItemDrop[] Drops() => ItemDrop.s_instances.Where(d => d.name == "Wood(Clone)").ToArray();
    static int[] Stacks() => Drops().Select(d => d.m_itemData.m_stack).ToArray();

    static ZPackage Pkg(params object[] values)
    {
        var p = new ZPackage();
        // Ints and strings are written in argument order; any other type fails the string cast.
        foreach (object v in values) if (v is int i) p.Write(i); else p.Write((string)v);
        return p;
    }

    // Wood (weight 10, stack 50) in ObjectDB and ZNetScene, a HUD, console, menu, camera and a player at (10,0,10) facing +Z.
    static void World()
    {
        GameObject wood = Keep(new GameObject("Wood")), root = Keep(new GameObject("world"));
        ItemDrop.ItemData.SharedData shared = wood.AddComponent<ItemDrop>().m_itemData.m_shared;
        (shared.m_name, shared.m_weight, shared.m_maxStackSize) = ("Wood", 10f, 50);
        EngineHost.MakePrefab(wood);
        root.AddComponent<ObjectDB>().m_items.Add(wood);
        // Awake is called explicitly once Wood is listed, so the plug-in's ObjectDB scaling
        // applies to it.
        ObjectDB.instance.Awake();
        root.AddComponent<ZNetScene>().m_prefabs.Add(wood);
        root.AddComponent<Hud>(); root.AddComponent<Console>(); root.AddComponent<Menu>(); root.AddComponent<GameCamera>();
        player = Keep(new GameObject("player")).AddComponent<Player>();
        player.transform.position = new Vector3(10f, 0f, 10f);
    }

    // A fresh pair; the client sends its own manifest, then `manifest` if given. Returns the log and whether the server dropped it.
    static (string log, bool kicked) Handshake(ZPackage manifest)
    {
        ZNetPeer peer = Pair(out ZNet s, out ZNet c);
        string log = Host.Log(() =>
        {
            // A bad extra manifest after the client's own matching one is enough to get it
            // dropped, as the Expect cases show.
            if (manifest != null) c.GetServerPeer().m_rpc.Invoke("quadeto_ModManifest", manifest);
            ZNet.DeliverAll();
        });
        // A kick shows up as the client's peer missing from the server's peer list.
        bool kicked = !s.GetPeers().Contains(peer);
        // Cleaning here lets each Expect call start from a fresh pair.
        Clean();
        return (log, kicked);
    }

    // A client without the mod: its peer info reaches the server with no manifest before it.
    static bool VanillaKicked(out string log)
    {
        ZNet s = Net(true, 1);
        (ZLocalSocket onServer, ZLocalSocket onClient) = ZLocalSocket.CreatePair("vanilla", "server");
        // The server end of a raw socket pair is added and announced by hand instead of through
        // Connect, so no manifest is sent before PeerInfo.
        var peer = new ZNetPeer(onServer, false);
        s.GetPeers().Add(peer);
        s.OnNewConnection(peer);
        new ZRpc(onClient).Invoke("PeerInfo", Pkg("Vanilla"));
        log = Host.Log(ZNet.DeliverAll);
        bool kicked = !s.GetPeers().Contains(peer);
        Clean();
        return kicked;
    }

    static void Expect(ZPackage manifest, string reason)
    {
        (string log, bool kicked) = Handshake(manifest);
        // A null reason means the client must stay connected and no refusal text may appear in the
        // log.
        Assert.Equal(reason != null, kicked);
        if (reason != null) Assert.Contains("Conexão recusada pelo servidor: " + reason, log);
        else Assert.DoesNotContain("recusada", log);
    }

    [Fact]
    public void Handshake_ValidatesMatchingVersion_AndKicksAnotherVersion()
    {
        (string log, bool kicked) = Handshake(null);
        Assert.Contains("Mods validados para 'Player' (1 plugin(s)).", log);
        Assert.False(kicked);
        // The client claims 2.1.0 against the server's 2.2.0, which must be refused with the
        // version message.
        Expect(Pkg(1, Plugin.PluginGuid, "2.1.0", ""), "Versão incompatível do quadeto: servidor 2.2.0, cliente 2.1.0. Atualize o mod para entrar.");
    }

    [Fact]
    public void Handshake_RejectsMissingModOrBadCount_IgnoresGuidCase_AndIsOffWithTheKey()
    {
        Expect(Pkg(1, "other.mod", "2.2.0", ""), "O servidor exige quadeto 2.2.0. Instale ou atualize o mod para entrar.");
        // A count of -1 and one of 1001 are both refused as an invalid manifest.
        Expect(Pkg(-1), "Manifesto de mods inválido.");
        Expect(Pkg(1001), "Manifesto de mods inválido.");
        // The plug-in GUID in upper case still counts as a match.
        Expect(Pkg(1, Plugin.PluginGuid.ToUpperInvariant(), "2.2.0", ""), null);
        Assert.True(VanillaKicked(out string log));
        Assert.Contains("Removendo imediatamente '<carregando>' (vanilla): O servidor exige quadeto 2.2.0. Instale ou atualize o mod para entrar.", log);
        // With the version requirement off, both a mismatched version and a client without the mod
        // are let in.
        Plugin.RequireMatchingQuadetoVersion.Value = false;
        Expect(Pkg(1, Plugin.PluginGuid, "2.1.0", ""), null);
        Assert.False(VanillaKicked(out _));
    }

    [Fact]
    public void ConfigSync_AppliesServerValuesWithoutSaving_LocksThem_AndRestoresOnLeave()
    {
        World();
        // 5 is Wood's raw weight 10 times the default multiplier 0.5.
        Assert.Equal(5f, WoodWeight());
        string saved = File.ReadAllText(Host.ConfigPath);
        ZNetPeer peer = null;
        ZNet c = null;
        // Connecting sends the whole config to the client; the log counts every bound key as
        // applied and locked.
        string log = Host.Log(() => { peer = Pair(out _, out c); ZNet.DeliverAll(); });
        Assert.Contains($"{Host.Plugin.Config.Keys.Count} configurações aplicadas e bloqueadas pelo servidor", log);
        // Sync package layout: format 1, entry count 2, then section, key and value for each
        // entry.
        peer.m_rpc.Invoke("quadeto_ConfigSync", Pkg(1, 2, "General", "WeightMultiplier", "1", "Items", "StackSizeMultiplier", "4"));
        ZNet.DeliverAll();
        // Multiplier 1 takes Wood back to its raw weight 10, so synced values reach items already
        // loaded.
        Assert.Equal((1f, 10f), (Plugin.WeightMultiplier.Value, WoodWeight()));
        // The file still says 0.5: synced values are applied but never saved.
        Assert.Contains("WeightMultiplier = 0.5", File.ReadAllText(Host.ConfigPath));
        // A local change while connected is reverted to the server value and reported as
        // server-controlled.
        log = Host.Log(() => Plugin.WeightMultiplier.Value = 0.3f);
        Assert.Equal(1f, Plugin.WeightMultiplier.Value);
        Assert.Contains("General.WeightMultiplier é controlada pelo servidor durante esta conexão.", log);
        Leave(c);
        // Leaving restores 0.5 and Wood's 5, clears the synced flag and leaves the file
        // byte-for-byte as before.
        Assert.Equal((0.5f, 5f, false), (Plugin.WeightMultiplier.Value, WoodWeight(), Plugin.HasSynchronizedServerConfig));
        Assert.Equal(saved, File.ReadAllText(Host.ConfigPath));
    }

    [Fact]
    public void ConfigSync_HostChangeIsSentToEveryPeer()
    {
        ZNet s = Net(true, 1);
        var got = new List<Dictionary<string, string>>();
        foreach (ZNet c in new[] { Net(false, 2), Net(false, 3) })
        {
            ZNet.Connect(s, c);
            // Each client gets its own handler that decodes the package, recording entries as
            // section/key to value.
            c.GetServerPeer().m_rpc.Register<ZPackage>("quadeto_ConfigSync", (_, p) =>
            {
                Assert.Equal(1, p.ReadInt());
                // The count read first sizes the Range; for each entry ToDictionary runs the key
                // lambda before the value lambda, so section, key and value are read in order.
                got.Add(Enumerable.Range(0, p.ReadInt()).ToDictionary(_ => p.ReadString() + "/" + p.ReadString(), _ => p.ReadString()));
            });
        }
        // With the server current, changing one value pushes a package to each client; only
        // clients are delivered here.
        ZNet.Activate(s);
        Plugin.WeightMultiplier.Value = 0.7f;
        foreach (ZNet c in Nets.Where(n => !n.IsServer())) c.Deliver();
        Assert.Equal(2, got.Count);
        // Each client receives every key, not just the changed one.
        Assert.All(got, d => Assert.Equal(("0.7", Host.Plugin.Config.Keys.Count), (d["General/WeightMultiplier"], d.Count)));
    }

    [Fact]
    public void ConfigSync_DropsWholeBadPackages_AndIgnoresNonServerPeers()
    {
        ZNetPeer peer = Pair(out _, out ZNet c);
        ZNet.DeliverAll();
        void Send(ZRpc rpc, params object[] v) { rpc.Invoke("quadeto_ConfigSync", Pkg(v)); ZNet.DeliverAll(); }
        string log = Host.Log(() =>
        {
            // Format 2 is refused.
            Send(peer.m_rpc, 2, 1, "General", "WeightMultiplier", "1");
            // A count of 201 is refused even though one entry follows.
            Send(peer.m_rpc, 1, 201, "General", "WeightMultiplier", "1");
            // "x" is no number, so the whole package is dropped and its valid WeightMultiplier is
            // not applied either.
            Send(peer.m_rpc, 1, 2, "General", "WeightMultiplier", "1", "Items", "StackSizeMultiplier", "x");
        });
        // Three pieces means the generic invalid-package message appears exactly twice for the
        // three bad packages; the bad value also has its own message, checked below.
        Assert.Equal(3, log.Split("Configuração sincronizada inválida recebida do servidor.").Length);
        Assert.Contains("Valor inválido para Items.StackSizeMultiplier", log);
        Assert.Equal(0.5f, Plugin.WeightMultiplier.Value);
        (ZLocalSocket onClient, ZLocalSocket other) = ZLocalSocket.CreatePair("other", "client");
        var p2p = new ZNetPeer(onClient, false);
        c.GetPeers().Add(p2p);
        ZNet.Activate(c); c.OnNewConnection(p2p);
        Send(new ZRpc(other), 1, 1, "General", "WeightMultiplier", "1");
        Assert.Equal(0.5f, Plugin.WeightMultiplier.Value);
        Send(peer.m_rpc, 1, 1, "General", "WeightMultiplier", "1");
        Assert.Equal(1f, Plugin.WeightMultiplier.Value);
    }

    /// <summary>
    /// Runs a console command as the given side and returns only the lines it added, delivering
    /// pending RPCs first so the server's reply is included.
    /// </summary>
    static List<string> Command(ZNet side, string text)
    {
        ZNet.Activate(side);
        int n = Console.instance.m_lines.Count;
        Console.instance.TryRunCommand(text);
        ZNet.DeliverAll();
        return Console.instance.m_lines.Skip(n).ToList();
    }

    /// <summary>
    /// Connects a client holding the World player and makes it current; the DeliverAll finishes the
    /// handshake and config sync.
    /// </summary>
    static ZNet Client(out ZNet s)
    {
        Pair(out s, out ZNet c);
        c.m_localPlayer = player;
        ZNet.Activate(c);
        ZNet.DeliverAll();
        return c;
    }

    [Fact]
    public void SpawnCommand_AdminClientDropsApprovedStacksInFront()
    {
        World();
        ZNet c = Client(out ZNet s);
        // Adding "client" to the server's admin list makes the connected client an admin.
        s.m_adminList.Add("client");
        List<string> lines = Command(c, "spawn Wood 1200");
        // 1200 wood at an effective stack size of 500 comes out as two full stacks and a stack of
        // 200.
        Assert.Equal(new[] { 200, 500, 500 }, Stacks().OrderBy(x => x));
        // Every drop lands 2 units in front (+Z) of the player at (10,0,10) and 1 unit up.
        Assert.All(Drops(), d => Assert.Equal(new Vector3(10f, 1f, 12f), d.transform.position));
        Assert.Equal(new[] { "Admin spawn request sent: Wood x1200.", "Spawned Wood x1200 in front of your character." }, lines);
        Assert.Contains("Spawned Wood x1200 in front of your character.", player.m_messages);
    }

    [Fact]
    public void SpawnCommand_ServerChecksAdminAndPrefab_ClientChecksForm_AdminHostSpawns_SinglePlayerKeepsGameCommand()
    {
        World();
        ZNet c = Client(out ZNet s);
        // The admin check runs before the prefab lookup.
        Assert.Contains("Spawn denied: you are not listed in the server adminlist.", Command(c, "spawn Wood 1"));
        s.m_adminList.Add("client");
        Assert.Contains("Spawn failed: item prefab 'Stone' was not found.", Command(c, "spawn Stone 1"));
        Assert.Empty(Drops());
        // Lower-case "wood" still resolves to the Wood prefab.
        Assert.Contains("Spawned Wood x3 in front of your character.", Command(c, "spawn wood 3"));
        // A missing or negative amount gets only the usage line, and no drop is added.
        foreach (string bad in new[] { "spawn Wood", "spawn Wood -1" })
            Assert.Equal(new[] { "Usage: spawn <prefab> <amount>" }, Command(c, bad));
        Assert.Equal(new[] { 3 }, Stacks());
        s.m_localPlayer = player;
        Assert.Equal(new[] { "Spawn denied: you are not listed in the server adminlist." }, Command(s, "spawn Wood 2"));
        // The host is checked against its own admin list by its local user id.
        s.m_adminList.Add(UserInfo.GetLocalUser().UserId);
        Assert.Equal(new[] { "Spawned Wood x2 in front of your character." }, Command(s, "spawn Wood 2"));
        Assert.Equal(new[] { 2, 3 }, Stacks().OrderBy(x => x));
        // A server with no peers leaves the command to the game's own spawn, which prints its own
        // line.
        ZNet solo = Net(true, 5);
        solo.m_localPlayer = player;
        Assert.Equal(new[] { "Spawning object Wood" }, Command(solo, "spawn Wood 2"));
    }

    static IEnumerable<TMP_Text> Texts() => GameObject.Find("quadeto.AdminSpawnMenu").GetComponentsInChildren<TMP_Text>();
    /// <summary>
    /// Finds the button whose child label shows the text and fires its click handler directly.
    /// </summary>
    static void Click(string label) => Texts().First(t => t.text == label).GetComponentInParent<UnityEngine.UI.Button>().onClick.Invoke();
    /// <summary>
    /// The last input field in the menu is taken as the amount box.
    /// </summary>
    static void Amount(string text) => GameObject.Find("quadeto.AdminSpawnMenu").GetComponentsInChildren<TMP_InputField>().Last().text = text;
    static void Choose(string amount) { Click("Wood"); Amount(amount); Click("Spawn"); }
    static ZNet HostSide() { ZNet s = Net(true, 1); s.m_localPlayer = player; ZNet.Activate(s); return s; }

    [Fact]
    public void AdminMenu_AdminHostOpensWithF7_AndSpawnsTheChosenAmount()
    {
        World();
        HostSide().m_adminList.Add(UserInfo.GetLocalUser().UserId);
        // The cursor starts hidden so the test can see opening the menu show it.
        ZCursor.Visible = false;
        Host.Press(KeyCode.F7);
        // An open menu takes text input, blocks player input and frees the cursor.
        Assert.True(AdminSpawnMenu.IsOpen && TextInput.IsVisible() && !player.TakeInput() && ZCursor.Visible);
        Assert.Equal(CursorLockMode.None, ZCursor.LockState);
        Choose("5");
        Assert.Equal(new[] { 5 }, Stacks());
        Assert.Contains(Texts(), t => t.text == "Spawn requested: Wood x5");
    }

    [Fact]
    public void AdminMenu_BadAmounts_EscOrder_ClosingEvents_AndNonAdmin()
    {
        World();
        FieldInfo dead = typeof(Character).GetField("m_dead", BindingFlags.Instance | BindingFlags.NonPublic);
        ZNet s = HostSide();
        Host.Press(KeyCode.F7);
        Assert.False(AdminSpawnMenu.IsOpen);
        Assert.Contains("You're not admin", player.m_messages);
        s.m_adminList.Add("local");
        Host.Press(KeyCode.F7);
        Click("Wood");
        // A sign, zero and a thousands separator are all refused; clearing the error text each
        // time lets Single find the next one.
        foreach (string bad in new[] { "+5", "0", "1,000" })
        {
            Amount(bad); Click("Spawn");
            Texts().Single(t => t.text == "The amount must be a whole number above 0.").text = "";
        }
        Assert.Empty(Drops());
        // The first Escape closes only the quantity prompt; the second closes the menu without
        // opening the game menu.
        Host.Press(KeyCode.Escape);
        Assert.True(AdminSpawnMenu.IsOpen && !AdminSpawnMenu.HasQuantityPrompt);
        Host.Press(KeyCode.Escape);
        Assert.False(AdminSpawnMenu.IsOpen || Menu.IsVisible());
        // F7 toggles the menu closed again.
        Host.Press(KeyCode.F7);
        Host.Press(KeyCode.F7);
        Assert.False(AdminSpawnMenu.IsOpen);
        Host.Press(KeyCode.F7);
        // m_dead is private on Character and is set through reflection; one frame with a dead
        // player closes the menu.
        dead.SetValue(player, true);
        Host.Frame();
        Assert.False(AdminSpawnMenu.IsOpen);
        dead.SetValue(player, false);
        Host.Press(KeyCode.F7);
        Assert.True(AdminSpawnMenu.IsOpen);
        // The host leaving also closes the menu.
        Leave(s);
        Assert.False(AdminSpawnMenu.IsOpen);
    }

    [Fact]
    public void AdminMenu_ClientOpensOnlyOnTimelyServerAnswer_AndSpawnsThroughServerCommand()
    {
        World();
        ZNet c = Client(out ZNet s);
        // On a client the menu waits for the server's answer, delivered over the next two frames.
        Host.Press(KeyCode.F7);
        Host.Frame(2);
        Assert.False(AdminSpawnMenu.IsOpen);
        Assert.Contains("You're not admin", player.m_messages);
        s.m_adminList.Add("client");
        Host.Press(KeyCode.F7);
        Host.Frame(2);
        Assert.True(AdminSpawnMenu.IsOpen);
        Choose("5");
        Host.Frame(3);
        // Wood is counted on the ground and in the inventory together.
        Assert.Equal(5, Stacks().Sum() + player.GetInventory().CountItems("Wood"));
        Host.Press(KeyCode.F7);
        // With the server disabled no real answer comes; a hand-sent answer with 99 does not open
        // the menu, and after 31 frames of 0.2 s the client shows the retry message.
        s.enabled = false;
        Host.Press(KeyCode.F7);
        s.GetPeers()[0].m_rpc.Invoke("quadeto_AdminSpawnMenuAccessResult", 99, true);
        Host.Frame(31, 0.2f);
        Assert.Contains("Could not verify admin access. Try again.", player.m_messages);
        // Re-enabling the server afterwards still leaves the menu closed, so a late answer is
        // ignored.
        s.enabled = true;
        Host.Frame(3);
        Assert.False(AdminSpawnMenu.IsOpen);
    }

    // Five pending 4000-byte packages on a fresh link; how many one SendZDOs call sends.
    static int Sent(bool onServer, bool synced = false)
    {
        ZNetPeer peer = Pair(out ZNet s, out ZNet c);
        // synced lets the handshake and config sync finish before sending.
        if (synced) ZNet.DeliverAll();
        ZNetPeer link = onServer ? peer : c.GetServerPeer();
        ZNet.Activate(onServer ? s : c);
        // Five 4000-byte packages make 20000 bytes pending.
        for (int i = 0; i < 5; i++) link.m_zdoQueue.Add(new ZPackage(new byte[4000]));
        ZNet.instance.m_zdoMan.SendZDOs(link, false);
        int sent = 5 - link.m_zdoQueue.Count;
        Clean();
        return sent;
    }

    // The 0.05 s tick on which a pending package goes out.
    static int TickSent()
    {
        ZNetPeer peer = Pair(out ZNet s, out _);
        ZNet.Activate(s);
        peer.m_zdoQueue.Add(new ZPackage(new byte[100]));
        int tick = 0;
        // The loop stops after 5 ticks so a package never sent cannot hang it.
        while (peer.m_zdoQueue.Count > 0 && tick < 5) { tick++; s.m_zdoMan.SendZDOToPeers2(0.05f); }
        Clean();
        return tick;
    }

    [Fact]
    public void NetworkTuning_ServerUsesItsBudgetAndUpdateRate()
    {
        // Defaults (80 KB, 100%): all five packages go in one call and a package leaves on the
        // first tick.
        Assert.Equal((5, 1), (Sent(true), TickSent()));
        (Queue.Value, Rate.Value) = (12, 50);
        // At 12 KB three of the 4000-byte packages fit; at 50% the package leaves on the second
        // tick.
        Assert.Equal((3, 2), (Sent(true), TickSent()));
        Enabled.Value = false;
        // With tuning off the native path sends two and still leaves on the first tick.
        Assert.Equal((2, 1), (Sent(true), TickSent()));
    }

    [Fact]
    public void NetworkTuning_NativeOnUnsyncedClientOrWithConflictingPlugin()
    {
        // An unsynced client sends natively (two); once synced it uses the tuned budget (five).
        Assert.Equal((2, 5), (Sent(false), Sent(false, synced: true)));
        string log;
        try
        {
            // An entry under another plug-in's GUID turns tuning off; finally removes it so the
            // last check sees tuning on again.
            Chainloader.PluginInfos["CW_Jesse.BetterNetworking"] = new PluginInfo();
            log = Host.Log(() => Assert.Equal(2, Sent(true)));
        }
        finally { Chainloader.PluginInfos.Remove("CW_Jesse.BetterNetworking"); }
        Assert.Contains("Networking: quadeto tuning disabled because CW_Jesse.BetterNetworking is installed.", log);
        Assert.Equal(5, Sent(true));
    }

    [Fact]
    public void NetworkTuning_MigratesLegacyKeys_AndKeepsAnExistingValue()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Host.ConfigDir, "legacy")).FullName;
        ConfigFile Load(string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
            return new ConfigFile(Path.Combine(dir, name), true);
        }
        int Value(ConfigFile cfg, string key) => (int)cfg[new ConfigDefinition("Networking", key)].BoxedValue;
        try
        {
            // Old keys with underscore-prefixed values become the new integer keys and are removed
            // from the file.
            ConfigFile cfg = Load("a.cfg", "[Networking]\nQueue Size = _48KB\nUpdate Rate = _75\n");
            Assert.Contains("Networking: migrated", Host.Log(() => NetworkOptimization.Initialize(cfg, Plugin.Log)));
            Assert.Equal((48, 75), (Value(cfg, "QueueSizeKilobytes"), Value(cfg, "UpdateRatePercent")));
            string file = File.ReadAllText(cfg.ConfigFilePath);
            Assert.Contains("QueueSizeKilobytes = 48", file);
            Assert.DoesNotContain("Queue Size", file);
            Assert.DoesNotContain("Update Rate", file);
            // When the new key already exists, its 32 wins over the old 48.
            cfg = Load("b.cfg", "[Networking]\nQueue Size = _48KB\nQueueSizeKilobytes = 32\n");
            NetworkOptimization.Initialize(cfg, Plugin.Log);
            Assert.Equal(32, Value(cfg, "QueueSizeKilobytes"));
        }
        finally { NetworkOptimization.Initialize(Host.Plugin.Config, Plugin.Log); }
    }
}
