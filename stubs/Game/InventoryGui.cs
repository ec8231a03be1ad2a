// Stand-in of the game's InventoryGui, InventoryGrid and InventoryElement (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_stackAllButton;
    public Container m_currentContainer;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public int m_multiCraftAmount = 1;
    public bool m_multiCrafting;
    public float m_craftDuration = 1f;
    public float m_craftTimer = -1f;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;
    bool m_visible;

    void Awake()
    {
        instance = this;
        if (!m_player) m_player = Panel("Player");
        if (!m_playerGrid) m_playerGrid = m_player.gameObject.AddComponent<InventoryGrid>();
        if (!m_container) m_container = Panel("Container");
        if (!m_containerGrid) m_containerGrid = m_container.gameObject.AddComponent<InventoryGrid>();
        if (!m_stackAllButton)
        {
            var button = new GameObject("StackAll", typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(m_container, false);
            m_stackAllButton = button.GetComponent<Button>();
            m_stackAllButton.onClick.AddListener(() => m_currentContainer?.StackAll());
            var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            text.transform.SetParent(button.transform, false);
            text.GetComponent<TMP_Text>().text = "Stack all";
        }
        m_container.gameObject.SetActive(false);
    }

    RectTransform Panel(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return (RectTransform)go.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_container.gameObject.SetActive(container);
        UpdateGrids();
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
        m_container.gameObject.SetActive(false);
        SetupDragItem(null, null, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_visible) return;
        if (m_currentContainer is not null && !m_currentContainer) Hide();
        UpdateGrids();
        if (m_craftTimer >= 0f && (m_craftTimer += Time.deltaTime) >= m_craftDuration)
        {
            m_craftTimer = -1f;
            if (Player.m_localPlayer) DoCrafting(Player.m_localPlayer);
        }
    }

    void UpdateGrids()
    {
        Player player = Player.m_localPlayer;
        if (player) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftCancelPressed() => m_craftTimer = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = (m_craftUpgradeItem?.m_quality ?? 0) + 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, amount);
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            return;
        }
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_stack = m_craftRecipe.m_amount * amount;
        item.m_variant = m_craftVariant;
        item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        player.GetInventory().AddItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        Image icon = elementRoot.Find("res_icon")?.GetComponent<Image>();
        TMP_Text amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        if (req?.m_resItem == null)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
        int need = req.GetAmount(quality) * craftMultiplier;
        if (icon) icon.sprite = shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        if (amount)
        {
            amount.text = need.ToString();
            amount.color = player.GetInventory().CountItems(shared.m_name) < need ? Color.red : Color.white;
        }
        return true;
    }

    /// <summary>
    /// Only stores the three values; the game also creates or removes the icon that follows the
    /// cursor while an item is dragged.
    /// </summary>
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>
    /// Only remembers the item and source inventory; the game opens a split panel with an amount
    /// slider here.
    /// </summary>
    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new();
    public InventoryElement m_hovered;
    int m_builtWidth;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h || m_builtWidth != w)
        {
            foreach (InventoryElement e in m_elements) if (e) Destroy(e.gameObject);
            m_elements.Clear();
            m_builtWidth = w;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) m_elements.Add(InventoryElement.Create(transform, new Vector2i(x, y)));
        }
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_icon.enabled = item != null;
            e.m_icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            e.m_amount.text = item != null && item.m_stack > 1 ? item.m_stack.ToString() : "";
        }
    }

    private InventoryElement GetHoveredElement() => m_hovered;

    public InventoryElement GetElement(int x, int y) => m_elements.Find(e => e.Position.x == x && e.Position.y == y);
}

public partial class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public TMP_Text m_amount;

    public static InventoryElement Create(Transform parent, Vector2i pos)
    {
        var go = new GameObject("Element", typeof(RectTransform), typeof(InventoryElement));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).anchoredPosition = new Vector2(pos.x * 70f, pos.y * -70f);
        var element = go.GetComponent<InventoryElement>();
        element.Position = pos;
        var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(go.transform, false);
        element.m_icon = icon.GetComponent<Image>();
        var amount = new GameObject("amount", typeof(RectTransform), typeof(TextMeshProUGUI));
        amount.transform.SetParent(go.transform, false);
        element.m_amount = amount.GetComponent<TMP_Text>();
        element.m_amount.fontSize = 16f;
        return element;
    }
}
