// Issue 10: farming and pickup (auto-plant, berry bushes, biomes, harvest, pickup range and blacklist) through the loaded plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;

namespace quadeto.Tests;

/// <summary>
/// Each test sets up a host ZNet and a local player looking straight down from its eye. It then
/// drives auto-planting, berry-bush pieces, the any-biome option, area harvesting, pickup range and
/// the pickup blacklist menu, and checks the effects on live objects, inventory and messages.
/// </summary>
public class FarmingTests : Fixture
{
    /// <summary>
    /// Objects alive before the test starts; Leftover treats everything not in this set as created
    /// by the test.
    /// </summary>
    readonly HashSet<GameObject> _before;
    readonly Player _player;
    readonly ItemDrop _seeds, _carrot;
    const string Sapling = "sapling_carrot";

    public FarmingTests()
    {
        // Taken first, before the constructor creates anything.
        _before = EngineHost.LiveObjects.ToHashSet();
        ZNet.Create(true, 1L);
        Player.m_localPlayer = _player = NewPlayer();
        _player.m_eye = new GameObject("eye").transform;
        // The eye looks straight down with forward as its up axis, so Aim puts it 3 m above a
        // point and the view ray falls on that point.
        _player.m_eye.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        _seeds = Item("CarrotSeeds", "CarrotSeeds", 100);
        _carrot = Item("Carrot", "Carrot", 100);
    }

    public override void Dispose()
    {
        // Releases every key these tests press, so nothing stays held for the next test.
        foreach (KeyCode key in new[] { KeyCode.LeftShift, KeyCode.F8, KeyCode.Escape }) EngineHost.SetKey(key, false);
        base.Dispose();
        // Singletons some tests create are cleared, so a later test does not pick them up.
        ObjectDB.instance = null;
        Hud.instance = null;
    }

    protected override bool Leftover(GameObject go) => !_before.Contains(go);

    static Player NewPlayer() => new GameObject("Player", typeof(ZNetView)).AddComponent<Player>();

    void Give(ItemDrop drop, int amount)
    {
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        _player.GetInventory().AddItem(item);
    }

    /// <summary>
    /// Spawns a clone of the prefab at (x, 0, 0), so x is its distance from the player at the
    /// origin.
    /// </summary>
    static ItemDrop Drop(ItemDrop prefab, float x) => Object.Instantiate(prefab.gameObject, new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<ItemDrop>();

    string LastMessage => _player.m_messages.LastOrDefault();

    // Flat Meadows ground at y 0, cultivated where |x|, |z| <= 1.5 (0.25 m points; a 3.2 m square).
    static Heightmap Field()
    {
        // The layer matters for terrain raycasts. The 64 m box sits with its top face at y 0.
        GameObject go = new GameObject("terrain", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider box = go.GetComponent<BoxCollider>();
        (box.size, box.center) = (new Vector3(64f, 1f, 64f), new Vector3(0f, -0.5f, 0f));
        Heightmap heightmap = go.AddComponent<Heightmap>();
        for (int x = -6; x <= 6; x++)
            for (int z = -6; z <= 6; z++) heightmap.PaintCultivated(new Vector3(x * 0.25f, 0f, z * 0.25f), 0.01f);
        return heightmap;
    }

    /// <summary>
    /// The eye stays 3 m up, so only x and z pick the aimed point.
    /// </summary>
    void Aim(float x, float z) => _player.m_eye.position = new Vector3(x, 3f, z);

    /// <summary>
    /// Each sapling costs one seed, needs cultivated ground, and keeps other plants 0.25 m away
    /// through its grow radius.
    /// </summary>
    Piece Seedling(string name, Heightmap.Biome biome = Heightmap.Biome.Meadows)
    {
        GameObject go = EngineHost.MakePrefab(new GameObject(name, typeof(SphereCollider)));
        go.GetComponent<SphereCollider>().radius = 0.1f;
        Piece piece = go.AddComponent<Piece>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = _seeds, m_amount = 1 } };
        piece.m_cultivatedGroundOnly = true;
        Plant plant = go.AddComponent<Plant>();
        plant.m_growRadius = 0.25f;
        plant.m_biome = biome;
        return piece;
    }

