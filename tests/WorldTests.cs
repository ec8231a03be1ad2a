// Issue 5: world, travel and combat, through the loaded plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using MapMode = Minimap.MapMode;
using ItemData = ItemDrop.ItemData;

namespace quadeto.Tests;

/// <summary>
/// Every test starts with a fresh local player. The ZNets and portal ZDOs a test creates are
/// recorded so Dispose can tear them down.
/// </summary>
public class WorldTests : Fixture
{
    readonly List<ZNet> _nets = new();
    readonly List<ZDO> _zdos = new();
    readonly Player _player;

    public WorldTests()
    {
        _player = Make("Player").AddComponent<Player>();
        Player.m_localPlayer = _player;
    }

    public override void Dispose()
    {
        Undo();
        foreach (ZDO zdo in _zdos) ZDOMan.instance?.DestroyZDO(zdo);
        LeaveWorld();
        Destroy();
        ExplorationRadius.Reset();
        EngineHost.SetMousePosition(Vector3.zero);
    }

    void LeaveWorld()
    {
        // Each net is activated before it is destroyed.
        foreach (ZNet net in _nets) { ZNet.Activate(net); Object.DestroyImmediate(net.gameObject); }
        _nets.Clear();
    }

    /// <summary>
    /// Objects whose name ends in "(Clone)", such as instantiated loot and effect areas, are
    /// singled out for the fixture's Leftover check.
    /// </summary>
    protected override bool Leftover(GameObject go) => go.name.EndsWith("(Clone)");

    ZNet Net(bool server, long uid) { _nets.Add(ZNet.Create(server, uid)); return _nets[^1]; }

    void PortalZdo(string tag, Vector3 pos, float yaw)
    {
        // A world ZDO with the portal_wood prefab hash, the tag as its name and the yaw stored as
        // its rotation. No GameObject exists for it, so the portal is known only through world
        // data.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, "portal_wood".GetStableHashCode());
        zdo.Set(ZDOVars.s_tag, tag);
        zdo.SetRotation(Quaternion.Euler(0f, yaw, 0f));
        _zdos.Add(zdo);
    }

    TeleportWorld Portal(Vector3 pos, float yaw = 0f)
    {
        GameObject go = Make("portal_wood");
        go.transform.position = pos;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return go.AddComponent<TeleportWorld>();
    }

    // A host world with portals "Casa" at the origin and an unnamed one at (100,0,50) turned 90°, refreshed once.
    Minimap HostWithPortals()
    {
        Net(true, 1L);
        Make("game").AddComponent<Game>();
        Minimap map = Make("map").AddComponent<Minimap>();
        PortalZdo("Casa", Vector3.zero, 0f);
        PortalZdo("", V(100f, 0f, 50f), 90f);
        // A single 2.1 s frame is what these tests use to trigger one refresh of the portal list.
        Host.Frame(1, 2.1f);
        return map;
    }

    /// <summary>
    /// Filtering by the "Portal: " prefix leaves out the player's own pins.
    /// </summary>
    static List<Minimap.PinData> PortalPins(Minimap map) => map.GetPins().Where(p => p.m_name.StartsWith("Portal: ")).ToList();

    static Vector3 V(float x, float y = 0f, float z = 0f) => new(x, y, z);

