// Issue 9: building and terrain (AreaRepair, RoofReplacement, DynamicFlattenRadius, UnlimitedFlattening, UnlimitedBuildHeight), through the loaded plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace quadeto.Tests;

/// <summary>
/// Each test runs against the one local Player the constructor installs as Player.m_localPlayer.
/// Tests that need a second player create their own, and the repair and flattening tests expect the
/// plug-in's extensions to act only for the local one.
/// </summary>
public class BuildingTests : Fixture
{
    readonly Player _player;

    public BuildingTests()
    {
        _player = Track(new GameObject("Player")).AddComponent<Player>();
        Player.m_localPlayer = _player;
    }

    /// <summary>
    /// Roof and the Ctrl-wheel test leave Left Control down. Keys are set through a static
    /// EngineHost call, so it is released here before the base cleanup and the closing frame.
    /// </summary>
    public override void Dispose()
    {
        EngineHost.SetKey(KeyCode.LeftControl, false);
        base.Dispose();
        Host.Frame();
    }

    /// <summary>
    /// Root objects whose name ends in (Clone) are the ones PlacePiece creates. Place adds each
    /// clone it finds to _objects.
    /// </summary>
    protected override bool Leftover(GameObject go) => go.name.EndsWith("(Clone)") && go.transform.parent == null;

    /// <summary>
    /// Null when no message has been shown yet.
    /// </summary>
    string LastMessage => _player.m_messages.LastOrDefault();

    /// <summary>
    /// Builds a wall at (x, 0, 0) with a 0.1 m sphere collider on layer 9 and a WearNTear. A
    /// damaged wall starts at 40 health, and the repair tests read 100 for a repaired one.
    /// </summary>
    Piece Wall(float x, bool damaged)
    {
        GameObject go = Track(new GameObject("wood_wall", typeof(SphereCollider)) { layer = 9 });
        go.GetComponent<SphereCollider>().radius = 0.1f;
        go.transform.position = new Vector3(x, 0f, 0f);
        Piece piece = go.AddComponent<Piece>();
        WearNTear wear = go.AddComponent<WearNTear>();
        if (damaged) wear.m_currentHealth = 40f;
        return piece;
    }

    static float Health(Piece piece) => piece.GetComponent<WearNTear>().m_currentHealth;

    [Fact]
    public void RepairAlsoRepairsDamagedPiecesWithinTheRadius()
    {
        // The hovered p0 is at x 0 with a 3 m radius. p1 at 2 m is damaged and in range, p2 at 2.5
        // m is in range but already whole, and p3 at 5 m is out of range. Only p1 gets the place
        // effect and is counted in the message's 1, so neither the hovered piece nor whole pieces
        // count.
        Set("Building", "RepairRadius", 3f);
        Piece p0 = Wall(0f, true), p1 = Wall(2f, true), p2 = Wall(2.5f, false), p3 = Wall(5f, true);
        _player.m_hovering = p0.gameObject;
        _player.Repair(null, null);
        Assert.Equal((100f, 100f, 100f, 40f), (Health(p0), Health(p1), Health(p2), Health(p3)));
        Assert.Equal(new[] { p1.transform.position }, p1.m_placeEffect.m_createdAt);
        Assert.Empty(p2.m_placeEffect.m_createdAt.Concat(p3.m_placeEffect.m_createdAt).Concat(p0.m_placeEffect.m_createdAt));
        Assert.Equal("Estruturas próximas reparadas: 1", LastMessage);

        // Nothing left to repair nearby: no message.
        int said = _player.m_messages.Count;
        _player.Repair(null, null);
        Assert.Equal(said, _player.m_messages.Count);
    }