    /// <summary>
    /// Installed as the right-hand item and returned, so a test can read its durability after
    /// planting.
    /// </summary>
    ItemDrop.ItemData Cultivator() => _player.m_rightItem = new ItemDrop.ItemData
    {
        m_shared = new ItemDrop.ItemData.SharedData { m_name = "Cultivator", m_useDurability = true, m_useDurabilityDrain = 1f }
    };

    /// <summary>
    /// Only active clones of the named prefab count.
    /// </summary>
    static List<GameObject> Plants(string name) => EngineHost.LiveObjects.Where(g => g.name == name + "(Clone)" && g.activeInHierarchy).ToList();

    /// <summary>
    /// 5 by 5 points from -150 to 150 cm in 75 cm steps, 25 spots, listed x first then z, which is
    /// the order Spots sorts into.
    /// </summary>
    static readonly (int, int)[] Grid = (from x in Enumerable.Range(-2, 5) from z in Enumerable.Range(-2, 5) select (x * 75, z * 75)).ToArray();

    /// <summary>
    /// Positions are turned into whole centimetres and sorted, so float noise does not break
    /// comparison with Grid.
    /// </summary>
    static IEnumerable<(int, int)> Spots() => Plants(Sapling).Select(g => g.transform.position)
        .Select(p => ((int)Math.Round(p.x * 100), (int)Math.Round(p.z * 100))).OrderBy(p => p);

    bool ShiftClick(Piece piece)
    {
        _player.SetSelectedPiece(piece);
        Host.Frame();
        // Shift stays held after this call; Dispose releases it.
        EngineHost.SetKey(KeyCode.LeftShift, true);
        return _player.TryPlacePiece(piece);
    }

    /// <summary>
    /// Runs frames until a summary message starting with "Auto planting:" appears, or 300 frames
    /// pass.
    /// </summary>
    void RunBatch() { for (int i = 0; i < 300 && !LastMessage.StartsWith("Auto planting:"); i++) Host.Frame(); }

    [Fact]
    public void ShiftClickPlantsTheWholeCultivatedPlot()
    {
        Set("Farming", "ShiftAutoPlant", true);
        Field();
        Give(_seeds, 30);
        ItemDrop.ItemData tool = Cultivator();
        Aim(0f, 0f);
        Assert.True(ShiftClick(Seedling(Sapling)));
        Assert.Equal("Auto planting started. Switch plant or tool to cancel.", LastMessage);
        // Stamina is read after the first placement, and the test expects the batch not to spend
        // any more.
        float stamina = _player.m_stamina;
        RunBatch();
        Assert.Equal("Auto planting: 25 planted. No more valid spaces in this plot.", LastMessage);
        Assert.Equal(Grid, Spots());
        Assert.Equal((6, 76f, stamina), (_player.GetInventory().CountItems("CarrotSeeds"), tool.m_durability, _player.m_stamina));
    }

    // A grid neighbour exactly one spacing (1.1 m) from a plant just placed is allowed despite float rounding.
    [Fact]
    public void ShiftClickPlantsEverySpotOneSpacingApart()
    {
        Set("Farming", "ShiftAutoPlant", true);
        Heightmap row = Field();
        // A strip of cultivated points from x 12 to 14.5 at z 10, far from the main plot.
        for (int x = 0; x <= 10; x++) row.PaintCultivated(new Vector3(12f + x * 0.25f, 0f, 10f), 0.01f);
        Give(_seeds, 30);
        Cultivator();
        Piece sapling = Seedling(Sapling);
        // A grow radius of 0.5 gives the 1.1 m spacing: spots at 12.0, 13.1 and 14.2, while 15.3
        // lies past the strip's end.
        sapling.GetComponent<Plant>().m_growRadius = 0.5f;
        Aim(12f, 10f);
        Assert.True(ShiftClick(sapling));
        RunBatch();
        Assert.Equal("Auto planting: 3 planted. No more valid spaces in this plot.", LastMessage);
        Assert.Equal(new[] { (1200, 1000), (1310, 1000), (1420, 1000) }, Spots());
    }