    static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, actual.ToString());

    [Fact]
    public void PortalPinsOpenTheMapAndAClickOnAPinTravels()
    {
        Minimap map = HostWithPortals();
        Minimap.PinData own = map.AddPin(V(50f), Minimap.PinType.Icon0, "mine", false, false);
        Host.Frame();
        List<Minimap.PinData> pins = PortalPins(map);
        // The untagged portal is listed as "Portal sem nome". Portal pins are red, with sorting
        // order 32767, the highest a Canvas takes, while the player's own pin keeps its colour.
        Assert.Equal(new[] { "Portal: Casa", "Portal: Portal sem nome" }, pins.Select(p => p.m_name).OrderBy(n => n));
        Assert.All(pins, p => Assert.Equal((Color.red, 32767), (p.m_iconElement.color, p.m_uiElement.GetComponent<Canvas>().sortingOrder)));
        Assert.NotEqual(Color.red, own.m_iconElement.color);
        Host.Frame(1, 2.1f);
        // After another refresh the list holds the same pin objects.
        Assert.Equal(pins, PortalPins(map));

        Portal(Vector3.zero).Teleport(_player);
        Assert.Equal(MapMode.Large, map.m_mode);

        EngineHost.SetMousePosition(V(50f));
        // A click on the player's own pin only toggles its check, and the map stays large.
        map.OnMapLeftClick();
        Assert.True(own.m_checked);
        Assert.Equal(MapMode.Large, map.m_mode);

        EngineHost.SetMousePosition(V(100f, 0f, 50f));
        map.OnMapLeftClick();
        // A click on the portal at (100,0,50), turned 90°, puts the player one unit ahead along +x
        // and one unit up, facing +x. The click closes the map and counts one portal use.
        Near(V(101f, 1f, 50f), _player.transform.position);
        Near(Vector3.right, _player.transform.forward);
        Assert.Equal(MapMode.Small, map.m_mode);
        Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.PortalsUsed]);
        LeaveWorld();
        Assert.Empty(PortalPins(map));
    }

    [Fact]
    public void RestrictedItemsBlockPortalTravelUnlessAllowed()
    {
        Minimap map = HostWithPortals();
        // The ore is marked non-teleportable, so the portal refuses with $msg_noteleport and does
        // not open the map.
        var ore = new ItemData { m_stack = 1, m_shared = new() { m_name = "CopperOre", m_teleportable = false, m_maxStackSize = 50 } };
        _player.GetInventory().AddItem(ore);
        TeleportWorld portal = Portal(Vector3.zero);

        portal.Teleport(_player);
        Assert.Contains("$msg_noteleport", _player.m_messages);
        Assert.NotEqual(MapMode.Large, map.m_mode);

        Set("Portals", "AllowRestrictedItems", true);
        portal.Teleport(_player);
        Assert.Equal(MapMode.Large, map.m_mode);
        // With the option on, the map opens but the portal's own m_allowAllItems stays false.
        Assert.False(portal.m_allowAllItems);

        // A large map reopened directly rather than through a portal does not travel on a pin
        // click, so the player stays at the origin.
        map.SetMapMode(MapMode.Small);
        Host.Frame();
        map.SetMapMode(MapMode.Large);
        EngineHost.SetMousePosition(V(100f, 0f, 50f));
        map.OnMapLeftClick();
        Near(Vector3.zero, _player.transform.position);
    }

    [Fact]
    public void LonePortalHasATargetOnceAnotherIsKnown()
    {
        Net(true, 1L);
        Make("map").AddComponent<Minimap>();
        PortalZdo("Casa", Vector3.zero, 0f);
        TeleportWorld portal = Portal(Vector3.zero);
        Host.Frame(1, 2.1f);
        // With only one portal ZDO known, the live portal has no target. A second ZDO gives it
        // one.
        Assert.False(portal.HaveTarget());
        Assert.False(portal.TargetFound());

        PortalZdo("Mina", V(1f), 0f);
        Host.Frame(1, 2.1f);
        Assert.True(portal.HaveTarget());
        Assert.True(portal.TargetFound());
    }

    [Fact]
    public void ClientGetsThePortalListFromTheServer()
    {
        ZNet server = Net(true, 1L);
        // The client receives the server's portal list: one pin, and the client-side portal has a
        // target.
        ZNet.Connect(server, Net(false, 2L));
        Minimap map = Make("map").AddComponent<Minimap>();
        PortalZdo("Casa", Vector3.zero, 0f);
        TeleportWorld portal = Portal(V(5f));
        Host.Frame(1, 2.1f);
        ZNet.DeliverAll();
        Assert.Equal(new[] { "Portal: Casa" }, PortalPins(map).Select(p => p.m_name));
        Assert.True(portal.HaveTarget());

        var bad = new ZPackage();
        // A package whose count is -1, sent from the server to client 2 on quadeto_PortalList,
        // leaves the portal with no target.
        bad.Write(-1);
        ZNet.Activate(server);
        ZRoutedRpc.instance.InvokeRoutedRPC(2L, "quadeto_PortalList", bad);
        ZNet.DeliverAll();
        Assert.False(portal.HaveTarget());
    }

    [Fact]
    public void GameTeleportRunsForOtherPlayersAndWithPinsOff()
    {
        Minimap map = HostWithPortals();
        TeleportWorld portal = Portal(Vector3.zero);
        portal.m_target = Portal(V(100f, 0f, 50f), 90f);
        Player other = Make("Other").AddComponent<Player>();
        // A player who is not the local player goes through the game's own teleport to m_target
        // and lands one unit ahead and up.
        portal.Teleport(other);
        Near(V(101f, 1f, 50f), other.transform.position);

        Assert.Equal(2, PortalPins(map).Count);
        // With pins off, the next frame removes every portal pin, and the local player also goes
        // through the game's teleport.
        Set("Portals", "MapPins", false);
        Host.Frame();
        Assert.Empty(PortalPins(map));
        portal.Teleport(_player);
        Near(V(101f, 1f, 50f), _player.transform.position);
    }

    [Fact]
    public void ExplorationRadiusScalesForOneCallAndRevealRunsOnce()
    {
        Minimap map = Make("map").AddComponent<Minimap>();
        map.UpdateExplore(0f, _player);
        // m_lastExploreRadius holds the radius used for one call: 200 on foot and 300 on a ship
        // for the local player, and 100 for any other player. m_exploreRadius itself stays 100.
        Assert.Equal(200f, map.m_lastExploreRadius);
        Assert.Equal(100f, map.m_exploreRadius);
        Make("ship").AddComponent<Ship>().m_players.Add(_player);
        map.UpdateExplore(0f, _player);
        Assert.Equal(300f, map.m_lastExploreRadius);
        map.UpdateExplore(0f, Make("Other").AddComponent<Player>());
        Assert.Equal(100f, map.m_lastExploreRadius);

        Set("Exploration", "RevealEntireMap", true);
        map.UpdateExplore(0f, _player);
        map.UpdateExplore(0f, _player);
        // With reveal on, two updates run the full reveal once.
        Assert.Equal(1, map.m_exploreAllCount);
    }

    [Fact]
    public void ShipSailForcesAreDoubled()
    {
        Ship ship = Make("ship").AddComponent<Ship>();
        // These are the values read right after AddComponent, with the plug-in's scaling already
        // applied.
        Assert.Equal(0.1f, ship.m_sailForceFactor, 5);
        Assert.Equal(1f, ship.m_backwardForce, 5);
    }

    [Fact]
    public void BowArrowsFlyFasterOtherProjectilesDoNot()
    {
        // Shadows the fixture's Item with bare item data that has only a skill and a type.
        static ItemData Item(Skills.SkillType skill, ItemData.ItemType type) =>
            new() { m_shared = new ItemData.SharedData { m_skillType = skill, m_itemType = type } };
        ItemData arrow = Item(Skills.SkillType.None, ItemData.ItemType.Ammo);
        Projectile shot = Make("arrow").AddComponent<Projectile>();
        shot.Setup(_player, V(0f, 0f, 60f), 0f, null, Item(Skills.SkillType.Bows, ItemData.ItemType.Bow), arrow);
        // A bow shot at 60 leaves at 120. The same arrow from a sword keeps 60.
        Assert.Equal(V(0f, 0f, 120f), shot.m_vel);
        shot.Setup(_player, V(0f, 0f, 60f), 0f, null, Item(Skills.SkillType.Swords, ItemData.ItemType.OneHandedWeapon), arrow);
        Assert.Equal(V(0f, 0f, 60f), shot.m_vel);
    }

    [Fact]
    public void ComfortAndHeatRangesScale()
    {
        Piece[] pieces = { Make("bench").AddComponent<Piece>(), Make("bench").AddComponent<Piece>() };
        pieces[0].transform.position = V(50f);
        pieces[1].transform.position = V(150f);
        foreach (Piece piece in pieces) piece.m_comfort = 1;
        // Of two comfort pieces at 50 and 150, only the nearer counts, so the search radius falls
        // between the two.
        Assert.Equal(pieces.Take(1), SE_Rested.GetNearbyComfortPieces(Vector3.zero));

        T Area<T>(EffectArea.Type type, Action<T> shape) where T : Collider
        {
            GameObject prefab = Make("fire", typeof(T));
            shape(prefab.GetComponent<T>());
            prefab.AddComponent<EffectArea>().m_type = type;
            EngineHost.MakePrefab(prefab);
            return Object.Instantiate(prefab).GetComponent<T>();
        }
        // A heat area's sphere radius grows tenfold (3 to 30). A box grows tenfold on x and z
        // while y stays 3, and a PlayerBase area is left at 3.
        Assert.Equal(30f, Area<SphereCollider>(EffectArea.Type.Heat | EffectArea.Type.Fire, s => s.radius = 3f).radius, 4);
        Assert.Equal(V(20f, 3f, 40f), Area<BoxCollider>(EffectArea.Type.Heat, b => b.size = V(2f, 3f, 4f)).size);
        Assert.Equal(3f, Area<SphereCollider>(EffectArea.Type.PlayerBase, s => s.radius = 3f).radius, 4);
    }

    [Fact]
    public void BuildStationRangeScalesOnStart()
    {
        CraftingStation station = Make("piece_workbench").AddComponent<CraftingStation>();
        Host.Frame();
        // After the first frame, the workbench's build range is 50 and its range per level is 10.
        Assert.Equal(50f, station.m_rangeBuild, 4);
        Assert.Equal(10f, station.m_extraRangePerLevel, 4);
    }

    [Fact]
    public void MonsterDropsComeOnTheNextFrame()
    {
        GameObject loot = EngineHost.MakePrefab(Make("TrophyBoar"));
        Ragdoll Ragdoll()
        {
            CharacterDrop drop = Make("boar_ragdoll").AddComponent<CharacterDrop>();
            drop.m_drops.Add(loot);
            Ragdoll ragdoll = drop.gameObject.AddComponent<Ragdoll>();
            ragdoll.Setup(Vector3.zero, drop);
            return ragdoll;
        }
        Ragdoll instant = Ragdoll();
        // The ragdoll has not dropped right after Setup. It drops and spawns the trophy on the
        // next frame. With the option off, one frame is not enough.
        Assert.False(instant.m_dropped);
        Host.Frame();
        Assert.True(instant.m_dropped);
        Assert.Contains(EngineHost.LiveObjects, g => g.name == "TrophyBoar(Clone)");

        Set("Loot", "InstantMonsterDrops", false);
        Ragdoll timed = Ragdoll();
        Host.Frame();
        Assert.False(timed.m_dropped);
    }

    [Fact]
    public void ResourceDropsMultiplyOnceAndTheRateIsRestored()
    {
        // ScaleDrops(null, 2) returns 6, three times the amount, and Game.m_resourceRate reads 1
        // again afterwards.
        Assert.Equal(6, Game.ScaleDrops(null, 2));
        Assert.Equal(1f, Game.m_resourceRate);
        var table = new DropTable { m_amount = 2 };
        table.m_drops.Add(Make("Wood"));
        Assert.Equal(6, table.GetDropList().Count);
        table.m_drops = null;
        // Even when GetDropList throws, the rate is back at 1.
        Assert.Throws<NullReferenceException>(() => table.GetDropList());
        Assert.Equal(1f, Game.m_resourceRate);
    }

    [Fact]
    public void NaturalSpawnsGetAScaledCopy()
    {
        Set("Spawning", "NaturalMobMultiplier", 1.5f);
        SpawnSystem.SpawnData Entry(bool boss = false, string evt = "", bool enabled = true)
        {
            GameObject mob = Make("Greyling");
            mob.AddComponent<Character>().m_boss = boss;
            return new SpawnSystem.SpawnData { m_prefab = mob, m_maxSpawned = 3, m_spawnInterval = 90f, m_requiredPersistentEvent = evt, m_enabled = enabled };
        }
        SpawnSystem.SpawnData natural = Entry();
        var list = new List<SpawnSystem.SpawnData> { natural, Entry(boss: true), Entry(evt: "army_eikthyr"), Entry(enabled: false) };
        SpawnSystem spawner = Make("spawner").AddComponent<SpawnSystem>();
        spawner.m_spawnList = list;
        Host.Frame();
        List<SpawnSystem.SpawnData> seen = spawner.m_lastSpawnList;
        Assert.NotSame(list, seen);
        // At 1.5, the natural entry's copy has 5 spawns (3×1.5 = 4.5 gives 5) and a 60 s interval
        // (90/1.5). The original keeps 3 and 90. Boss, event and disabled entries pass through as
        // the same objects.
        Assert.Equal((5, 60f), (seen[0].m_maxSpawned, seen[0].m_spawnInterval));
        Assert.Equal((3, 90f), (natural.m_maxSpawned, natural.m_spawnInterval));
        Assert.Same(natural, list[0]);
        Assert.Equal(list.Skip(1), seen.Skip(1));

        // A direct reflective call of UpdateSpawnList leaves m_lastSpawnList as the very list
        // passed in.
        AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList").Invoke(spawner, new object[] { list, DateTime.UtcNow, true });
        Assert.Same(list, spawner.m_lastSpawnList);
    }

    [Fact]
    public void MistlandsWispRangeAndMist()
    {
        Net(true, 1L);
        GameObject ball = Make("demister_ball");
        GameObject light = new("light", typeof(ParticleSystemForceField));
        light.transform.SetParent(ball.transform);
        light.GetComponent<ParticleSystemForceField>().endRange = 6f;
        light.AddComponent<Demister>();
        EngineHost.MakePrefab(ball);
        var wisp = new SE_Demister { m_ballPrefab = ball };
        wisp.Setup(_player);
        var instance = (GameObject)AccessTools.Field(typeof(SE_Demister), "m_ballInstance").GetValue(wisp);
        ParticleSystemForceField field = instance.GetComponentInChildren<Demister>().m_forceField;
        // The wisp's light range doubles from 6 to 12.
        Assert.Equal(12f, field.endRange);

        ParticleMist mist = Make("mist", typeof(ParticleSystem)).AddComponent<ParticleMist>();
        ParticleSystem particles = mist.GetComponent<ParticleSystem>();
        Set("Mistlands", "DisableMist", true);
        Host.Frame();
        // With mist disabled, the wisp range returns to 6, the mist's particles are cleared, and
        // both mist queries report none.
        Assert.Equal(6f, field.endRange);
        Assert.Equal(0, particles.particleCount);
        Assert.False(ParticleMist.IsInMist(Vector3.zero));
        Assert.False(ParticleMist.IsMistBlocked(Vector3.zero, Vector3.one));

        // A mist set to the Meadows biome is not suppressed: its particles come back and IsInMist
        // holds again.
        mist.m_biome = Heightmap.Biome.Meadows;
        Host.Frame();
        Assert.True(particles.particleCount > 0);
        Assert.True(ParticleMist.IsInMist(Vector3.zero));

        Set("Mistlands", "DisableMist", false);
        Host.Frame();
        // Turning mist back on restores 12, and leaving the world puts 6 back.
        Assert.Equal(12f, field.endRange);
        LeaveWorld();
        Assert.Equal(6f, field.endRange);
    }

    [Fact]
    public void PlayerChopDestroysStumpsInOneHit()
    {
        float Hit(string name, Character attacker, float chop = 10f, float blunt = 0f)
        {
            Destructible target = Make(name).AddComponent<Destructible>();
            target.m_health = 50f;
            target.RPC_Damage(0L, new HitData { m_damage = new HitData.DamageTypes { m_chop = chop, m_blunt = blunt }, m_attacker = attacker });
            // A destroyed target reads as false, so its health is reported as 0.
            return target ? target.m_health : 0f;
        }
        // Only a stump, hit with chop damage by the player while the option is on, is destroyed at
        // once. A tree, blunt damage, a creature attacker or the option off each take just the 10
        // points.
        Assert.Equal(0f, Hit("Beech_Stub(Clone)", _player));
        Assert.Equal(40f, Hit("Beech1(Clone)", _player));
        Assert.Equal(40f, Hit("Beech_Stub(Clone)", _player, chop: 0f, blunt: 10f));
        Assert.Equal(40f, Hit("Beech_Stub(Clone)", Make("Greyling").AddComponent<Character>()));
        Set("Woodcutting", "OneHitStumps", false);
        Assert.Equal(40f, Hit("Beech_Stub(Clone)", _player));
    }
}
