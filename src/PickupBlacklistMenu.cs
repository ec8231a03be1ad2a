/*
 * Builds a screen-space overlay where the player marks item prefabs that auto pickup should skip.
 * BuildMenu copies every ObjectDB item that has shared item data into the static Catalog, sorted
 * by display name. It then creates the canvas, the search field, the paging buttons and an empty
 * Rows container. Refresh rebuilds the visible rows from Catalog, the search text and _page
 * whenever any of these or the blacklist changes. All state is static and lives only while _root
 * is set: Close destroys the canvas and empties Catalog, and Refresh does nothing once _root is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace quadeto
{
    internal static class PickupBlacklistMenu
    {
        /// <summary>
        /// One selectable item: the prefab name is the blacklist key, and Name is the text that is
        /// shown and searched.
        /// </summary>
        private sealed class Entry
        {
            internal string Prefab;
            internal string Name;
            internal Sprite Icon;
        }
        /// <summary>
        /// Rows per page; Refresh lays them out as two columns of nine lines.
        /// </summary>
        private const int PageSize = 18;
        private static readonly List<Entry> Catalog = new List<Entry>();
        private static GameObject _root;
        private static RectTransform _rows;
        private static TMP_Text _status;
        private static TMP_Text _pageText;
        private static TMP_InputField _search;
        /// <summary>
        /// Label reads this when it creates text, so it must be set before any Label call.
        /// </summary>
        internal static TMP_FontAsset _font;
        private static int _page;

        internal static bool IsOpen
        {
            get
            {
                return _root != null && _root.activeSelf;
            }
        }

        /// <summary>
        /// If building throws partway, Close tears down whatever canvas already exists before the
        /// exception is rethrown.
        /// </summary>
        internal static void Show()
        {
            try
            {
                BuildMenu();
            }
            catch
            {
                Close();
                throw;
            }
        }

        private static void BuildMenu()
        {
            // With no HUD or item database the method returns without building anything, so IsOpen
            // stays false.
            if (Hud.instance == null
                || ObjectDB.instance == null)
            {
                return;
            }
            // Closing first means a second Show replaces the open menu instead of stacking another
            // canvas.
            Close();
            _font = Hud.instance.m_hoverName.font;
            Catalog.Clear();
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop itemDrop = item != null
                    ? item.GetComponent<ItemDrop>() : null;
                if (itemDrop?.m_itemData?.m_shared != null)
                {
                    Catalog.Add(new Entry
                    {
                        Prefab = item.name,
                        Name = string.IsNullOrEmpty(itemDrop.m_itemData.m_shared.m_name)
                            ? item.name
                            : Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name),
                        Icon = PickupCatalogSafety.SelectIcon(
                            itemDrop.m_itemData.m_shared.m_icons,
                            itemDrop.m_itemData.m_variant)
                    });
                }
            }
            // Sorting by name here gives BlockedFirst a ready alphabetical order; its stable
            // ordering keeps that order inside the blocked and unblocked groups.
            Catalog.Sort(delegate (Entry a, Entry b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            _page = 0;
            _root = new GameObject(
                "quadeto.PickupBlacklist",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            Canvas canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The higher sorting order draws this overlay above canvases with a lower order.
            canvas.sortingOrder = 100;
            CanvasScaler scaler = _root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            // 0.5 blends width and height equally when scaling from the 1280x720 reference.
            scaler.matchWidthOrHeight = 0.5f;
            RectTransform shade = Box(_root.transform, "Shade",
                Vector2.zero, new Vector2(1280f, 720f),
                new Color(0f, 0f, 0f, 0.6f));
            // Stretching the anchors with a zero sizeDelta overrides the size passed to Box, so
            // the shade covers the whole screen at any resolution.
            shade.anchorMin = Vector2.zero;
            shade.anchorMax = Vector2.one;
            shade.sizeDelta = Vector2.zero;
            RectTransform panel = Box(_root.transform, "Panel",
                Vector2.zero, new Vector2(780f, 610f),
                new Color(0.1f, 0.075f, 0.045f, 0.99f));
            Label(panel, "Auto pickup blacklist",
                new Vector2(0f, 264f), new Vector2(650f, 40f), 26f);
            Button(panel, "Close", new Vector2(330f, 265f),
                new Vector2(92f, 32f), Close);
            _status = Label(panel, "",
                new Vector2(0f, 224f), new Vector2(720f, 34f), 16f);
            RectTransform searchBox = Box(panel, "Search",
                new Vector2(0f, 180f), new Vector2(720f, 40f),
                new Color(0.18f, 0.16f, 0.12f));
            _search = searchBox.gameObject.AddComponent<TMP_InputField>();
            RectTransform viewport = new GameObject(
                "Viewport", typeof(RectTransform), typeof(RectMask2D))
                .GetComponent<RectTransform>();
            // The RectMask2D viewport, inset 12 by 4 units, clips the typed text to the inside of
            // the search box.
            viewport.SetParent(searchBox, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(12f, 4f);
            viewport.offsetMax = new Vector2(-12f, -4f);
            TMP_Text searchText = Label(viewport, "",
                Vector2.zero, new Vector2(690f, 32f), 19f);
            searchText.alignment = TextAlignmentOptions.Left;
            // Rich text is off so tags typed into the search show up literally.
            searchText.richText = false;
            TMP_Text placeholder = Label(viewport, "Search item name or prefab...",
                Vector2.zero, new Vector2(690f, 32f), 19f);
            placeholder.alignment = TextAlignmentOptions.Left;
            placeholder.color = new Color(0.7f, 0.7f, 0.7f);
            _search.textViewport = viewport;
            _search.textComponent = searchText;
            _search.placeholder = placeholder;
            _search.lineType =
                TMP_InputField.LineType.SingleLine;
            _search.characterLimit = 100;
            _search.onValueChanged.AddListener(delegate (string _)
            {
                // A new query starts again at the first page, because the old page index may be
                // beyond the new result count.
                _page = 0;
                Refresh();
            });
            _rows = new GameObject("Rows", typeof(RectTransform)).GetComponent<RectTransform>();
            _rows.SetParent(panel, false);
            _rows.sizeDelta = new Vector2(730f, 380f);
            _rows.anchoredPosition = new Vector2(0f, -34f);
            Button(panel, "Unmark all",
                new Vector2(-240f, -250f), new Vector2(210f, 36f),
                delegate
                {
                    PickupBlacklist.Clear();
                    Refresh();
                });
            Button(panel, "< Previous", new Vector2(45f, -250f),
                new Vector2(130f, 36f),
                delegate
                {
                    _page = Math.Max(0, _page - 1);
                    Refresh();
                });
            Button(panel, "Next >", new Vector2(205f, -250f),
                new Vector2(130f, 36f),
                delegate
                {
                    // This has no upper bound here; Refresh clamps _page to the last page.
                    _page++;
                    Refresh();
                });
            _pageText = Label(panel, "",
                new Vector2(325f, -250f), new Vector2(90f, 36f), 16f);
            Label(panel, "Marked items stay on the ground. Manual pickup still works.  •  F8 / Esc to close",
                new Vector2(0f, -285f), new Vector2(740f, 25f), 14f);
            Refresh();
            // Runs once _root exists, so IsOpen is already true.
            GameCamera.instance?.UpdateMouseCapture();
            _search.ActivateInputField();
        }

        private static void Refresh()
        {
            if (_root == null)
            {
                return;
            }
            // Old rows are hidden at once because Destroy only removes them at the end of the
            // frame, and new rows are added in the meantime.
            foreach (Transform c in _rows)
            {
                c.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            // An empty query matches every entry, because IndexOf with an empty string returns 0.
            string query = _search.text ?? "";
            List<Entry> entries = PickupCatalogSafety.BlockedFirst(
                Catalog.Where(e => e.Name.IndexOf(query,
                    StringComparison.CurrentCultureIgnoreCase) >= 0
                    || e.Prefab.IndexOf(query,
                        StringComparison.OrdinalIgnoreCase) >= 0),
                e => PickupBlacklist.IsBlocked(e.Prefab)).ToList();
            // Ceiling division with a floor of one page: 37 matches give (37 + 17) / 18 = 3 pages,
            // and 0 matches give 1 page.
            int pages = Math.Max(1, (entries.Count + PageSize - 1) / PageSize);
            _page = Math.Max(0, Math.Min(_page, pages - 1));
            _status.text = String.Format(
                "Game auto pickup: {0}  •  {1} blocked items  •  Changes are saved per character",
                PickupBlacklist.AutoPickupEnabled ? "ON" : "OFF",
                PickupBlacklist.Count);
            _pageText.text = String.Format("{0}/{1}", _page + 1, pages);
            int first = _page * PageSize;
            // On the last of three pages with 37 matches, first is 36 and count is min(18, 1) = 1.
            int count = Math.Min(PageSize, entries.Count - first);
            for (int row = 0; row < count; row++)
            {
                Entry entry = entries[first + row];
                bool blocked = PickupBlacklist.IsBlocked(entry.Prefab);
                // Even rows go in the left column and odd rows in the right; row 5 lands at (182,
                // 166 - 2 * 41) = (182, 84).
                Vector2 position = new Vector2(
                    row % 2 == 0 ? -182f : 182f,
                    166f - (row / 2) * 41f);
                // entry is declared inside the loop, so each button's delegate captures its own
                // entry.
                RectTransform button = Button(_rows, "", position,
                    new Vector2(356f, 37f),
                    delegate
                    {
                        PickupBlacklist.Toggle(entry.Prefab);
                        Refresh();
                    });
                button.GetComponent<Image>().color =
                    blocked ? new Color(0.4f, 0.22f, 0.09f)
                    : new Color(0.19f, 0.17f, 0.12f);
                Label(button, blocked ? "[X]" : "[ ]",
                    new Vector2(-155f, 0f), new Vector2(30f, 30f), 16f);
                RectTransform icon = Box(button, "Icon", new Vector2(-123f, 0f),
                    new Vector2(30f, 30f), Color.white);
                icon.GetComponent<Image>().sprite = entry.Icon;
                if (entry.Icon == null)
                {
                    // The icon box is kept but made transparent, so names stay aligned even when
                    // an item has no icon.
                    icon.GetComponent<Image>().color = Color.clear;
                }
                icon.GetComponent<Image>().preserveAspect = true;
                // The icon must not take clicks, so they reach the row button underneath.
                icon.GetComponent<Image>().raycastTarget = false;
                TMP_Text name = Label(button, entry.Name,
                    new Vector2(22f, 0f), new Vector2(245f, 32f), 18f);
                name.alignment = TextAlignmentOptions.Left;
                name.richText = false;
                name.enableAutoSizing = true;
                name.fontSizeMin = 12f;
                name.fontSizeMax = 18f;
                name.overflowMode = TextOverflowModes.Ellipsis;
            }
            if (entries.Count == 0)
            {
                Label(_rows, "No matching items.",
                    Vector2.zero, new Vector2(600f, 40f), 20f);
            }
        }

        internal static void Close()
        {
            if (_root == null)
            {
                return;
            }
            if (_search != null)
            {
                // Input focus is released before the field is destroyed, and then the selection is
                // cleared so the EventSystem does not keep a destroyed object selected.
                _search.DeactivateInputField(false);
            }
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
            _root.SetActive(false);
            UnityEngine.Object.Destroy(_root);
            _root = null;
            _rows = null;
            _search = null;
            // The catalog is rebuilt on every Show, so nothing needs to be kept between openings.
            Catalog.Clear();
            // _root is already null here, so IsOpen reports false.
            GameCamera.instance?.UpdateMouseCapture();
        }

        /// <summary>
        /// Anchors and pivot sit at the parent's centre, so position is an offset from that centre.
        /// </summary>
        internal static RectTransform Box(
            Transform parent, string name, Vector2 position,
            Vector2 size, Color color)
        {
            GameObject o = new GameObject(name,
                typeof(RectTransform), typeof(Image));
            RectTransform r = o.GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.pivot = r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = position;
            r.sizeDelta = size;
            o.GetComponent<Image>().color = color;
            return r;
        }

        internal static TMP_Text Label(
            Transform parent, string text, Vector2 position,
            Vector2 size, float fontSize)
        {
            GameObject go = new GameObject("Text",
                typeof(RectTransform), typeof(TextMeshProUGUI));
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            label.rectTransform.SetParent(parent, false);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax =
                new Vector2(0.5f, 0.5f);
            label.rectTransform.anchoredPosition = position;
            label.rectTransform.sizeDelta = size;
            label.font = _font;
            label.fontSize = fontSize;
            label.text = text;
            label.color = Color.white;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Text never takes clicks, so labels placed on buttons leave the clicks to the button.
            label.raycastTarget = false;
            return label;
        }

        internal static RectTransform Button(
            Transform parent, string title, Vector2 position,
            Vector2 size, Action action)
        {
            RectTransform box = Box(parent, "Button", position, size,
                new Color(0.3f, 0.24f, 0.13f));
            UnityEngine.UI.Button button = box.gameObject.AddComponent<UnityEngine.UI.Button>();
            // The box's Image becomes the graphic the button tints on hover and press.
            button.targetGraphic = box.GetComponent<Image>();
            button.onClick.AddListener(delegate
            {
                action();
            });
            // Row buttons pass an empty title and add their own labels.
            if (!string.IsNullOrEmpty(title))
            {
                Label(box, title, Vector2.zero, size, 17f);
            }
            return box;
        }
    }
}
