/*
 * Adds "Sort A-Z" buttons to the inventory window: one under a chest's panel, and one on the
 * personal inventory when no container is open. A Harmony postfix on InventoryGui.Update calls
 * Refresh every frame, which hides, builds (by cloning the stack-all button) or repositions each
 * button, kept in two static fields. Clicks go to SortCurrentChest or SortPlayerInventory, which
 * recheck the same conditions and call SortInventory. SortInventory reassigns grid positions in
 * alphabetical order of localized name, then calls Inventory.Changed through reflection.
 * Initialize must run first, since unbound config entries keep both buttons hidden.
 */
using System.Collections.Generic; using System.Globalization; using System.Linq;
using System.Reflection; using HarmonyLib; using TMPro; using UnityEngine; using UnityEngine.UI; using BepInEx.Configuration; using BepInEx.Logging;

namespace quadeto
{
    internal static class ChestSortButton
    {
        /// <summary>
        /// Custom-data key whose presence on an item keeps it in place during a personal-inventory
        /// sort.
        /// </summary>
        private const string FavoriteKey = "quadeto.favorite";
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, Button> StackAllButton = AccessTools.FieldRefAccess<InventoryGui, Button>("m_stackAllButton");
        /// <summary>
        /// Kept as a plain FieldInfo rather than a typed ref, because GetContainerPanel accepts
        /// either a GameObject or a Component stored in this field.
        /// </summary>
        private static readonly FieldInfo ContainerPanelField = AccessTools.Field(typeof(InventoryGui), "m_container");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// Delegate for the non-public Inventory.Changed(bool, bool), invoked only after a sort
        /// actually moved something.
        /// </summary>
        private static readonly System.Action<Inventory, bool, bool> InventoryChanged = AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed", new[]{typeof(bool), typeof(bool)}));
        /// <summary>
        /// Cached clones, null until first built; Reset destroys both.
        /// </summary>
        private static Button _button, _playerButton;
        private static ManualLogSource _log;
        private static ConfigEntry<bool> ChestButtonEnabled, PlayerButtonEnabled;
        /// <summary>
        /// Binds both switches under the "Inventory" section, each defaulting to true; until this
        /// runs, Refresh treats the entries as disabled.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            ChestButtonEnabled = config.Bind("Inventory", "ShowChestSortButton", true, "Mostra o botão Sort A-Z na janela dos baús. Sincronizado e bloqueado pelo servidor.");
            PlayerButtonEnabled = config.Bind("Inventory", "ShowPlayerSortButton", true, "Mostra o botão Sort A-Z no inventário pessoal quando nenhum contêiner está aberto. Sincronizado e bloqueado pelo servidor.");
        }
        /// <summary>
        /// Destroys both buttons, so a chest-button rebuild also forces the player button to be
        /// recreated the next time it is shown.
        /// </summary>
        internal static void Reset() { if (_button != null) Object.Destroy(_button.gameObject); if (_playerButton != null) Object.Destroy(_playerButton.gameObject); _button = null; _playerButton = null; }
        /// <summary>
        /// Chest detection by GameObject name prefix, case-insensitive, so "PIECE_CHEST" matches
        /// too.
        /// </summary>
        private static bool IsChest(Container container) => container != null && container.name.StartsWith("piece_chest", System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns null when the field is missing or holds neither a GameObject nor a Component.
        /// </summary>
        private static RectTransform GetContainerPanel(InventoryGui gui)
        {
            object panel = ContainerPanelField?.GetValue(gui);
            if (panel is GameObject gameObject) return gameObject.transform as RectTransform;
            return (panel as Component)?.transform as RectTransform;
        }
        private static void Refresh(InventoryGui gui)
        {
            // Both buttons are hidden whenever the inventory window is closed, so they never
            // linger on screen.
            if (gui == null || !InventoryGui.IsVisible()) { if (_button != null) _button.gameObject.SetActive(false); if (_playerButton != null) _playerButton.gameObject.SetActive(false); return; }
            var container = CurrentContainer(gui);
            var stackAll = StackAllButton(gui);
            // Runs before the chest checks below, so the player button updates even on frames that
            // return early.
            RefreshPlayerButton(gui, container, stackAll);
            var panel = GetContainerPanel(gui);
            // An active stack-all button is required both as the clone template and as a sign that
            // a container panel is showing; the panel's parent hosts the clone.
            if (ChestButtonEnabled == null || !ChestButtonEnabled.Value || !IsChest(container) || ExpandableChestStorage.UsesList(container) || stackAll == null || !stackAll.gameObject.activeInHierarchy || panel == null || panel.parent == null)
            {
                if (_button != null) _button.gameObject.SetActive(false);
                return;
            }
            // Rebuilt when missing or when the panel has moved under a different parent.
            if (_button == null || _button.transform.parent != panel.parent)
            {
                Reset();
                var parent = panel.parent;
                // The clone inherits the stack-all button's look; worldPositionStays is false, so
                // it takes local coordinates under the new parent.
                var clone = Object.Instantiate(stackAll.gameObject, parent, false);
                _button = clone.GetComponent<Button>();
                // A template without a Button is discarded here; the next frame tries again.
                if (_button == null) { Object.Destroy(clone); return; }
                // Replace the cloned click handler so the stack-all action never runs.
                _button.onClick = new Button.ButtonClickedEvent();
                _button.onClick.AddListener(SortCurrentChest);
                clone.name = "quadeto_SortChestAZ";
                var layout = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
                // The button is positioned manually below, outside the layout.
                layout.ignoreLayout = true;
                // Both text component kinds are set, since the template may use either.
                var tmpText = clone.GetComponentInChildren<TMP_Text>(true);
                if (tmpText != null) tmpText.text = "Sort A-Z";
                var legacyText = clone.GetComponentInChildren<Text>(true);
                if (legacyText != null) legacyText.text = "Sort A-Z";
            }
            var rect = _button.transform as RectTransform;
            if (rect != null)
            {
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                // corners[3] is the bottom-right; a (1, 1) pivot hangs the button below and left
                // of that point.
                Vector3[] corners = new Vector3[4];
                panel.GetWorldCorners(corners);
                rect.pivot = new Vector2(1f, 1f);
                // Anchor to the panel's bottom-right corner with a small inset.
                rect.position = corners[3] + panel.TransformVector(new Vector3(-6f, -8f, 0f));
            }
            _button.gameObject.SetActive(true);
            // Shown to everyone but clickable only when the container has an inventory and this
            // client owns its network view.
            _button.interactable = container.GetInventory() != null && View(container) != null && View(container).IsOwner();
        }
        private static void RefreshPlayerButton(InventoryGui gui, Container openContainer, Button template)
        {
            var playerGrid = gui.m_playerGrid;
            // The player panel is used as parent only when the player grid exists.
            var parent = playerGrid == null ? null : gui.m_player;
            var player = Player.m_localPlayer;
            // Requires no open container and the grid showing the local player's own inventory;
            // the template only needs to exist, not be active, since the clone is activated
            // explicitly.
            if (PlayerButtonEnabled == null || !PlayerButtonEnabled.Value || openContainer != null || template == null || parent == null || !parent.gameObject.activeInHierarchy || player == null || playerGrid.GetInventory() != player.GetInventory())
            {
                if (_playerButton != null) _playerButton.gameObject.SetActive(false);
                return;
            }
            if (_playerButton == null || _playerButton.transform.parent != parent)
            {
                // Replaces only the player button, leaving the chest button untouched.
                if (_playerButton != null) Object.Destroy(_playerButton.gameObject);
                var clone = Object.Instantiate(template.gameObject, parent, false);
                _playerButton = clone.GetComponent<Button>();
                if (_playerButton == null) { Object.Destroy(clone); return; }
                _playerButton.onClick = new Button.ButtonClickedEvent();
                _playerButton.onClick.AddListener(SortPlayerInventory);
                clone.name = "quadeto_SortPlayerAZ";
                // Disabling override sorting on cloned canvases makes the clone draw within the
                // parent's order, and moving it last draws it above its siblings.
                foreach (var canvas in clone.GetComponentsInChildren<Canvas>(true)) canvas.overrideSorting = false;
                clone.transform.SetAsLastSibling();
                var layout = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
                layout.ignoreLayout = true;
                var tmpText = clone.GetComponentInChildren<TMP_Text>(true);
                if (tmpText != null) tmpText.text = "Sort A-Z";
                var legacyText = clone.GetComponentInChildren<Text>(true);
                if (legacyText != null) legacyText.text = "Sort A-Z";
            }
            var rect = _playerButton.transform as RectTransform;
            if (rect != null)
            {
                Vector3[] corners = new Vector3[4];
                parent.GetWorldCorners(corners);
                rect.pivot = new Vector2(1f, 1f);
                rect.position = corners[3] + parent.TransformVector(new Vector3(-6f, -8f, 0f));
            }
            _playerButton.gameObject.SetActive(true);
            // The player's own inventory needs no ownership check, so the button is always
            // clickable once shown.
            _playerButton.interactable = true;
        }
        /// <summary>
        /// Maps the game's language name to a culture code, for example "Portuguese_Brazilian" to
        /// pt-BR; unmapped names are passed through as is, and any name .NET does not recognise
        /// falls back to the invariant culture.
        /// </summary>
        internal static CultureInfo SelectedCulture()
        {
            string rawLanguage = Localization.instance?.GetSelectedLanguage() ?? "";
            // Map the game's language names to culture codes before resolving a CultureInfo.
            var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {{"Portuguese_Brazilian","pt-BR"},{"Portuguese","pt-PT"},{"English","en-US"},{"French","fr-FR"},{"German","de-DE"},{"Spanish","es-ES"},{"Italian","it-IT"},{"Russian","ru-RU"},{"Polish","pl-PL"},{"Turkish","tr-TR"},{"Japanese","ja-JP"},{"Korean","ko-KR"},{"Chinese","zh-CN"},{"Swedish","sv-SE"}};
            if (map.TryGetValue(rawLanguage, out var culture)) rawLanguage = culture;
            try { return CultureInfo.GetCultureInfo(rawLanguage); } catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }
        private static void SortCurrentChest()
        {
            // Conditions are rechecked at click time because state may have changed since the last
            // Refresh.
            var gui = InventoryGui.instance; if (gui == null || !InventoryGui.IsVisible()) return;
            var container = CurrentContainer(gui);
            var inventory = container?.GetInventory();
            var view = container == null ? null : View(container);
            // Sort only the visible container's inventory after ownership checks;
            // no other container is affected.
            if (ChestButtonEnabled == null || !ChestButtonEnabled.Value || !IsChest(container) || ExpandableChestStorage.UsesList(container) || inventory == null || view == null || !view.IsValid() || !view.IsOwner() || ContainerGrid(gui) == null || ContainerGrid(gui).GetInventory() != inventory) return;
            SortInventory(inventory, false);
        }
        private static void SortPlayerInventory()
        {
            var gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            // This button is for the personal inventory only. An open chest/ship/
            // workbench points the controls at another inventory and is rejected.
            if (PlayerButtonEnabled == null || !PlayerButtonEnabled.Value || gui == null || player == null || !InventoryGui.IsVisible() || CurrentContainer(gui) != null ||
                gui.m_playerGrid == null || gui.m_playerGrid.GetInventory() != player.GetInventory()) return;
            SortInventory(player.GetInventory(), true);
        }
        private static void SortInventory(Inventory inventory, bool preservePlayerSlots)
        {
            // Null entries are dropped; with fewer than two items there is nothing to reorder.
            var occupied = inventory.GetAllItems().Where(item => item != null).ToList();
            if (occupied.Count < 2) return;
            // All occupied slots must fit the grid so sorting never drops data.
            int width = inventory.GetWidth(), height = inventory.GetHeight();
            // Example: an 8x4 grid holds 32 slots, so 33 items abort the sort untouched.
            if (width <= 0 || height <= 0 || occupied.Count > width * height) return;
            // For the player, keep the first row (the hotbar) and favorited
            // items where they are.
            var preserved = preservePlayerSlots ? occupied.Where(item => item.m_gridPos.y == 0 || (item.m_customData != null && item.m_customData.ContainsKey(FavoriteKey))).ToList() : new List<ItemDrop.ItemData>();
            // Preserved positions are excluded from the target slots below.
            var occupiedPositions = new HashSet<Vector2i>(preserved.Select(item => item.m_gridPos));
            var sortable = occupied.Except(preserved).ToList();
            // Compare localized names using the selected language's culture,
            // ignoring case and accents.
            var compare = SelectedCulture().CompareInfo;
            // Equal names are ordered by current row, then column; for example, two "Wood" stacks
            // at (3,1) and (0,2) keep (3,1) first.
            var orderedItems = sortable.OrderBy(item => Localization.instance.Localize(item.m_shared.m_name), Comparer<string>.Create((a, b) => compare.Compare(a, b, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace))).ThenBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
            var orderedPositions = new List<Vector2i>();
            // Target slots in row-major order, starting at row 1 for the player so the hotbar row
            // is skipped. Example: 8x4 with a favourite at (2,1) gives (0,1), (1,1), (3,1), and so
            // on.
            for (int y = preservePlayerSlots ? 1 : 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                var position = new Vector2i(x, y);
                if (!occupiedPositions.Contains(position)) orderedPositions.Add(position);
            }
            // If targets run short, nothing is moved at all.
            if (orderedItems.Count > orderedPositions.Count) return;
            bool changed = false;
            for (int i = 0; i < orderedItems.Count; i++)
            {
                // Only positions that differ count as a change.
                if (orderedItems[i].m_gridPos == orderedPositions[i]) continue;
                orderedItems[i].m_gridPos = orderedPositions[i];
                changed = true;
            }
            // A no-op click should not force an unnecessary inventory write.
            if (changed) InventoryChanged(inventory, false, false);
        }
        /// <summary>
        /// Patches InventoryGui.Update so Refresh runs every frame; exceptions are caught and
        /// logged so they do not escape into the game's update.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class InventoryUpdatePatch
        {
            [HarmonyPostfix] private static void Postfix(InventoryGui __instance) { try { Refresh(__instance); } catch (System.Exception e) { _log?.LogError($"Chest Sort A-Z: {e}"); } }
        }
    }
}
