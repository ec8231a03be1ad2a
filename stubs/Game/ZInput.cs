// Stand-in of the game's ZInput and ZCursor (plain: button names mapped onto the stand-in Input keys; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZInput
{
    /// <summary>
    /// Only these three buttons are mapped, and any other name reads as not pressed, while the game
    /// binds many more buttons.
    /// </summary>
    public static readonly Dictionary<string, KeyCode> s_buttons = new()
    {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse1, ["Use"] = KeyCode.E,
    };

    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}

public static partial class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; set; }
    public static void Show() => Visible = true;
}