    [Fact]
    public void RepairKeepsTheGameRuleForRadiusZeroAnotherPlayerOrAWardedClick()
    {
        // Radius 0 keeps the game's own repair: only the hovered p0 is healed and p1 stays at 40.
        Set("Building", "RepairRadius", 0f);
        Piece p0 = Wall(0f, true), p1 = Wall(2f, true);
        _player.m_hovering = p0.gameObject;
        _player.Repair(null, null);
        Assert.Equal((100f, 40f), (Health(p0), Health(p1)));

        Set("Building", "RepairRadius", 3f);
        // With a 3 m radius, a Player other than Player.m_localPlayer repairing the same spot
        // still leaves p1 at 40.
        Player other = Track(new GameObject("Other")).AddComponent<Player>();
        other.m_hovering = p0.gameObject;
        other.Repair(null, null);
        Assert.Equal(40f, Health(p1));

        // The ward at x -3 with radius 4 reaches to x 1, so it covers the hovered p0 but not p1 at
        // x 2. p1 staying at 40 shows that a warded click stops the whole area repair, and none of
        // the three attempts shows a message.
        PrivateArea ward = Track(new GameObject("guard_stone")).AddComponent<PrivateArea>();
        ward.transform.position = new Vector3(-3f, 0f, 0f);
        ward.m_radius = 4f;
        _player.Repair(null, null);
        Assert.Equal(40f, Health(p1));
        Assert.Empty(_player.m_messages);
    }

    // Roofs: items, prefabs, and three joined wood_roof pieces (turned 180°), one far away and a wall beside them.
    ItemDrop _wood, _log;
    Piece _woodRoof, _darkRoof;
    List<Piece> _roofs;
    Piece _farRoof, _roofWall;
    /// <summary>
    /// Rotation used for every placed roof piece; the replacement test checks that the new pieces
    /// keep it.
    /// </summary>
    static readonly Quaternion Turn = Quaternion.Euler(0f, 180f, 0f);

