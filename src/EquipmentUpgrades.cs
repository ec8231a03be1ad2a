/*
 * Raises the maximum quality of upgradable equipment by a configured number of levels and makes
 * those extra levels require a crafting station with every extension built. Apply scans the build
 * piece tables reachable from items, counts the distinct enabled extensions per station name, then
 * raises m_maxQuality for equipment whose next upgrade needs such a station. The original limits
 * are kept so repeated runs never compound and Restore can undo them. A postfix on
 * GetRequiredStationLevel sets the station level required for the added qualities, and Apply runs
 * again after ObjectDB.CopyOtherDB and whenever the setting changes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace quadeto
{
  internal static class EquipmentUpgrades
  {
    private static ConfigEntry<int> ExtraLevels;
    /// <summary>
    /// Keeps the first max quality seen for each shared item data, so each Apply adds the extra
    /// levels to the original value and not to an already raised one.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> OriginalLimits = new Dictionary<ItemDrop.ItemData.SharedData, int>();
    /// <summary>
    /// Station name mapped to 1 plus its number of distinct extension names, the station level
    /// reached with every extension built.
    /// </summary>
    private static readonly Dictionary<string, int> StationMaxima = new Dictionary<string, int>();

    internal static void Initialize(ConfigFile config)
    {
      ExtraLevels = config.Bind("Equipment", "ExtraUpgradeLevels", 2, new ConfigDescription("Níveis extras para armas, escudos e armaduras melhoráveis. 2 aumenta um limite original de 4 para 6; 0 preserva original. Os níveis extras exigem a estação com todas as melhorias disponíveis no catálogo de construção. Custos e atributos seguem as fórmulas nativas. Não reduz a qualidade de itens existentes. Sincronizado e bloqueado pelo servidor.", new AcceptableValueRange<int>(0, 10)));
      ExtraLevels.SettingChanged += OnChanged;
    }

    private static void OnChanged(object sender, System.EventArgs args) { Apply(ObjectDB.instance); }

    private static bool IsEquipment(ItemDrop.ItemData.ItemType type)
    {
      switch (type)
      {
        case ItemDrop.ItemData.ItemType.OneHandedWeapon:
        case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
        case ItemDrop.ItemData.ItemType.Bow:
        case ItemDrop.ItemData.ItemType.Shield:
        case ItemDrop.ItemData.ItemType.Helmet:
        case ItemDrop.ItemData.ItemType.Chest:
        case ItemDrop.ItemData.ItemType.Legs:
        case ItemDrop.ItemData.ItemType.Hands:
        case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
        case ItemDrop.ItemData.ItemType.Shoulder:
          return true;
      }
      return false;
    }

    internal static void Apply(ObjectDB db)
    {
      if (db?.m_items == null || ExtraLevels == null) return;
      Dictionary<string, HashSet<string>> extensionNames = new Dictionary<string, HashSet<string>>();
      HashSet<string> stationsWithStacks = new HashSet<string>();
      // Several items can share one piece table; each table is scanned only once.
      HashSet<PieceTable> countedTables = new HashSet<PieceTable>();
      foreach (GameObject item in db.m_items)
      {
        PieceTable table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
        if (table == null || !countedTables.Add(table)) continue;
        foreach (GameObject prefab in table.m_pieces)
        {
          if (prefab == null) continue;
          StationExtension extension = prefab.GetComponent<StationExtension>();
          Piece piece = prefab.GetComponent<Piece>();
          if (extension?.m_craftingStation == null || piece == null || !piece.m_enabled) continue;
          string station = extension.m_craftingStation.m_name;
          // A station with any stacking extension gets no entry in StationMaxima, so its items are
          // not extended.
          if (extension.m_stack) stationsWithStacks.Add(station);
          if (!extensionNames.TryGetValue(station, out HashSet<string> names))
          {
            extensionNames[station] = names = new HashSet<string>();
          }
          // Names are deduplicated, so an extension listed in two tables counts once; a station
          // with 4 distinct extensions gets a maximum of 5.
          names.Add(piece.m_name);
        }
      }
      StationMaxima.Clear();
      foreach (KeyValuePair<string, HashSet<string>> entry in extensionNames)
      {
        if (!stationsWithStacks.Contains(entry.Key)) StationMaxima[entry.Key] = 1 + entry.Value.Count;
      }
      HashSet<ItemDrop.ItemData.SharedData> extendable = new HashSet<ItemDrop.ItemData.SharedData>();
      foreach (Recipe recipe in db.m_recipes)
      {
        ItemDrop.ItemData.SharedData shared = recipe?.m_item?.m_itemData?.m_shared;
        if (shared == null || !IsEquipment(shared.m_itemType)) continue;
        if (!OriginalLimits.TryGetValue(shared, out int originalMax)) OriginalLimits[shared] = originalMax = shared.m_maxQuality;
        // Looks up the station that would be required for the first level beyond the original; for
        // an original limit of 4 that is level 5.
        CraftingStation next = recipe.GetRequiredStation(originalMax + 1);
        // Items with a limit of 1, and items upgraded at upgrader stations, are not extended.
        if (originalMax > 1 && next != null && !next.m_upgrader && StationMaxima.ContainsKey(next.m_name))
        {
          extendable.Add(shared);
        }
      }
      foreach (KeyValuePair<ItemDrop.ItemData.SharedData, int> entry in OriginalLimits)
      {
        // With an original limit of 4 and 2 extra levels the result is 6; entries that are no
        // longer extendable go back to their original limit.
        entry.Key.m_maxQuality = extendable.Contains(entry.Key) ? entry.Value + ExtraLevels.Value : entry.Value;
      }
    }

    /// <summary>
    /// Unsubscribes from setting changes, puts every recorded limit back and forgets both tables.
    /// </summary>
    internal static void Restore()
    {
      if (ExtraLevels != null) ExtraLevels.SettingChanged -= OnChanged;
      foreach (KeyValuePair<ItemDrop.ItemData.SharedData, int> entry in OriginalLimits) entry.Key.m_maxQuality = entry.Value;
      OriginalLimits.Clear();
      StationMaxima.Clear();
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class CopyDatabasePatch
    {
      /// <summary>
      /// Runs after other postfixes on CopyOtherDB, so the items and recipes they add are included.
      /// </summary>
      [HarmonyPostfix, HarmonyPriority(Priority.Last)]
      private static void Postfix(ObjectDB __instance) { Apply(__instance); }
    }

    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
    private static class RequiredLevelPatch
    {
      [HarmonyPostfix]
      private static void Postfix(Recipe __instance, int quality, ref int __result)
      {
        ItemDrop.ItemData.SharedData shared = __instance.m_item?.m_itemData?.m_shared;
        // Applies only to the added qualities, from the original limit plus one up to the raised
        // maximum, and only while extra levels are configured.
        if (ExtraLevels == null || ExtraLevels.Value == 0 || shared == null || !OriginalLimits.TryGetValue(shared, out int originalMax) || quality <= originalMax || quality > shared.m_maxQuality) return;
        CraftingStation station = __instance.GetRequiredStation(quality);
        // Every added quality requires the fully extended station; with 4 extensions, qualities 5
        // and 6 both require station level 5.
        if (station != null && !station.m_upgrader && StationMaxima.TryGetValue(station.m_name, out int count)) __result = count;
      }
    }
  }
}