    [Fact]
    public void ShiftClickKeepsLimitsPlotAndSpacing()
    {
        Set("Farming", "ShiftAutoPlantMaxPlants", 5);
        Heightmap heightmap = Field();
        Piece sapling = Seedling(Sapling), turnip = Seedling("sapling_turnip");
        Cultivator();
        Aim(0f, 0f);
        // With no seeds, the shift placement fails and no plant appears.
        Assert.False(ShiftClick(sapling));
        Assert.Equal(("Auto planting requires resources in your inventory.", 0), (LastMessage, Plants(Sapling).Count));

        Give(_seeds, 30);
        Assert.True(ShiftClick(sapling));
        RunBatch();
        Assert.Equal(("Auto planting: 5 planted. Inventory or tool limit reached.", 5), (LastMessage, Plants(Sapling).Count));

        // The turnip is aimed at bare ground with the cultivated rule off. It is expected to be
        // placed once by the normal path with no auto-planting message.
        Aim(-6f, -6f);
        turnip.m_cultivatedGroundOnly = false;
        int messages = _player.m_messages.Count;
        Assert.True(ShiftClick(turnip));
        Host.Frame(5);
        Assert.Single(Plants("sapling_turnip"));
        Assert.DoesNotContain(_player.m_messages.Skip(messages), m => m.StartsWith("Auto planting"));

        Plants(Sapling).ForEach(Object.DestroyImmediate);
        Aim(0f, 0f);
        Assert.True(ShiftClick(sapling));
        // Switching the selected plant during a batch is expected to cancel it after the one plant
        // placed so far.
        _player.SetSelectedPiece(turnip);
        Host.Frame();
        Assert.Equal(("Auto planting: 1 planted. Cancelled.", 1), (LastMessage, Plants(Sapling).Count));

        Set("Farming", "ShiftAutoPlantMaxPlants", 1000);
        Plants(Sapling).ForEach(Object.DestroyImmediate);
        // A strip from x 3 to 3.5, with a gap past the plot's edge at 1.5, stays unplanted in the
        // expected spots.
        for (int x = 12; x <= 14; x++) heightmap.PaintCultivated(new Vector3(x * 0.25f, 0f, 0f), 0.01f);
        // An existing plant at (0.75, 0.75) blocks that grid spot, so 24 are expected instead of
        // 25.
        GameObject old = new GameObject("old_plant", typeof(SphereCollider));
        old.transform.position = new Vector3(0.75f, 0f, 0.75f);
        old.AddComponent<Plant>().m_growRadius = 0.25f;
        Assert.True(ShiftClick(sapling));
        RunBatch();
        Assert.Equal("Auto planting: 24 planted. No more valid spaces in this plot.", LastMessage);
        Assert.Equal(Grid.Where(p => p != (75, 75)), Spots());
    }

