// Issue 4: items, food and player (Plugin.cs, main.cs, SkillExperience.cs, RestedPersistence.cs, EquipmentUpgrades.cs), through the loaded plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using SharedData = ItemDrop.ItemData.SharedData;

namespace quadeto.Tests;

/// <summary>
/// Calls the loaded plug-in's patched game methods directly on bare Unity objects: ObjectDB item
/// scaling, food duration, slots and HUD, inventory rows and carry weight, skill gains, boss power
/// cooldown, buff time kept across logout, and extra upgrade levels from fully extended crafting
/// stations. Each test changes config through Fixture.Set, which the base Dispose undoes in reverse
/// before destroying tracked objects; this Dispose also clears the ObjectDB and Hud singletons the
/// tests create. Private game methods and fields are reached with HarmonyLib's AccessTools and
/// Traverse, so the patched code runs as the game would call it.
/// </summary>
public class PlayerTests : Fixture
{
    public override void Dispose()
    {
        base.Dispose();
        ObjectDB.instance = null;
        Hud.instance = null;
    }

    /// <summary>
    /// Reads a field by name through Traverse, private ones included.
    /// </summary>
    static T Field<T>(object target, string name) => Traverse.Create(target).Field<T>(name).Value;

    /// <summary>
    /// Invokes an instance method by name, private ones included; exceptions thrown inside come
    /// back wrapped in TargetInvocationException, which the HUD layout test relies on.
    /// </summary>
    static object Call(object target, string name, params object[] args) => AccessTools.Method(target.GetType(), name).Invoke(target, args);

    Player NewPlayer(bool local = false)
    {
        Player player = Track(new GameObject("Player")).AddComponent<Player>();
        // Fixture.Destroy clears m_localPlayer again at the end of the test.
        if (local) Player.m_localPlayer = player;
        return player;
    }

    ObjectDB NewDb() => Track(new GameObject("ObjectDB")).AddComponent<ObjectDB>();

    ItemDrop Prefab(string name, SharedData shared)
    {
        ItemDrop drop = EngineHost.MakePrefab(Track(new GameObject(name))).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = shared;
        return drop;
    }

    /// <summary>
    /// A consumable giving 50 health for 1200 seconds unless told otherwise.
    /// </summary>
    static ItemDrop.ItemData Food(string name, float health = 50f, float burn = 1200f) =>
        new() { m_shared = new SharedData { m_name = name, m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_food = health, m_foodBurnTime = burn } };

    [Fact]
    public void ObjectDbAwakeScalesWeightFoodAndStackWithoutCompounding()
    {
        Set("General", "WeightMultiplier", 0.5f);
        Set("Food", "DurationMultiplier", 1.5f);
        Set("Items", "StackSizeMultiplier", 10);
        ObjectDB db = NewDb();
        var wood = new SharedData { m_name = "Wood", m_weight = 10f, m_maxStackSize = 50 };
        var bread = new SharedData { m_name = "Bread", m_weight = 1f, m_maxStackSize = 10, m_foodBurnTime = 1200f };
        var sword = new SharedData { m_name = "Sword", m_weight = 2f, m_maxStackSize = 1 };
        foreach (var s in new[] { wood, bread, sword }) db.m_items.Add(Prefab(s.m_name, s).gameObject);
        // Awake runs twice to show values are scaled from their base, not compounded.
        db.Awake();
        db.Awake();
        // Wood: 10 × 0.5 = 5 weight and 50 × 10 = 500 stack; its zero burn time stays 0.
        Assert.Equal((5f, 0f, 500), (wood.m_weight, wood.m_foodBurnTime, wood.m_maxStackSize));
        // Bread burns 1200 × 1.5 = 1800 s.
        Assert.Equal((0.5f, 1800f, 100), (bread.m_weight, bread.m_foodBurnTime, bread.m_maxStackSize));
        // A single-item stack stays 1; only its weight halves.
        Assert.Equal((1f, 1), (sword.m_weight, sword.m_maxStackSize));
    }

