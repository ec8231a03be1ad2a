/*
 * Adds two inventory features for the local player: favorite marking with the F key, and quick
 * stack with the period key. Quick stack sends non-favorite, non-equippable items outside the
 * first grid row into nearby chests that already hold an item of the same name. Update polls the
 * keys. A keypress builds a candidate chest list and hands it to ChestAccess.Begin, which calls
 * back with authorized and blocked chests to do the actual transfer. Favorites are stored as a key
 * in each item's custom data, and a Harmony postfix on InventoryGrid.UpdateGui draws or hides a
 * star on the matching slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace quadeto
{
    internal static class QuickStack
    {
        /// <summary>
        /// Only the presence of this key in m_customData marks a favorite; the stored "true" value
        /// is never read back.
        /// </summary>
        private const string FavoriteKey = "quadeto.favorite";
        /// <summary>
        /// These reflection handles may resolve to null; every user checks for that and then skips
        /// the feature or denies access.
        /// </summary>
        private static readonly MethodInfo GetHoveredElementMethod = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
        private static readonly FieldInfo InventoryElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly MethodInfo ContainerCheckAccessMethod = AccessTools.Method(typeof(Container), "CheckAccess");
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> Radius;
        private static ConfigEntry<bool> ChestEffectEnabled;
        /// <summary>
        /// Makes sure the warning about a missing effect prefab is written at most once per
        /// session.
        /// </summary>
        private static bool _missingChestEffectLogged;

        
        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("Inventory", "QuickStackEnabled", true,
                "Ativa o envio rápido de itens para baús próximos ao pressionar a tecla de ponto final.");
            Radius = config.Bind("Inventory", "QuickStackRadius", 25f,
                new ConfigDescription("Raio em metros usado para localizar baús no envio rápido de itens.",
                    new AcceptableValueRange<float>(1f, 100f)));
            ChestEffectEnabled = config.Bind("Inventory", "QuickStackChestEffect", true,
                "Exibe o efeito vermelho vfx_Potion_health_medium nos baús que recebem itens pelo envio rápido.");
        }

        
        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // The favorite toggle sits before the Enabled check, so F still works when quick stack
            // is switched off.
            if (ZInput.GetKeyDown(KeyCode.F, true) && !IsTextOrMenuInputActive()) ToggleHoveredFavorite();
            if (!Enabled.Value) return;
            if (Input.GetKeyDown(KeyCode.Period) || Input.GetKeyDown(KeyCode.KeypadPeriod))
                if (!IsTextOrMenuInputActive()) MoveItemsToNearbyChests();
        }

        
        private static void ToggleHoveredFavorite()
        {
            InventoryGui gui = InventoryGui.instance;
            // Favorites can only be toggled on the player grid while the inventory screen is open
            // and a slot is hovered.
            if (gui == null || !InventoryGui.IsVisible() || gui.m_playerGrid == null || GetHoveredElementMethod == null) return;

            InventoryElement element = GetHoveredElementMethod.Invoke(gui.m_playerGrid, null) as InventoryElement;
            if (element == null) return;

            ItemDrop.ItemData item = gui.m_playerGrid.GetInventory()?.GetItemAt(element.Position.x, element.Position.y);
            if (item == null) return;

            // Equippable items can never be favorites: any stale key is dropped and the toggle is
            // refused, matching the quick stack filters that already exclude them.
            if (item.IsEquipable())
            {
                item.m_customData?.Remove(FavoriteKey);
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Equippable items are always protected from quick stack.");
                return;
            }

            if (IsFavorite(item))
            {
                item.m_customData.Remove(FavoriteKey);
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Removed from favorites: " + Localization.instance.Localize(item.m_shared.m_name));
            }
            else
            {
                // The dictionary is created on demand, because items without custom data carry
                // null here.
                if (item.m_customData == null)
                    item.m_customData = new Dictionary<string, string>();
                item.m_customData[FavoriteKey] = "true";
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Favorited: " + Localization.instance.Localize(item.m_shared.m_name));
            }
        }

        private static bool IsTextOrMenuInputActive()
        {
            // Never stack or favorite while typing or using a menu.
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();
        }

        
        private static void MoveItemsToNearbyChests()
        {
            Player player = Player.m_localPlayer;
            // Nothing starts while a previous ChestAccess round is still busy.
            if (ChestAccess.Busy || player?.GetInventory() == null) return;
            // The set holds the names of every item quick stack would move. These are the same
            // exclusions checked again per item in the callback: first row, favorites, equippable
            // and equipped.
            HashSet<string> names = new HashSet<string>(
                player.GetInventory().GetAllItems().Where(item => item != null && item.m_gridPos.y != 0 && !IsFavorite(item) && !item.IsEquipable() && !player.IsItemEquiped(item)).Select(item => item.m_shared.m_name));
            // Chests currently in use are included as candidates, and only chests that already
            // contain one of those names qualify. The query is lazy and is evaluated by whatever
            // enumerates it.
            IEnumerable<Container> candidates = FindEligibleChests(player, Radius.Value, true).Where(chest =>
                chest.GetInventory() != null && names.Any(name => chest.GetInventory().ContainsItemByName(name)));
            // The overload taking the authorized list and the blocked set is passed as the
            // completion callback.
            ChestAccess.Begin(player, candidates, Radius.Value, MoveItemsToNearbyChests);
        }

        private static void MoveItemsToNearbyChests(List<Container> authorized, HashSet<Container> blocked)
        {
            // Input focus is checked again here, so no transfer runs if a text field or menu has
            // focus when the callback runs.
            if (IsTextOrMenuInputActive()) return;
            Player player = Player.m_localPlayer;
            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null) return;

            // This deferred query is enumerated again by each pass of the inner loop. Mutability,
            // access and distance order are therefore re-evaluated for every source item, nearest
            // chest first.
            IOrderedEnumerable<Container> nearest = authorized
                .Where(chest => ChestAccess.CanMutate(chest) && CanAccessChest(chest, player, Radius.Value))
                .OrderBy(container => Vector3.Distance(player.transform.position, container.transform.position));
            // A copy is iterated because RemoveItem changes the inventory's item list during the
            // loop.
            List<ItemDrop.ItemData> originalItems = new List<ItemDrop.ItemData>(playerInventory.GetAllItems());
            HashSet<Container> affectedChests = new HashSet<Container>();
            int movedTotal = 0;

            foreach (ItemDrop.ItemData sourceItem in originalItems)
            {
                if (sourceItem == null || sourceItem.m_gridPos.y == 0 || IsFavorite(sourceItem) || sourceItem.IsEquipable() || player.IsItemEquiped(sourceItem)) continue;
                foreach (Container chest in nearest)
                {
                    // Re-check remaining stock because a destination may accept it
                    // only partially and the original stack may have been split.
                    if (!playerInventory.ContainsItem(sourceItem)) break;
                    if (sourceItem.m_stack <= 0) break;
                    Inventory targetInventory = chest.GetInventory();
                    if (targetInventory == null || !targetInventory.ContainsItemByName(sourceItem.m_shared.m_name)
                        || !ChestAccess.CanMutate(chest) || !CanAccessChest(chest, player, Radius.Value)) continue;

                    int requestedAmount = sourceItem.m_stack;
                    // Worked example: a stack of 50, and the chest holds 20 of that name and
                    // quality. After AddItem the count reads 60, so movedHere is 40. The player
                    // keeps 10, and the next nearest chest is tried for them.
                    int existingAmount = targetInventory.CountItems(sourceItem.m_shared.m_name, sourceItem.m_quality);
                    ItemDrop.ItemData transferItem = sourceItem.Clone();
                    transferItem.m_stack = requestedAmount;
                    // AddItem may merge into an existing stack, so measure the
                    // final quantity instead of assuming the whole request fit.
                    targetInventory.AddItem(transferItem);
                    // The clamp keeps an unchanged or lower count at 0, and never credits more
                    // than was requested.
                    int movedHere = Mathf.Clamp(targetInventory.CountItems(sourceItem.m_shared.m_name, sourceItem.m_quality) - existingAmount, 0, requestedAmount);

                    if (movedHere > 0)
                    {
                        // Only the measured amount leaves the player, so nothing is lost when a
                        // chest is full or accepts only part of the stack.
                        playerInventory.RemoveItem(sourceItem, movedHere);
                        movedTotal += movedHere;
                        affectedChests.Add(chest);
                    }
                }
            }

            if (ChestEffectEnabled.Value)
                foreach (Container chest in affectedChests)
                    PlayChestTransferEffect(chest);

            // Any moved item wins over the other messages. Otherwise a non-empty blocked set
            // reports a chest in use. Otherwise the radius is shown with at most one decimal, e.g.
            // 25 m or 12.5 m.
            player.Message(MessageHud.MessageType.Center,
                movedTotal > 0 ? "Items were sent to nearby chests."
                : blocked.Count > 0 ? "Chest in use."
                : string.Format("No matching chest space was found within {0:0.#} m.", Radius.Value));
        }

        /// <summary>
        /// Finds chests around the player that pass the chest-name, distance, ward and container
        /// access checks. Chests in use are dropped unless includeInUse is set.
        /// </summary>
        internal static List<Container> FindEligibleChests(Player player, float radius, bool includeInUse = false)
        {
            List<Container> result = new List<Container>();
            HashSet<Container> discovered = new HashSet<Container>();
            // A chest can own several colliders, so the discovered set admits each container once.
            // The overlap only means some collider touched the sphere, so the container's own
            // position is then checked against the radius.
            foreach (Collider collider in Physics.OverlapSphere(player.transform.position, radius))
            {
                Container container = collider.GetComponentInParent<Container>();
                if (container == null || !discovered.Add(container) || !IsChest(container)
                    || Vector3.Distance(player.transform.position, container.transform.position) > radius) continue;
                if (!includeInUse && ChestAccess.IsInUse(container)) continue;
                // Ward access is checked at the chest's position and container access for the
                // player's ID; failing either excludes the chest.
                if (!PrivateArea.CheckAccess(container.transform.position) || !HasContainerAccess(container, player.GetPlayerID())) continue;
                result.Add(container);
            }

            return result;
        }

        /// <summary>
        /// A valid scene and an active hierarchy exclude prefab assets and disabled objects. The
        /// case-insensitive prefix still matches instance names such as "piece_chest_wood(Clone)".
        /// </summary>
        internal static bool IsChest(Container container) { return container.gameObject.scene.IsValid() && container.gameObject.activeInHierarchy && container.gameObject.name.StartsWith("piece_chest", StringComparison.OrdinalIgnoreCase); }

        internal static bool HasContainerAccess(Container container, long playerId)
        {
            // Calls the non-public Container.CheckAccess by reflection; a missing method means no
            // access.
            return ContainerCheckAccessMethod != null && (bool)ContainerCheckAccessMethod.Invoke(container, new object[] { playerId });
        }

        // Background mutation must be authorized on the actual container GameObject,
        // not merely on the player's current hover/target state.
        internal static bool CanAccessChest(Container container, Player player, float radius)
        {
            // Repeats every check FindEligibleChests applies except the in-use filter, so a chest
            // that changed between discovery and transfer is skipped.
            return container != null && player != null && IsChest(container)
                && Vector3.Distance(player.transform.position, container.transform.position) <= radius
                && PrivateArea.CheckAccess(container.transform.position) && HasContainerAccess(container, player.GetPlayerID());
        }

        private static void PlayChestTransferEffect(Container container)
        {
            GameObject effectPrefab = ZNetScene.instance?.GetPrefab("vfx_Potion_health_medium");
            if (effectPrefab == null)
            {
                if (!_missingChestEffectLogged)
                {
                    Plugin.Log.LogWarning("Efeito vfx_Potion_health_medium não foi encontrado.");
                    _missingChestEffectLogged = true;
                }
                return;
            }

            // The effect is spawned 0.75 m above the chest's origin.
            Vector3 position = container.transform.position + Vector3.up * 0.75f;
            UnityEngine.Object.Instantiate(effectPrefab, position, Quaternion.identity);
        }

        private static bool IsFavorite(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.ContainsKey(FavoriteKey);
        }

        private static TMP_Text GetOrCreateFavoriteMarker(InventoryElement element)
        {
            // The child name is the lookup key, so each slot receives at most one marker, reused
            // on later calls.
            Transform existing = element.transform.Find("quadeto_favorite");
            if (existing != null) return existing.GetComponent<TMP_Text>();

            // Clone the game's amount text rather than constructing a second text
            // component from scratch.  The star inherits the inventory's dynamic
            // font asset, locale-aware text formatting and visual metrics.
            GameObject marker = UnityEngine.Object.Instantiate(element.m_amount.gameObject, element.transform, false);
            marker.name = "quadeto_favorite";
            marker.SetActive(true);

            RectTransform rect = marker.GetComponent<RectTransform>();
            // Anchor and pivot both sit at the top-right corner, placing a 22 by 22 star 3 units
            // in from that corner.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-3f, -3f);
            rect.sizeDelta = new Vector2(22f, 22f);

            TMP_Text text = marker.GetComponent<TMP_Text>();
            text.enabled = true;
            text.text = "★";
            text.alignment = TextAlignmentOptions.TopRight;
            text.color = new Color(1f, 0.8f, 0.1f, 1f);
            // The star is never smaller than 14, even if the amount text is smaller.
            text.fontSize = Mathf.Max(14f, element.m_amount.fontSize);
            text.fontStyle = FontStyles.Bold;
            // With raycasts off, clicks and hovers fall through the star to the slot underneath.
            text.raycastTarget = false;
            return text;
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        private static class FavoriteMarkerPatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGrid __instance)
            {
                Player player = Player.m_localPlayer;
                // Only the local player's own grid is decorated; other grids, such as chests, are
                // left untouched.
                if (player == null || __instance.GetInventory() != player.GetInventory() || InventoryElementsField == null) return;
                if (!(InventoryElementsField.GetValue(__instance) is List<InventoryElement> elements)) return;

                Inventory inventory = __instance.GetInventory();
                foreach (InventoryElement element in elements)
                {
                    if (element?.m_amount == null) continue;
                    // Empty slots return null, which IsFavorite treats as not favorite, so their
                    // marker is hidden.
                    ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
                    // Favorites must persist, but their custom data must never
                    // disable quick stack for equippable items. This removes stale
                    // favorites from older builds as soon as the item is visible.
                    if (item != null && item.IsEquipable()) item.m_customData?.Remove(FavoriteKey);
                    Transform existing = element.transform.Find("quadeto_favorite");
                    // The marker is hidden rather than destroyed, so a later favorite toggle
                    // reuses it.
                    if (IsFavorite(item))
                        GetOrCreateFavoriteMarker(element).gameObject.SetActive(true);
                    else if (existing != null)
                        existing.gameObject.SetActive(false);
                }
            }
        }

    }
}