    [Fact]
    public void BerryBushesBecomeCultivatorPieces()
    {
        Set("Farming", "PlantBerryBushes", true);
        GameObject cultivator = EngineHost.MakePrefab(new GameObject("Cultivator"));
        PieceTable table = new GameObject("CultivatorPieces").AddComponent<PieceTable>();
        cultivator.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        db.m_items.Add(cultivator);

        ItemDrop raspberry = Item("Raspberry", "$item_raspberries", 100), blueberries = Item("Blueberries", "$item_blueberries", 100);
        GameObject sceneObject = new GameObject("ZNetScene");
        // The scene object starts inactive so its prefab list can be filled before the ZNetScene
        // component runs its startup on SetActive(true).
        sceneObject.SetActive(false);
        ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
        // Bush01 has no Pickable, so it is expected to be left out of the registered bushes.
        foreach (var (name, fruit) in new[] { ("RaspberryBush", raspberry), ("BlueberryBush", blueberries), ("Bush01", null) })
        {
            scene.m_prefabs.Add(EngineHost.MakePrefab(new GameObject(name)));
            if (fruit == null) continue;
            Pickable pickable = scene.m_prefabs.Last().AddComponent<Pickable>();
            (pickable.m_itemPrefab, pickable.m_respawnTimeMinutes) = (fruit.gameObject, 300f);
        }
        scene.m_prefabs.AddRange(new[] { raspberry.gameObject, blueberries.gameObject });
        string log = Host.Log(() => sceneObject.SetActive(true));

        Assert.Contains("Plantable berry bushes registered: RaspberryBush, BlueberryBush", log);
        var pieces = new[] { ("RaspberryBush", raspberry), ("BlueberryBush", blueberries) }.Select(b =>
        {
            Piece piece = scene.GetPrefab("quadeto_plant_" + b.Item1).GetComponent<Piece>();
            Piece.Requirement cost = piece.m_resources.Single();
            // Each new piece costs 5 of its fruit, gives no refund, needs cultivated ground and
            // starts enabled.
            Assert.Equal((b.Item2, 5, false, true), (cost.m_resItem, cost.m_amount, cost.m_recover, piece.m_cultivatedGroundOnly && piece.m_enabled));
            Assert.Equal("quadeto.PlantableBerryPrefabs", piece.transform.parent.name);
            return piece;
        }).ToList();
        Assert.Equal(pieces.Select(p => p.gameObject), table.m_pieces);

        // Running the database copy again must add nothing: 3 bushes, 2 fruits and 2 new pieces
        // make 7 prefabs, and the table still holds 2.
        db.CopyOtherDB(db);
        Assert.Equal((7, 2), (scene.m_prefabs.Count, table.m_pieces.Count));
        // Turning the option off is expected to disable the registered pieces.
        Set("Farming", "PlantBerryBushes", false);
        Assert.All(pieces, p => Assert.False(p.m_enabled));
    }

    [Fact]
    public void AnyBiomeLetsPlantsGrowAndPlaceOutsideTheirBiome()
    {
        Field();
        Plant crop = new GameObject("Barley_crop").AddComponent<Plant>();
        crop.m_biome = Heightmap.Biome.Plains;
        Piece barley = Seedling("sapling_barley", Heightmap.Biome.Plains);
        Piece stone = EngineHost.MakePrefab(new GameObject("plains_stone")).AddComponent<Piece>();
        // Barley is a plant limited to Plains, while the stone piece is a Plains-only piece with
        // no Plant.
        barley.m_onlyInBiome = stone.m_onlyInBiome = Heightmap.Biome.Plains;
        Aim(0.5f, 0.5f);
        Player.PlacementStatus Ghost(Piece piece) { _player.SetSelectedPiece(piece); Host.Frame(); return _player.GetPlacementStatus(); }
        // On Meadows ground the option is expected to let both the plant's health status and the
        // barley placement pass, while the non-plant piece stays WrongBiome either way.
        foreach (bool anyBiome in new[] { false, true })
        {
            Set("Farming", "AllowPlantingInAnyBiome", anyBiome);
            crop.UpdateHealth(11.0);
            Assert.Equal(anyBiome ? Plant.Status.Healthy : Plant.Status.WrongBiome, crop.GetStatus());
            Assert.Equal(anyBiome ? Player.PlacementStatus.Valid : Player.PlacementStatus.WrongBiome, Ghost(barley));
            Assert.Equal(Player.PlacementStatus.WrongBiome, Ghost(stone));
        }
    }