    [Fact]
    public void FoodKeepsFullStrengthAsItsTimeRunsOut()
    {
        Player player = NewPlayer();
        Assert.True((bool)Call(player, "EatFood", Food("Bread")));
        // Halfway through its 1200 s the food still gives its full 50 health.
        player.UpdateFood(600f, false);
        Player.Food food = Assert.Single(player.GetFoods());
        Assert.Equal((600f, 50f), (food.m_time, food.m_health));
    }

    [Fact]
    public void SpawnAddsInventoryRowsAndSetsCarryWeight()
    {
        Set("Inventory", "ExtraRows", 2);
        Set("Player", "MaxCarryWeight", 750f);
        Player player = NewPlayer();
        player.OnSpawned();
        // Two extra rows take the 8-wide inventory from height 4 to 6; with zero rows the height
        // stays 4, and carry weight is 750 either way.
        Assert.Equal((8, 6, 750f), (player.GetInventory().GetWidth(), player.GetInventory().GetHeight(), player.m_maxCarryWeight));
        Set("Inventory", "ExtraRows", 0);
        player = NewPlayer();
        player.OnSpawned();
        Assert.Equal((4, 750f), (player.GetInventory().GetHeight(), player.m_maxCarryWeight));
    }

    [Fact]
    public void RaiseSkillMultipliesOnlyGains()
    {
        Set("Skills", "ExperienceMultiplier", 3f);
        var skills = new Skills();
        skills.RaiseSkill(Skills.SkillType.Swords, 2f);
        skills.RaiseSkill(Skills.SkillType.Axes, 0f);
        skills.RaiseSkill(Skills.SkillType.Bows, -1f);
        // Only positive gains are tripled: 2 becomes 6, while 0 and -1 pass through unchanged.
        Assert.Equal(6f, skills.m_experience[Skills.SkillType.Swords]);
        Assert.Equal(0f, skills.m_experience[Skills.SkillType.Axes]);
        Assert.Equal(-1f, skills.m_experience[Skills.SkillType.Bows]);
    }

    [Fact]
    public void ExtraFoodSlotsLetThePlayerEatMore()
    {
        Set("Food", "ExtraSlots", 1);
        Player player = NewPlayer();
        for (int i = 0; i < 5; i++) Call(player, "EatFood", Food("Food" + i));
        // One extra slot caps five meals at four; a new food can't be eaten until a slot frees,
        // and three extra slots allow six.
        Assert.Equal(4, player.GetFoods().Count);
        Assert.False((bool)Call(player, "CanEat", Food("Other"), false));
        player.GetFoods().RemoveAt(0);
        Assert.True((bool)Call(player, "CanEat", Food("Other"), false));
        Set("Food", "ExtraSlots", 3);
        for (int i = 5; i < 9; i++) Call(player, "EatFood", Food("Food" + i));
        Assert.Equal(6, player.GetFoods().Count);
    }

    [Fact]
    public void HudGainsAFoodSlotPerExtraSlotAndLosesItAgain()
    {
        Set("Food", "ExtraSlots", 1);
        Player player = NewPlayer();
        Hud hud = Track(new GameObject("Hud")).AddComponent<Hud>();
        Image[] Icons() => Field<Image[]>(hud, "m_foodIcons");
        Call(hud, "UpdateFood", player);
        Assert.Equal(4, Icons().Length);
        Assert.Equal(4, Traverse.Create(hud).Field<TMPro.TMP_Text[]>("m_foodTime").Value.Length);
        Transform slot = Icons()[3].transform.parent;
        // The added fourth slot is named quadeto_FoodSlot4, sits under Foods at x 120 and holds
        // the icon and bar together.
        Assert.Equal(("quadeto_FoodSlot4", "Foods", new Vector3(120f, 0f, 0f)), (slot.name, slot.parent.name, slot.localPosition));
        Assert.Same(slot, Traverse.Create(hud).Field<Image[]>("m_foodBars").Value[3].transform.parent);
        Set("Food", "ExtraSlots", 0);
        Call(hud, "UpdateFood", player);
        Assert.Equal(3, Icons().Length);
        // Going back to 0 slots leaves three icons and destroys the added slot object, which
        // Unity's null check then reports as false.
        Assert.False(slot);
    }

