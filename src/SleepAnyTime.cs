/*
 * Lets the local player sleep in their own current bed outside afternoon and night by holding Use
 * for three seconds. At those hours the Interact prefix blocks a press on that bed and starts a
 * countdown. Each frame, the Player.Update postfix checks that the key is still held and the bed
 * still targeted, shows the remaining seconds, and at zero calls Interact again with _completing
 * set. During that call the transpiled time check only requires the wake-up cooldown, and
 * Game.UpdateSleeping accepts any hour while the option is on. The countdown state is shared
 * static data, cleared on cancel and on disconnect.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace quadeto
{
    internal static class SleepAnyTime
    {
        /// <summary>
        /// The hover hint text hard-codes the same 3 seconds.
        /// </summary>
        private const float HoldSeconds = 3f;
        private static readonly Func<Bed, bool> IsMine = AccessTools.MethodDelegate<Func<Bed, bool>>(AccessTools.Method(typeof(Bed), "IsMine"));
        private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        private static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Together with _player, identifies the running countdown; null means none is running.
        /// </summary>
        private static Bed _bed;
        private static Player _player;
        /// <summary>
        /// Time.time when the countdown began.
        /// </summary>
        private static float _startedAt;
        /// <summary>
        /// Last whole second shown, so the message is only re-sent when the number changes; 0 means
        /// nothing is shown.
        /// </summary>
        private static int _lastCount;
        /// <summary>
        /// Exact text last shown, so ClearCountdown only erases the center message if it is still
        /// this one.
        /// </summary>
        private static string _countdownText;
        /// <summary>
        /// Set when a hold completes, so a still-held key cannot restart the countdown; cleared by
        /// Reset once Use is released.
        /// </summary>
        private static bool _attemptedWhileHeld;
        /// <summary>
        /// True only during the Interact call that UpdateHold makes.
        /// </summary>
        private static bool _completing;

        /// <summary>
        /// Afternoon or night: the hours this feature leaves to the game's own bed handling.
        /// </summary>
        private static bool IsNativeSleepTime() => EnvMan.IsAfternoon() || EnvMan.IsNight();

        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("Sleeping", "AllowSleepAtAnyTime", false,
                "Ao segurar a tecla de interação (E por padrão) por 3 segundos na sua cama atual, permite dormir em qualquer horário. Soltar a tecla ou deixar de olhar para a cama cancela a contagem. Mantém abrigo, fogo, ausência de inimigos e restrição de estar molhado. Em multiplayer, todos ainda precisam deitar para avançar o horário; o servidor sincroniza e bloqueia esta opção. False mantém o comportamento original.");
        }

        /// <summary>
        /// Ends the countdown but keeps _attemptedWhileHeld, so a still-held key stays blocked.
        /// </summary>
        private static void ClearCountdown()
        {
            var text = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            if (text != null && _countdownText != null && text.text == _countdownText) text.text = string.Empty;
            _countdownText = null; _bed = null; _player = null; _lastCount = 0;
        }

        /// <summary>
        /// Full reset, used on key release, when the option is off, at native sleep time and on
        /// disconnect.
        /// </summary>
        internal static void Reset()
        {
            ClearCountdown();
            _attemptedWhileHeld = false;
            _completing = false;
        }

        private static void ShowCount(Player player, int seconds)
        {
            // Prevents re-sending the same message every frame.
            if (_lastCount == seconds) return;
            _lastCount = seconds;
            _countdownText = $"Keep holding to sleep: {seconds}...";
            player.Message(MessageHud.MessageType.Center, _countdownText);
        }

        private static void UpdateHold(Player player)
        {
            if (player != Player.m_localPlayer) return;
            bool hold = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            // Releasing Use, turning the option off or reaching native sleep time clears
            // everything, including the held-attempt guard.
            if (!Enabled.Value || !hold || IsNativeSleepTime()) { Reset(); return; }
            if (_bed == null) { ClearCountdown(); return; }

            var hover = player.GetHoverObject();
            // A change of player, loss of input, the radial menu, being in bed, attacking,
            // dodging, looking away from this bed, or the bed no longer being the player's own
            // current bed cancels the countdown.
            if (_player != player || !TakeInput(player) || Hud.InRadial() || player.InBed() || player.InAttack() || player.InDodge() ||
                hover == null || hover.GetComponentInParent<Bed>() != _bed || !IsMine(_bed) || !_bed.IsCurrent()) { ClearCountdown(); return; }

            // For example, 1.2 s after the start, 1.8 s remain and 2 is shown; the count goes 3,
            // 2, 1.
            float remaining = HoldSeconds - (Time.time - _startedAt);
            if (remaining > 0f) { ShowCount(player, Mathf.CeilToInt(remaining)); return; }

            // The bed is kept in a local because ClearCountdown nulls _bed before the interaction
            // runs.
            var bed = _bed;
            ClearCountdown();
            // _completing makes the Interact prefix pass and relaxes its time check; the finally
            // clears it even if Interact throws.
            _attemptedWhileHeld = true; _completing = true;
            try { bed.Interact(player, false, false); }
            finally { _completing = false; }
        }

        /// <summary>
        /// Takes the place of EnvMan.CanSleep inside Bed.Interact. Outside the completing call, it
        /// returns the game's answer. During it, only the wake-up cooldown must have passed: for
        /// example, waking at 1000 s with a 120 s cooldown allows sleep after 1120 s.
        /// </summary>
        private static bool CanSleepForThisInteraction()
        {
            if (!Enabled.Value || !_completing) return EnvMan.CanSleep();

            var player = Player.m_localPlayer;
            return player != null && EnvMan.instance != null && ZNet.instance != null &&
                   ZNet.instance.GetTimeSeconds() > player.m_wakeupTime + EnvMan.instance.m_sleepCooldownSeconds;
        }

        /// <summary>
        /// Takes the place of IsAfternoon in Game.UpdateSleeping, so with the option on every hour
        /// qualifies.
        /// </summary>
        private static bool IsAllowedSleepTime() => Enabled.Value || EnvMan.IsAfternoon();

        /// <summary>
        /// Turns each call to original into a static call to replacement, and throws if there is no
        /// such call, so a patch that would change nothing fails at patch time.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceCall(IEnumerable<CodeInstruction> instructions, MethodInfo original, MethodInfo replacement)
        {
            bool found = false;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(original)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; found = true; }
                yield return instruction;
            }
            if (!found) throw new InvalidOperationException("SleepAnyTime: expected call to " + original.Name + " not found.");
        }

        [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
        private static class BedInteractionPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Bed __instance, Humanoid __0, ref bool __result)
            {
                // Other beds, other users, the completing call and a disabled option all fall
                // through to the game.
                if (!Enabled.Value || _completing || __0 != Player.m_localPlayer || !IsMine(__instance) || !__instance.IsCurrent()) return true;
                // At native sleep time the game handles the bed and any countdown is dropped.
                if (IsNativeSleepTime()) { ClearCountdown(); _attemptedWhileHeld = false; return true; }

                __result = false;
                // After a completed attempt, further presses do nothing while the key stays held.
                if (!(__0 is Player player) || player.InBed() || _attemptedWhileHeld) return false;
                // A press on a different bed starts a fresh countdown; repeated presses on the
                // same bed leave it running.
                if (_bed != __instance || _player != player)
                {
                    ClearCountdown();
                    _bed = __instance; _player = player; _startedAt = Time.time;
                    ShowCount(player, (int)HoldSeconds);
                }
                return false;
            }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                ReplaceCall(instructions, AccessTools.Method(typeof(EnvMan), nameof(EnvMan.CanSleep)), AccessTools.Method(typeof(SleepAnyTime), nameof(CanSleepForThisInteraction)));
        }

        [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
        private static class BedHoverPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Bed __instance, ref string __result)
            {
                // Shows the hold hint only on the player's own current bed outside native sleep
                // time; Localize replaces $KEY_Use with the bound key.
                if (Enabled.Value && !IsNativeSleepTime() && IsMine(__instance) && __instance.IsCurrent())
                    __result += Localization.instance.Localize("\nHold [<color=yellow>$KEY_Use</color>] for 3 seconds to sleep at any time.");
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            /// <summary>
            /// Drives the countdown on every player update.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Player __instance) => UpdateHold(__instance);
        }

        [HarmonyPatch(typeof(Game), nameof(Game.UpdateSleeping))]
        private static class ServerSleepPatch
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                ReplaceCall(instructions, AccessTools.Method(typeof(EnvMan), nameof(EnvMan.IsAfternoon)), AccessTools.Method(typeof(SleepAnyTime), nameof(IsAllowedSleepTime)));
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class DisconnectPatch
        {
            [HarmonyPrefix]
            private static void Prefix() => Reset();
        }
    }
}
