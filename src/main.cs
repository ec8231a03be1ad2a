/*
 * Harmony patches that change game behaviour in five areas, each driven by BepInEx config entries.
 * Selected chest types become a single column with many rows, and the row count is kept in the
 * chest's network object so the chest can be reshaped later. The exploration radius is scaled, or
 * the whole map is revealed. The food slot limit is raised, with cloned HUD slots to match, and
 * the boss power cooldown is capped. The Initialize and Reset methods must run before their
 * patches read the config fields; the patches dereference some of those entries without a null
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace quadeto
{
    /// <summary>
    /// Reshapes chest inventories between the native 8-wide grid and a 1-wide list whose height is
    /// the configured row count, and records that height in the chest's ZDO under SavedRowsKey.
    /// </summary>
    internal static class ExpandableChestStorage
    {
        /// <summary>
        /// Field and method accessors for private game members, bound once when the class is first
        /// used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Inventory, int> InventoryWidth = AccessTools.FieldRefAccess<Inventory, int>("m_width");
        private static readonly Action<Inventory, bool, bool> InventoryChanged = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));
        /// <summary>
        /// The ZDO key holding a chest's expanded row count. Any value of 4 or less, including the
        /// default 0, means the chest uses the native layout.
        /// </summary>
        private const string SavedRowsKey = "quadeto.listchest.rows.v1";
        private static ConfigEntry<string> SelectedTypes;
        private static ConfigEntry<int> Rows;
        /// <summary>
        /// Parsed form of SelectedTypes. It is rebuilt only when the raw string differs from
        /// _lastValue.
        /// </summary>
        private static HashSet<string> _types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static ManualLogSource _log;
        private static string _lastValue;

        /// <summary>
        /// Binds both entries; Rows is clamped by its acceptable range to 20 through 1000.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            SelectedTypes = config.Bind("Inventory", "ListChestTypes", "none", "Tipos de baú que usam lista pesquisável e o número de linhas definido em Inventory.ListChestRows: none, wood, iron, blackmetal. Separe vários por vírgula, por exemplo wood,blackmetal. Baús existentes também são incluídos. Sincronizado e bloqueado pelo servidor.");
            Rows = config.Bind("Inventory", "ListChestRows", 250, new ConfigDescription("Número de entradas de itens nos baús selecionados em Inventory.ListChestTypes; cada entrada ocupa uma linha e um slot. A interface mostra somente as linhas visíveis e permite buscar os itens. Padrão 250; mínimo 20 e máximo 1000. Ignorado quando ListChestTypes=none. Sincronizado e bloqueado pelo servidor.", new AcceptableValueRange<int>(20, 1000)));
        }

        /// <summary>
        /// Clearing the cached string makes the next Types call re-parse the config and log unknown
        /// entries again.
        /// </summary>
        internal static void Reset() { _lastValue = null; }

        /// <summary>
        /// Parses the comma-separated setting into canonical type names, caching the result per raw
        /// string. For example, "Madeira, iron, foo" yields {wood, iron} and logs one warning for
        /// "foo".
        /// </summary>
        private static HashSet<string> Types()
        {
            var current = SelectedTypes?.Value ?? "none";
            if (current == _lastValue) return _types;
            _lastValue = current;
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in current.Split(','))
            {
                // The Portuguese aliases map to the same canonical names as the English ones.
                // "none" and empty entries add nothing, so "none,wood" still selects wood.
                switch (raw.Trim().ToLowerInvariant())
                {
                    case "none": break;
                    case "": break;
                    case "wood": case "madeira": values.Add("wood"); break;
                    case "iron": case "ferro": values.Add("iron"); break;
                    case "blackmetal": case "black metal": case "metal negro": values.Add("blackmetal"); break;
                    default: _log?.LogWarning("Unknown Inventory.ListChestTypes value: '" + raw.Trim() + "'."); break;
                }
            }
            _types = values;
            return values;
        }

        /// <summary>
        /// Classifies a chest by its GameObject name: names starting "piece_chest_wood" map to wood
        /// and "piece_chest_blackmetal" to blackmetal. Plain "piece_chest", its "(Clone)" instance
        /// or names starting "piece_chest_iron" map to iron. Other names are never selected.
        /// </summary>
        internal static bool IsSelected(Container chest)
        {
            if (chest == null) return false;
            var name = chest.gameObject.name;
            string type = name.StartsWith("piece_chest_wood", StringComparison.OrdinalIgnoreCase) ? "wood"
                : name.StartsWith("piece_chest_blackmetal", StringComparison.OrdinalIgnoreCase) ? "blackmetal"
                : name.Equals("piece_chest(Clone)", StringComparison.OrdinalIgnoreCase) || name.Equals("piece_chest", StringComparison.OrdinalIgnoreCase) || name.StartsWith("piece_chest_iron", StringComparison.OrdinalIgnoreCase) ? "iron"
                : null;
            return type != null && Types().Contains(type);
        }

        /// <summary>
        /// A chest also counts as a list chest when its ZDO still records more than 4 rows, so
        /// chests expanded earlier keep the list view after their type is deselected.
        /// </summary>
        internal static bool UsesList(Container chest)
        {
            if (IsSelected(chest)) return true;
            var view = chest == null ? null : View(chest);
            return view != null && view.IsValid() && view.GetZDO().GetInt(SavedRowsKey, 0) > 4;
        }

        /// <summary>
        /// Reverts a chest that is no longer selected but still has expanded rows saved. Only the
        /// ZDO owner writes, which keeps peers from reshaping the same chest at once.
        /// </summary>
        internal static void RestoreNativeIfPossible(Container chest)
        {
            if (chest == null || IsSelected(chest)) return;
            var view = View(chest);
            var inv = chest.GetInventory();
            if (view == null || !view.IsValid() || !view.IsOwner() || inv == null || view.GetZDO().GetInt(SavedRowsKey, 0) <= 4) return;
            var items = inv.GetAllItems();
            // The native 8x4 grid holds 32 items, so a chest with more items stays a 1-wide column
            // exactly as tall as its item count. For example, 40 items give 1x40 and a saved value
            // of 40.
            if (items.Count > 32)
            {
                var changed = inv.GetWidth() != 1 || inv.GetHeight() != items.Count;
                var ordered = new List<ItemDrop.ItemData>(items);
                // Row-major sort by the old grid position keeps the items' visible order when they
                // are renumbered into column 0.
                ordered.Sort((a, b) => { var row = a.m_gridPos.y.CompareTo(b.m_gridPos.y); return row == 0 ? a.m_gridPos.x.CompareTo(b.m_gridPos.x) : row; });
                for (int i = 0; i < ordered.Count; i++)
                {
                    var position = new Vector2i(0, i);
                    if (ordered[i].m_gridPos == position) continue;
                    ordered[i].m_gridPos = position;
                    changed = true;
                }
                // Both the inventory's private width and the Container's own size fields are set,
                // so the two agree.
                InventoryWidth(inv) = 1;
                chest.m_width = 1;
                if (inv.GetHeight() != items.Count) inv.SetHeight(items.Count);
                chest.m_height = items.Count;
                // Inventory.Changed is raised only if a position, the shape or the saved value
                // actually changed.
                if (view.GetZDO().GetInt(SavedRowsKey, 0) != items.Count)
                {
                    view.GetZDO().Set(SavedRowsKey, items.Count);
                    changed = true;
                }
                if (changed) InventoryChanged(inv, false, false);
                return;
            }
            // At most 32 items: they are packed row-major into 8 columns. For example, item index
            // 9 goes to (1,1).
            var ordinary = new List<ItemDrop.ItemData>(items);
            ordinary.Sort((a, b) => { var row = a.m_gridPos.y.CompareTo(b.m_gridPos.y); return row == 0 ? a.m_gridPos.x.CompareTo(b.m_gridPos.x) : row; });
            for (int i = 0; i < ordinary.Count; i++) ordinary[i].m_gridPos = new Vector2i(i % 8, i / 8);
            InventoryWidth(inv) = 8;
            chest.m_width = 8;
            inv.SetHeight(4);
            chest.m_height = 4;
            // Writing 0 marks the chest as native, so UsesList and later Load calls treat it as an
            // ordinary chest.
            view.GetZDO().Set(SavedRowsKey, 0);
            InventoryChanged(inv, false, false);
        }

        /// <summary>
        /// For a selected chest owned locally, lays every item out in column 0 in row-major order
        /// of its old position. The height is max(Rows, item count), so with Rows=250 a chest
        /// holding 300 items becomes 1x300 rather than dropping items.
        /// </summary>
        internal static void EnsureRows(Container chest)
        {
            if (!IsSelected(chest)) return;
            var inv = chest.GetInventory();
            if (inv == null) return;
            var view = View(chest);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            int rows = Rows.Value;
            var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            items.Sort((a, b) => { var row = a.m_gridPos.y.CompareTo(b.m_gridPos.y); return row == 0 ? a.m_gridPos.x.CompareTo(b.m_gridPos.x) : row; });
            bool changed = inv.GetWidth() != 1;
            for (int i = 0; i < items.Count; i++)
            {
                var position = new Vector2i(0, i);
                if (items[i].m_gridPos == position) continue;
                items[i].m_gridPos = position;
                changed = true;
            }
            InventoryWidth(inv) = 1;
            chest.m_width = 1;
            var saved = Math.Max(rows, items.Count);
            if (saved != inv.GetHeight()) { inv.SetHeight(saved); changed = true; }
            chest.m_height = saved;
            if (view.GetZDO().GetInt(SavedRowsKey, 0) != saved) { view.GetZDO().Set(SavedRowsKey, saved); changed = true; }
            if (changed) InventoryChanged(inv, false, false);
        }

        /// <summary>
        /// Raises m_height to at least Rows before the game's Awake runs, for selected chests only.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAwakePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Container __instance) { if (IsSelected(__instance)) __instance.m_height = Math.Max(__instance.m_height, Rows.Value); }
        }

        /// <summary>
        /// Widens and heightens the inventory before the game's Load runs, then reshapes it in the
        /// postfix.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Load")]
        private static class ContainerLoadPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Container __instance)
            {
                var inv = __instance?.GetInventory();
                var view = __instance == null ? null : View(__instance);
                if (inv == null || view == null || !view.IsValid()) return;
                // Uses the larger of the saved rows and, for a selected chest, the configured
                // Rows, so a newly selected chest is sized up on its first load.
                var storedRows = Math.Max(view.GetZDO().GetInt(SavedRowsKey, 0), IsSelected(__instance) ? Rows.Value : 0);
                // Any expanded chest gets an 8-wide grid here, whatever layout was saved; the
                // postfix then sets the final width.
                if (storedRows > 4) { InventoryWidth(inv) = 8; __instance.m_width = 8; }
                if (storedRows > inv.GetHeight()) { inv.SetHeight(storedRows); __instance.m_height = storedRows; }
            }
            /// <summary>
            /// EnsureRows handles selected chests and RestoreNativeIfPossible handles deselected
            /// ones; each returns early for the other case.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Container __instance) { EnsureRows(__instance); RestoreNativeIfPossible(__instance); }
        }
    }

    /// <summary>
    /// Scales the minimap exploration radius for the local player, or reveals the entire map when
    /// configured.
    /// </summary>
    internal static class ExplorationRadius
    {
        private static ConfigEntry<float> LandMultiplier;
        private static ConfigEntry<float> SailingMultiplier;
        private static ConfigEntry<bool> RevealEntireMap;
        private static Minimap FullyExploredMinimap;
        private static bool RevealWasEnabled;

        internal static void Initialize(ConfigFile config)
        {
            LandMultiplier = config.Bind("Exploration", "LandRadiusMultiplier", 2f, new ConfigDescription("Multiplicador do raio de exploração fora de barcos.", new AcceptableValueRange<float>(1f, 10f)));
            SailingMultiplier = config.Bind("Exploration", "SailingRadiusMultiplier", 3f, new ConfigDescription("Multiplicador do raio de exploração enquanto estiver a bordo de um barco, inclusive como passageiro.", new AcceptableValueRange<float>(1f, 10f)));
            RevealEntireMap = config.Bind("Exploration", "RevealEntireMap", false, "Revela permanentemente 100% do mapa do mundo atual. O padrão false preserva a exploração normal.");
        }

        internal static void Reset()
        {
            FullyExploredMinimap = null;
            RevealWasEnabled = false;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
        private static class MinimapExplorePatch
        {
            /// <summary>
            /// __state keeps the unscaled radius so the postfix can restore it. Without that, the
            /// multiplier would compound on every update.
            /// </summary>
            private static bool Prefix(Minimap __instance, Player player, out float __state)
            {
                __state = __instance.m_exploreRadius;
                if (player == null || player != Player.m_localPlayer) return true;
                if (RevealEntireMap.Value)
                {
                    // ExploreAll runs when reveal is switched on, or when a new Minimap instance
                    // appears, instead of on every frame. Returning false then skips the original
                    // UpdateExplore.
                    if (!RevealWasEnabled || FullyExploredMinimap != __instance) { __instance.ExploreAll(); FullyExploredMinimap = __instance; }
                    RevealWasEnabled = true;
                    return false;
                }
                RevealWasEnabled = false;
                // Ship.GetLocalShip decides between the two multipliers. For example, a base
                // radius of 100 with the default 3x sailing multiplier becomes 300 for that call.
                var multiplier = Ship.GetLocalShip() != null ? SailingMultiplier.Value : LandMultiplier.Value;
                __instance.m_exploreRadius = __state * multiplier;
                return true;
            }

            /// <summary>
            /// This restores the radius also for other players and for the reveal path, where
            /// __state is simply the unchanged value.
            /// </summary>
            private static void Postfix(Minimap __instance, float __state) { __instance.m_exploreRadius = __state; }
        }
    }

    /// <summary>
    /// Name rules and a step function for terrain tools.
    /// </summary>
    internal static class FlattenRadiusRules
    {
        internal const float Step = 0.5f;
        internal static bool IsFlattenPrefab(string prefabName) { return string.Equals(prefabName, "mud_road", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "mud_road_v2", StringComparison.OrdinalIgnoreCase); }
        internal static bool IsSupportedTerrainAction(string prefabName) { return IsFlattenPrefab(prefabName) || string.Equals(prefabName, "cultivate", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "cultivate_v2", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "grass", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "replant", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "replant_v2", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "paved_road", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "paved_road_v2", StringComparison.OrdinalIgnoreCase); }
        internal static string ActionName(string prefabName)
        {
            if (IsFlattenPrefab(prefabName)) return "terraplanagem";
            if (string.Equals(prefabName, "cultivate", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "cultivate_v2", StringComparison.OrdinalIgnoreCase)) return "cultivo";
            if (string.Equals(prefabName, "grass", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "replant", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "replant_v2", StringComparison.OrdinalIgnoreCase)) return "grama";
            if (string.Equals(prefabName, "paved_road", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "paved_road_v2", StringComparison.OrdinalIgnoreCase)) return "pavimentação";
            return "terreno";
        }
        /// <summary>
        /// Moves current one 0.5 step in the sign of direction, clamped between original and
        /// max(original, maximum). With original 2 and maximum 4, 3 up gives 3.5, and 2 down stays
        /// 2. If maximum is below original, the value stays at original.
        /// </summary>
        internal static float Adjust(float current, float original, float maximum, int direction) { var cap = Math.Max(original, maximum); var adjusted = current + Math.Sign(direction) * Step; return Math.Max(original, Math.Min(cap, adjusted)); }
    }

    /// <summary>
    /// Rewrites the hard-coded limit of three foods in CanEat and EatFood to a configurable one.
    /// </summary>
    [HarmonyPatch]
    internal static class FoodSlotLimit
    {
        private static ConfigEntry<int> ExtraSlots;

        internal static void Initialize(ConfigFile config)
        {
            ExtraSlots = config.Bind("Food", "ExtraSlots", 1, new ConfigDescription("Slots extras de comida: 0 mantém os 3 originais; 1, 2 ou 3 permitem 4, 5 ou 6 comidas. Sincronizado e bloqueado pelo servidor.", new AcceptableValueRange<int>(0, 3)));
        }

        /// <summary>
        /// With ExtraSlots unbound, the default of 1 applies, giving 4.
        /// </summary>
        internal static int Limit() { return 3 + (ExtraSlots?.Value ?? 1); }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), "CanEat");
            yield return AccessTools.Method(typeof(Player), "EatFood");
        }

        /// <summary>
        /// Finds each `ldc 3` that directly follows a read of List&lt;Player.Food&gt;.Count and
        /// turns it into a call to Limit, so the comparison uses the configured value.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var count = AccessTools.PropertyGetter(typeof(List<Player.Food>), "Count");
            int replaced = 0;
            for (int i = 1; i < list.Count; i++)
            {
                if (!list[i - 1].Calls(count) || !list[i].LoadsConstant(3)) continue;
                list[i].opcode = OpCodes.Call;
                list[i].operand = AccessTools.Method(typeof(FoodSlotLimit), "Limit");
                replaced++;
            }
            // The pattern must occur exactly once per target method. Any other count throws, so
            // Harmony fails the patch rather than applying a partial change.
            if (replaced != 1) throw new InvalidOperationException("quadeto: limite de comidas inesperado; patch cancelado.");
            return list;
        }
    }

    /// <summary>
    /// Grows the HUD's food slot arrays to the food limit by cloning the third slot's objects.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "UpdateFood")]
    internal static class FoodSlotDisplay
    {
        /// <summary>
        /// Objects created by this patch, tracked so a later resize can destroy them.
        /// </summary>
        private static readonly List<GameObject> Clones = new List<GameObject>();
        private static Hud ActiveHud;
        private static void Prefix(Hud __instance, ref Image[] ___m_foodBars, ref Image[] ___m_foodIcons, ref TMP_Text[] ___m_foodTime)
        {
            // When a different Hud instance appears, the old clones are forgotten without being
            // destroyed.
            if (ActiveHud != __instance) { Clones.Clear(); ActiveHud = __instance; }
            var limit = FoodSlotLimit.Limit();
            if (___m_foodBars.Length == limit) return;
            // At least the three original slots are needed, and the three arrays must stay
            // parallel.
            if (___m_foodBars.Length < 3 || ___m_foodIcons.Length != ___m_foodBars.Length || ___m_foodTime.Length != ___m_foodBars.Length) throw new InvalidOperationException("quadeto: estrutura dos slots de comida inesperada.");
            foreach (var clone in Clones) if (clone != null) { clone.SetActive(false); UnityEngine.Object.Destroy(clone); }
            Clones.Clear();
            // After the clones are destroyed, the arrays are cut back to the three originals and
            // rebuilt from there. A limit of 3 therefore leaves only the originals.
            System.Array.Resize(ref ___m_foodBars, 3);
            System.Array.Resize(ref ___m_foodIcons, 3);
            System.Array.Resize(ref ___m_foodTime, 3);
            // Each loop iteration adds one slot. For example, a limit of 5 appends two icon, time
            // and bar entries.
            while (___m_foodIcons.Length < limit)
            {
                var slotRoot = FindSlotRoot(___m_foodIcons);
                Transform clonedRoot = null;
                // The whole slot subtree is cloned when one exists; otherwise only the icon object
                // is cloned.
                var icon = slotRoot != null ? CloneSlotAndGet(___m_foodIcons, slotRoot, out clonedRoot) : CloneNext(___m_foodIcons);
                TMP_Text time = null;
                var oldTexts = ___m_foodIcons[___m_foodIcons.Length - 1].GetComponentsInChildren<TMP_Text>(true);
                var texts = icon.GetComponentsInChildren<TMP_Text>(true);
                // The time text is found by matching its index among the last icon's TMP_Text
                // children. A clone keeps the same child order, so the same index points to the
                // copy.
                for (int i = 0; i < oldTexts.Length; i++) if (oldTexts[i] == ___m_foodTime[___m_foodIcons.Length - 1]) time = texts[i];
                if (time == null && slotRoot != null && ___m_foodTime[___m_foodIcons.Length - 1].transform.IsChildOf(slotRoot)) time = GetMatchingComponent(___m_foodTime[___m_foodIcons.Length - 1], slotRoot, clonedRoot);
                if (time == null) time = CloneNext(___m_foodTime);
                Image bar = null;
                // The bar is taken from the cloned slot only if it sits under the slot root;
                // otherwise it is cloned separately.
                if (slotRoot != null && ___m_foodBars[___m_foodIcons.Length - 1].transform.IsChildOf(slotRoot)) bar = GetMatchingComponent(___m_foodBars[___m_foodIcons.Length - 1], slotRoot, clonedRoot);
                if (bar == null) bar = CloneNext(___m_foodBars);
                Append(ref ___m_foodIcons, icon);
                Append(ref ___m_foodTime, time);
                Append(ref ___m_foodBars, bar);
            }
        }

        /// <summary>
        /// Climbs to the nearest ancestor containing the first two icons, then returns that
        /// ancestor's child that holds the last icon. Returns null when the icon itself is that
        /// child, meaning there is no separate slot container.
        /// </summary>
        private static Transform FindSlotRoot(Image[] icons)
        {
            Transform common = icons[icons.Length - 1].transform.parent;
            while (common != null && (!icons[0].transform.IsChildOf(common) || !icons[1].transform.IsChildOf(common))) common = common.parent;
            if (common == null) return null;
            var child = icons[icons.Length - 1].transform;
            while (child.parent != null && child.parent != common) child = child.parent;
            return child == icons[icons.Length - 1].transform ? null : child;
        }

        /// <summary>
        /// items[Length-2] is walked up to its sibling under the same parent, giving the previous
        /// slot's root for spacing.
        /// </summary>
        private static T CloneSlotAndGet<T>(T[] items, Transform slotRoot, out Transform cloneRoot) where T : Component
        {
            Transform previousChild = items[items.Length - 2].transform;
            while (previousChild.parent != null && previousChild.parent != slotRoot.parent) previousChild = previousChild.parent;
            cloneRoot = UnityEngine.Object.Instantiate(slotRoot, slotRoot.parent, false);
            Clones.Add(cloneRoot.gameObject);
            cloneRoot.name = "quadeto_FoodSlot" + (items.Length + 1);
            // Continues the spacing of the last two slots. With slot roots at x=0 and x=60, the
            // clone goes to x=120.
            cloneRoot.localPosition = slotRoot.localPosition + (slotRoot.localPosition - previousChild.localPosition);
            return GetMatchingComponent(items[items.Length - 1], slotRoot, cloneRoot);
        }

        /// <summary>
        /// Records the sibling-index path from original up to originalRoot, then replays it down
        /// from cloneRoot. Returns null if originalRoot is not an ancestor.
        /// </summary>
        private static T GetMatchingComponent<T>(T original, Transform originalRoot, Transform cloneRoot) where T : Component
        {
            var path = new Stack<int>();
            var child = original.transform;
            while (child != originalRoot) { path.Push(child.GetSiblingIndex()); child = child.parent; if (child == null) return null; }
            child = cloneRoot;
            while (path.Count > 0) child = child.GetChild(path.Pop());
            return child.GetComponent<T>();
        }

        /// <summary>
        /// Clones a single component's GameObject next to the last item, spaced like the last two,
        /// measured in the parent's local space.
        /// </summary>
        private static T CloneNext<T>(T[] items) where T : Component
        {
            var previous = items[items.Length - 1];
            var clone = UnityEngine.Object.Instantiate(previous, previous.transform.parent, false);
            Clones.Add(clone.gameObject);
            clone.name = "quadeto_FoodSlot" + (items.Length + 1) + "_" + previous.name;
            var parent = previous.transform.parent;
            var lastPosition = parent.InverseTransformPoint(previous.transform.position);
            var previousPosition = parent.InverseTransformPoint(items[items.Length - 2].transform.position);
            clone.transform.localPosition = lastPosition + (lastPosition - previousPosition);
            return clone;
        }

        /// <summary>
        /// Returns a new, longer array through ref, so the Hud's field receives it via the Harmony
        /// ref parameter.
        /// </summary>
        private static void Append<T>(ref T[] items, T item)
        {
            Array.Resize(ref items, items.Length + 1);
            items[items.Length - 1] = item;
        }
    }

    /// <summary>
    /// Caps the boss power cooldown at the configured number of minutes; the buff duration is
    /// unchanged.
    /// </summary>
    internal static class GuardianPowerCooldown
    {
        private static ConfigEntry<float> CooldownMinutes;

        internal static void Initialize(ConfigFile config)
        {
            CooldownMinutes = config.Bind("BossPowers", "CooldownMinutes", 10f, new ConfigDescription("Tempo de recarga dos poderes de boss em minutos. Altera apenas o cooldown; a duração do buff permanece original.", new AcceptableValueRange<float>(0f, 120f)));
        }

        [HarmonyPatch(typeof(Player), "UpdateGuardianPower")]
        private static class GuardianPowerUpdatePatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == null || CooldownMinutes == null) return;
                // Minutes are converted to seconds; the default 10 gives 600. A longer remaining
                // cooldown is cut down to this value on every update.
                var full = CooldownMinutes.Value * 60f;
                if (__instance.m_guardianPowerCooldown > full) __instance.m_guardianPowerCooldown = full;
            }
        }

        [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
        private static class GuardianPowerActivationPatch
        {
            /// <summary>
            /// __state records whether the power was ready, meaning the cooldown was at or below
            /// zero before activation.
            /// </summary>
            private static void Prefix(Player __instance, out bool __state) { __state = __instance != null && __instance.m_guardianPowerCooldown <= 0f; }
            private static void Postfix(Player __instance, bool __state)
            {
                if (!__state || __instance == null || CooldownMinutes == null) return;
                // Only an activation that actually started a cooldown gets it replaced with the
                // configured length.
                if (__instance.m_guardianPowerCooldown <= 0f) return;
                __instance.m_guardianPowerCooldown = CooldownMinutes.Value * 60f;
            }
        }
    }
}