    [Fact]
    public void GuardianPowerCooldownIsCappedAndSetOnUse()
    {
        Set("BossPowers", "CooldownMinutes", 10f);
        Player player = NewPlayer();
        player.m_guardianPowerCooldown = 1200f;
        Call(player, "UpdateGuardianPower", 1f);
        // A 10-minute cap cuts a 1200 s cooldown to 600, and one second of update leaves 599.
        Assert.Equal(599f, player.m_guardianPowerCooldown);
        player.m_guardianPowerCooldown = 0f;
        // Using a power from zero sets 600, while a running 100 is left as it is.
        Call(player, "ActivateGuardianPower");
        Assert.Equal(600f, player.m_guardianPowerCooldown);
        player.m_guardianPowerCooldown = 100f;
        Call(player, "ActivateGuardianPower");
        Assert.Equal(100f, player.m_guardianPowerCooldown);
    }

    /// <summary>
    /// Custom-data key for saved buff time; its trailing number is the world UID that Buffs sets.
    /// </summary>
    const string Key = "quadeto.buff.remaining.v1.12345";

    (StatusEffect rested, StatusEffect potion) Buffs()
    {
        // Turns on both persistence options, sets world UID 12345 and registers Rested and a
        // potion consumed by Mead, each lasting 600 s.
        Set("Rested", "PersistAcrossLogout", true);
        Set("Potions", "PersistEffectsAcrossLogout", true);
        Track(ZNet.Create(true, 1L).gameObject).GetComponent<ZNet>().m_worldUID = 12345;
        ObjectDB db = NewDb();
        var rested = new StatusEffect { name = "Rested", m_ttl = 600f };
        var potion = new StatusEffect { name = "Potion", m_ttl = 600f };
        db.m_StatusEffects.AddRange(new[] { rested, potion });
        db.m_items.Add(Prefab("Mead", new SharedData { m_name = "Mead", m_consumeStatusEffect = potion }).gameObject);
        return (rested, potion);
    }

    [Fact]
    public void RestedAndPotionTimeSurviveLogout()
    {
        var (rested, potion) = Buffs();
        int restedHash = rested.NameHash(), potionHash = potion.NameHash();

        Player player = NewPlayer(local: true);
        // After 100 of 600 s, saving records the rested hash with 500 s left.
        player.GetSEMan().AddStatusEffect(rested).UpdateStatusEffect(100f);
        player.Save(new ZPackage());
        Assert.Equal(restedHash + ":500", player.m_customData[Key]);

        Player next = NewPlayer(local: true);
        next.m_customData = new Dictionary<string, string>(player.m_customData);
        // Spawning with that data restores 500 s as both ttl and remaining time and deletes the
        // key.
        next.OnSpawned();
        StatusEffect restored = next.GetSEMan().GetStatusEffect(restedHash);
        Assert.Equal((500f, 500f), (restored.m_ttl, restored.GetRemaningTime()));
        Assert.False(next.m_customData.ContainsKey(Key));

        SEMan seman = next.GetSEMan();
        seman.RemoveAllStatusEffects();
        // Potion 7000 s with rested 90000 s rejects the whole entry so nothing is added; 6000 and
        // 86400 are restored as given.
        next.m_customData[Key] = potionHash + ":7000;" + restedHash + ":90000";
        next.OnSpawned();
        Assert.Empty(seman.GetStatusEffects());
        next.m_customData[Key] = potionHash + ":6000;" + restedHash + ":86400";
        next.OnSpawned();
        Assert.Equal(6000f, seman.GetStatusEffect(potionHash).GetRemaningTime());
        Assert.Equal(86400f, seman.GetStatusEffect(restedHash).GetRemaningTime());

        // After death, saving stores no key even with rested active.
        next.OnDeath();
        seman.AddStatusEffect(rested);
        next.Save(new ZPackage());
        Assert.False(next.m_customData.ContainsKey(Key));
        next.OnSpawned();
        seman.RemoveAllStatusEffects();

        // An expiry key holding UTC ticks 300 s ahead becomes about 300 s of rested and is
        // removed.
        next.m_customData["quadeto.rested.expiry.12345"] = (DateTime.UtcNow.Ticks + TimeSpan.FromSeconds(300).Ticks).ToString(CultureInfo.InvariantCulture);
        next.OnSpawned();
        Assert.InRange(seman.GetStatusEffect(restedHash).GetRemaningTime(), 298f, 300f);
        Assert.False(next.m_customData.ContainsKey("quadeto.rested.expiry.12345"));
    }