    /// <summary>
    /// Makes a prefab with children tagged snappoint at the given local x offsets, costing two of
    /// one item that is recovered on removal. Turn flips the offsets' sign. The wood_roof pieces at
    /// 0, 2 and 4 have snaps at ±1 around them, so neighbours share the points 1 and 3. The one at
    /// 20 shares none, and the wall at -2 with offset -1 puts its snap at -1, on the first roof's.
    /// </summary>
    Piece RoofPrefab(string name, ItemDrop cost, params float[] snaps)
    {
        GameObject go = EngineHost.MakePrefab(Track(new GameObject(name, typeof(ZNetView), typeof(WearNTear))));
        foreach (float x in snaps)
        {
            GameObject snap = new GameObject("snap") { tag = "snappoint" };
            snap.transform.SetParent(go.transform, false);
            snap.transform.localPosition = new Vector3(x, 0f, 0f);
        }
        Piece piece = go.AddComponent<Piece>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = cost, m_amount = 2, m_recover = true } };
        return piece;
    }

    /// <summary>
    /// Places through the player's own PlacePiece, then returns the newest live clone of that
    /// prefab, found by name.
    /// </summary>
    Piece Place(Piece prefab, float x)
    {
        _player.PlacePiece(prefab, new Vector3(x, 0f, 0f), Turn, false, false);
        GameObject go = EngineHost.LiveObjects.Last(g => g.name == prefab.name + "(Clone)");
        _objects.Add(go);
        return go.GetComponent<Piece>();
    }

    /// <summary>
    /// Sets up the roof tests: the given number of round logs in the inventory, the first roof
    /// hovered and Ctrl held. ObjectDB.instance and ZNetScene.instance are replaced by new ones
    /// listing the two items and the two roof prefabs. The old instances are put back through
    /// _restore.
    /// </summary>
    void Roof(int logs)
    {
        Set("Building", "CtrlClickReplaceConnectedRoofs", true);
        _wood = Item("Wood", "$item_wood");
        _log = Item("RoundLog", "$item_roundlog");
        ObjectDB oldDb = ObjectDB.instance;
        ZNetScene oldScene = ZNetScene.instance;
        _restore.Add(() => (ObjectDB.instance, ZNetScene.instance) = (oldDb, oldScene));
        ObjectDB db = Track(new GameObject("ObjectDB")).AddComponent<ObjectDB>();
        db.m_items.AddRange(new[] { _wood.gameObject, _log.gameObject });
        _woodRoof = RoofPrefab("wood_roof", _wood, -1f, 1f);
        _darkRoof = RoofPrefab("darkwood_roof", _log, -1f, 1f);
        Track(new GameObject("ZNetScene")).AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { _woodRoof.gameObject, _darkRoof.gameObject });
        _roofs = new List<Piece> { Place(_woodRoof, 0f), Place(_woodRoof, 2f), Place(_woodRoof, 4f) };
        _farRoof = Place(_woodRoof, 20f);
        _roofWall = Place(RoofPrefab("wood_wall", _wood, -1f), -2f);
        ItemDrop.ItemData item = _log.m_itemData.Clone();
        item.m_stack = logs;
        _player.GetInventory().AddItem(item);
        _player.m_hovering = _roofs[0].gameObject;
        EngineHost.SetKey(KeyCode.LeftControl, true);
    }

    static List<GameObject> Live(string name) => EngineHost.LiveObjects.Where(g => g.name == name + "(Clone)").ToList();

    [Fact]
    public void CtrlPlacingARoofPieceReplacesTheConnectedRoof()
    {
        Roof(10);
        // With Ctrl the call returns false and the dark roof appears in place of the three joined
        // pieces. Three pieces at two logs each cost 6 of the 10 logs, leaving 4, and each removed
        // wood_roof returns its 2 wood, 6 in all. The far roof and the wall survive.
        Assert.False(_player.TryPlacePiece(_darkRoof));
        List<GameObject> dark = Live("darkwood_roof");
        Assert.Equal(new[] { 0f, 2f, 4f }, dark.Select(g => g.transform.position.x).OrderBy(x => x));
        Assert.All(dark, g => Assert.True(Quaternion.Angle(g.transform.rotation, Turn) < 0.01f));
        Assert.All(_roofs, r => Assert.False(r));
        Assert.True(_farRoof && _roofWall);
        Assert.Equal(4, _player.GetInventory().CountItems("$item_roundlog"));
        Assert.Equal(6, _player.GetInventory().CountItems("$item_wood"));
        Assert.Equal("Replaced 3 connected roof pieces.", LastMessage);
    }

    [Fact]
    public void RoofReplacementRefusesWithoutChangingAnything()
    {
        Roof(4);
        // Four logs are 2 short of the 6 needed, and the refusal names that shortfall. The later
        // refusals cover a roof shape with no equivalent piece, the roof's current material, and a
        // hovered piece that is not a roof.
        Assert.False(_player.TryPlacePiece(_darkRoof));
        Assert.Equal("Material Insuficiente.\n\n2 de $item_roundlog", LastMessage);

        Assert.False(_player.TryPlacePiece(RoofPrefab("grausten_roof_45", _log)));
        Assert.Equal("No equivalent roof piece exists for this shape.", LastMessage);

        Assert.False(_player.TryPlacePiece(_woodRoof));
        Assert.Equal("This connected roof already uses the selected material.", LastMessage);

        _player.m_hovering = _roofWall.gameObject;
        Assert.False(_player.TryPlacePiece(_darkRoof));
        Assert.Equal("Mire em uma telha compatível.", LastMessage);

        // None of the refusals placed, removed or charged anything.
        Assert.Empty(Live("darkwood_roof"));
        Assert.All(_roofs, r => Assert.True(r));
        Assert.Equal((4, 0), (_player.GetInventory().CountItems("$item_roundlog"), _player.GetInventory().CountItems("$item_wood")));

        // Without Ctrl the game's own placement runs at the ghost.
        EngineHost.SetKey(KeyCode.LeftControl, false);
        GameObject ghost = Track(new GameObject("ghost"));
        ghost.transform.position = new Vector3(0f, 0f, 9f);
        // The private ghost and placement status are set through Traverse so the game's placement
        // can go ahead at the ghost's position, (0, 0, 9).
        Traverse.Create(_player).Field("m_placementGhost").SetValue(ghost);
        Traverse.Create(_player).Field("m_placementStatus").SetValue(Player.PlacementStatus.Valid);
        Assert.True(_player.TryPlacePiece(_darkRoof));
        Assert.Equal(new Vector3(0f, 0f, 9f), Assert.Single(Live("darkwood_roof")).transform.position);
        Assert.All(_roofs, r => Assert.True(r));
    }

    Heightmap Ground()
    {
        Heightmap heightmap = Track(new GameObject("Heightmap")).AddComponent<Heightmap>();
        return heightmap;
    }

    /// <summary>
    /// Makes a terrain tool prefab whose TerrainOp settings are filled by the callback, with an
    /// inactive child holding a CircleProjector. The Ctrl-wheel test reads that circle's radius on
    /// the ghost with includeInactive.
    /// </summary>
    Piece TerrainTool(string name, Action<TerrainOp.Settings> settings)
    {
        GameObject go = EngineHost.MakePrefab(Track(new GameObject(name)));
        Piece piece = go.AddComponent<Piece>();
        settings(go.AddComponent<TerrainOp>().m_settings);
        GameObject circle = new GameObject("circle");
        circle.AddComponent<CircleProjector>();
        circle.SetActive(false);
        circle.transform.SetParent(go.transform, false);
        return piece;
    }

    [Fact]
    public void CtrlWheelResizesTheCultivateRadiusForOnePlacement()
    {
        // The invariant culture keeps the decimal point in "Raio de cultivo: 2.5 m". The caller's
        // culture is restored afterwards.
        CultureInfo culture = CultureInfo.CurrentCulture;
        _restore.Add(() => CultureInfo.CurrentCulture = culture);
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Set("Terrain", "DynamicFlattenRadius", true);
        Set("Terrain", "MaximumFlattenRadius", 10f);
        Heightmap ground = Ground();
        Piece cultivate = TerrainTool("cultivate", s => { s.m_paintCleared = true; s.m_paintRadius = 2f; });
        _player.SetSelectedPiece(cultivate);
        Host.Frame(2);
        GameObject ghost = Traverse.Create(_player).Field("m_placementGhost").GetValue<GameObject>();
        float GhostRadius() => ghost.GetComponent<TerrainOp>().m_settings.m_paintRadius;
        float Circle() => ghost.GetComponentsInChildren<CircleProjector>(true).Single().m_radius;
        void Notch(float scroll) { EngineHost.SetScroll(scroll); Host.Frame(); }

        // Without Ctrl the wheel leaves the radius at 2. With Ctrl, one notch of 1.2 raises both
        // the ghost's paint radius and its circle by 0.5, to 2.5.
        Notch(1.2f);
        Assert.Equal(2f, GhostRadius());
        EngineHost.SetKey(KeyCode.LeftControl, true);
        Notch(1.2f);
        Assert.Equal((2.5f, 2.5f), (GhostRadius(), Circle()));
        Assert.Equal("Raio de cultivo: 2.5 m", LastMessage);

        // Twenty more notches would reach 12.5 but stop at MaximumFlattenRadius 10, where a
        // further notch shows no message. Twenty notches down then end at 2 m, not 0.
        for (int i = 0; i < 20; i++) Notch(1.2f);
        int said = _player.m_messages.Count;
        Notch(1.2f);
        Assert.Equal((10f, said), (GhostRadius(), _player.m_messages.Count));
        for (int i = 0; i < 20; i++) Notch(-1.2f);
        Assert.Equal(2f, GhostRadius());
        Assert.Equal("Raio de cultivo: 2.0 m", LastMessage);

        // Two notches give 3 m. The placement at the origin cultivates 2.8 m out but not 3.2 m,
        // while the prefab's own radius stays at 2.
        Notch(1.2f);
        Notch(1.2f);
        _player.PlacePiece(cultivate, Vector3.zero, Quaternion.identity, false, false);
        Assert.True(ground.IsCultivated(new Vector3(2.8f, 0f, 0f)));
        Assert.False(ground.IsCultivated(new Vector3(3.2f, 0f, 0f)));
        Assert.Equal(2f, cultivate.GetComponent<TerrainOp>().m_settings.m_paintRadius);
    }

    [Fact]
    public void UnlimitedFlatteningLiftsTheEightMetreLimitForTheLocalPlayerOnly()
    {
        Heightmap ground = Ground();
        Piece road = TerrainTool("mud_road", s => { s.m_level = true; s.m_levelRadius = 1f; });
        Piece paved = TerrainTool("paved_road", s => { s.m_level = true; s.m_levelRadius = 1f; });
        Player other = Track(new GameObject("Other")).AddComponent<Player>();
        Vector3 raised = new Vector3(0f, 12f, 0f);
        // Places the tool 12 m above the origin and returns the ground height there afterwards.
        float Level(Player by, Piece piece) { by.PlacePiece(piece, raised, Quaternion.identity, false, false); return ground.GetHeight(Vector3.zero); }

        // With the option off, flattening toward 12 stops at 8. With it on, only the local
        // player's mud_road reaches 12, while another player and paved_road still stop at 8. The
        // later 8 after a 12 shows each call sets the height anew. A direct LevelTerrain toward
        // -12 stops at -8.
        Set("Terrain", "UnlimitedFlattening", false);
        Assert.Equal(8f, Level(_player, road));
        Set("Terrain", "UnlimitedFlattening", true);
        Assert.Equal(12f, Level(_player, road));
        Assert.Equal(8f, Level(other, road));
        Assert.Equal(8f, Level(_player, paved));
        Assert.Equal(12f, Level(_player, road));
        ground.LevelTerrain(Vector3.zero, 1f, -12f);
        Assert.Equal(-8f, ground.GetHeight(Vector3.zero));
    }

    [Fact]
    public void UnlimitedBuildHeightKeepsATallColumnStanding()
    {
        // Stacks nine poles 2 m apart from y 0 to 16, with a beam at (2, 2, 0) beside the second,
        // then runs one support update.
        List<WearNTear> Column(bool unlimited)
        {
            Set("Building", "UnlimitedBuildHeight", unlimited);
            var wears = new List<WearNTear>();
            for (int i = 0; i <= 8; i++)
            {
                GameObject go = Track(new GameObject("wood_pole"));
                go.transform.position = new Vector3(0f, 2f * i, 0f);
                wears.Add(go.AddComponent<WearNTear>());
            }
            GameObject side = Track(new GameObject("wood_beam"));
            side.transform.position = new Vector3(2f, 2f, 0f);
            wears.Add(side.AddComponent<WearNTear>());
            WearNTear.UpdateSupport();
            return wears;
        }

        List<WearNTear> limited = Column(false);
        // With the limit, the two top poles at 14 and 16 m are destroyed and the beam is left at
        // 65 support. The bool cast is Unity's check for a destroyed object.
        Assert.Equal(new[] { true, true, true, true, true, true, true, false, false, true }, limited.Select(w => (bool)w));
        Assert.Equal(65f, limited[9].GetSupport());
        // The survivors are destroyed so the second column does not share positions with the
        // first.
        foreach (WearNTear w in limited) if (w) Object.DestroyImmediate(w.gameObject);

        List<WearNTear> unlimited = Column(true);
        Assert.All(unlimited, w => Assert.True(w));
        // Without the limit every piece stands, with the top pole at 100 support and the beam at
        // 80.
        Assert.Equal((100f, 80f), (unlimited[8].GetSupport(), unlimited[9].GetSupport()));
    }
}
