// Stand-in of the game's Container, a chest holding an Inventory (plain, written from the plug-in's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private string m_loadedData = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
    }

    void Update() => Load();

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    public void SetInUse(bool inUse)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player) return false;
        Request("RPC_RequestOpen");
        return true;
    }

    public void StackAll() => Request("RPC_RequestStack");

    void Request(string method) => m_nview.InvokeRPC(method, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L);

    /// <summary>
    /// playerID is ignored, so only the guard-stone check runs; the game also applies the chest's
    /// privacy setting, where a private chest opens only for the player who built it.
    /// </summary>
    private bool CheckAccess(long playerID) => !m_checkGuardStone || PrivateArea.CheckAccess(transform.position, 0f, false);

    bool Grant(long uid, long playerID, string response)
    {
        if (!m_nview.IsOwner()) return false;
        bool ok = !IsInUse() && CheckAccess(playerID);
        if (ok) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, response, ok);
        return ok;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID) => Grant(uid, playerID, "RPC_OpenResponse");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID) => Grant(uid, playerID, "RPC_StackResponse");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID) => Grant(uid, playerID, "RPC_TakeAllResponse");

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance?.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted || !Player.m_localPlayer) return;
        Inventory from = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
            if (!item.m_equipped && m_inventory.ContainsItemByName(item.m_shared.m_name)) m_inventory.MoveItemToThis(from, item);
    }

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer) Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    void OnContainerChanged()
    {
        if (m_nview.IsOwner()) Save();
    }

    public void Save()
    {
        m_loadedData = m_inventory.Save();
        m_nview.GetZDO().Set("items", m_loadedData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        if (!m_nview.IsValid()) return false;
        string data = m_nview.GetZDO().GetString("items", "");
        if (data == m_loadedData) return true;
        m_loadedData = data;
        m_inventory.Load(data);
        return true;
    }
}
