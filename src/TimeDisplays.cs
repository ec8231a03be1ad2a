using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;

namespace quadeto;

internal static class TimeDisplays
{
    private static ConfigEntry<bool> ShowWorldTime;
    private static ManualLogSource _log;
    private static TMP_Text _label;
    private static int _day = -1, _minute = -1;
    private static float _lastError = float.NegativeInfinity;

    internal static void Initialize(ConfigFile config, ManualLogSource log)
    {
        _log = log;
        ShowWorldTime = config.Bind("Hud", "ShowWorldTime", true,
            "Mostra no HUD o dia e a hora do mundo, no formato \"Dia 12 • 14:24\". False oculta a informação. Sincronizado e bloqueado pelo servidor.");
    }

    internal static void Reset()
    {
        if (_label != null) UnityEngine.Object.Destroy(_label.gameObject);
        _label = null;
        _day = _minute = -1;
    }

    internal static void Update()
    {
        try
        {
            Hud hud = Hud.instance;
            EnvMan env = EnvMan.instance;
            if (ShowWorldTime == null || !ShowWorldTime.Value || hud == null || hud.m_rootObject == null || env == null)
            {
                if (_label != null && _label.gameObject.activeSelf) _label.gameObject.SetActive(false);
                return;
            }
            // A new HUD gets a new label; the old one went with the old HUD.
            if (_label == null || _label.transform.parent != hud.m_rootObject.transform) Create(hud);
            if (!_label.gameObject.activeSelf) _label.gameObject.SetActive(true);
            int day = env.GetDay();
            // A day has 1440 minutes, so fraction 0.5 is 12:00; the small margin keeps float
            // rounding from showing the minute before.
            int minute = (int)(env.GetDayFraction() * 1440f + 0.001f) % 1440;
            if (day == _day && minute == _minute) return;
            _day = day;
            _minute = minute;
            _label.text = $"Dia {day} • {minute / 60:00}:{minute % 60:00}";
        }
        catch (Exception exception)
        {
            // The label is dropped and rebuilt next frame; logging is limited to once every five
            // seconds so a per-frame error does not flood the log.
            Reset();
            if (Time.realtimeSinceStartup - _lastError >= 5f)
            {
                _lastError = Time.realtimeSinceStartup;
                _log?.LogError($"World time display: {exception}");
            }
        }
    }

    private static void Create(Hud hud)
    {
        Reset();
        var gameObject = new GameObject("quadeto_WorldTime", typeof(RectTransform), typeof(TextMeshProUGUI));
        gameObject.transform.SetParent(hud.m_rootObject.transform, false);
        var text = _label = gameObject.GetComponent<TextMeshProUGUI>();
        text.font = hud.m_hoverName.font;
        text.fontSize = 20; text.color = Color.white; text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Anchored to the top centre of the HUD, 10 px below the edge.
        RectTransform rect = text.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -10f);
        rect.sizeDelta = new Vector2(260f, 30f);
    }
}
