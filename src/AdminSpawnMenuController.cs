/*
 * Opens an admin spawn menu on F7 for the local player after confirming admin rights, and hands
 * spawn requests from that menu to the game. On the host the local user id is checked against the
 * admin list directly. On a client a numbered access request goes to the server, which checks the
 * connection's host name and echoes the number back. The reply opens the menu only if it matches
 * the pending number, arrives within six seconds and comes from the server's socket. Static fields
 * hold the pending request and the player who owns the menu, and Reset clears them and closes the
 * menu. While the menu is open, Harmony patches block player input, free the cursor, make
 * TextInput.IsVisible report true and take over Escape.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace quadeto
{
    internal static class AdminSpawnMenuController
    {
        /// <summary>
        /// ConnectionPatch registers both names on every new peer, so host and client must use the
        /// same strings.
        /// </summary>
        private const string AccessRequestRpc = "quadeto_AdminSpawnMenuAccess", AccessResponseRpc = "quadeto_AdminSpawnMenuAccessResult";
        /// <summary>
        /// _sequence grows with each request and _pending holds the id still awaited, with 0
        /// meaning none; after requests 1 and 2, a late reply carrying 1 no longer matches and is
        /// dropped.
        /// </summary>
        private static int _sequence, _pending;
        private static float _deadline;
        private static Player _requestPlayer, _menuPlayer;
        private static void Message(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);

        internal static void Update()
        {
            AdminSpawnMenu.BringToFront();
            var player = Player.m_localPlayer;
            // State tied to another player object, or to a dead or teleporting player, is cleared
            // before any key handling.
            if (player == null || ZNet.instance == null || player.IsDead() || player.IsTeleporting() ||
                (AdminSpawnMenu.IsOpen && _menuPlayer != player) || (_pending != 0 && _requestPlayer != player))
            {
                Reset();
                return;
            }

            // Unscaled time keeps the timeout independent of the game's time scale; expiry only
            // clears the pending id.
            if (_pending != 0 && Time.unscaledTime > _deadline) { _pending = 0; Message("Could not verify admin access. Try again."); }
            if (!Input.GetKeyDown(KeyCode.F7)) return;
            // F7 acts as a toggle: pressing it while the menu is open or a request is waiting
            // cancels both.
            if (AdminSpawnMenu.IsOpen || _pending != 0) { Reset(); return; }
            if (!CanOpen()) return;
            if (ZNet.instance.IsServer()) { if (LocalHostIsAdmin()) Open(); else Message("You're not admin"); return; }
            var server = ZNet.instance.GetServerPeer();
            if (server?.m_rpc == null) return;
            // The deadline is 6 seconds after sending, and the player is recorded so a reply for a
            // different player object is ignored.
            _pending = ++_sequence; _requestPlayer = player; _deadline = Time.unscaledTime + 6f;
            server.m_rpc.Invoke(AccessRequestRpc, _pending);
        }

        private static bool CanOpen() => Hud.instance != null && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() &&
                                        !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() && !Hud.IsPieceSelectionVisible() &&
                                        !UnifiedPopup.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());
        internal static bool LocalHostIsAdmin() => ZNet.instance.IsAdmin(UserInfo.GetLocalUser().UserId.ToString());
        /// <summary>
        /// If Show throws, Close runs so a half-opened menu does not leave the input and cursor
        /// patches below active.
        /// </summary>
        private static void Open() { _menuPlayer = Player.m_localPlayer; try { AdminSpawnMenu.Show(); } catch (Exception ex) { AdminSpawnMenu.Close(); Plugin.Log.LogError("Failed to open admin spawn menu: " + ex); Message("Could not open the spawn menu. Check the log."); } }
        /// <summary>
        /// Runs on the server; admin rights come from the socket's host name, not from client data,
        /// and the request id is echoed unchanged.
        /// </summary>
        private static void ReceiveRequest(ZRpc rpc, int request)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || rpc?.GetSocket() == null) return;
            string host = rpc.GetSocket().GetHostName();
            bool allowed = ZNet.instance.IsAdmin(host);
            if (!allowed) Plugin.Log.LogWarning("Admin spawn menu denied for connection '" + host + "'.");
            rpc.Invoke(AccessResponseRpc, request, allowed);
        }
        private static void ReceiveResponse(ZRpc rpc, int request, bool allowed)
        {
            // Stale, mismatched, late, server-side or wrong-player replies are dropped silently.
            if (ZNet.instance == null || ZNet.instance.IsServer() || _pending == 0 || request != _pending ||
                Time.unscaledTime > _deadline || _requestPlayer != Player.m_localPlayer || Player.m_localPlayer == null || rpc?.GetSocket() == null) return;
            var server = ZNet.instance.GetServerPeer()?.m_rpc?.GetSocket();
            // Only a reply whose socket host name matches the server peer's is trusted.
            if (server == null || rpc.GetSocket().GetHostName() != server.GetHostName()) return;
            _pending = 0; if (!allowed) { Message("You're not admin"); return; }
            // These conditions are checked again because they may have changed while the reply was
            // on its way.
            if (!Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting() && CanOpen()) Open();
        }
        /// <summary>
        /// Returns true once the spawn is handed off; on a client that only means the command was
        /// sent.
        /// </summary>
        internal static bool RequestSpawn(string prefab, int amount)
        {
            if (!AdminSpawnMenu.IsOpen || _menuPlayer != Player.m_localPlayer || ZNet.instance == null || Player.m_localPlayer == null ||
                Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting() || ZNetScene.instance == null || !AdminSpawnMenuInput.IsValid(prefab, amount)) return false;
            if (ZNet.instance.IsServer())
            {
                // If admin rights are gone while the menu is open, the menu closes.
                if (!LocalHostIsAdmin()) { Reset(); Message("You're not admin"); return false; }
                Plugin.Log.LogWarning($"Admin menu spawn authorized for local host: {prefab} x{amount}.");
                Plugin.MaterializeAdminSpawn(prefab, amount); return true;
            }
            if (ZNet.instance.GetServerPeer()?.m_rpc == null) return false;
            // IsValid rules out whitespace and ';', so the prefab stays one token, e.g. "Wood 5".
            ZNet.instance.RemoteCommand($"{Plugin.AdminSpawnInternalCommand} {prefab} {amount}");
            return true;
        }
        internal static void Reset() { _pending = 0; _menuPlayer = null; _requestPlayer = null; if (AdminSpawnMenu.IsOpen) AdminSpawnMenu.Close(); }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class ConnectionPatch { [HarmonyPostfix] private static void Postfix(ZNetPeer peer)
            { peer.m_rpc.Register<int>(AccessRequestRpc, ReceiveRequest); peer.m_rpc.Register<int, bool>(AccessResponseRpc, ReceiveResponse); } }
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class DisconnectPatch { [HarmonyPrefix] private static void Prefix() => AdminSpawnMenuController.Reset(); }
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
        private static class ModalPatch { [HarmonyPostfix] private static void Postfix(ref bool __result) => __result |= AdminSpawnMenu.IsOpen; }
        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        private static class InputPatch { [HarmonyPostfix] private static void Postfix(Player __instance, ref bool __result) { if (AdminSpawnMenu.IsOpen && __instance == Player.m_localPlayer) __result = false; } }
        /// <summary>
        /// Returning false skips the game's mouse capture update, keeping the cursor unlocked and
        /// visible.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class CursorPatch { [HarmonyPrefix] private static bool Prefix() { if (!AdminSpawnMenu.IsOpen) return true; ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); return false; } }
        /// <summary>
        /// Menu.Update is skipped entirely while open; Escape first cancels a quantity prompt and
        /// only then closes the menu.
        /// </summary>
        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        private static class EscapePatch { [HarmonyPrefix] private static bool Prefix() { if (!AdminSpawnMenu.IsOpen) return true; if (Input.GetKeyDown(KeyCode.Escape)) { if (AdminSpawnMenu.HasQuantityPrompt) AdminSpawnMenu.CancelQuantity(); else Reset(); } return false; } }
    }
}