    Pickable Crop(float x)
    {
        GameObject go = new GameObject("Carrot_crop", typeof(SphereCollider));
        go.transform.position = new Vector3(x, 0f, 0f);
        Pickable crop = go.AddComponent<Pickable>();
        crop.m_harvestable = true;
        crop.m_itemPrefab = _carrot.gameObject;
        return crop;
    }

    /// <summary>
    /// A crop counts as picked once it can no longer be picked.
    /// </summary>
    static bool[] Picked(params Pickable[] crops) => crops.Select(c => !c.CanBePicked()).ToArray();

    [Fact]
    public void ShiftHarvestPicksRipeCropsWithinTheRadius()
    {
        Set("Farming", "ShiftHarvestRadius", 3f);
        // With a radius of 3, the crops at 0 and 2 are picked and the one at 5 is not.
        Pickable a = Crop(0f), b = Crop(2f), c = Crop(5f);
        EngineHost.SetKey(KeyCode.LeftShift, true);
        Assert.True(a.Interact(_player, false, false));
        Assert.Equal(new[] { true, true, false }, Picked(a, b, c));
        Assert.Equal(2, _player.GetInventory().CountItems("Carrot"));

        // The radius is measured from the clicked crop at 20, far from the player, so the crop at
        // 21 is picked. The warded crop at 22 and the unripe one at 18 are not.
        Pickable d = Crop(20f), warded = Crop(22f), bush = Crop(18f), ripe = Crop(21f);
        PrivateArea ward = new GameObject("ward").AddComponent<PrivateArea>();
        ward.transform.position = warded.transform.position;
        ward.m_radius = 0.5f;
        bush.m_harvestable = false;
        d.Interact(_player, false, false);
        Assert.Equal(new[] { true, true, false, false }, Picked(d, ripe, warded, bush));

        Pickable e = Crop(40f), f = Crop(42f), g = Crop(60f), h = Crop(62f);
        // An interaction by another player harvests only its own crop. Without Shift, the local
        // player also harvests only the clicked crop.
        e.Interact(NewPlayer(), false, false);
        EngineHost.SetKey(KeyCode.LeftShift, false);
        g.Interact(_player, false, false);
        Assert.Equal(new[] { true, false, true, false }, Picked(e, f, g, h));
    }

    [Fact]
    public void AutoPickupRangeIsMultipliedForTheLocalPlayerOnly()
    {
        Set("Items", "AutoPickupRangeMultiplier", 2f);
        ItemDrop stone = Item("Stone", "Stone", 100), near = Drop(stone, 3f);
        Host.Frame();
        // The stone 3 m away is picked up in one frame, so the destroyed drop tests false.
        Assert.False(near);
        // The field reads 2 for both players, so the local player's wider reach does not show up
        // in m_autoPickupRange.
        Assert.Equal((1, 2f), (_player.GetInventory().CountItems("Stone"), _player.m_autoPickupRange));

        Player other = NewPlayer();
        other.transform.position = new Vector3(30f, 0f, 0f);
        ItemDrop far = Drop(stone, 33f);
        // Runs the other player's private AutoPickup directly. The drop 3 m from it stays, so that
        // player's reach is not widened.
        EngineHost.Call(other, "AutoPickup", 0.02f);
        Assert.True(far);
        Assert.Equal((0, 2f), (other.GetInventory().CountItems("Stone"), other.m_autoPickupRange));
    }

    /// <summary>
    /// Reads a private static field of the menu through reflection.
    /// </summary>
    static T Menu<T>(string field) => (T)AccessTools.Field(typeof(PickupBlacklistMenu), field).GetValue(null);

    /// <summary>
    /// The filter drops rows that Unity has already destroyed.
    /// </summary>
    static List<GameObject> Rows() => Menu<Transform>("_rows").Cast<Transform>().Select(t => t.gameObject).Where(g => g).ToList();

    /// <summary>
    /// The last text in a row, inactive ones included, holds the display name.
    /// </summary>
    static string RowName(GameObject row) => row.GetComponentsInChildren<TMP_Text>(true).Last().text;

