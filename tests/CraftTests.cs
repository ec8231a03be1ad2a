// Issue 8: building and crafting with resources from nearby chests (CraftFromContainers, RequirementResourcePull), through the loaded plug-in.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace quadeto.Tests;

/// <summary>
/// Each test sets up a host ZNet, a local player and the Wood and Stone items, then chests along
/// the x axis with the player at the origin, so a chest's x is its distance. Tests then place a
/// piece, run crafting or click a requirement row, and check where Wood moved between the player's
/// inventory and the chests.
/// </summary>
public class CraftTests : Fixture
{
    readonly ZNet _net;
    readonly Player _player;
    readonly ItemDrop _wood, _stone;
    /// <summary>
    /// Created on the first Place call and reused, only moved back into position, by later
    /// placements in the same test.
    /// </summary>
    GameObject _ground;

    public CraftTests()
    {
        _net = Track(ZNet.Create(true, 1L).gameObject).GetComponent<ZNet>();
        _player = Track(new GameObject("Player", typeof(ZNetView))).AddComponent<Player>();
        // The game reads the static Player.m_localPlayer for the local player, so this player has
        // to be set there for plug-in code that looks it up to find it.
        Player.m_localPlayer = _player;
        _wood = Item("Wood");
        _stone = Item("Stone");
    }

    public override void Dispose()
    {
        // Releases the mouse button and Ctrl, which tests hold down, so no pressed input is left
        // over for the next test.
        EngineHost.SetMouseButton(0, false);
        EngineHost.SetKey(KeyCode.LeftControl, false);
        base.Dispose();
        // Cleared after base disposal and followed by one more frame, so no InventoryGui singleton
        // outlives the test.
        InventoryGui.instance = null;
        Host.Frame();
    }

    /// <summary>
    /// Wall clones spawned by placement are not created through Track, so this override names them
    /// for the fixture's leftover check.
    /// </summary>
    protected override bool Leftover(GameObject go) => go.name == "piece_wall(Clone)";

    static void Give(Inventory inventory, ItemDrop drop, int amount)
    {
        // Works on a clone, so setting m_stack does not touch the prefab's item data; an amount of
        // zero or less adds nothing.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        if (amount > 0) inventory.AddItem(item);
    }

    Container Chest(float x, params (ItemDrop item, int amount)[] items)
    {
        // The BoxCollider gives the chest a collider, and the name is that of the wooden chest
        // piece.
        GameObject go = Track(new GameObject("piece_chest_wood", typeof(BoxCollider)));
        go.transform.position = new Vector3(x, 0f, 0f);
        Container chest = go.AddComponent<Container>();
        foreach (var (item, amount) in items) Give(chest.GetInventory(), item, amount);
        return chest;
    }

