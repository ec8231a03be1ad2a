/*
 * Replaces an open container's item grid with a searchable, scrollable list whenever
 * ExpandableChestStorage.UsesList reports that the container should use one. A postfix on
 * InventoryGui.Update calls Refresh every frame. Refresh builds the list under the container panel
 * the first time it is needed, or when the chest or GUI changes, keeps the native grid hidden
 * through its CanvasGroup, and rebuilds the filtered and sorted matches every quarter second.
 * Clicking a row moves that stack to the player, and clicking while dragging an item from the
 * player stores it in the chest. All state is static and shared, so Reset must restore the grid
 * and destroy the old list before a new one is built; a separate patch gives the hidden grid an
 * empty inventory while the list is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace quadeto
{
    internal static class ExpandableChestList
    {
        /// <summary>
        /// One pooled row widget; Item is the stack the row currently shows, or null while the row
        /// is hidden.
        /// </summary>
        private sealed class Row
        {
            internal Button Button;
            internal Image Icon;
            internal TMP_Text Name, Quantity;
            internal ItemDrop.ItemData Item;
        }

        /// <summary>
        /// The number of row widgets, which is also the scroll window: with 10 matches the largest
        /// first index is 10 - 6 = 4.
        /// </summary>
        private const int VisibleRows = 6;
        /// <summary>
        /// Harmony field references to game fields, looked up by name; they can be read and also
        /// assigned through, as CompactGridPatch does with GridInventory.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory =
            AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        private static readonly AccessTools.FieldRef<Container, ZNetView> View =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// Kept as plain reflection because Panel accepts either a GameObject or a Component value;
        /// the methods below are invoked with ?., so a lookup that failed turns those calls into
        /// no-ops.
        /// </summary>
        private static readonly FieldInfo ContainerPanelField = AccessTools.Field(typeof(InventoryGui), "m_container");
        private static readonly MethodInfo SetupDragItemMethod = AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
        private static readonly MethodInfo ShowSplitDialogMethod = AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory) });
        /// <summary>
        /// Rows holds the fixed row widgets and Matches holds the filtered items; row i displays
        /// Matches[_first + i].
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        private static readonly List<ItemDrop.ItemData> Matches = new List<ItemDrop.ItemData>();

        private static GameObject _root;
        private static TMP_InputField _search;
        private static Scrollbar _scrollbar;
        private static TMP_Text _status;
        private static CanvasGroup _gridCanvasGroup;
        /// <summary>
        /// Values the grid's CanvasGroup had before hiding, put back by Reset.
        /// </summary>
        private static float _gridOriginalAlpha;
        private static bool _gridOriginalBlocksRaycasts, _gridOriginalInteractable;
        private static Container _chest;
        private static InventoryGui _gui;
        private static ManualLogSource _log;
        /// <summary>
        /// An empty inventory that is created once and swapped into the hidden grid while the list
        /// is shown.
        /// </summary>
        private static Inventory _emptyGridView;
        /// <summary>
        /// _nextRefresh is the realtime moment of the next timed rebuild, _lastError throttles
        /// error logging, and _first is the index of the top visible match.
        /// </summary>
        private static float _nextRefresh;
        private static float _lastError;
        private static int _first;

        internal static void Initialize(ManualLogSource log) { _log = log; }

        /// <summary>
        /// Restores the grid before destroying the list, then drops every reference so the next
        /// Create starts clean; _nextRefresh and _lastError are kept.
        /// </summary>
        internal static void Reset()
        {
            if (_gridCanvasGroup != null)
            {
                _gridCanvasGroup.alpha = _gridOriginalAlpha;
                _gridCanvasGroup.blocksRaycasts = _gridOriginalBlocksRaycasts;
                _gridCanvasGroup.interactable = _gridOriginalInteractable;
            }
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _search = null; _scrollbar = null; _status = null;
            _gridCanvasGroup = null; _chest = null; _gui = null; _first = 0; _emptyGridView = null;
            Rows.Clear(); Matches.Clear();
        }

        /// <summary>
        /// Returns null unless the panel field holds a GameObject or Component, and Create gives up
        /// in that case.
        /// </summary>
        private static RectTransform Panel(InventoryGui gui)
        {
            object value = ContainerPanelField?.GetValue(gui);
            if (value is GameObject gameObject) return gameObject.transform as RectTransform;
            Component component = value as Component;
            // The cast to object compares the reference directly rather than through Unity's
            // overloaded equality.
            return (object)component == null ? null : component.transform as RectTransform;
        }

        /// <summary>
        /// Passing false to SetParent keeps local layout values, so the anchors set afterwards are
        /// relative to the parent.
        /// </summary>
        private static RectTransform Box(Transform parent, string name, Color color)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            gameObject.transform.SetParent(parent, false);
            gameObject.GetComponent<Image>().color = color;
            return gameObject.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Borrows the font from the HUD's hover name, so Hud.instance must exist, which Create
        /// checks. Raycasts are off so clicks pass through to the row button underneath, and long
        /// names are cut with an ellipsis.
        /// </summary>
        private static TMP_Text Label(Transform parent, string name, string value, int size)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            gameObject.transform.SetParent(parent, false);
            var text = gameObject.GetComponent<TextMeshProUGUI>();
            text.font = Hud.instance.m_hoverName.font;
            text.fontSize = size; text.text = value; text.color = Color.white; text.raycastTarget = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// Stretches the rect over its parent with pixel insets; (10,10) and (-10,-62) leave 10 px
        /// margins with 62 px free at the top.
        /// </summary>
        private static void Fill(RectTransform rect, Vector2 minimum, Vector2 maximum)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = minimum; rect.offsetMax = maximum;
        }

        /// <summary>
        /// The early return comes before Reset, so a missing panel or HUD leaves any existing state
        /// untouched.
        /// </summary>
        private static void Create(InventoryGui gui, Container chest)
        {
            RectTransform panel = Panel(gui);
            if (panel == null || Hud.instance == null) return;
            Reset();
            _gui = gui;
            _chest = chest;
            RectTransform root = Box(panel, "quadeto.ExpandableChestList", new Color(0.12f, 0.09f, 0.065f, 0.98f));
            _root = root.gameObject;
            Fill(root, new Vector2(10f, 10f), new Vector2(-10f, -62f));
            // A click on the background calls UseRow(-1), which stores a dragged player item; with
            // nothing dragged, index -1 selects no row and nothing happens.
            root.gameObject.AddComponent<Button>().onClick.AddListener(() => UseRow(-1));
            // Each wheel event moves the window one row against the sign of the delta; with 10
            // matches and _first 0, a delta of -1 gives 1 and a delta of +1 stays clamped at 0.
            root.gameObject.AddComponent<ChestListWheel>().Scroll = delta =>
            {
                int limit = Math.Max(0, Matches.Count - VisibleRows);
                if (limit == 0) return;
                _first = Math.Max(0, Math.Min(limit, _first - Math.Sign(delta)));
                UpdateScrollbar();
                DrawRows();
            };

            // The search bar is pinned to the top, 33 px tall and 28 px narrower than the list.
            RectTransform searchBox = Box(root, "Search", new Color(0.21f, 0.17f, 0.12f, 1f));
            searchBox.anchorMin = new Vector2(0f, 1f); searchBox.anchorMax = new Vector2(1f, 1f);
            searchBox.pivot = new Vector2(.5f, 1f); searchBox.anchoredPosition = new Vector2(0f, -2f);
            searchBox.sizeDelta = new Vector2(-28f, 33f);
            _search = searchBox.gameObject.AddComponent<TMP_InputField>();
            // RectMask2D clips typed text to the viewport, whose 37 px left inset leaves room for
            // the search glyph.
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D))
                .GetComponent<RectTransform>();
            viewport.SetParent(searchBox, false);
            Fill(viewport, new Vector2(37f, 2f), new Vector2(-8f, -2f));
            TMP_Text input = Label(viewport, "Text", "", 18);
            Fill((RectTransform)input.transform, Vector2.zero, Vector2.zero);
            input.richText = false; input.alignment = TextAlignmentOptions.Left;
            TMP_Text placeholder = Label(viewport, "Placeholder", "Search items...", 18);
            Fill((RectTransform)placeholder.transform, Vector2.zero, Vector2.zero);
            placeholder.color = new Color(.65f, .63f, .58f); placeholder.alignment = TextAlignmentOptions.Left;
            _search.textViewport = viewport; _search.textComponent = input; _search.placeholder = placeholder;
            _search.lineType = TMP_InputField.LineType.SingleLine; _search.characterLimit = 100;
            // Any edit jumps back to the top and filters at once instead of waiting for the timed
            // refresh.
            _search.onValueChanged.AddListener(_ => { _first = 0; RebuildMatches(); });
            RectTransform icon = Label(searchBox, "SearchIcon", "⌕", 24).transform as RectTransform;
            icon.anchorMax = icon.anchorMin = new Vector2(0f, .5f);
            icon.sizeDelta = new Vector2(28f, 28f); icon.anchoredPosition = new Vector2(20f, 0f);

            _status = Label(root, "Status", "", 14);
            var statusRect = (RectTransform)_status.transform;
            statusRect.anchorMin = new Vector2(0f, 0f); statusRect.anchorMax = new Vector2(1f, 0f);
            statusRect.pivot = new Vector2(.5f, 0f);
            statusRect.anchoredPosition = new Vector2(0f, 1f); statusRect.sizeDelta = new Vector2(-25f, 17f);
            _status.alignment = TextAlignmentOptions.Left; _status.text = "Click a row to take or store";

            // The scrollbar runs down the right edge, 62 px shorter than the list so it sits below
            // the search bar.
            RectTransform bar = Box(root, "Scrollbar", new Color(.2f, .17f, .14f, 1f));
            bar.anchorMin = new Vector2(1f, 0f); bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, .5f); bar.anchoredPosition = new Vector2(-2f, -10f);
            bar.sizeDelta = new Vector2(18f, -62f);
            RectTransform handle = Box(bar, "Handle", new Color(.73f, .56f, .28f, 1f));
            Fill(handle, Vector2.zero, Vector2.zero);
            _scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            _scrollbar.handleRect = handle; _scrollbar.targetGraphic = handle.GetComponent<Image>();
            // With BottomToTop, a value of 1 means the top of the list.
            _scrollbar.direction = Scrollbar.Direction.BottomToTop;
            _scrollbar.onValueChanged.AddListener(value =>
            {
                // With 16 matches the limit is 10, so a value of 0.5 gives _first = round(0.5 *
                // 10) = 5.
                _first = (int)Math.Round((1f - value) * Math.Max(0, Matches.Count - VisibleRows));
                DrawRows();
            });

            // Rows are 33 px tall and stepped 35 px apart, starting 40 px below the top under the
            // search bar.
            for (int index = 0; index < VisibleRows; index++)
            {
                // A for-loop variable is shared by every iteration, so each click handler needs
                // its own copy of the index.
                int captured = index;
                RectTransform button = Box(root,
                    "ItemRow" + index, index % 2 == 0 ? new Color(.21f, .17f, .12f, .94f) : new Color(.17f, .14f, .1f, .94f));
                button.anchorMin = new Vector2(0f, 1f); button.anchorMax = new Vector2(1f, 1f);
                button.pivot = new Vector2(.5f, 1f); button.anchoredPosition = new Vector2(-11f, -40f - index * 35f);
                button.sizeDelta = new Vector2(-45f, 33f);
                Button control = button.gameObject.AddComponent<Button>();
                control.onClick.AddListener(() => UseRow(captured));
                // The icon ignores raycasts so a click on it still reaches the row button.
                Image image = Box(button, "Icon", Color.white).GetComponent<Image>();
                RectTransform iconRect = (RectTransform)image.transform;
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, .5f);
                iconRect.sizeDelta = new Vector2(29f, 29f); iconRect.anchoredPosition = new Vector2(19f, 0f);
                image.preserveAspect = true; image.raycastTarget = false;
                // The name stops 76 px from the right edge, which leaves space for the 68 px
                // quantity column.
                TMP_Text name = Label(button, "Name", "", 17);
                Fill((RectTransform)name.transform, new Vector2(40f, 1f), new Vector2(-76f, -1f));
                name.alignment = TextAlignmentOptions.Left;
                TMP_Text quantity = Label(button, "Quantity", "", 17);
                RectTransform quantityRect = (RectTransform)quantity.transform;
                quantityRect.anchorMin = new Vector2(1f, 0f); quantityRect.anchorMax = new Vector2(1f, 1f);
                quantityRect.pivot = new Vector2(1f, .5f);
                quantityRect.anchoredPosition = new Vector2(-6f, 0f); quantityRect.sizeDelta = new Vector2(68f, 0f);
                quantity.alignment = TextAlignmentOptions.Right;
                Rows.Add(new Row { Button = control, Icon = image, Name = name, Quantity = quantity });
            }

            HideGrid(gui);
            RebuildMatches();
        }

        /// <summary>
        /// Reuses the grid's CanvasGroup or adds one. The original values are recorded only when
        /// the group changes, so the per-frame calls from Refresh do not overwrite them with the
        /// hidden zeros.
        /// </summary>
        private static void HideGrid(InventoryGui gui)
        {
            InventoryGrid grid = ContainerGrid(gui);
            if (grid == null) return;
            CanvasGroup group = grid.GetComponent<CanvasGroup>() ?? grid.gameObject.AddComponent<CanvasGroup>();
            if (_gridCanvasGroup != group)
            {
                _gridCanvasGroup = group;
                _gridOriginalAlpha = group.alpha;
                _gridOriginalBlocksRaycasts = group.blocksRaycasts;
                _gridOriginalInteractable = group.interactable;
            }
            group.alpha = 0f; group.blocksRaycasts = false; group.interactable = false;
        }

        /// <summary>
        /// With 12 matches the handle size is 6/12 = 0.5 and the limit is 6, so _first 3 gives a
        /// value of 0.5. SetValueWithoutNotify keeps the scrollbar listener from recomputing _first
        /// and redrawing.
        /// </summary>
        private static void UpdateScrollbar()
        {
            if (_scrollbar == null) return;
            int limit = Math.Max(0, Matches.Count - VisibleRows);
            _scrollbar.size = Matches.Count == 0 ? 1f : Mathf.Min(1f, VisibleRows / (float)Matches.Count);
            _scrollbar.SetValueWithoutNotify(limit == 0 ? 1f : 1f - _first / (float)limit);
        }

        /// <summary>
        /// Keeps items whose localized name contains the trimmed query, ignoring case and
        /// diacritics under the culture chosen by ChestSortButton. An empty query matches every
        /// item, because IndexOf of an empty string returns 0. Items are sorted by name, then by
        /// grid row and column, so stacks with equal names keep their grid order.
        /// </summary>
        private static void RebuildMatches()
        {
            Matches.Clear();
            Inventory inventory = _chest?.GetInventory();
            if (inventory == null) return;
            string query = _search?.text?.Trim() ?? "";
            CompareInfo culture = ChestSortButton.SelectedCulture().CompareInfo;
            Matches.AddRange(inventory.GetAllItems()
                .Where(item => item?.m_shared != null && culture.IndexOf(Localization.instance.Localize(item.m_shared.m_name), query,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
                .OrderBy(item => Localization.instance.Localize(item.m_shared.m_name), Comparer<string>.Create((a, b) =>
                    culture.Compare(a, b, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace)))
                .ThenBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x));
            // Keeps the window in range when the list shrinks: _first 8 with 9 matches becomes 3.
            _first = Math.Max(0, Math.Min(_first, Math.Max(0, Matches.Count - VisibleRows)));
            UpdateScrollbar();
            DrawRows();
        }

        /// <summary>
        /// Fills each row from the window at _first and hides the rows past the end of Matches.
        /// </summary>
        private static void DrawRows()
        {
            if (_root == null) return;
            if (_status != null) _status.text = $"{Matches.Count} stacks  •  Click to take or store";
            for (int index = 0; index < Rows.Count; index++)
            {
                Row row = Rows[index];
                int match = _first + index;
                row.Item = match < Matches.Count ? Matches[match] : null;
                row.Button.gameObject.SetActive(row.Item != null);
                if (row.Item == null) continue;
                row.Name.text = Localization.instance.Localize(row.Item.m_shared.m_name);
                row.Quantity.text = row.Item.m_stack.ToString(CultureInfo.InvariantCulture);
                Sprite sprite = PickupCatalogSafety.SelectIcon(row.Item.m_shared.m_icons, row.Item.m_variant);
                row.Icon.sprite = sprite;
                // A null sprite is drawn with a clear color so the row shows no white square.
                row.Icon.color = sprite == null ? Color.clear : Color.white;
            }
        }

        /// <summary>
        /// Acts only while the inventory is visible, the chest is still the open container, and its
        /// network view is valid and owned here.
        /// </summary>
        private static void UseRow(int index)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            Container chest = _chest;
            ZNetView view = chest == null ? null : View(chest);
            if (gui == null || player == null || !InventoryGui.IsVisible() || CurrentContainer(gui) != chest
                || view == null || !view.IsValid() || !view.IsOwner()) return;

            Inventory playerInventory = player.GetInventory(), chestInventory = chest.GetInventory();
            if (playerInventory == null || chestInventory == null) return;
            ItemDrop.ItemData dragging = DragItem(gui);
            // A drag that came from the player's inventory is stored; every other case, including
            // a drag from the chest, falls through to taking the clicked row.
            if (dragging != null && DragInventory(gui) == playerInventory)
            {
                if (!playerInventory.ContainsItem(dragging)) return;
                // Clamps the drag amount to 0 through the stack size before handing it to the
                // transfer.
                int original = Mathf.Clamp(DragAmount(gui), 0, dragging.m_stack);
                // Move receives delegates to clone a partial stack, count matching items in the
                // chest, add the copy to the chest and remove the amount from the player.
                int stored = ResourcePullTransfer.Move(dragging, original,
                    (item, amount) => { ItemDrop.ItemData copy = item.Clone(); copy.m_stack = amount; return copy; },
                    item => chestInventory.CountItems(item.m_shared.m_name, item.m_quality),
                    copy => chestInventory.AddItem(copy),
                    (item, amount) => playerInventory.RemoveItem(item, amount));
                // Move returns the amount stored. When some was stored, the drag is shrunk to what
                // is left of it, or cleared when nothing of that item is left to carry. For example,
                // storing 20 of a 50 drag re-sets the drag to 30; storing none leaves the drag as is.
                if (stored > 0)
                {
                    int left = original - stored;
                    SetupDragItemMethod?.Invoke(gui, left > 0 && playerInventory.ContainsItem(dragging)
                        ? new object[] { dragging, playerInventory, left } : new object[] { null, null, 0 });
                }
            }
            else
            {
                // Index -1 or any index out of range yields no row, so the click does nothing.
                Row row = index >= 0 && index < Rows.Count ? Rows[index] : null;
                if (row?.Item == null || !chestInventory.ContainsItem(row.Item)) return;
                // A shift-click on a stack larger than one, with nothing dragged, opens the split
                // dialog instead of moving the whole stack, and returns without a rebuild.
                if (dragging == null && row.Item.m_stack > 1 &&
                    (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                { ShowSplitDialogMethod?.Invoke(gui, new object[] { row.Item, chestInventory }); return; }
                playerInventory.MoveItemToThis(chestInventory, row.Item);
            }
            // Rebuilds at once so the list shows the transfer without waiting for the timed
            // refresh.
            RebuildMatches();
        }

        /// <summary>
        /// Runs once per frame. EnsureRows and RestoreNativeIfPossible are called while the GUI is
        /// visible, before UsesList is consulted.
        /// </summary>
        private static void Refresh(InventoryGui gui)
        {
            Container chest = gui == null ? null : CurrentContainer(gui);
            if (gui != null && InventoryGui.IsVisible())
            { ExpandableChestStorage.EnsureRows(chest); ExpandableChestStorage.RestoreNativeIfPossible(chest); }
            // Tears the list down once the GUI is hidden or the open container no longer uses the
            // list.
            if (gui == null || !InventoryGui.IsVisible() || !ExpandableChestStorage.UsesList(chest))
            { if (_root != null) Reset(); return; }
            // A different chest or GUI instance forces a full rebuild; Create can still fail,
            // which the next check catches.
            if (_root == null || _chest != chest || _gui != gui) Create(gui, chest);
            if (_root == null) return;
            // Hides the grid again every frame, so the hidden state is applied even if it is
            // changed elsewhere.
            HideGrid(gui);
            // Rebuilds at most every 0.25 s so changes not made through this list still appear.
            if (Time.realtimeSinceStartup >= _nextRefresh)
            { _nextRefresh = Time.realtimeSinceStartup + .25f; RebuildMatches(); }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class InventoryUpdatePatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGui __instance)
            {
                // Any failure removes the list entirely, and errors are logged at most once every
                // 5 seconds.
                try { Refresh(__instance); }
                catch (Exception exception)
                {
                    Reset();
                    if (Time.realtimeSinceStartup - _lastError >= 5f)
                    {
                        _lastError = Time.realtimeSinceStartup;
                        _log?.LogError($"Expandable chest list: {exception}");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class CompactGridPatch
        {
            [HarmonyPrefix]
            private static void Prefix(InventoryGrid __instance, out Inventory __state)
            {
                // A null state means no swap was made, so the finalizer leaves the grid alone.
                __state = null;
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || ContainerGrid(gui) != __instance
                    || !ExpandableChestStorage.UsesList(CurrentContainer(gui))) return;
                // An empty 8 by 4 inventory is shown in place of the chest's contents while the
                // grid is hidden behind the list.
                if (_emptyGridView == null) _emptyGridView = new Inventory("List preview", null, 8, 4);
                __state = GridInventory(__instance);
                GridInventory(__instance) = _emptyGridView;
            }

            /// <summary>
            /// Harmony finalizers also run when the original method throws, so the grid gets its
            /// real inventory back either way.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer(InventoryGrid __instance, Inventory __state)
            {
                if (__state != null) GridInventory(__instance) = __state;
            }
        }
    }
}