    static void Click(string name) => Rows().First(r => RowName(r) == name).GetComponent<Button>().onClick.Invoke();


    [Fact]
    public void PickupBlacklistMenuMarksItemsTheLocalPlayerLeaves()
    {
        Set("Items", "AllowPersonalPickupBlacklist", true);
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        new GameObject("Menu").AddComponent<global::Menu>();
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var names = new Dictionary<string, string> { ["Wood"] = "Madeira", ["Stone"] = "Pedra", ["Resin"] = "Resina" };
        // 3 named items plus 34 more make 37, which at 18 rows a page gives 3 pages.
        for (int i = 0; i < 34; i++) names["Item" + i] = "Zz " + i;
        foreach (var kv in names) db.m_items.Add(Item(kv.Key, kv.Value).gameObject);

        Host.Press(KeyCode.F8);
        Assert.True(PickupBlacklistMenu.IsOpen && GameObject.Find("quadeto.PickupBlacklist") && TextInput.IsVisible());
        // While the menu is open the player takes no game input and the cursor is unlocked.
        Assert.False((bool)EngineHost.Call(_player, "TakeInput"));
        Assert.Equal(CursorLockMode.None, ZCursor.LockState);
        Assert.Equal((18, "1/3"), (Rows().Count, Menu<TMP_Text>("_pageText").text));

        Click("Pedra");
        // Blocked items sort first, so Pedra moves to the top row.
        Assert.Equal("Game auto pickup: ON  •  1 blocked items  •  Changes are saved per character", Menu<TMP_Text>("_status").text);
        Assert.Equal("Pedra", RowName(Rows()[0]));
        Click("Madeira");
        // The blacklist is stored under the player's custom data as prefab names, one per line,
        // not display names.
        Assert.Equal("Stone\nWood", _player.m_customData["quadeto.autopickup.blacklist.v1"]);
        Menu<TMP_InputField>("_search").text = "Resi";
        Assert.Equal(new[] { "Resina" }, Rows().Select(RowName));
        Menu<TMP_InputField>("_search").text = "item33";
        // Search matches display names and also prefab names regardless of case, since "item33"
        // finds "Zz 33".
        Assert.Equal(new[] { "Zz 33" }, Rows().Select(RowName));

        // Escape closes the menu without also opening the game menu, and player input comes back.
        Host.Press(KeyCode.Escape);
        Assert.False(PickupBlacklistMenu.IsOpen || global::Menu.IsVisible());
        Assert.True((bool)EngineHost.Call(_player, "TakeInput"));

        // Blocked Wood and Stone are left on the ground, while Resin is picked up and counted by
        // its display name.
        ItemDrop[] drops = new[] { "Wood", "Stone", "Resin" }.Select(n => Drop(db.GetItemPrefab(n).GetComponent<ItemDrop>(), 1f)).ToArray();
        Host.Frame();
        Assert.Equal((true, true, false, 1), ((bool)drops[0], (bool)drops[1], (bool)drops[2], _player.GetInventory().CountItems("Resina")));

        Host.Press(KeyCode.F8);
        Assert.True(PickupBlacklistMenu.IsOpen);
        Host.Press(KeyCode.F8);
        Assert.False(PickupBlacklistMenu.IsOpen);
        Host.Press(KeyCode.F8);
        // Destroying the network object is expected to close a menu that is still open.
        Object.DestroyImmediate(ZNet.instance.gameObject);
        Assert.False(PickupBlacklistMenu.IsOpen);

        Player other = NewPlayer();
        other.m_customData["quadeto.autopickup.blacklist.v1"] = "Resin";
        Player.m_localPlayer = other;
        // After a change of local player, Update reloads the list from the new player's custom
        // data.
        PickupBlacklist.Update();
        Assert.Equal((1, true, false), (PickupBlacklist.Count, PickupBlacklist.IsBlocked("Resin"), PickupBlacklist.IsBlocked("Wood")));
    }
}
