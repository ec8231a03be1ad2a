/*
 * Lets the local player build, craft and upgrade with items held in nearby chests, by patching the
 * game's requirement checks and resource consumption through Harmony. While a requirement check
 * runs, _requirementContext holds the player and nearby containers, so the patched
 * Inventory.CountItems and HaveItem add chest stock. While ConsumeResources runs,
 * _consumptionContext lets the RemoveItem patch take any shortfall from chests after the inventory
 * has been used. Builds and crafts the inventory alone cannot cover are held back: a
 * ChestAccess.Begin request is made for the relevant chests, and its callback replays the
 * placement or craft if nothing has changed. Ctrl-click on a requirement icon or build piece pulls
 * items into the inventory. Each patched call saves the previous context and restores it
 * afterwards, so nested calls unwind correctly.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace quadeto;

internal static class CraftFromContainers
{
    private static ConfigEntry<bool> Enabled;
    private static ConfigEntry<float> Radius;
    private static ConfigEntry<bool> CtrlClickPull;
    /// <summary>
    /// Delegates and field refs for private Player members, resolved once when the class is first
    /// used.
    /// </summary>
    private static readonly Func<Player, Piece> SelectedPiece = AccessTools.MethodDelegate<Func<Player, Piece>>(AccessTools.Method(typeof(Player), "GetSelectedPiece"));
    private static readonly Action<Player, bool, float> UpdatePlacement = AccessTools.MethodDelegate<Action<Player, bool, float>>(AccessTools.Method(typeof(Player), "UpdatePlacement"));
    private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, bool> NoPlacementCost = AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
    /// <summary>
    /// Nearby-container cache. It is reused only for the same player and radius, within 0.25 s, and
    /// while the player has moved less than 0.25 units. Setting _cacheExpiresAt to 0 forces the
    /// next lookup to rescan.
    /// </summary>
    private static List<Container> _cachedContainers = [];
    private static ResourceContext _requirementContext;
    private static ResourceContext _consumptionContext;
    private static Player _cachedPlayer;
    private static Vector3 _cachedPosition;
    private static float _cachedRadius;
    private static float _cacheExpiresAt;
    /// <summary>
    /// Realtime before which the CanBuild check may not start another background chest request,
    /// which limits those requests to one per second.
    /// </summary>
    private static float _nextBuildAccess;
    /// <summary>
    /// Captured by each deferred craft. Reset and the craft-cancel patch increment it, so an older
    /// callback sees a mismatch and does nothing.
    /// </summary>
    private static int _craftGeneration;
    /// <summary>
    /// At most one build waits for chest access at a time. Further placement clicks are swallowed
    /// while it is set.
    /// </summary>
    private static PendingBuild _pendingBuild;
    /// <summary>
    /// _replayingBuild lets the replayed UpdatePlacement bypass AuthorizeBuildPatch.
    /// _forcePlaceButton makes the next "Attack" query report pressed exactly once.
    /// </summary>
    private static bool _replayingBuild;
    private static bool _forcePlaceButton;

    /// <summary>
    /// Incrementing the generation and dropping the pending build makes any in-flight ChestAccess
    /// callback return early: the craft fails the generation check and the build fails the
    /// ReferenceEquals check.
    /// </summary>
    internal static void Reset()
    {
        _requirementContext = _consumptionContext = null;
        _cachedPlayer = null;
        _cachedContainers.Clear();
        _cacheExpiresAt = _nextBuildAccess = 0f;
        _craftGeneration++;
        _pendingBuild = null;
        _replayingBuild = _forcePlaceButton = false;
    }

    internal static void Update()
    {
        // Starts a build that was queued while ChestAccess was busy, once it reports idle.
        if (_pendingBuild != null && !ChestAccess.Busy) BeginPendingBuild();
    }

    /// <summary>
    /// A queued build stays valid only if all of these hold: the same live, non-teleporting local
    /// player; the same selected piece; the 10 s deadline has not passed; and the same ghost
    /// object, moved less than 0.2 units and rotated less than 2 degrees. For example, nudging the
    /// ghost by 0.3 units cancels it.
    /// </summary>
    private static bool BuildTargetUnchanged(PendingBuild pending)
    {
        if (pending == null || pending.Player == null || pending.Player != Player.m_localPlayer || pending.Player.IsDead() || pending.Player.IsTeleporting()
            || SelectedPiece(pending.Player) != pending.Piece || Time.realtimeSinceStartup > pending.Deadline) return false;
        GameObject currentGhost = PlacementGhost(pending.Player);
        return currentGhost != null && currentGhost == pending.Ghost && Vector3.Distance(currentGhost.transform.position, pending.Position) < .2f
            && Quaternion.Angle(currentGhost.transform.rotation, pending.Rotation) < 2f;
    }

    /// <summary>
    /// Re-validates the queued build, then asks ChestAccess for the chests that hold its cost
    /// items. A false return from Begin means no request was started, so the pending build is
    /// dropped rather than left waiting.
    /// </summary>
    private static void BeginPendingBuild()
    {
        PendingBuild pending = _pendingBuild;
        if (!BuildTargetUnchanged(pending))
        {
            _pendingBuild = null;
            return;
        }
        if (!ChestAccess.Begin(pending.Player, ResourceChests(pending.Player, pending.Costs.Keys), Radius.Value, (available, blocked) =>
        {
            // A Reset or a different pending build since the request began means this callback is
            // stale.
            if (!ReferenceEquals(_pendingBuild, pending)) return;
            _pendingBuild = null;
            // Expires the container cache so later counts rescan after the chests' state changed.
            _cacheExpiresAt = 0f;
            if (!BuildTargetUnchanged(pending)) return;
            // Counts only the chests delivered to the callback, added to the inventory, against
            // the summed costs.
            if (!CoversCosts(pending.Player, pending.Costs, available))
            {
                string costs = string.Join(", ", pending.Costs.Select(cost => $"{cost.Key}:{cost.Value}"));
                Plugin.Log.LogWarning($"Build chest stock unavailable: piece={pending.Piece.name}, authorized={available.Count}, " +
                    $"inUse={blocked.Count}, requirements={costs}.");
                pending.Player.Message(MessageHud.MessageType.Center, blocked.Count > 0 ? "Chest in use." : "Nearby chest resources are unavailable.");
                return;
            }
            // Replays placement with takeInput true. The prefix passes through because of
            // _replayingBuild, and the game's input check sees "Attack" pressed via
            // ReplayBuildInputPatch. The finally block clears both flags even if placement throws
            // or never queries the button.
            _replayingBuild = _forcePlaceButton = true;
            try { UpdatePlacement(pending.Player, true, Time.deltaTime); }
            finally { _replayingBuild = _forcePlaceButton = false; }
        })) _pendingBuild = null;
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    private static class AuthorizeBuildPatch
    {
        /// <summary>
        /// Acts only on a placement press by the local player. It returns true (original runs) when
        /// the inventory alone covers the cost, a cost cheat is active, or no nearby chest holds
        /// any needed item. Otherwise it skips UpdatePlacement for this frame and queues a
        /// PendingBuild snapshot of the piece, ghost pose and costs.
        /// </summary>
        private static bool Prefix(Player __instance, bool takeInput)
        {
            if (_replayingBuild || !Enabled.Value || ShiftAutoPlant.InventoryOnly || !takeInput || __instance == null || __instance != Player.m_localPlayer
                || (!ZInput.GetButtonDown("Attack") && !ZInput.GetButtonDown("JoyPlace"))) return true;
            Piece piece = SelectedPiece(__instance);
            GameObject ghost = PlacementGhost(__instance);
            if (piece == null || ghost == null || __instance.NoCostCheat() || NoPlacementCost(__instance)) return true;
            var costs = Costs(piece.m_resources, 0, 1);
            // An empty chest list makes this an inventory-only check. An empty cost dictionary
            // counts as covered.
            if (costs.Count == 0 || CoversCosts(__instance, costs, [])) return true;
            if (!ResourceChests(__instance, costs.Keys).Any()) return true;
            if (_pendingBuild != null) return false;
            _pendingBuild = new PendingBuild { Player = __instance, Piece = piece, Ghost = ghost, Position = ghost.transform.position,
                Rotation = ghost.transform.rotation, Costs = costs, Deadline = Time.realtimeSinceStartup + 10f };
            if (!ChestAccess.Busy) BeginPendingBuild();
            return false;
        }
    }

    /// <summary>
    /// Merges requirements by shared item name and skips entries with no name or a non-positive
    /// amount. For example, wood 5 and wood 3 with multiplier 2 give wood 16.
    /// </summary>
    private static Dictionary<string, int> Costs(Piece.Requirement[] requirements, int quality, int multiplier)
    {
        var costs = new Dictionary<string, int>();
        foreach (Piece.Requirement requirement in requirements)
        {
            string itemName = requirement?.m_resItem?.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(itemName)) continue;
            int amount = requirement.GetAmount(quality) * multiplier;
            if (amount > 0)
            {
                costs.TryGetValue(itemName, out int current);
                costs[itemName] = current + amount;
            }
        }
        return costs;
    }

    /// <summary>
    /// Nulls _requirementContext during the check so the CountItems patch does not add chest stock
    /// a second time, then restores it in finally. Chest stock counts only from chests ChestAccess
    /// allows mutating and QuickStack says are reachable within the radius.
    /// </summary>
    private static bool CoversCosts(Player player, Dictionary<string, int> costs, IEnumerable<Container> chests)
    {
        ResourceContext saved = _requirementContext;
        _requirementContext = null;
        try
        {
            return costs.All(cost => player.GetInventory().CountItems(cost.Key) + chests
                .Where(chest => ChestAccess.CanMutate(chest) && QuickStack.CanAccessChest(chest, player, Radius.Value))
                .Sum(chest => chest.GetInventory().CountItems(cost.Key)) >= cost.Value);
        }
        finally { _requirementContext = saved; }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class AuthorizeCraftPatch
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> Recipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Upgrade = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        private static readonly AccessTools.FieldRef<InventoryGui, int> Variant = AccessTools.FieldRefAccess<InventoryGui, int>("m_craftVariant");
        private static readonly AccessTools.FieldRef<InventoryGui, int> Amount = AccessTools.FieldRefAccess<InventoryGui, int>("m_multiCraftAmount");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> Multiple = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
        private static readonly Action<InventoryGui, Player> Craft = AccessTools.MethodDelegate<Action<InventoryGui, Player>>(AccessTools.Method(typeof(InventoryGui), "DoCrafting"));

        /// <summary>
        /// Intercepts crafting for the local player when the inventory alone is short. The original
        /// runs unchanged while ChestAccess.PreparedChests is set. Quality is the upgrade item's
        /// quality plus one, so a new item uses 1 and upgrading a quality-2 item uses 3. The
        /// multiplier is the multi-craft amount only when multi-crafting.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            if (!Enabled.Value || ShiftAutoPlant.InventoryOnly || player != Player.m_localPlayer || player == null || player.NoCostCheat() || ChestAccess.PreparedChests != null) return true;
            Recipe recipe = Recipe(__instance);
            if (recipe == null) return true;
            ItemDrop.ItemData upgrade = Upgrade(__instance);
            int upgradeQuality = upgrade?.m_quality ?? 0, quality = upgradeQuality + 1, variant = Variant(__instance),
                amount = Amount(__instance);
            bool multiple = Multiple(__instance);
            var costs = Costs(recipe.m_resources, quality, multiple ? amount : 1);
            if (CoversCosts(player, costs, [])) return true;
            // Refuses rather than queueing while another chest transfer runs.
            if (ChestAccess.Busy) { player.Message(MessageHud.MessageType.Center, "Chest transfer in progress."); return false; }
            // The generation and crafting station are captured so the callback can detect a
            // cancel, a reset or a station change.
            int generation = _craftGeneration;
            CraftingStation station = player.GetCurrentCraftingStation();

            // The Begin result is ignored and the original DoCrafting is always skipped here.
            // Crafting then happens only through the callback.
            ChestAccess.Begin(player, ResourceChests(player, costs.Keys), Radius.Value, (available, blocked) =>
            {
                // Any change to the recipe, upgrade item or its quality, variant, amount,
                // multi-craft flag, station or GUI visibility drops the craft silently.
                if (__instance == null || !InventoryGui.IsVisible() || generation != _craftGeneration || Recipe(__instance) != recipe
                    || Upgrade(__instance) != upgrade || (Upgrade(__instance)?.m_quality ?? 0) != upgradeQuality || Variant(__instance) != variant
                    || Amount(__instance) != amount || Multiple(__instance) != multiple || player.GetCurrentCraftingStation() != station) return;
                _cacheExpiresAt = 0f;
                // The message is shown only when chests were in use and the requirements still
                // fail. Craft is called either way.
                if (blocked.Count > 0 && !player.HaveRequirements(recipe, discover: false, quality, multiple ? amount : 1))
                    player.Message(MessageHud.MessageType.Center, "Chest in use.");
                Craft(__instance, player);
            });
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
    private static class CraftCancelPatch
    {
        /// <summary>
        /// Invalidates any deferred craft still waiting for chest access.
        /// </summary>
        private static void Prefix() { _craftGeneration++; }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    private static class RecipeRequirementPatch
    {
        /// <summary>
        /// Only non-discovery checks (discover false) count chest stock, so recipe discovery stays
        /// inventory-based. __state carries the outer context back for the postfix.
        /// </summary>
        private static void Prefix(Player __instance, bool discover, out ResourceContext __state)
        {
            __state = _requirementContext;
            if (!discover) _requirementContext = CreateContext(__instance);
        }

        private static void Postfix(ResourceContext __state) { _requirementContext = __state; }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", [typeof(Piece), typeof(Player.RequirementMode)])]
    private static class BuildingRequirementPatch
    {
        /// <summary>
        /// Every mode except IsKnown counts chest stock. For CanBuild, the context is narrowed to
        /// chests ChestAccess allows mutating. If the selected piece still isn't covered, a
        /// background chest request is started at most once per second, and its callback only
        /// expires the cache.
        /// </summary>
        private static void Prefix(Player __instance, Piece piece, Player.RequirementMode mode, out ResourceContext __state)
        {
            __state = _requirementContext;
            if (mode != Player.RequirementMode.IsKnown) _requirementContext = CreateContext(__instance);
            if (mode == Player.RequirementMode.CanBuild && _requirementContext != null)
            {
                var chests = _requirementContext.Containers.Where(ChestAccess.CanMutate).ToList();
                var costs = Costs(piece.m_resources, 0, 1);
                if (_pendingBuild == null && !ChestAccess.Busy && Time.realtimeSinceStartup >= _nextBuildAccess
                    && SelectedPiece(__instance) == piece && !CoversCosts(__instance, costs, chests))
                {
                    _nextBuildAccess = Time.realtimeSinceStartup + 1f;
                    ChestAccess.Begin(__instance, ResourceChests(__instance, costs.Keys), Radius.Value,
                        (available, blocked) => { _cacheExpiresAt = 0f; });
                }
                // Replaces the context so the game's own CanBuild counting sees only the mutable
                // chests.
                _requirementContext = new ResourceContext(__instance, chests);
            }
        }

        private static void Postfix(ResourceContext __state) { _requirementContext = __state; }
    }

    /// <summary>
    /// The legacy key is bound only to read its value as the default for the new Ctrl key, then
    /// removed and the file saved. The radius is constrained to 1–100.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        ConfigEntry<bool> oldPull = config.Bind("Crafting", "ShiftClickPullResources", true);
        CtrlClickPull = config.Bind("Crafting", "CtrlClickPullResources", oldPull.Value,
            new ConfigDescription("Ctrl + clique esquerdo no ingrediente da bancada traz a quantidade completa do custo exibido, independente do estoque no inventário. No menu de construção, Ctrl + clique na peça traz todos os ingredientes para construir uma unidade, independente do estoque no inventário. Se houver menos, traz o disponível. Respeita NearbyChestRadius, acesso, baús em uso e espaço. Não produz/constrói automaticamente. Sincronizado e bloqueado pelo servidor."));
        ConfigRemoveLegacyPull(config, oldPull);
        Enabled = config.Bind("Crafting", "UseNearbyChestResources", true, new ConfigDescription("Permite construir, fabricar e melhorar itens usando recursos de baús próximos depois dos recursos do inventário."));
        Radius = config.Bind("Crafting", "NearbyChestRadius", 25f, new ConfigDescription("Raio em metros usado para localizar baús cujos recursos podem ser usados na construção e em todas as estações.", new AcceptableValueRange<float>(1f, 100f)));
    }

    private static void ConfigRemoveLegacyPull(ConfigFile config, ConfigEntry<bool> oldPull)
    {
        config.Remove(oldPull.Definition);
        config.Save();
    }

    internal static bool IsResourcePullModifierHeld()
    {
        // Either Control key counts.
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    /// <summary>
    /// A null context means no chest stock is counted: the feature is off, inventory-only mode is
    /// on, or the player is not local.
    /// </summary>
    private static ResourceContext CreateContext(Player player)
    {
        if (!Enabled.Value || ShiftAutoPlant.InventoryOnly || player == null || player != Player.m_localPlayer) return null;
        return new ResourceContext(player, GetNearbyContainers(player));
    }

    [HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
    private static class BuildingResourcePullPatch
    {
        /// <summary>
        /// Ctrl-click on a build-menu piece pulls one unit's ingredients at quality 0 and skips the
        /// normal piece selection by returning false. Duplicate item names are summed as in Costs.
        /// </summary>
        private static bool Prefix(Piece piece)
        {
            if (!CtrlClickPull.Value || !IsResourcePullModifierHeld()
                || piece == null || Player.m_localPlayer == null) return true;
            var requirements = new Dictionary<string, int>();
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                string itemName = requirement?.m_resItem?.m_itemData?.m_shared?.m_name;
                if (string.IsNullOrEmpty(itemName)) continue;
                int amount = requirement.GetAmount(0);
                if (amount <= 0) continue;
                requirements.TryGetValue(itemName, out int currentAmount);
                requirements[itemName] = currentAmount + amount;
            }
            PullResources(Player.m_localPlayer, requirements);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    private static class RequirementDisplayPatch
    {
        private static readonly HashSet<int> AdjustedTextInstances = [];

        /// <summary>
        /// Every requirement row gets a RequirementResourcePull component, refreshed with the
        /// player, item and required amount. The item name is cleared when SetupRequirement
        /// returned false. The icon is made a raycast target so it can receive clicks. The amount
        /// text is then rewritten as "inventory / required" with the nearby chest count on a
        /// smaller second line.
        /// </summary>
        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier, bool __result)
        {
            if (elementRoot != null)
            {
                var pull = elementRoot.GetComponent<RequirementResourcePull>();
                if (pull == null) pull = elementRoot.gameObject.AddComponent<RequirementResourcePull>();
                pull.Player = player;
                pull.ItemName = __result ? req?.m_resItem?.m_itemData?.m_shared?.m_name : null;
                pull.RequiredAmount = req == null ? 0 : req.GetAmount(quality) * craftMultiplier;
                Graphic icon = elementRoot.Find("res_icon")?.GetComponent<Graphic>();
                if (icon != null) icon.raycastTarget = true;
            }
            if (!__result || elementRoot == null || req?.m_resItem == null) return;
            string itemName = req.m_resItem.m_itemData?.m_shared?.m_name;
            // The chest figure sums every container from GetNearbyContainers without the in-use or
            // access filters used by CountInNearbyChests.
            if (!TryGetDisplayedResourceCounts(player, itemName, out int inventoryCount, out int nearbyChestCount)) return;
            Transform amountRoot = elementRoot.Find("res_amount");
            TMP_Text text = amountRoot == null ? null : amountRoot.GetComponent<TMP_Text>();
            if (text == null) return;
            int required = req.GetAmount(quality) * craftMultiplier;
            text.text = string.Format("{0} / {1}\n<size=85%>({2})</size>", inventoryCount, required, nearbyChestCount);
            // The instance-ID set makes the font and rect changes apply once per text object.
            // Repeated refreshes would otherwise shrink and shift it again each time. For example,
            // font 20 becomes 17, with a minimum of max(8, 11.05) and a height of at least 47.6.
            if (AdjustedTextInstances.Add(text.GetInstanceID()))
            {
                float originalFontSize = text.fontSize, smallerFontSize = originalFontSize * .85f;
                text.fontSize = smallerFontSize;
                text.enableAutoSizing = true;
                text.fontSizeMax = smallerFontSize;
                text.fontSizeMin = Mathf.Max(8f, smallerFontSize * .65f);
                RectTransform rect = text.rectTransform;
                float originalHeight = rect.rect.height;
                float requiredHeight = Mathf.Max(originalHeight, smallerFontSize * 2.8f);
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, requiredHeight);
                // Keeps the top edge in place as the rect grows. With pivot y 0.5 and 10 units of
                // growth it moves down 5, then up 2.
                rect.anchoredPosition -= new Vector2(0f, (requiredHeight - originalHeight) * (1f - rect.pivot.y));
                rect.anchoredPosition += new Vector2(0f, 2f);
            }
            text.richText = true;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Top;
            // White when the inventory suffices, yellow when chests make up the difference,
            // otherwise red and white alternating with sin(time·10), roughly every 0.31 s.
            if (inventoryCount >= required) text.color = Color.white;
            else if (inventoryCount + nearbyChestCount >= required) text.color = Color.yellow;
            else text.color = Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    private static class ConsumeNearbyResourcesPatch
    {
        /// <summary>
        /// Consumption uses only chests ChestAccess allows mutating. The outer context is restored
        /// by the postfix.
        /// </summary>
        private static void Prefix(Player __instance, out ResourceContext __state)
        {
            __state = _consumptionContext;
            ResourceContext context = CreateContext(__instance);
            _consumptionContext = context == null ? null : new ResourceContext(__instance, context.Containers.Where(ChestAccess.CanMutate).ToList());
        }

        private static void Postfix(ResourceContext __state) { _consumptionContext = __state; }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems")]
    private static class CountNearbyResourcesPatch
    {
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            // Only the context player's own inventory is augmented. Chest inventories are other
            // instances, so their counts stay unchanged.
            if (!ShiftAutoPlant.InventoryOnly && _requirementContext != null && __instance == _requirementContext.Player.GetInventory())
                __result += CountInNearbyChests(name, quality, matchWorldLevel);
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveItem", [typeof(string), typeof(bool)])]
    private static class HaveNearbyResourcePatch
    {
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // Only turns a false result into true, using quality -1 for the chest count.
            if (!ShiftAutoPlant.InventoryOnly && !__result && _requirementContext != null && __instance == _requirementContext.Player.GetInventory())
                __result = CountInNearbyChests(name, -1, matchWorldLevel) > 0;
        }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem", [typeof(string), typeof(int), typeof(int), typeof(bool)])]
    private static class ConsumeFromNearbyChestsPatch
    {
        /// <summary>
        /// The shortfall is computed before the original removes from the inventory. For example,
        /// removing 10 wood with 6 in the inventory leaves 4 for the postfix.
        /// </summary>
        private static void Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased, out int __state)
        {
            __state = 0;
            if (ShiftAutoPlant.InventoryOnly || _consumptionContext == null || __instance != _consumptionContext.Player.GetInventory()) return;
            int inventoryAmount = __instance.CountItems(name, itemQuality, worldLevelBased);
            __state = Mathf.Max(0, amount - inventoryAmount);
        }

        /// <summary>
        /// Takes the shortfall from context containers in distance order, skipping unreachable ones
        /// or those ChestAccess won't allow mutating. Needing 4, with 3 in the nearest chest and 5
        /// in the next, takes 3 then 1. Any amount still missing after all chests is not taken.
        /// </summary>
        private static void Postfix(string name, int itemQuality, bool worldLevelBased, int __state)
        {
            if (_consumptionContext == null || __state <= 0) return;
            int pendingAmount = __state;
            foreach (Container container in _consumptionContext.Containers)
            {
                Inventory inventory = container.GetInventory();
                if (inventory == null) continue;
                int amount = Mathf.Min(inventory.CountItems(name, itemQuality, worldLevelBased), pendingAmount);
                if (amount <= 0 || !ChestAccess.CanMutate(container) || !QuickStack.CanAccessChest(container, _consumptionContext.Player, Radius.Value)) continue;
                inventory.RemoveItem(name, amount, itemQuality, worldLevelBased);
                pendingAmount -= amount;
                if (pendingAmount <= 0) return;
            }
        }
    }

    /// <summary>
    /// The third argument true is passed to QuickStack as given. Only chests holding a requested
    /// item at or above the current world level are kept, nearest first. The query is lazy and
    /// evaluates when enumerated.
    /// </summary>
    private static IEnumerable<Container> ResourceChests(Player player, IEnumerable<string> names)
    {
        var requestedNames = new HashSet<string>(names);
        return QuickStack.FindEligibleChests(player, Radius.Value, true).Where(chest => chest.GetInventory() != null
            && chest.GetInventory().GetAllItems().Any(item => item != null && item.m_worldLevel >= Game.m_worldLevel && requestedNames.Contains(item.m_shared.m_name)))
            .OrderBy(chest => Vector3.Distance(player.transform.position, chest.transform.position));
    }

    internal static void PullResources(Player player, string itemName, int requiredAmount)
    {
        PullResources(player, new Dictionary<string, int> { [itemName] = requiredAmount });
    }

    private static bool CanPull(Player player)
    {
        // Pulling is refused for a dead or teleporting player and while the console, menu, text
        // input or chat has focus.
        return CtrlClickPull.Value && player != null && player == Player.m_localPlayer
            && !player.IsDead() && !player.IsTeleporting() && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible()
            && (Chat.instance == null || !Chat.instance.HasFocus());
    }

    private static void PullResources(Player player, Dictionary<string, int> costs)
    {
        if (!CanPull(player) || ChestAccess.Busy) return;
        // Empty names and non-positive amounts are dropped, and each amount passes through
        // ResourcePullTransfer.Requested.
        var requested = costs.Where(cost => !string.IsNullOrEmpty(cost.Key) && cost.Value > 0).ToDictionary(cost => cost.Key, cost => ResourcePullTransfer.Requested(cost.Value));
        if (requested.Count == 0) return;

        ChestAccess.Begin(player, ResourceChests(player, requested.Keys), Radius.Value, (chests, blocked) =>
        {
            // Conditions are rechecked because the player's state may have changed while waiting
            // for chest access.
            if (!CanPull(player)) return;
            var messages = new List<string>();
            foreach (var cost in requested)
            {
                // Stock in delivered chests that are mutable and reachable, taken before the
                // transfer so the message can tell shortage from locking.
                int available = chests.Where(chest => ChestAccess.CanMutate(chest) && QuickStack.CanAccessChest(chest, player, Radius.Value))
                    .Sum(chest => chest.GetInventory().GetAllItems().Where(item => item != null && item.m_shared.m_name == cost.Key && item.m_worldLevel >= Game.m_worldLevel)
                        .Sum(item => item.m_stack));
                int transferred = TransferResources(player, cost.Key, cost.Value, chests);
                // Reported as locked only when short overall and a chest ChestAccess reported as
                // in use holds the item.
                bool locked = transferred < cost.Value && available < cost.Value
                    && blocked.Any(chest => chest && chest.GetInventory() is { } inventory
                        && inventory.GetAllItems().Any(item => item != null && item.m_shared.m_name == cost.Key && item.m_worldLevel >= Game.m_worldLevel));
                messages.Add(ChestTransferRules.PullMessage(Localization.instance.Localize(cost.Key), transferred, cost.Value, locked));
            }
            _cacheExpiresAt = 0f;
            player.Message(MessageHud.MessageType.Center, string.Join("\n", messages));
        });
    }

    /// <summary>
    /// Both contexts are nulled during the move so the CountItems and RemoveItem patches don't
    /// touch chests, and restored in finally. Each chest's item list is copied because removals
    /// change it. ContainsItem skips items already gone. ResourcePullTransfer.Move receives clone,
    /// count, add and remove callbacks and returns the amount actually moved.
    /// </summary>
    private static int TransferResources(Player player, string itemName, int requiredAmount, IEnumerable<Container> chests)
    {
        Inventory destination = player.GetInventory();
        if (destination == null) return 0;
        ResourceContext savedRequirement = _requirementContext;
        ResourceContext savedConsumption = _consumptionContext;
        _requirementContext = null;
        _consumptionContext = null;
        int transferred = 0;
        try
        {
            int remaining = requiredAmount;
            foreach (Container container in chests)
            {
                if (!ChestAccess.CanMutate(container) || !QuickStack.CanAccessChest(container, player, Radius.Value)) continue;
                Inventory source = container.GetInventory();
                if (source == null || source == destination) continue;
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(source.GetAllItems()))
                {
                    if (remaining <= 0) break;
                    if (item == null || item.m_shared.m_name != itemName || item.m_worldLevel < Game.m_worldLevel || !source.ContainsItem(item)) continue;
                    int amount = Mathf.Min(remaining, item.m_stack);
                    int moved = ResourcePullTransfer.Move(item, amount,
                        (original, value) => { var clone = original.Clone(); clone.m_stack = value; return clone; },
                        original => destination.CountItems(itemName, original.m_quality), copy => destination.AddItem(copy), (original, value) => source.RemoveItem(original, value));
                    remaining -= moved;
                    transferred += moved;
                }
                if (remaining <= 0) break;
            }
            return transferred;
        }
        finally { _requirementContext = savedRequirement; _consumptionContext = savedConsumption; }
    }

    private static List<Container> GetNearbyContainers(Player player)
    {
        // Prepared chests from ChestAccess take precedence and bypass the cache entirely.
        if (ChestAccess.PreparedChests != null) return ChestAccess.PreparedChests;
        float radius = Radius.Value;
        Vector3 position = player.transform.position;
        if (_cachedPlayer == player && Time.unscaledTime < _cacheExpiresAt
            && Mathf.Approximately(_cachedRadius, radius) && Vector3.Distance(_cachedPosition, position) < .25f)
            return _cachedContainers;
        _cachedPlayer = player;
        _cachedPosition = position;
        _cachedRadius = radius;
        _cacheExpiresAt = Time.unscaledTime + .25f;
        // Rebuilt list sorted by distance, the order RemoveItem consumption follows.
        _cachedContainers = [.. QuickStack.FindEligibleChests(player, radius, false).OrderBy(container => Vector3.Distance(position, container.transform.position))];
        return _cachedContainers;
    }

    private static int CountInNearbyChests(string itemName, int quality, bool matchWorldLevel)
    {
        if (_requirementContext == null || string.IsNullOrEmpty(itemName)) return 0;
        int amount = 0;
        foreach (Container container in _requirementContext.Containers)
        {
            // Null containers, chests in use and chests out of reach add nothing.
            if (container == null || ChestAccess.IsInUse(container) || !QuickStack.CanAccessChest(container, _requirementContext.Player, Radius.Value)) continue;
            Inventory inventory = container.GetInventory();
            if (inventory != null) amount += inventory.CountItems(itemName, quality, matchWorldLevel);
        }
        return amount;
    }

    private static bool TryGetDisplayedResourceCounts(Player player, string itemName, out int inventoryCount, out int nearbyChestCount)
    {
        inventoryCount = nearbyChestCount = 0;
        // A false return leaves the game's own requirement text untouched.
        if (!Enabled.Value || player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(itemName)) return false;
        Inventory inventory = player.GetInventory();
        if (inventory == null) return false;
        inventoryCount = inventory.CountItems(itemName);
        foreach (Container container in GetNearbyContainers(player))
        {
            Inventory chestInventory = container.GetInventory();
            if (chestInventory != null) nearbyChestCount += chestInventory.CountItems(itemName);
        }
        return true;
    }

    /// <summary>
    /// Pairs a player with the containers whose stock counts for them.
    /// </summary>
    private sealed class ResourceContext(Player player, List<Container> containers)
    {
        internal readonly Player Player = player;
        internal readonly List<Container> Containers = containers;
    }

    /// <summary>
    /// Snapshot taken at click time, compared by BuildTargetUnchanged before replaying.
    /// </summary>
    private sealed class PendingBuild
    {
        internal Player Player;
        internal Piece Piece;
        internal GameObject Ghost;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Dictionary<string, int> Costs;
        internal float Deadline;
    }

    [HarmonyPatch(typeof(ZInput), "GetButtonDown", [typeof(string)])]
    private static class ReplayBuildInputPatch
    {
        /// <summary>
        /// One-shot override: the first "Attack" query after a replay starts returns true and
        /// clears the flag. A press originally made with "JoyPlace" is therefore replayed as
        /// "Attack".
        /// </summary>
        private static bool Prefix(string name, ref bool __result)
        {
            if (!_forcePlaceButton || name != "Attack") return true;
            _forcePlaceButton = false;
            __result = true;
            return false;
        }
    }
}
