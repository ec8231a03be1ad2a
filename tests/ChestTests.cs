// Issue 7: chests — wood chest size, list chests, sort buttons, quick stack, favourites, chest access.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace quadeto.Tests;

/// <summary>
/// Each test gets a ZNet, a Hud, an InventoryGui and a local Player with a ZNetView. Dispose clears
/// ChestAccess's static state and releases the Period, F and Left Shift keys the tests press.
/// </summary>
public class ChestTests : Fixture
{
    /// <summary>
    /// ZDO keys the plug-in writes on a chest: the list's row count, and the owner and expiry of an
    /// access lease.
    /// </summary>
    const string RowsKey = "quadeto.listchest.rows.v1", LeaseOwner = "quadeto.chest.leaseOwner", LeaseExpiry = "quadeto.chest.leaseExpiry";
    readonly Player _player;
    readonly InventoryGui _gui;

    public ChestTests()
    {
        Make("net").AddComponent<ZNet>();
        Make("hud").AddComponent<Hud>();
        _gui = Make("gui").AddComponent<InventoryGui>();
        Player.m_localPlayer = _player = Make("Player", typeof(ZNetView)).AddComponent<Player>();
    }

    public override void Dispose()
    {
        base.Dispose();
        ChestAccess.Reset();
        foreach (KeyCode key in new[] { KeyCode.Period, KeyCode.F, KeyCode.LeftShift }) EngineHost.SetKey(key, false);
    }

    /// <summary>
    /// Builds a chest at (x, 0, 0) with w by h slots. The object stays inactive while the optional
    /// saved ZDO, the position and the size are set, and is switched on last so the Container
    /// starts with them.
    /// </summary>
    Container Chest(string name, float x = 1f, int w = 8, int h = 4, ZDO zdo = null)
    {
        GameObject go = Make(name, typeof(BoxCollider));
        go.SetActive(false);
        if (zdo != null) go.AddComponent<ZNetView>().m_zdo = zdo;
        go.transform.position = new Vector3(x, 0f, 0f);
        var chest = go.AddComponent<Container>();
        (chest.m_width, chest.m_height) = (w, h);
        go.SetActive(true);
        return chest;
    }

    // Items written as Layout prints them: "Wood*10@0,0 Amber@5,2"; @- takes the first free slot.
    static ItemDrop.ItemData Fill(Inventory inv, string layout, int max = 100, bool weapon = false)
    {
        ItemDrop.ItemData item = null;
        // "Wood*10@0,0" splits on '@' and '*' into Wood, 10 and 0,0, while "Amber@5,2" has only
        // two parts and gets a stack of 1. Every add must succeed, and the last item is returned
        // so callers can mark it as a favourite.
        foreach (string[] p in layout.Split(' ').Select(s => s.Split('@', '*')))
        {
            item = new() { m_stack = p.Length > 2 ? int.Parse(p[1]) : 1, m_shared = new() { m_name = p[0], m_maxStackSize = max,
                m_itemType = weapon ? ItemDrop.ItemData.ItemType.OneHandedWeapon : ItemDrop.ItemData.ItemType.Material } };
            // A position of "-" adds without a slot; otherwise "x,y" is parsed into the slot.
            int[] at = p[^1] == "-" ? null : p[^1].Split(',').Select(int.Parse).ToArray();
            Assert.True(at == null ? inv.AddItem(item) : inv.AddItem(item, new Vector2i(at[0], at[1])));
        }
        return item;
    }

    /// <summary>
    /// Prints items in row-then-column order, with the stack only when it is above 1, in the same
    /// form Fill reads.
    /// </summary>
    static string Layout(Inventory inv) => string.Join(" ", inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
        .Select(i => $"{i.m_shared.m_name}{(i.m_stack > 1 ? "*" + i.m_stack : "")}@{i.m_gridPos.x},{i.m_gridPos.y}"));

    static string Said => Player.m_localPlayer.m_messages.LastOrDefault();

    static ZDO Zdo(Container chest) => chest.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Writes count items into the chest's ZDO as saved data. They come from an 8-wide, 1000-row
    /// inventory so every position used fits. A frame then runs so the chest can load them.
    /// </summary>
    static void Saved(Container chest, int count, Func<int, string> item)
    {
        var data = new Inventory("saved", null, 8, 1000);
        for (int i = 0; i < count; i++) Fill(data, item(i));
        Zdo(chest).Set("items", data.Save());
        Host.Frame();
    }

