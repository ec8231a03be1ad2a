// Issue 12: sleep at any time, world time on the HUD, achievements flag (SleepAnyTime.cs, TimeDisplays.cs, AchievementSettings.cs), through the loaded plug-in.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace quadeto.Tests;

public class SleepTimeTests : Fixture
{
    const string Hint = "\nHold [<color=yellow>$KEY_Use</color>] for 3 seconds to sleep at any time.";

    public override void Dispose()
    {
        try
        {
            Undo();
        }
        finally
        {
            EngineHost.SetKey(KeyCode.E, false);
            if (ZNet.instance) ZNet.Activate(ZNet.instance);
            Destroy();
            Hud.instance = null;
            MessageHud.instance = null;
            Host.Frame();
        }
    }

    T Add<T>(string name) where T : Component => Make(name).AddComponent<T>();

    // A server with its clock past the wake-up cooldown, the world at day 5 with the given fraction, a message HUD,
    // and the local player looking at its own current bed.
    (Player player, Bed bed, EnvMan env, ZNet net) World(float fraction)
    {
        Set("Sleeping", "AllowSleepAtAnyTime", true);
        ZNet net = ZNet.Create(true, 1L);
        _objects.Add(net.gameObject);
        net.m_netTime = 1000.0;
        EnvMan env = Add<EnvMan>("EnvMan");
        env.SetTime(5, fraction);
        Add<MessageHud>("MessageHud");
        Player player = Add<Player>("Player");
        Player.m_localPlayer = player;
        Bed bed = Add<Bed>("Bed");
        bed.m_owner = player.GetPlayerID();
        player.m_currentBed = bed;
        player.m_hovering = bed.gameObject;
        return (player, bed, env, net);
    }

    static string Center => MessageHud.instance.m_messageCenterText.text;

    static List<string> Counts(Player p) => p.m_messages.Where(m => m.StartsWith("Keep holding")).ToList();

    [Fact]
    public void HoldingUseByDaySleepsAfterThreeSeconds()
    {
        var (player, bed, _, _) = World(0.3f);
        Assert.False(bed.Interact(player, false, false));
        Assert.Equal("Keep holding to sleep: 3...", Center);
        Assert.False(player.InBed());
        player.m_messages.Clear();

        // Held through Player.Update frames of 0.25 s; the press's Interact keeps the first start, so 12 frames are 3 s.
        EngineHost.SetKey(KeyCode.E, true);
        Host.Frame(11, 0.25f);
        Assert.False(player.InBed());
        Assert.Equal(new[] { "Keep holding to sleep: 2...", "Keep holding to sleep: 1..." }, Counts(player));
        Host.Frame(1, 0.25f);
        Assert.True(player.InBed());
        Assert.Equal("", Center);
    }

    [Fact]
    public void LettingGoOrLookingAwayCancelsAndGameHoursKeepTheGameRule()
    {
        var (player, bed, env, _) = World(0.3f);
        EngineHost.SetKey(KeyCode.E, true);
        Host.Frame(6, 0.25f);
        Assert.Equal("Keep holding to sleep: 2...", Center);
        EngineHost.SetKey(KeyCode.E, false);
        Host.Frame(1, 0.25f);
        Assert.Equal("", Center);

        // A new hold starts again from 3; looking away ends it for good, even when looking back.
        EngineHost.SetKey(KeyCode.E, true);
        Host.Frame(1, 0.25f);
        Assert.Equal("Keep holding to sleep: 3...", Center);
        player.m_hovering = null;
        Host.Frame(1, 0.25f);
        Assert.Equal("", Center);
        player.m_hovering = bed.gameObject;
        Host.Frame(16, 0.25f);
        Assert.False(player.InBed());
        Assert.Equal("", Center);
        EngineHost.SetKey(KeyCode.E, false);
        Host.Frame(1, 0.25f);

        // Afternoon: one press sleeps at once (the game's own rule), and the hover text has no hint.
        env.SetTime(5, 0.6f);
        Assert.DoesNotContain(Hint, bed.GetHoverText());
        Assert.True(bed.Interact(player, false, false));
        Assert.True(player.InBed());
    }

    [Fact]
    public void CooldownAndOneTryPerHold()
    {
        var (player, _, _, net) = World(0.3f);
        player.m_wakeupTime = 990.0;
        EngineHost.SetKey(KeyCode.E, true);
        Host.Frame(20, 0.25f);
        Assert.False(player.InBed());
        Assert.Equal(1, player.m_messages.Count(m => m == "$msg_cantsleep"));
        Assert.Equal(3, Counts(player).Count);

        // The cooldown passes while the key is still held: no second try until it is pressed again.
        net.m_netTime = 2000.0;
        Host.Frame(4, 0.25f);
        Assert.False(player.InBed());
        EngineHost.SetKey(KeyCode.E, false);
        Host.Frame(1, 0.25f);
        EngineHost.SetKey(KeyCode.E, true);
        Host.Frame(13, 0.25f);
        Assert.True(player.InBed());
    }