    [Fact]
    public void OnlyTheLocalPlayersEnabledBuffsAreStored()
    {
        var (rested, potion) = Buffs();
        Player other = NewPlayer(), player = NewPlayer(local: true);
        foreach (Player p in new[] { other, player }) { p.GetSEMan().AddStatusEffect(rested); p.GetSEMan().AddStatusEffect(potion); }
        // A player other than the local one stores nothing; with one option off only the other
        // buff's hash and its 600 s are written.
        other.Save(new ZPackage());
        Assert.False(other.m_customData.ContainsKey(Key));
        Set("Rested", "PersistAcrossLogout", false);
        player.Save(new ZPackage());
        Assert.Equal(potion.NameHash() + ":600", player.m_customData[Key]);
        Set("Rested", "PersistAcrossLogout", true);
        Set("Potions", "PersistEffectsAcrossLogout", false);
        player.Save(new ZPackage());
        Assert.Equal(rested.NameHash() + ":600", player.m_customData[Key]);
    }

    [Fact]
    public void HudSlotsAreKeptRebuiltOnChangeAndAnOddLayoutIsRefused()
    {
        Set("Food", "ExtraSlots", 1);
        Player player = NewPlayer();
        Hud hud = Track(new GameObject("Hud")).AddComponent<Hud>();
        Call(hud, "UpdateFood", player);
        Transform slot = Field<Image[]>(hud, "m_foodIcons")[3].transform.parent;
        // A second update reuses the same slot, leaving four children under Foods.
        Call(hud, "UpdateFood", player);
        Assert.Same(slot, Field<Image[]>(hud, "m_foodIcons")[3].transform.parent);
        Assert.Equal(4, slot.parent.childCount);
        Set("Food", "ExtraSlots", 3);
        // Changing the count rebuilds: the old slot is destroyed and new ones sit 40 apart from x
        // 120.
        Call(hud, "UpdateFood", player);
        Assert.False(slot);
        Assert.Equal(new[] { "quadeto_FoodSlot4:120", "quadeto_FoodSlot5:160", "quadeto_FoodSlot6:200" },
            Field<Image[]>(hud, "m_foodIcons")[3..].Select(i => i.transform.parent.name + ":" + i.transform.parent.localPosition.x));
        // A five-entry timer array no longer matches the six icons, and the update throws
        // InvalidOperationException instead of rebuilding.
        Traverse.Create(hud).Field("m_foodTime").SetValue(new TMPro.TMP_Text[5]);
        Set("Food", "ExtraSlots", 0);
        var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => Call(hud, "UpdateFood", player));
        Assert.IsType<InvalidOperationException>(error.InnerException);
    }

    (CraftingStation forge, List<StationExtension> extensions, ObjectDB source) Forge()
    {
        // A forge with four extensions reachable through the hammer's piece table in the source
        // ObjectDB, with two extra levels enabled.
        Set("Equipment", "ExtraUpgradeLevels", 2);
        CraftingStation forge = EngineHost.MakePrefab(Track(new GameObject("forge"))).AddComponent<CraftingStation>();
        forge.m_name = "$piece_forge";
        PieceTable table = EngineHost.MakePrefab(Track(new GameObject("HammerPieces"))).AddComponent<PieceTable>();
        var extensions = new List<StationExtension>();
        for (int i = 0; i < 4; i++)
        {
            GameObject go = EngineHost.MakePrefab(Track(new GameObject("ext" + i)));
            go.AddComponent<Piece>().m_name = "$ext" + i;
            StationExtension extension = go.AddComponent<StationExtension>();
            extension.m_craftingStation = forge;
            extensions.Add(extension);
            table.m_pieces.Add(go);
        }
        ObjectDB source = NewDb();
        source.m_items.Add(Prefab("Hammer", new SharedData { m_name = "Hammer", m_buildPieces = table }).gameObject);
        return (forge, extensions, source);
    }

    Recipe Craftable(ObjectDB source, CraftingStation station, ItemDrop.ItemData.ItemType type, int maxQuality)
    {
        var recipe = new Recipe { m_item = Prefab(type.ToString(), new SharedData { m_itemType = type, m_maxQuality = maxQuality }), m_craftingStation = station };
        source.m_recipes.Add(recipe);
        return recipe;
    }

    [Fact]
    public void FullyExtendedStationGivesExtraUpgradeLevels()
    {
        var (forge, extensions, source) = Forge();
        Recipe recipe = Craftable(source, forge, ItemDrop.ItemData.ItemType.OneHandedWeapon, 4);
        SharedData sword = recipe.m_item.m_itemData.m_shared;
        ObjectDB db = NewDb();
        db.CopyOtherDB(source);
        // Copying the DB raises the sword's max quality from 4 by 2 to 6.
        Assert.Equal(6, sword.m_maxQuality);
        Assert.Equal((3, 5, 5, 7), (recipe.GetRequiredStationLevel(3), recipe.GetRequiredStationLevel(5), recipe.GetRequiredStationLevel(6), recipe.GetRequiredStationLevel(7)));
        // Setting the extra levels to 0 brings back 4 and level 6 at once, without another copy.
        Set("Equipment", "ExtraUpgradeLevels", 0);
        Assert.Equal((4, 6), (sword.m_maxQuality, recipe.GetRequiredStationLevel(6)));
        Set("Equipment", "ExtraUpgradeLevels", 2);
        // A stacking extension, or a forge that is an upgrader, gives no extra levels.
        extensions[0].m_stack = true;
        db.CopyOtherDB(source);
        Assert.Equal(4, sword.m_maxQuality);
        extensions[0].m_stack = false;
        forge.m_upgrader = true;
        db.CopyOtherDB(source);
        Assert.Equal(4, sword.m_maxQuality);
    }

    [Fact]
    public void ExtraLevelsCountDistinctEnabledExtensionsAndSkipOtherItems()
    {
        var (forge, extensions, source) = Forge();
        // A duplicate piece name and a disabled piece leave fewer distinct enabled extensions.
        extensions[3].GetComponent<Piece>().m_name = "$ext0";
        extensions[2].GetComponent<Piece>().m_enabled = false;
        Recipe sword = Craftable(source, forge, ItemDrop.ItemData.ItemType.OneHandedWeapon, 4);
        Recipe bar = Craftable(source, forge, ItemDrop.ItemData.ItemType.Material, 4);
        Recipe shield = Craftable(source, forge, ItemDrop.ItemData.ItemType.Shield, 1);
        NewDb().CopyOtherDB(source);
        // The sword still reaches 6, but quality 6 now needs station level 3 instead of 5.
        Assert.Equal((6, 3), (sword.m_item.m_itemData.m_shared.m_maxQuality, sword.GetRequiredStationLevel(6)));
        // A material and a max-quality-1 shield are not raised.
        Assert.Equal((4, 1), (bar.m_item.m_itemData.m_shared.m_maxQuality, shield.m_item.m_itemData.m_shared.m_maxQuality));
    }
}