    [Fact]
    public void WoodChestOpensEightByFour()
    {
        // The wood chest requested at 5 by 2 opens at 8 by 4, while the other chest keeps 5 by 2.
        Inventory wood = Chest("piece_chest_wood(Clone)", 1f, 5, 2).GetInventory();
        Inventory iron = Chest("piece_chest(Clone)", 2f, 5, 2).GetInventory();
        Assert.Equal((8, 4), (wood.GetWidth(), wood.GetHeight()));
        Assert.Equal((5, 2), (iron.GetWidth(), iron.GetHeight()));
    }

    [Fact]
    public void ListChestStorageFollowsTypesRowsAndOwnership()
    {
        // With wood listed, after one frame the chest becomes one column of 250 rows and stores
        // 250 under RowsKey.
        Set("Inventory", "ListChestTypes", "wood");
        Container chest = Chest("piece_chest_wood(Clone)");
        Inventory inv = chest.GetInventory();
        Host.Frame();
        Assert.Equal((1, 250, 250), (inv.GetWidth(), inv.GetHeight(), Zdo(chest).GetInt(RowsKey)));

        // Saved items are laid into the column in reading order: Stone at (0,1) follows Resin at
        // (1,0) and Wood at (3,0).
        Saved(chest, 3, i => new[] { "Resin@1,0", "Wood@3,0", "Stone@0,1" }[i]);
        Assert.Equal("Resin@0,0 Wood@0,1 Stone@0,2", Layout(inv));

        // 300 saved items grow the list to 300 rows.
        Saved(chest, 300, i => $"I{i}@{i % 8},{i / 8}");
        Assert.Equal((1, 300, 300), (inv.GetWidth(), inv.GetHeight(), Zdo(chest).GetInt(RowsKey)));

        // With the type no longer listed, 40 items still exceed the 32 slots of 8 by 4, so the
        // chest stays a 40-row list. Ten items do fit, so it returns to 8 by 4 with the rows key
        // at 0. The tenth item, I9, has index 9, which is (1, 1) in an 8-wide grid.
        Set("Inventory", "ListChestTypes", "none");
        Saved(chest, 40, i => $"I{i}@0,{i}");
        Assert.Equal((1, 40, 40), (inv.GetWidth(), inv.GetHeight(), Zdo(chest).GetInt(RowsKey)));
        Assert.True(ExpandableChestStorage.UsesList(chest));

        Saved(chest, 10, i => $"I{i}@0,{i}");
        Assert.Equal((8, 4, 0), (inv.GetWidth(), inv.GetHeight(), Zdo(chest).GetInt(RowsKey)));
        Assert.Equal(new Vector2i(1, 1), inv.GetAllItems().Single(i => i.m_shared.m_name == "I9").m_gridPos);
        Assert.False(ExpandableChestStorage.UsesList(chest));

        // Once another peer owns the ZDO, listing wood again changes nothing, and the unknown type
        // in the setting is logged.
        Zdo(chest).SetOwner(424242);
        string log = Host.Log(() =>
        {
            Set("Inventory", "ListChestTypes", "wood,chestnut");
            Host.Frame();
        });
        Assert.Equal((8, 0), (inv.GetWidth(), Zdo(chest).GetInt(RowsKey)));
        Assert.Equal(new Vector2i(1, 1), inv.GetAllItems().Single(i => i.m_shared.m_name == "I9").m_gridPos);
        Assert.Contains("Unknown Inventory.ListChestTypes value: 'chestnut'.", log);
    }

    // The chest object is re-created on its saved ZDO while this peer owns it (the area loads again).
    [Fact]
    public void ListChestKeepsSavedItemsWhenRecreatedOnOwnedZdo()
    {
        Set("Inventory", "ListChestTypes", "wood");
        Set("Inventory", "ListChestRows", 40);
        Container chest = Chest("piece_chest_wood(Clone)");
        Fill(chest.GetInventory(), "Feather*14@0,0 Leather*6@0,1");
        // Recreate destroys the chest object, builds a new one on the same ZDO and runs three
        // frames. The stacks keep their list positions and the row count follows ListChestRows,
        // 40. Later, 40 items saved with the type unlisted still come back as one 40-row column,
        // since they would not fit 8 by 4.
        Container Recreate()
        {
            ZDO zdo = Zdo(chest);
            Object.DestroyImmediate(chest.gameObject);
            chest = Chest("piece_chest_wood(Clone)", zdo: zdo);
            Host.Frame(3);
            return chest;
        }
        Assert.Equal(("Feather*14@0,0 Leather*6@0,1", 40), (Layout(Recreate().GetInventory()), Zdo(chest).GetInt(RowsKey)));

        Saved(chest, 40, i => $"I{i}@0,{i}");
        Set("Inventory", "ListChestTypes", "none");
        Assert.Equal(Enumerable.Range(0, 40).Select(i => $"I{i}@0,{i}"), Layout(Recreate().GetInventory()).Split(' '));
        Assert.Equal(40, Zdo(chest).GetInt(RowsKey));
    }