    [Fact]
    public void HoverHintOnlyForOwnCurrentBedByDayWithKeyOn()
    {
        var (player, bed, _, _) = World(0.3f);
        Assert.EndsWith(Hint, bed.GetHoverText());

        // Another bed of the player's, not the current one: the game's own use (set spawn), no count.
        Bed other = Add<Bed>("Bed2");
        other.m_owner = player.GetPlayerID();
        Assert.DoesNotContain(Hint, other.GetHoverText());
        Assert.True(other.Interact(player, false, false));
        Assert.Equal("$msg_spawnpointset", Center);
        Assert.Same(other, player.m_currentBed);

        Set("Sleeping", "AllowSleepAtAnyTime", false);
        Assert.DoesNotContain(Hint, other.GetHoverText());
        Assert.False(other.Interact(player, false, false));
        Assert.Equal("$msg_cantsleep", Center);
        Assert.False(player.InBed());
    }

    [Fact]
    public void ServerSleepUpdateSkipsTimeByDayOnlyWithKeyOn()
    {
        var (player, _, env, _) = World(0.3f);
        Game game = Add<Game>("Game");
        player.SetSleeping(true);

        Set("Sleeping", "AllowSleepAtAnyTime", false);
        game.UpdateSleeping();
        Assert.Equal((5, false), (env.GetDay(), game.m_sleeping));

        Set("Sleeping", "AllowSleepAtAnyTime", true);
        game.UpdateSleeping();
        Assert.Equal((6, 0.25f, true), (env.GetDay(), env.GetDayFraction(), game.m_sleeping));
    }

    [Fact]
    public void WorldTimeLabelShowsDayAndHour()
    {
        Set("Hud", "ShowWorldTime", true);
        Hud hud = Add<Hud>("Hud");
        EnvMan env = Add<EnvMan>("EnvMan");
        env.SetTime(12, 0.6f);
        Host.Frame();
        TMP_Text label = hud.m_rootObject.transform.Find("quadeto_WorldTime").GetComponent<TMP_Text>();
        Assert.Equal(("Dia 12 • 14:24", true), (label.text, label.gameObject.activeSelf));

        env.SetTime(3, 0.5f);
        Host.Frame();
        Assert.Equal("Dia 3 • 12:00", label.text);

        Set("Hud", "ShowWorldTime", false);
        Host.Frame();
        Assert.False(label.gameObject.activeSelf);
    }

    [Fact]
    public void WorldTimeFollowsNewHudAndLogsErrorsAtMostEveryFiveSeconds()
    {
        Set("Hud", "ShowWorldTime", true);
        Hud first = Add<Hud>("Hud");
        EnvMan env = Add<EnvMan>("EnvMan");
        env.SetTime(1, 0.25f);
        Host.Frame();
        Assert.NotNull(first.m_rootObject.transform.Find("quadeto_WorldTime"));

        // A second HUD takes the label; the old one's is destroyed.
        Hud second = Add<Hud>("Hud2");
        Host.Frame();
        Assert.Null(first.m_rootObject.transform.Find("quadeto_WorldTime"));
        Assert.Equal("Dia 1 • 06:00", second.m_rootObject.transform.Find("quadeto_WorldTime").GetComponent<TMP_Text>().text);

        // No world: hidden. No font source: every frame fails, the label is dropped, one log line per 5 s.
        Object.DestroyImmediate(env.gameObject);
        Host.Frame();
        Assert.False(second.m_rootObject.transform.Find("quadeto_WorldTime").gameObject.activeSelf);
        Add<EnvMan>("EnvMan2");
        second.m_hoverName = null;
        Object.DestroyImmediate(second.m_rootObject.transform.Find("quadeto_WorldTime").gameObject);
        string log = Host.Log(() => { Host.Frame(1, 5.1f); Host.Frame(100, 0.04f); });
        Assert.Equal(1, log.Split('\n').Count(l => l.Contains("World time display")));
        Assert.Null(second.m_rootObject.transform.Find("quadeto_WorldTime"));
    }

    [Fact]
    public void ModdedFlagRaisedAndGameValueRestored()
    {
        var entry = Host.Entry<bool>("Achievements", "ReportModdedGame");
        Assert.True(entry.Value && Game.isModded);
        entry.Value = false;
        bool game = Game.isModded;
        try
        {
            Assert.False(game);

            // Whatever the game had when the key is turned on is what turning it off puts back.
            Game.isModded = true;
            entry.Value = true;
            Assert.True(Game.isModded);
            entry.Value = false;
            Assert.True(Game.isModded);
        }
        finally
        {
            entry.Value = false;
            Game.isModded = game;
            entry.Value = true;
        }
    }
}