    /// <summary>
    /// Only the item and amount are set on each requirement; every other field keeps its default.
    /// </summary>
    static Piece.Requirement[] Cost(params (ItemDrop item, int amount)[] cost) =>
        cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount }).ToArray();

    Piece MakePiece(params (ItemDrop item, int amount)[] cost)
    {
        // Built on a prefab, so each placement spawns a "piece_wall(Clone)" instance, which Placed
        // counts.
        Piece piece = EngineHost.MakePrefab(Track(new GameObject("piece_wall"))).AddComponent<Piece>();
        piece.m_resources = Cost(cost);
        return piece;
    }

    static int Wood(Inventory inventory) => inventory.CountItems("Wood");
    /// <summary>
    /// Only active clones count, so a clone that was spawned and then deactivated is not counted as
    /// placed.
    /// </summary>
    static int Placed() => EngineHost.LiveObjects.Count(g => g.name == "piece_wall(Clone)" && g.activeInHierarchy);
    /// <summary>
    /// Null when the player has been shown no message yet.
    /// </summary>
    string LastMessage => _player.m_messages.LastOrDefault();

    void Place(Piece piece)
    {
        _ground ??= Track(new GameObject("ground", typeof(BoxCollider)));
        // A default BoxCollider is 1 m on each side, so at z 4 its near face is at z 3.5, where
        // the first build test expects the wall to land.
        _ground.transform.position = new Vector3(0f, 0f, 4f);
        _player.SetSelectedPiece(piece);
        // Select, press and release happen on three separate frames, because the game reads the
        // selected piece and the mouse state once per frame.
        Host.Frame();
        EngineHost.SetMouseButton(0, true);
        Host.Frame();
        EngineHost.SetMouseButton(0, false);
        Host.Frame();
    }

    InventoryGui Gui(params (ItemDrop item, int amount)[] cost)
    {
        InventoryGui gui = Track(new GameObject("InventoryGui")).AddComponent<InventoryGui>();
        // Opened with no container, so any chest stock must come from nearby chests rather than an
        // open one.
        gui.Show(null);
        gui.m_craftRecipe = new Recipe { m_item = Item("Club"), m_resources = Cost(cost) };
        return gui;
    }

    /// <summary>
    /// Runs the private DoCrafting through Harmony's Traverse, the same step the craft button
    /// triggers.
    /// </summary>
    void Craft(InventoryGui gui) => Traverse.Create(gui).Method("DoCrafting", _player).GetValue();

    [Fact]
    public void BuildTakesTheShortfallFromANearbyChest()
    {
        // Cost 10 with 4 in the inventory leaves a shortfall of 6, so the chest drops from 20 to
        // 14 and the player ends with 0.
        Piece piece = MakePiece((_wood, 10));
        Give(_player.GetInventory(), _wood, 4);
        Container chest = Chest(5f, (_wood, 20));
        Place(piece);
        Assert.Equal(1, Placed());
        Assert.Equal(new Vector3(0f, 0f, 3.5f), EngineHost.LiveObjects.First(g => g.name == "piece_wall(Clone)").transform.position);
        Assert.Equal(0, Wood(_player.GetInventory()));
        Assert.Equal(14, Wood(chest.GetInventory()));
    }

    [Fact]
    public void BuildKeepsTheGamePathOrRefusesWhenChestsCannotPay()
    {
        // First phase: the player holds 12, which covers 10 on its own, so the game's own path
        // spends from the inventory (12 to 2) and the chest stays at 20.
        Piece piece = MakePiece((_wood, 10));
        Give(_player.GetInventory(), _wood, 12);
        Container chest = Chest(5f, (_wood, 20));
        Place(piece);
        Assert.Equal((1, 2, 20), (Placed(), Wood(_player.GetInventory()), Wood(chest.GetInventory())));

        // Second phase: the player holds 4 and the chest 3, 7 in all against a cost of 10, so
        // placement is refused and nothing moves.
        Give(_player.GetInventory(), _wood, 2);
        chest.GetInventory().RemoveItem("Wood", 17);
        Place(piece);
        Assert.Equal((1, 4, 3), (Placed(), Wood(_player.GetInventory()), Wood(chest.GetInventory())));
        Assert.Equal("Nearby chest resources are unavailable.", LastMessage);

        // Third phase: the chest is refilled to 20 but marked in use, so placement is refused
        // again and the placed count stays 1.
        Give(chest.GetInventory(), _wood, 17);
        chest.SetInUse(true);
        Place(piece);
        Assert.Equal((1, 4, 20), (Placed(), Wood(_player.GetInventory()), Wood(chest.GetInventory())));
        Assert.Equal("Chest in use.", LastMessage);
    }

    [Fact]
    public void CraftTakesTheShortfallFromANearbyChestTimesTheAmount()
    {
        // First craft: 4 from the player and 6 from the chest, as in the build case.
        Give(_player.GetInventory(), _wood, 4);
        Container chest = Chest(5f, (_wood, 20));
        InventoryGui gui = Gui((_wood, 10));
        Craft(gui);
        Assert.Equal((1, 0, 14), (_player.GetInventory().CountItems("Club"), Wood(_player.GetInventory()), Wood(chest.GetInventory())));

        Give(_player.GetInventory(), _wood, 4);
        // Second craft: a multi-craft amount of 2 doubles the cost to 20. The player pays 4 and
        // the chest pays 16 of its 20, leaving 4, and Clubs go from 1 to 3.
        Give(chest.GetInventory(), _wood, 6);
        gui.m_multiCrafting = true;
        gui.m_multiCraftAmount = 2;
        Craft(gui);
        Assert.Equal((3, 0, 4), (_player.GetInventory().CountItems("Club"), Wood(_player.GetInventory()), Wood(chest.GetInventory())));
    }

    [Fact]
    public void PendingCraftBlocksAnotherAndIsDroppedOnCancel()
    {
        Container chest = Chest(5f, (_wood, 20));
        // A client ZNet is connected and its peer is bound to this player. The test expects the
        // chest pull to wait on later frames instead of finishing inside DoCrafting.
        ZNet client = Track(ZNet.Create(false, 2L).gameObject).GetComponent<ZNet>();
        ZNetPeer peer = ZNet.Connect(_net, client);
        (peer.m_characterID, peer.m_playerID, client.m_localPlayer) = (_player.GetZDOID(), _player.GetPlayerID(), _player);
        Give(_player.GetInventory(), _wood, 4);
        InventoryGui gui = Gui((_wood, 10));
        Craft(gui);
        // The second craft comes while the first pull is still pending, and is expected to be
        // turned away with the in-progress message.
        Craft(gui);
        Assert.Equal("Chest transfer in progress.", LastMessage);
        Traverse.Create(gui).Method("OnCraftCancelPressed").GetValue();
        // After cancelling and running five frames, no Club was made and both inventories are back
        // to 4 and 20.
        Host.Frame(5);
        Assert.Equal((0, 4, 20), (_player.GetInventory().CountItems("Club"), Wood(_player.GetInventory()), Wood(chest.GetInventory())));
        // A fresh craft after the cancel is not blocked and completes within five frames.
        Craft(gui);
        Host.Frame(5);
        Assert.Equal((1, 0, 14), (_player.GetInventory().CountItems("Club"), Wood(_player.GetInventory()), Wood(chest.GetInventory())));
    }

    [Fact]
    public void RequirementChecksCountChestStockOnlyWhenEnabledInRangeAndNotDiscovering()
    {
        Piece piece = MakePiece((_wood, 10));
        var recipe = new Recipe { m_resources = Cost((_wood, 10)) };
        Give(_player.GetInventory(), _wood, 4);
        Chest(5f, (_wood, 20));
        // 4 in the inventory plus 20 in the chest covers 10 for the build check and for a
        // non-discovery recipe check, but not for discovery or the IsKnown mode.
        Assert.True(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        Assert.True(_player.HaveRequirements(recipe, discover: false, 1, 1));
        Assert.False(_player.HaveRequirements(recipe, discover: true, 1, 1));
        Assert.False(_player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
        ConfigEntry<bool> enabled = Host.Entry<bool>("Crafting", "UseNearbyChestResources");
        ConfigEntry<float> radius = Host.Entry<float>("Crafting", "NearbyChestRadius");
        try
        {
            // A radius of 4 leaves out the chest at x 5.
            radius.Value = 4f;
            Assert.False(_player.HaveRequirements(recipe, discover: false, 1, 1));
            radius.Value = 25f;
            // With the radius back at 25, turning the option off stops both piece checks and
            // recipe checks from counting the chest.
            enabled.Value = false;
            Assert.False(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Assert.False(_player.HaveRequirements(recipe, discover: false, 1, 1));
        }
        finally { enabled.Value = true; radius.Value = 25f; }
    }

    (Transform root, TMP_Text text, Image icon) Element()
    {
        // Mirrors a requirement row, a root holding a "res_icon" Image and a "res_amount" text of
        // size 20 in a 60 by 30 box. The icon starts with raycasts off, so the later check shows
        // the plug-in turning them on.
        GameObject root = Track(new GameObject("req", typeof(RectTransform)));
        var icon = new GameObject("res_icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.transform.SetParent(root.transform, false);
        icon.raycastTarget = false;
        var text = new GameObject("res_amount", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        text.transform.SetParent(root.transform, false);
        text.fontSize = 20f;
        text.rectTransform.sizeDelta = new Vector2(60f, 30f);
        return (root.transform, text, icon);
    }

    /// <summary>
    /// Calls the private SetupRequirement through Traverse and returns its bool result.
    /// </summary>
    bool Setup(InventoryGui gui, Transform root, Piece.Requirement req) =>
        Traverse.Create(gui).Method("SetupRequirement", root, req, _player, true, 1, 1).GetValue<bool>();

    [Fact]
    public void RequirementDisplayShowsChestStockAndColour()
    {
        Give(_player.GetInventory(), _wood, 4);
        Container chest = Chest(5f, (_wood, 20));
        InventoryGui gui = Gui((_wood, 10));
        Piece.Requirement req = gui.m_craftRecipe.m_resources[0];
        var (root, text, icon) = Element();
        Assert.True(Setup(gui, root, req));
        // The chest count goes on a second, smaller line. Yellow is expected because the inventory
        // alone (4) falls short while inventory plus chest (24) covers 10.
        Assert.Equal(("4 / 10\n<size=85%>(20)</size>", Color.yellow), (text.text, text.color));
        // 17 is 0.85 of the original 20, and 11.05 is 0.65 of 17.
        Assert.Equal((17f, true, 17f, 11.05f), (text.fontSize, text.enableAutoSizing, text.fontSizeMax, MathF.Round(text.fontSizeMin, 2)));
        Assert.Equal((47.6f, -6.8f), (MathF.Round(text.rectTransform.rect.height, 2), MathF.Round(text.rectTransform.anchoredPosition.y, 2)));
        Assert.Equal((true, TextWrappingModes.NoWrap, TextOverflowModes.Overflow, TextAlignmentOptions.Top), (text.richText, text.textWrappingMode, text.overflowMode, text.alignment));
        var pull = root.GetComponent<RequirementResourcePull>();
        Assert.Equal((_player, "Wood", 10, true), (pull.Player, pull.ItemName, pull.RequiredAmount, icon.raycastTarget));

        // Setting up the same row again with 12 in the inventory keeps the font at 17; it is not
        // scaled by 0.85 a second time.
        Give(_player.GetInventory(), _wood, 8);
        Setup(gui, root, req);
        Assert.Equal(("12 / 10\n<size=85%>(20)</size>", Color.white), (text.text, text.color));
        Assert.Equal((17f, 47.6f), (text.fontSize, MathF.Round(text.rectTransform.rect.height, 2)));

        _player.GetInventory().RemoveItem("Wood", 8);
        chest.GetInventory().RemoveItem("Wood", 17);
        // Time.time is moved 0.1 s past the next whole period of 2π/10 s, so time times 10 sits 1
        // rad into a cycle. Red is expected there with only 7 of 10 available.
        Time.unscaledTime += 1f;
        Time.time = (MathF.Floor(Time.time * 10f / (2f * MathF.PI)) + 1f) * 2f * MathF.PI / 10f + 0.1f;
        Setup(gui, root, req);
        Assert.Equal(("4 / 10\n<size=85%>(3)</size>", Color.red), (text.text, text.color));
        // Adding half a period (π/10 s) is expected to flip the colour to white.
        Time.time += MathF.PI / 10f;
        Setup(gui, root, req);
        Assert.Equal(Color.white, text.color);

        // An empty requirement returns false and clears the pull's item name, while the text from
        // the previous call stays.
        Assert.False(Setup(gui, root, new Piece.Requirement()));
        Assert.Null(pull.ItemName);
        Assert.Equal("4 / 10\n<size=85%>(3)</size>", text.text);
    }

    [Fact]
    public void CtrlClickOnARequirementPullsTheFullCost()
    {
        Give(_player.GetInventory(), _wood, 4);
        Container chest = Chest(5f, (_wood, 20));
        InventoryGui gui = Gui((_wood, 10));
        var (root, _, _) = Element();
        Setup(gui, root, gui.m_craftRecipe.m_resources[0]);
        var pull = root.GetComponent<RequirementResourcePull>();
        // A plain left click and a Ctrl right click are both expected to move nothing.
        pull.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
        EngineHost.SetKey(KeyCode.LeftControl, true);
        pull.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
        Assert.Equal((4, 20), (Wood(_player.GetInventory()), Wood(chest.GetInventory())));
        // Ctrl with a left click pulls the full cost of 10, not the shortfall of 6, so the player
        // goes from 4 to 14 and the chest from 20 to 10.
        pull.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
        Assert.Equal((14, 10), (Wood(_player.GetInventory()), Wood(chest.GetInventory())));
        Assert.Equal("Collected 10/10 Wood from nearby chests.", LastMessage);
    }

    /// <summary>
    /// OnSelectPiece is static, so it is invoked with a null target.
    /// </summary>
    static void SelectInBuildMenu(Piece piece) => AccessTools.Method(typeof(BuildUi), "OnSelectPiece").Invoke(null, [piece]);

    [Fact]
    public void CtrlClickOnABuildPiecePullsEachIngredientNearestFirstWithoutSelecting()
    {
        // Wood is 10 against 6 in the chest at 5 and 20 in the one at 10: nearest first takes 6
        // from a and 4 from b, leaving b 16. Stone takes 4 of a's 10, leaving 6.
        Piece piece = MakePiece((_wood, 10), (_stone, 4));
        Container a = Chest(5f, (_wood, 6), (_stone, 10));
        Container b = Chest(10f, (_wood, 20));
        EngineHost.SetKey(KeyCode.LeftControl, true);
        SelectInBuildMenu(piece);
        Assert.Null(_player.GetSelectedPiece());
        Assert.Equal((10, 4), (Wood(_player.GetInventory()), _player.GetInventory().CountItems("Stone")));
        Assert.Equal((0, 6, 16), (Wood(a.GetInventory()), a.GetInventory().CountItems("Stone"), Wood(b.GetInventory())));
        Assert.Equal("Collected 10/10 Wood from nearby chests.\nCollected 4/4 Stone from nearby chests.", LastMessage);
        // Without Ctrl, the same menu call selects the piece as usual.
        EngineHost.SetKey(KeyCode.LeftControl, false);
        SelectInBuildMenu(piece);
        Assert.Same(piece, _player.GetSelectedPiece());
    }

    [Fact]
    public void PullReportsNothingAvailableAndAChestInUse()
    {
        Piece stonePiece = MakePiece((_stone, 4)), woodPiece = MakePiece((_wood, 10));
        Container a = Chest(5f, (_wood, 6));
        Chest(10f, (_wood, 2));
        EngineHost.SetKey(KeyCode.LeftControl, true);
        // No chest holds Stone, so nothing is pulled and the "nothing available" message is shown.
        SelectInBuildMenu(stonePiece);
        Assert.Equal("No available ingredients or inventory space.", LastMessage);
        // With a in use, only b's 2 Wood can be pulled; a keeps its 6 and the message reports both
        // the partial amount and the busy chest.
        a.SetInUse(true);
        SelectInBuildMenu(woodPiece);
        Assert.Equal((2, 6), (Wood(_player.GetInventory()), Wood(a.GetInventory())));
        Assert.Equal("Collected 2/10 Wood. Chest in use.", LastMessage);
    }

    [Fact]
    public void CtrlClickKeyTakesItsDefaultFromTheLegacyShiftKeyWhichLeavesTheFile()
    {
        string path = Path.Combine(Host.ConfigDir, "legacy-pull.cfg");
        // A file holding only the old Shift key, set to false.
        File.WriteAllText(path, "[Crafting]\nShiftClickPullResources = false\n");
        try
        {
            var config = new ConfigFile(path, true);
            // On initialization the new Ctrl key is expected to take false from the old key, and
            // the old key is expected to be gone from the saved file.
            CraftFromContainers.Initialize(config);
            Assert.False(((ConfigEntry<bool>)config[new ConfigDefinition("Crafting", "CtrlClickPullResources")]).Value);
            Assert.DoesNotContain("ShiftClickPullResources", File.ReadAllText(path));
            Assert.Contains("CtrlClickPullResources = false", File.ReadAllText(path));
        }
        finally { CraftFromContainers.Initialize(Host.Plugin.Config); }
        // The plug-in's own config file must not have picked up the old key.
        Assert.DoesNotContain("ShiftClickPullResources", File.ReadAllText(Host.ConfigPath));
    }
}