    [Fact]
    public void ListChestWindowListsSearchesAndMovesStacks()
    {
        Set("Inventory", "ListChestTypes", "wood");
        Set("Inventory", "ListChestRows", 20);
        Container chest = Chest("piece_chest_wood(Clone)");
        Inventory inv = chest.GetInventory(), mine = _player.GetInventory();
        Fill(inv, "Wood*50@0,0 Stone*20@0,1 Resin*5@0,2", 70);
        // The list panel is expected under the container with rows sorted by name. The normal grid
        // stays bound to the same inventory with all 8 by 4 elements, but is hidden through its
        // CanvasGroup.
        _gui.Show(chest);
        Host.Frame();
        Transform root = _gui.m_container.Find("quadeto.ExpandableChestList");
        Transform Row(int i) => root.Find("ItemRow" + i);
        string Text(Transform t, string child) => t.Find(child).GetComponent<TMP_Text>().text;
        // Reads the first six rows as "name quantity", skipping inactive rows.
        string Rows() => string.Join(",", Enumerable.Range(0, 6).Select(Row).Where(r => r.gameObject.activeSelf).Select(r => Text(r, "Name") + " " + Text(r, "Quantity")));
        Assert.Equal("Resin 5,Stone 20,Wood 50", Rows());
        Assert.Equal("3 stacks  •  Click to take or store", Text(root, "Status"));
        CanvasGroup grid = _gui.m_containerGrid.GetComponent<CanvasGroup>();
        Assert.Equal((0f, false, false), (grid.alpha, grid.blocksRaycasts, grid.interactable));
        Assert.NotNull(_gui.m_containerGrid.GetElement(7, 3));
        Assert.Same(inv, _gui.m_containerGrid.GetInventory());

        // The search "st" finds Stone, so matching ignores case. A plain click then moves the
        // whole stack of 20 to the player.
        TMP_InputField search = root.Find("Search").GetComponent<TMP_InputField>();
        search.text = "st";
        Assert.Equal("Stone 20", Rows());
        Row(0).GetComponent<Button>().onClick.Invoke();
        Assert.Equal((20, 0), (mine.CountItems("Stone"), inv.CountItems("Stone")));
        // With the search cleared and Stone gone, row 1 is Wood. A Shift click only picks it as
        // the split item and leaves all 50 in the chest.
        search.text = "";
        EngineHost.SetKey(KeyCode.LeftShift, true);
        Row(1).GetComponent<Button>().onClick.Invoke();
        EngineHost.SetKey(KeyCode.LeftShift, false);
        Assert.Equal(("Wood", 50), (_gui.m_splitItem.m_shared.m_name, inv.CountItems("Wood")));

        // Every free slot is filled with Fa, Fb and onward, 18 items besides Resin and Wood in the
        // 20 rows, so storing must go into the existing Wood stack. Clicking the panel with 50
        // wood carried moves 20, filling that stack to its maximum of 70. The other 30 stay on the
        // cursor.
        for (char c = 'a'; inv.HaveEmptySlot(); c++) Fill(inv, $"F{c}@-");
        ItemDrop.ItemData carried = Fill(mine, "Wood*50@1,1", 70);
        (_gui.m_dragItem, _gui.m_dragInventory, _gui.m_dragAmount) = (carried, mine, 50);
        root.GetComponent<Button>().onClick.Invoke();
        Assert.Equal((70, 30), (inv.CountItems("Wood"), carried.m_stack));
        Assert.Equal((carried, mine, 30), (_gui.m_dragItem, _gui.m_dragInventory, _gui.m_dragAmount));

        // The 20 names sort as Fa to Fr, then Resin and Wood. One scroll notch down puts Fb at the
        // top, and scrollbar value 0.5 puts Fh, the eighth, there.
        ExecuteEvents.Scroll(root.gameObject, new PointerEventData { scrollDelta = new Vector2(0f, -1f) });
        Assert.Equal("Fb", Text(Row(0), "Name"));
        root.Find("Scrollbar").GetComponent<Scrollbar>().value = 0.5f;
        Assert.Equal("Fh", Text(Row(0), "Name"));

        // Hiding removes the panel and restores the grid's alpha, raycasts and interaction.
        _gui.Hide();
        Host.Frame();
        Assert.Null(_gui.m_container.Find("quadeto.ExpandableChestList"));
        Assert.Equal((1f, true, true), (grid.alpha, grid.blocksRaycasts, grid.interactable));
    }

