// Stand-in of the game's Hud and MessageHud (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    public GameObject m_pieceSelectionWindow;
    public bool m_radialOpen;
    private Image[] m_foodBars;
    private Image[] m_foodIcons;
    private TMP_Text[] m_foodTime;

    void Awake()
    {
        instance = this;
        if (!m_rootObject) m_rootObject = Child("hudroot", transform, typeof(RectTransform)).gameObject;
        if (!m_hoverName)
        {
            m_hoverName = Child("HoverName", m_rootObject.transform, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            m_hoverName.font = new TMP_FontAsset();
        }
        if (!m_pieceSelectionWindow)
        {
            m_pieceSelectionWindow = Child("PieceSelection", m_rootObject.transform, typeof(RectTransform)).gameObject;
            m_pieceSelectionWindow.SetActive(false);
        }
        if (m_foodBars != null) return;
        Transform foods = Child("Foods", m_rootObject.transform, typeof(RectTransform));
        m_foodBars = new Image[3];
        m_foodIcons = new Image[3];
        m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            Transform slot = Child("slot" + i, foods, typeof(RectTransform));
            slot.localPosition = new Vector3(40f * i, 0f, 0f);
            m_foodBars[i] = Child("Bar", slot, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            m_foodIcons[i] = Child("Icon", slot, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            m_foodTime[i] = Child("Time", m_foodIcons[i].transform, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        }
    }

    static Transform Child(string name, Transform parent, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    void Update()
    {
        if (Player.m_localPlayer) UpdateFood(Player.m_localPlayer);
    }

    /// <summary>
    /// Only shows or hides the slots; the game's food update also sets each icon's sprite, the bar
    /// fill and the remaining-time text.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(Player player)
    {
        int eaten = player.GetFoods().Count;
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            m_foodIcons[i].gameObject.SetActive(i < eaten);
            m_foodBars[i].gameObject.SetActive(i < eaten);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionWindow && instance.m_pieceSelectionWindow.activeSelf;

    public static bool InRadial() => instance && instance.m_radialOpen;
}

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public MessageType m_lastType;
    public string m_lastMessage;
    public List<string> m_messages = new();

    void Awake()
    {
        instance = this;
        if (!m_messageText) m_messageText = Text("TopLeftMessage");
        if (!m_messageCenterText) m_messageCenterText = Text("CenterMessage");
    }

    TMP_Text Text(string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(transform, false);
        return go.GetComponent<TMP_Text>();
    }

    /// <summary>
    /// Replaces the text at once and ignores amount and icon; the game queues top-left messages
    /// with their icons and fades the center message out.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_lastType = type;
        m_lastMessage = text;
        m_messages.Add(text);
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
    }

    public enum MessageType
    {
        TopLeft,
        Center
    }
}
