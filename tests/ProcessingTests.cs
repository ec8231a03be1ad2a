// Issue 6: processing machines, cooking and potions (Plugin.cs, ProductionTiming, OvenAndMeadSettings, WindmillPower), through the loaded plug-in.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace quadeto.Tests;

public class ProcessingTests : Fixture
{
    /// <summary>
    /// Shared item prefabs, each created with max 100. Every smelter and station built here turns
    /// _ore into _bar and burns _coal when it takes fuel.
    /// </summary>
    readonly ItemDrop _coal, _ore, _bar;

    public ProcessingTests()
    {
        _coal = Item("Coal", max: 100);
        _ore = Item("CopperOre", max: 100);
        _bar = Item("Copper", max: 100);
    }

    /// <summary>
    /// Releases Left Shift, which the top-up test leaves held, and clears the ObjectDB instance
    /// that the tonic test creates.
    /// </summary>
    public override void Dispose()
    {
        EngineHost.SetKey(KeyCode.LeftShift, false);
        base.Dispose();
        ObjectDB.instance = null;
    }

    Player NewPlayer(params (ItemDrop drop, int amount)[] items)
    {
        // Each (item, amount) pair becomes one inventory add of a copy of the item's data with its
        // stack set to the amount.
        Player player = Track(new GameObject("Player", typeof(ZNetView))).AddComponent<Player>();
        foreach (var (drop, amount) in items)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = amount;
            player.GetInventory().AddItem(item);
        }
        return player;
    }

    // A smelter instantiated from a prefab named `name` (so it wakes as "name(Clone)").
    Smelter NewSmelter(string name, bool fuel = true)
    {
        // The prefab goes through MakePrefab so the instance built from it is a "(Clone)". Copper
        // ore to copper is its only conversion, and fuel: false leaves the machine with no fuel
        // item, as the timing tests need.
        Smelter prefab = EngineHost.MakePrefab(Track(new GameObject(name))).AddComponent<Smelter>();
        prefab.m_fuelItem = fuel ? _coal : null;
        prefab.m_conversion.Add(new Smelter.ItemConversion { m_from = _ore, m_to = _bar });
        return Track(Object.Instantiate(prefab.gameObject)).GetComponent<Smelter>();
    }

    /// <summary>
    /// Counts by the shared item name, so stacks in any slot add up.
    /// </summary>
    static int Count(Player p, ItemDrop drop) => p.GetInventory().CountItems(drop.m_itemData.m_shared.m_name);

    [Fact]
    public void CapacityScalesEveryInstanceFromThePrefabsOriginals()
    {
        // The prefab keeps 10 ore and 20 fuel. Its first instance doubles both to 20 and 40, which
        // is the default input capacity multiplier at work.
        Smelter prefab = EngineHost.MakePrefab(Track(new GameObject("smelter"))).AddComponent<Smelter>();
        prefab.m_maxOre = 10;
        prefab.m_maxFuel = 20;
        Smelter first = Track(Object.Instantiate(prefab.gameObject)).GetComponent<Smelter>();
        Assert.Equal("smelter(Clone)", first.name);
        Assert.Equal((20, 40), (first.m_maxOre, first.m_maxFuel));

        // This copy is built from the already scaled first instance but still gets 20 and 40.
        // Scaling starts from the prefab's own values and does not compound. At multiplier 3 the
        // next copy has 10×3 and 20×3.
        Smelter second = Track(Object.Instantiate(first.gameObject)).GetComponent<Smelter>();
        Assert.Equal((20, 40), (second.m_maxOre, second.m_maxFuel));
        Set("Processing", "InputCapacityMultiplier", 3);
        Smelter third = Track(Object.Instantiate(second.gameObject)).GetComponent<Smelter>();
        Assert.Equal((30, 60), (third.m_maxOre, third.m_maxFuel));
    }

    [Fact]
    public void ShiftFillTopsUpFuelAndOreInOneAdd()
    {
        Player player = NewPlayer((_coal, 112), (_ore, 35));
        Player.m_localPlayer = player;
        Smelter smelter = NewSmelter("smelter_fill");
        Assert.Equal((20, 40), (smelter.m_maxOre, smelter.m_maxFuel));
        // Twelve plain adds take one coal each (112 to 100), and five take one ore each (35 to
        // 30).
        for (int i = 0; i < 12; i++) Assert.True(smelter.OnAddFuel(null, player, null));
        for (int i = 0; i < 5; i++) Assert.True(smelter.OnAddOre(null, player, null));
        Assert.Equal((12f, 100, 5, 30), (smelter.GetFuel(), Count(player, _coal), smelter.GetQueueSize(), Count(player, _ore)));

        // With Shift held, a single add fills to capacity. Fuel goes from 12 to 40, taking 28 coal
        // (100 to 72), and the ore queue goes from 5 to 20, taking 15 ore (30 to 15).
        EngineHost.SetKey(KeyCode.LeftShift, true);
        Assert.True(smelter.OnAddFuel(null, player, null));
        Assert.Equal((40f, 72), (smelter.GetFuel(), Count(player, _coal)));
        Assert.True(smelter.OnAddOre(null, player, null));
        Assert.Equal((20, 15), (smelter.GetQueueSize(), Count(player, _ore)));

        // A full machine refuses the add, and the fill takes nothing more.
        Assert.False(smelter.OnAddFuel(null, player, null));
        // Passing the ore item explicitly is refused as well once the queue is full.
        Assert.False(smelter.OnAddOre(null, player, _ore.m_itemData));
        Assert.Equal((40f, 72, 20, 15), (smelter.GetFuel(), Count(player, _coal), smelter.GetQueueSize(), Count(player, _ore)));
    }

    [Fact]
    public void ShiftFillOnlyForTheLocalPlayerWithTheOptionOn()
    {
        EngineHost.SetKey(KeyCode.RightShift, true);
        // The release is queued in _restore so the key does not stay down after this test.
        _restore.Add(() => EngineHost.SetKey(KeyCode.RightShift, false));
        Player local = NewPlayer((_coal, 50), (_ore, 50));
        Player other = NewPlayer((_coal, 50), (_ore, 50));
        Player.m_localPlayer = local;
        Smelter a = NewSmelter("smelter_fill_other");
        // The player here is not the local player, so Shift changes nothing: one coal and one ore
        // go in, leaving 49 of each.
        Assert.True(a.OnAddFuel(null, other, null));
        Assert.True(a.OnAddOre(null, other, _ore.m_itemData));
        Assert.Equal((1f, 49, 1, 49), (a.GetFuel(), Count(other, _coal), a.GetQueueSize(), Count(other, _ore)));

        // With the option off, even the local player adds a single unit.
        Set("Processing", "ShiftFill", false);
        Smelter b = NewSmelter("smelter_fill_off");
        Assert.True(b.OnAddFuel(null, local, null));
        Assert.True(b.OnAddOre(null, local, null));
        Assert.Equal((1f, 1), (b.GetFuel(), b.GetQueueSize()));

        // Right Shift counts too: with the option on, the fill is bounded by what is carried (9 coal).
        Set("Processing", "ShiftFill", true);
        Player poor = NewPlayer((_coal, 9));
        Player.m_localPlayer = poor;
        Smelter c = NewSmelter("smelter_fill_poor");
        Assert.True(c.OnAddFuel(null, poor, null));
        Assert.Equal((9f, 0), (c.GetFuel(), Count(poor, _coal)));
    }

    [Fact]
    public void ProductionTimeIsScaledInUpdateSmelter()
    {
        Player player = NewPlayer((_ore, 5));
        Smelter smelter = NewSmelter("smelter_time", fuel: false);
        // With 30 s per product and four ore queued, a 15 s step already yields one product,
        // because the default multiplier halves the time. A further 30 s yields two more.
        smelter.m_secPerProduct = 30f;
        for (int i = 0; i < 4; i++) smelter.OnAddOre(null, player, null);
        smelter.UpdateSmelter(15f);
        Assert.Single(smelter.m_produced);
        smelter.UpdateSmelter(30f);
        Assert.Equal(3, smelter.m_produced.Count);

        // At multiplier 1 a 15 s step no longer completes a product. m_secPerProduct still reads
        // 30, so the scaling is applied inside UpdateSmelter and the field is left as it was.
        Set("Processing", "ProductionTimeMultiplier", 1f);
        smelter.UpdateSmelter(15f);
        Assert.Equal(3, smelter.m_produced.Count);
        Assert.Equal(30f, smelter.m_secPerProduct);
    }

    [Fact]
    public void WindmillRunsAtFullPowerWhateverTheWind()
    {
        EnvMan env = Track(new GameObject("EnvMan")).AddComponent<EnvMan>();
        // Wind is 0.2 and the time multiplier is 1, so a product takes the full 30 s. With full
        // power on, one 30 s step yields one product all the same.
        env.m_windIntensity = 0.2f;
        Set("Processing", "ProductionTimeMultiplier", 1f);
        Player player = NewPlayer((_ore, 5));
        Smelter smelter = NewSmelter("windmill", fuel: false);
        smelter.m_windmill = smelter.gameObject.AddComponent<Windmill>();
        for (int i = 0; i < 3; i++) smelter.OnAddOre(null, player, null);
        smelter.UpdateSmelter(30f);
        Assert.Single(smelter.m_produced);

        // With the option off, the windmill reports the real 0.2 power, and a further 30 s step
        // adds nothing.
        Set("Processing", "WindmillFullPower", false);
        Assert.Equal(0.2f, smelter.m_windmill.GetPowerOutput());
        smelter.UpdateSmelter(30f);
        Assert.Single(smelter.m_produced);
    }

    CookingStation NewStation(string name, int slots, float cookTime, out CookingStation.ItemConversion conversion)
    {
        GameObject go = Track(new GameObject(name, typeof(ZNetView)));
        // The object stays inactive while its slots, particle systems and conversion are set up.
        // The station's Awake then runs, on activation, against a complete setup. Slot i sits at x
        // = i, and the done and burnt arrays share the same systems.
        go.SetActive(false);
        CookingStation station = go.AddComponent<CookingStation>();
        var done = new List<ParticleSystem>();
        station.m_slots = Enumerable.Range(0, slots).Select(i =>
        {
            Transform slot = new GameObject("slot" + i).transform;
            slot.SetParent(go.transform, false);
            slot.localPosition = new Vector3(i, 0f, 0f);
            done.Add(new GameObject("done" + i).AddComponent<ParticleSystem>());
            done[i].transform.SetParent(slot, false);
            return slot;
        }).ToArray();
        station.m_donePS = done.ToArray();
        station.m_burntPS = done.ToArray();
        conversion = new CookingStation.ItemConversion { m_from = _ore, m_to = _bar, m_cookTime = cookTime };
        station.m_conversion.Add(conversion);
        go.SetActive(true);
        return station;
    }

    /// <summary>
    /// UpdateCooking is invoked by name through EngineHost.Call.
    /// </summary>
    static void Update(CookingStation station, float dt) => EngineHost.Call(station, "UpdateCooking", dt);

    [Fact]
    public void StoneOvenGrowsToCapacityAndScalesItsOwnCookTime()
    {
        // A four-slot oven grows to ten. The added slots quadeto_OvenSlot4 to 9 reuse the existing
        // positions in turn (slot 4 at slot 0's, slot 5 at slot 1's) and are parented to the oven.
        // The particle arrays grow to match, with the new systems idle.
        CookingStation oven = NewStation("piece_oven", 4, 60f, out var original);
        Assert.Equal(10, oven.m_slots.Length);
        Assert.Equal(Enumerable.Range(4, 6).Select(i => "quadeto_OvenSlot" + i), oven.m_slots.Skip(4).Select(s => s.name));
        Assert.Equal(new Vector3(0f, 0f, 0f), oven.m_slots[4].localPosition);
        Assert.Equal(new Vector3(1f, 0f, 0f), oven.m_slots[5].localPosition);
        Assert.Same(oven.transform, oven.m_slots[9].parent);
        Assert.Equal((10, 10), (oven.m_donePS.Length, oven.m_burntPS.Length));
        Assert.Equal(0, oven.m_donePS[9].particleCount);
        // The oven gets its own copy of the conversion at half the cook time (60 to 30), and the
        // caller's original is untouched.
        Assert.NotSame(original, oven.m_conversion[0]);
        Assert.Equal((30f, 60f), (oven.m_conversion[0].m_cookTime, original.m_cookTime));
        Assert.True(oven.Cook("CopperOre"));
        Update(oven, 30f);
        Assert.True(oven.IsDone(0));

        var ps = AccessTools.FieldRefAccess<CookingStation, ParticleSystem[]>("m_ps");
        // Capacity drops to 5, but slot7 holds an item in the ZDO. Shrinking stops at 8 to keep
        // that slot, and slots, done and private m_ps arrays all stay the same length. Once the
        // slot is emptied, the oven shrinks to 5 and slot 4 stays the same child object.
        Set("Processing", "StoneOvenCapacity", 5);
        ZDO zdo = oven.GetComponent<ZNetView>().GetZDO();
        zdo.Set("slot7", "X");
        Update(oven, 0f);
        Assert.Equal((8, 8, 8), (oven.m_slots.Length, oven.m_donePS.Length, ps(oven).Length));
        zdo.Set("slot7", "");
        Update(oven, 0f);
        Assert.Equal((5, 5), (oven.m_slots.Length, ps(oven).Length));
        Assert.Same(oven.m_slots[4].gameObject, oven.transform.Cast<Transform>().Single(t => t.name == "quadeto_OvenSlot4").gameObject);

        // A multiplier of 2 gives 120, which is 2×60 from the original and not 2×30 from the
        // current copy.
        Set("Processing", "StoneOvenTimeMultiplier", 2f);
        Update(oven, 0f);
        Assert.Equal(120f, oven.m_conversion[0].m_cookTime);
    }

    [Fact]
    public void CookingRackTimeScalesOnlyOnRacks()
    {
        CookingStation rack = NewStation("piece_cookingstation_iron", 2, 40f, out var original);
        CookingStation other = NewStation("piece_cauldron", 2, 40f, out _);
        // A cooking rack halves its time (40 to 20) but keeps its two slots. A cauldron is not
        // scaled, and at multiplier 2 only the rack changes: 2×40 = 80.
        Assert.Equal((20f, 40f, 2), (rack.m_conversion[0].m_cookTime, original.m_cookTime, rack.m_slots.Length));
        Set("Processing", "CookingTimeMultiplier", 2f);
        Update(rack, 0f);
        Update(other, 0f);
        Assert.Equal((80f, 40f), (rack.m_conversion[0].m_cookTime, other.m_conversion[0].m_cookTime));
    }

    [Fact]
    public void RatatoskTonicLastsLongerAndBoostsStaminaRegenWhileActive()
    {
        ObjectDB db = Track(new GameObject("ObjectDB")).AddComponent<ObjectDB>();
        var tonic = new SE_Stats { name = "SE_Hasty", m_ttl = 600f };
        var other = new SE_Stats { name = "SE_Other", m_ttl = 600f };
        ItemDrop mead = Item("MeadHasty", max: 100);
        mead.m_itemData.m_shared.m_consumeStatusEffect = tonic;
        // The mead item is registered with the tonic as its consume effect, which ties the
        // SE_Hasty effect to the plug-in's handling.
        db.m_items.Add(mead.gameObject);
        Player player = NewPlayer();
        SEMan seman = player.GetSEMan();

        StatusEffect active = seman.AddStatusEffect(tonic);
        // The active effect lasts 600×1.5 = 900 s, the template keeps 600, Setup does not reset
        // it, and an unrelated effect keeps 600.
        Assert.Equal((900f, 600f), (active.m_ttl, tonic.m_ttl));
        active.Setup(player);
        Assert.Equal(900f, active.m_ttl);
        Assert.Equal(600f, seman.AddStatusEffect(other).m_ttl);

        float regen = 1.2f;
        // While the tonic is active, stamina regen of 1.2 becomes 1.8 (×1.5). After the tonic is
        // removed it stays at 1.2.
        seman.ModifyStaminaRegen(ref regen);
        Assert.Equal(1.8f, regen, 4);
        seman.RemoveStatusEffect(tonic.NameHash());
        regen = 1.2f;
        seman.ModifyStaminaRegen(ref regen);
        Assert.Equal(1.2f, regen);
    }
}