    [Fact]
    public void SortButtonsOrderChestAndPlayerInventories()
    {
        Container chest = Chest("piece_chest(Clone)");
        Inventory inv = chest.GetInventory();
        Fill(inv, "Wood*10@0,0 Stone*5@1,0 Amber@5,2 Wood*3@2,3");
        // changes counts the inventory's change callbacks.
        int changes = 0;
        inv.m_onChanged += () => changes++;
        _gui.Show(chest);
        Host.Frame();
        Button sort = _gui.transform.Find("quadeto_SortChestAZ").GetComponent<Button>();
        Assert.Equal("Sort A-Z", sort.GetComponentInChildren<TMP_Text>(true).text);
        // Sorting packs items from (0, 0) by name without merging the two Wood stacks, keeping the
        // earlier one first. The second click finds the order already sorted and raises no change,
        // so changes stays at 1.
        sort.onClick.Invoke();
        Assert.Equal("Amber@0,0 Stone*5@1,0 Wood*10@2,0 Wood*3@3,0", Layout(inv));
        sort.onClick.Invoke();
        Assert.Equal(1, changes);

        Fill(inv, "Flint@7,3");
        // After another peer takes ownership, the button is not interactable and a click leaves
        // the new Flint at (7, 3).
        Zdo(chest).SetOwner(424242);
        Host.Frame();
        Assert.False(sort.interactable);
        sort.onClick.Invoke();
        Assert.Equal("Amber@0,0 Stone*5@1,0 Wood*10@2,0 Wood*3@3,0 Flint@7,3", Layout(inv));

        // A wood chest shown as a list hides the chest sort button.
        Set("Inventory", "ListChestTypes", "wood");
        _gui.Show(Chest("piece_chest_wood(Clone)"));
        Host.Frame();
        Assert.False(sort.gameObject.activeSelf);

        Inventory mine = _player.GetInventory();
        // The last filled item, Amber, is marked as a favourite. Sorting the player inventory
        // leaves Wood in row 0 and packs the rest by name from (0, 1).
        Fill(mine, "Wood@0,0 Flint@2,1 Stone@3,2 Resin@5,3 Amber@0,1").m_customData["quadeto.favorite"] = "true";
        _gui.Show(null);
        Host.Frame();
        _gui.m_player.Find("quadeto_SortPlayerAZ").GetComponent<Button>().onClick.Invoke();
        Assert.Equal("Wood@0,0 Amber@0,1 Flint@1,1 Resin@2,1 Stone@3,1", Layout(mine));
    }

