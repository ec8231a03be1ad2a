// Stand-in of Unity's Time, Input, KeyCode and Debug (host-driven state; not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static partial class Time
{
    public static float time { get; set; }
    public static float deltaTime { get; set; }
    public static float unscaledTime { get; set; }
    public static float unscaledDeltaTime { get; set; }
    public static float realtimeSinceStartup { get; set; }

    internal static void Advance(float dt)
    {
        unscaledDeltaTime = dt;
        // deltaTime always equals the raw step in this stub. Unity applies timeScale and a
        // maximum-step clamp.
        deltaTime = dt;
        time += deltaTime;
        unscaledTime += dt;
        realtimeSinceStartup += dt;
    }
}

public static partial class Input
{
    static readonly HashSet<KeyCode> s_held = new(), s_down = new();
    public static Vector3 mousePosition { get; set; }
    public static Vector2 mouseScrollDelta { get; set; }

    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    /// <summary>
    /// Unknown axis names give 0 in this stub. Unity throws for an axis that is not set up.
    /// </summary>
    public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y * 0.1f : 0f;

    internal static void Set(KeyCode key, bool held)
    {
        if (held && s_held.Add(key)) s_down.Add(key);
        else if (!held) s_held.Remove(key);
    }
    internal static void EndFrame() { s_down.Clear(); mouseScrollDelta = Vector2.zero; }
    internal static void Clear() { EndFrame(); s_held.Clear(); mousePosition = Vector3.zero; }
}

public static partial class EngineHost
{
    public static void SetKey(KeyCode key, bool held) => Input.Set(key, held);
    public static void SetMouseButton(int button, bool held) => Input.Set(KeyCode.Mouse0 + button, held);
    public static void SetMousePosition(Vector3 position) => Input.mousePosition = position;
    public static void SetScroll(float delta) => Input.mouseScrollDelta = new Vector2(0f, delta);
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadEnter = 271,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

public static partial class Debug
{
    public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
}
