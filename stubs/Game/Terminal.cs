// Stand-in of the game's Terminal, Console, Chat, TextInput, StoreGui, UnifiedPopup, BuildUi and Localization (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public List<string> m_lines = new();
    public string m_lastCommand;
    public bool m_visible;

    public void AddString(string text) => m_lines.Add(text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        m_lastCommand = text;
        string[] args = text.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (args.Length >= 2 && args[0] == "spawn")
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[1]) : null;
            Player player = Player.m_localPlayer;
            if (!prefab || !player)
            {
                AddString("Missing object " + args[1]);
                return;
            }
            // This stub reads only a count from the third word. The game's spawn command also
            // takes a level after the count.
            int count = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1;
            Vector3 pos = player.transform.position + player.transform.forward * 2f + Vector3.up;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (!drop)
                for (int i = 0; i < count; i++) Instantiate(prefab, pos, Quaternion.identity);
            else
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                for (int left = count, max = System.Math.Max(1, item.m_shared.m_maxStackSize); left > 0; left -= max)
                    ItemDrop.DropItem(item, System.Math.Min(left, max), pos, Quaternion.identity);
            }
            AddString("Spawning object " + args[1]);
        }
        else if (!silentFail) AddString("Unknown command " + text);
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_visible;
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_visible;
}

public partial class StoreGui : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public partial class UnifiedPopup : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public partial class BuildUi : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OnSelectPiece(Piece piece)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.SetSelectedPiece(piece);
    }
}

public partial class Localization
{
    public static Localization instance = new();
    public string m_language = "English";
    public Dictionary<string, string> m_translations = new();

    public string GetSelectedLanguage() => m_language;

    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string v) ? v : m.Value);
}