    [Fact]
    public void QuickStackFillsNearestMatchingChestsFirst()
    {
        GameObject vfx = EngineHost.MakePrefab(Make("vfx_Potion_health_medium"));
        // The scene object is kept inactive while the effect prefab is added, so ZNetScene has it
        // when it starts. Quick stack spawns that effect at each chest it fills.
        GameObject scene = Make("scene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.Add(vfx);
        scene.SetActive(true);
        // Chest a is a 1-by-1 chest at x 3. Chest b is a default-size chest at x 6 holding one
        // each of Stone, Wood, Resin and Axe.
        Container a = Chest("piece_chest(Clone)", 3f, 1, 1), b = Chest("piece_chest_blackmetal(Clone)", 6f);
        Fill(a.GetInventory(), "Stone*40@0,0");
        Fill(b.GetInventory(), "Stone@- Wood@- Resin@- Axe@-");
        Inventory mine = _player.GetInventory();
        Fill(mine, "Wood*5@0,0 Stone*30@2,1", 50);
        Fill(mine, "Axe@4,1", 1, true);
        Fill(mine, "Resin*10@3,2").m_customData["quadeto.favorite"] = "true";
        // The player's 30 stone go to the nearer chest a first, 10 bringing it to 50, then 20 to
        // b, raising it from 1 to 21. The Wood in row 0, the weapon and the favourite Resin stay.
        // Each filled chest gets an effect 0.75 m above its position.
        Host.Press(KeyCode.Period);
        Assert.Equal((50, 21), (a.GetInventory().CountItems("Stone"), b.GetInventory().CountItems("Stone")));
        Assert.Equal("Wood*5@0,0 Axe@4,1 Resin*10@3,2", Layout(mine));
        Assert.Equal("Items were sent to nearby chests.", Said);
        GameObject[] effects = EngineHost.LiveObjects.Where(g => g.name == "vfx_Potion_health_medium(Clone)").ToArray();
        _objects.AddRange(effects);
        Assert.Equal(new Vector3[] { new(3f, 0.75f, 0f), new(6f, 0.75f, 0f) }, effects.Select(e => e.transform.position).OrderBy(p => p.x));

        // Flint matches no chest within 25 m.
        Fill(mine, "Flint*3@5,2");
        Host.Press(KeyCode.Period);
        Assert.Equal("No matching chest space was found within 25 m.", Said);

        // With both chests in use, nothing is moved and the 5 new stone stay.
        Fill(mine, "Stone*5@6,2", 50);
        a.SetInUse(true);
        b.SetInUse(true);
        Host.Press(KeyCode.Period);
        Assert.Equal("Chest in use.", Said);
        Assert.Equal(5, mine.CountItems("Stone"));
    }

    [Fact]
    public void FavouriteKeyTogglesStarAndRefusesEquippables()
    {
        Inventory mine = _player.GetInventory();
        Fill(mine, "Stone*30@2,1");
        Fill(mine, "Axe@4,1", 1, true);
        _gui.Show(null);
        Host.Frame();
        InventoryGrid grid = _gui.m_playerGrid;
        Transform Star() => grid.GetElement(2, 1).transform.Find("quadeto_favorite");
        // The F key over the hovered slot toggles a star child on that element and reports the
        // change. Over a weapon slot it refuses.
        grid.m_hovered = grid.GetElement(2, 1);
        Host.Press(KeyCode.F);
        Host.Frame();
        Assert.Equal("Favorited: Stone", Said);
        Assert.True(Star().gameObject.activeSelf);
        Assert.Equal("★", Star().GetComponent<TMP_Text>().text);
        Host.Press(KeyCode.F);
        Host.Frame();
        Assert.Equal("Removed from favorites: Stone", Said);
        Assert.False(Star().gameObject.activeSelf);
        grid.m_hovered = grid.GetElement(4, 1);
        Host.Press(KeyCode.F);
        Assert.Equal("Equippable items are always protected from quick stack.", Said);
    }

    /// <summary>
    /// Calls a private Container RPC handler by reflection, with the sender uid and a zero second
    /// argument.
    /// </summary>
    static void CallRpc(Container chest, string method, long uid) =>
        typeof(Container).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(chest, new object[] { uid, 0L });

    [Fact]
    public void ChestAccessLeasesOwnedChestsAndRefusesOthersDuringALease()
    {
        Container chest = Chest("piece_chest(Clone)");
        ZDO zdo = Zdo(chest);
        long Now() => ZNet.instance.GetTime().Ticks;
        (List<Container> ok, HashSet<Container> inUse) result = default;
        object during = null;
        // Begin passes the chest twice and must be accepted. The callback stores its lists, and
        // when inside is given it runs while access is held.
        void Begin(Func<object> inside = null) =>
            Assert.True(ChestAccess.Begin(_player, new[] { chest, chest }, 10f, (ok, inUse) => { result = (ok, inUse); during = inside?.Invoke(); }));

        // Inside the callback, the lease belongs to this peer and lasts 80,000,000 ticks, 8 s at
        // 100 ns per tick. ChestAccess is busy, a second Begin is refused, and the chest is the
        // one prepared. The duplicate appears once in ok, and the lease is cleared afterwards.
        Begin(() => (zdo.GetLong(LeaseOwner), zdo.GetLong(LeaseExpiry) - Now(), ChestAccess.Busy,
            ChestAccess.Begin(_player, new[] { chest }, 10f, (_, _) => { }), ChestAccess.PreparedChests.Single()));
        Assert.Equal(new[] { chest }, result.ok);
        Assert.Equal((ZNet.GetUID(), 80_000_000L, true, false, chest), during);
        Assert.Equal((0L, 0L, false), (zdo.GetLong(LeaseOwner), zdo.GetLong(LeaseExpiry), ChestAccess.Busy));

        // A chest in use, or one leased by peer 1001 for another 10,000,000 ticks (1 s), is
        // reported in inUse instead of ok.
        chest.SetInUse(true);
        Begin();
        Assert.Equal((0, chest), (result.ok.Count, result.inUse.Single()));
        chest.SetInUse(false);
        zdo.Set(LeaseOwner, 1001L);
        zdo.Set(LeaseExpiry, Now() + 10_000_000L);
        Begin();
        Assert.Equal((0, 1), (result.ok.Count, result.inUse.Count));

        // During that lease, open, stack and take-all requests from a third peer leave the owner
        // unchanged. An open request from the lease holder 1001 hands it ownership.
        long owner = zdo.GetOwner();
        foreach (string method in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" }) CallRpc(chest, method, 3003L);
        Assert.Equal(owner, zdo.GetOwner());
        CallRpc(chest, "RPC_RequestOpen", 1001L);
        Assert.Equal(1001L, zdo.GetOwner());

        // A lease whose expiry equals the current time no longer blocks access.
        zdo.SetOwner(owner);
        zdo.Set(LeaseExpiry, Now());
        Begin();
        Assert.Equal(new[] { chest }, result.ok);
    }

    [Fact]
    public void ChestAccessAsksTheOwningPeerByRpc()
    {
        // Joins a server and a client ZNet, with the peer carrying this player's character and
        // player IDs. Both sides are reactivated and destroyed afterwards, even if Remote fails.
        ZNetPeer peer = ZNet.CreatePair(out ZNet server, out ZNet client);
        (peer.m_characterID, peer.m_playerID) = (_player.GetZDOID(), _player.GetPlayerID());
        try { Remote(server, client); }
        finally
        {
            foreach (ZNet side in new[] { client, server })
            {
                ZNet.Activate(side);
                Object.DestroyImmediate(side.gameObject);
            }
        }
    }

    void Remote(ZNet server, ZNet client)
    {
        client.m_localPlayer = _player;
        ZNet.Activate(server);
        // The chest is made while the server is active, then the client is activated to send the
        // requests.
        Container chest = Chest("piece_chest(Clone)", 3f);
        ZDO zdo = Zdo(chest);
        ZNet.Activate(client);
        (List<Container> ok, HashSet<Container> inUse) result = default;
        // Each round gives the chest back to the server, starts access for the client, delivers
        // all messages and runs a frame.
        void Begin(float radius)
        {
            result = default;
            zdo.SetOwner(server.m_uid);
            Assert.True(ChestAccess.Begin(_player, new[] { chest }, radius, (ok, inUse) => result = (ok, inUse)));
            ZNet.DeliverAll();
            Host.Frame();
        }

        // Within 10 m the server grants access: it force-sends the ZDO to the client, makes the
        // client the owner and sets no lease.
        Begin(10f);
        Assert.Equal(new[] { chest }, result.ok);
        Assert.Contains((client.m_uid, zdo.m_uid), server.m_zdoMan.m_forceSent);
        Assert.Equal((client.m_uid, 0L), (zdo.GetOwner(), zdo.GetLong(LeaseOwner)));

        // A 200 m radius is rejected and logged with empty results, and the server keeps the
        // chest.
        string log = Host.Log(() => Begin(200f));
        Assert.Equal((0, 0), (result.ok.Count, result.inUse.Count));
        Assert.Contains("Chest access rejected", log);
        Assert.Equal(server.m_uid, zdo.GetOwner());

        // A handler that only counts requests is registered on the chest, and no reply comes back,
        // so the client asks again. After two 0.8 s frames, three requests have gone out and the
        // callback has not run. A further 3 s frame times out, logs it and calls back with empty
        // lists.
        int asked = 0;
        chest.GetComponent<ZNetView>().Register<ZPackage>("quadeto_RequestChestAccess", (_, _) => asked++);
        log = Host.Log(() =>
        {
            Begin(10f);
            for (int i = 0; i < 2; i++) { Host.Frame(1, 0.8f); ZNet.DeliverAll(); }
            Assert.Equal((3, null), (asked, result.ok));
            Host.Frame(1, 3f);
        });
        Assert.Equal((3, 0, 0), (asked, result.ok.Count, result.inUse.Count));
        Assert.Contains("Chest access timed out", log);
    }
}
