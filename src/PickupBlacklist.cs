/*
 * Lets each character keep a personal list of item prefab names that automatic pickup skips. The
 * list is stored as text in the player's custom data and is reloaded whenever the local player
 * object changes. A transpiler on Player.AutoPickup replaces its reads of ItemDrop.m_autoPickup
 * with CanAutomaticallyPickUp. The prefix and finalizer record which player is running pickup, so
 * only the local player's pickups are filtered. F8 toggles the menu. While it is open, the patches
 * make TextInput report as visible, deny player input, free the cursor and let Escape only close
 * the menu. Destroying ZNet clears everything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace quadeto;

internal static class PickupBlacklist
{
    private const string SaveKey = "quadeto.autopickup.blacklist.v1";
    private static ConfigEntry<bool> Enabled;
    private static readonly PickupBlacklistState State = new();
    private static Player _player;
    private static Player _pickupPlayer;
    /// <summary>
    /// Reads the game's static Player.m_enableAutoPickup switch.
    /// </summary>
    private static readonly AccessTools.FieldRef<bool> NativeEnabled = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(Player), "m_enableAutoPickup"));
    internal static bool Open => PickupBlacklistMenu.IsOpen;
    internal static bool AutoPickupEnabled => _player != null && NativeEnabled();
    internal static int Count => State.Count;
    internal static bool IsBlocked(string name) => State.IsBlocked(name);

    internal static void Initialize(ConfigFile config)
    {
        Enabled = config.Bind(
            "Items",
            "AllowPersonalPickupBlacklist",
            true,
            "Permite abrir com F8 uma lista de itens que não serão coletados automaticamente. Habilitação sincronizada/bloqueada pelo servidor; a seleção é pessoal e salva no personagem, não na config. Respeita a coleta automática geral do jogo: desligada não coleta nada, ligada exclui somente os itens marcados. Não altera coleta manual nem transferências dos baús.");
    }

    /// <summary>
    /// When the local player reference changes, the menu is closed and the list is reloaded, so one
    /// character's list is never shown or saved for another.
    /// </summary>
    private static void EnsurePlayer()
    {
        Player now = Player.m_localPlayer;
        if (_player == now) return;
        PickupBlacklistMenu.Close();
        _player = now;
        State.Clear();
        if (now?.m_customData != null && now.m_customData.TryGetValue(SaveKey, out string text))
            State.Load(text);
    }

    /// <summary>
    /// An empty list removes the key rather than storing empty text.
    /// </summary>
    private static void Save()
    {
        if (_player == null) return;
        if (_player.m_customData == null) _player.m_customData = new();
        if (State.Count == 0) _player.m_customData.Remove(SaveKey);
        else _player.m_customData[SaveKey] = State.Serialize();
    }

    internal static void Toggle(string name)
    {
        EnsurePlayer();
        State.Set(name, !State.IsBlocked(name));
        Save();
    }

    internal static void Clear()
    {
        EnsurePlayer();
        State.Clear();
        Save();
    }

    /// <summary>
    /// Must run every frame, because GetKeyDown only reports the frame on which the key was
    /// pressed. The menu opens only when no other interface holds focus.
    /// </summary>
    internal static void Update()
    {
        EnsurePlayer();
        if (_player == null || !Enabled.Value || _player.IsDead() || _player.IsTeleporting())
        {
            PickupBlacklistMenu.Close();
            return;
        }
        if (!Input.GetKeyDown(KeyCode.F8)) return;
        if (Open) PickupBlacklistMenu.Close();
        else if (!Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() &&
                 !StoreGui.IsVisible() && !Minimap.IsOpen() && !Hud.IsPieceSelectionVisible() && !UnifiedPopup.IsVisible() &&
                 (Chat.instance == null || !Chat.instance.HasFocus()))
            PickupBlacklistMenu.Show();
    }

    internal static void Reset()
    {
        PickupBlacklistMenu.Close();
        _player = null;
        _pickupPlayer = null;
        State.Clear();
    }

    /// <summary>
    /// Stands in for the m_autoPickup field, so the return value is what AutoPickup sees. When the
    /// feature is off, or another player is picking up, the native value (true at this point) is
    /// kept. The name comes from the drop prefab if there is one, otherwise from the object's
    /// prefab name.
    /// </summary>
    private static bool CanAutomaticallyPickUp(ItemDrop item)
    {
        if (item == null || !item.m_autoPickup) return false;
        if (!Enabled.Value || _pickupPlayer != Player.m_localPlayer) return true;
        EnsurePlayer();
        GameObject prefab = item.m_itemData?.m_dropPrefab;
        string name = prefab != null ? prefab.name : Utils.GetPrefabName(item.gameObject);
        return State.Allows(item.m_autoPickup, name);
    }

    [HarmonyPatch(typeof(Player), "AutoPickup")]
    private static class AutoPickupPatch
    {
        /// <summary>
        /// The previous value is kept in __state so the finalizer can restore it, including when
        /// AutoPickup throws.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Player __instance, out Player __state)
        {
            __state = _pickupPlayer;
            _pickupPlayer = __instance;
        }

        [HarmonyFinalizer]
        private static void Finalizer(Player __state) => _pickupPlayer = __state;

        /// <summary>
        /// Both ldfld and the static call take an ItemDrop off the stack and push a bool, so the
        /// stack shape stays the same. If no read of the field is found, the patch throws rather
        /// than silently leaving pickup unfiltered.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            bool found = false;
            FieldInfo field = AccessTools.Field(typeof(ItemDrop), "m_autoPickup");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PickupBlacklist), nameof(CanAutomaticallyPickUp));
                    found = true;
                }
                yield return instruction;
            }
            if (!found) throw new InvalidOperationException("PickupBlacklist: native item auto-pickup check not found.");
        }
    }

    /// <summary>
    /// Code that checks TextInput.IsVisible treats the open menu as a modal text box.
    /// </summary>
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    private static class ModalVisibilityPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result) => __result |= Open;
    }

    /// <summary>
    /// Blocks only the local player's movement and actions while the menu is open.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    private static class InputPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (Open && __instance == Player.m_localPlayer) __result = false;
        }
    }

    /// <summary>
    /// Skips the camera's own cursor capture so the mouse stays free for the menu.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    private static class CursorPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!Open) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }

    /// <summary>
    /// Skips the pause menu's Update while the open menu is showing, so Escape closes only the
    /// blacklist menu.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    private static class EscapePatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!Open) return true;
            if (Input.GetKeyDown(KeyCode.Escape)) PickupBlacklistMenu.Close();
            return false;
        }
    }

    /// <summary>
    /// Clears the cached players and the list when the network session ends.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static class DisconnectPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => Reset();
    }
}
