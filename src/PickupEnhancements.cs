/*
 * Two Harmony patches, set through config. The first widens the local player's auto pickup range
 * only while Player.AutoPickup runs. The second turns a Shift-held harvest of a ripe pickable into
 * a harvest of every eligible pickable within a radius. Initialize must bind both entries first;
 * until then each patch leaves the game's behaviour unchanged.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace quadeto
{
    internal static class PickupEnhancements
    {
        private static ConfigEntry<float> AutoPickupRangeMultiplier;
        private static ConfigEntry<float> ShiftHarvestRadius;
        /// <summary>
        /// Set during a batch harvest so that the nested Interact calls do not start batches of
        /// their own.
        /// </summary>
        private static bool _batchHarvesting;

        internal static void Initialize(ConfigFile config)
        {
            AutoPickupRangeMultiplier = config.Bind(
                "Items", "AutoPickupRangeMultiplier", 2f,
                new ConfigDescription(
                    "Multiplicador do alcance em que itens soltos são atraídos " +
                    "automaticamente para o jogador.",
                    new AcceptableValueRange<float>(1f, 10f)));
            ShiftHarvestRadius = config.Bind(
                "Farming", "ShiftHarvestRadius", 3f,
                new ConfigDescription(
                    "Ao segurar Shift para colher uma plantação madura, colhe também " +
                    "plantações em até este raio em metros. Use 0 para desativar.",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift)
                || Input.GetKey(KeyCode.RightShift);
        }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        private static class AutoPickupRangePatch
        {
            private static void Prefix(Player __instance, out float __state)
            {
                // The original range is saved in __state for Postfix. With a base range of 2 and
                // the default multiplier, the range is 4 during the call.
                __state = __instance.m_autoPickupRange;
                if (__instance == Player.m_localPlayer
                    && AutoPickupRangeMultiplier != null)
                {
                    __instance.m_autoPickupRange =
                        __state * AutoPickupRangeMultiplier.Value;
                }
            }

            private static void Postfix(Player __instance, float __state)
            {
                // The range is always restored, so the multiplier never compounds across calls.
                __instance.m_autoPickupRange = __state;
            }
        }

        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class ShiftHarvestPatch
        {
            private static void Prefix(
                Pickable __instance, Humanoid character, out bool __state)
            {
                // Checked before the original Interact runs, so the test sees the plant as it was
                // when clicked.
                __state = !_batchHarvesting
                    && ShiftHarvestRadius != null
                    && ShiftHarvestRadius.Value > 0f
                    && character == Player.m_localPlayer
                    && __instance.m_harvestable
                    && __instance.CanBePicked()
                    && IsShiftHeld();
            }

            private static void Postfix(
                Pickable __instance, Humanoid character, bool __state)
            {
                if (!__state)
                {
                    return;
                }

                _batchHarvesting = true;
                try
                {
                    // One pickable can own several colliders; this set makes sure each is
                    // harvested at most once.
                    HashSet<Pickable> handled = new HashSet<Pickable>();
                    Collider[] hits = Physics.OverlapSphere(
                        __instance.transform.position,
                        ShiftHarvestRadius.Value);
                    foreach (Collider hit in hits)
                    {
                        Pickable pickable = hit.GetComponentInParent<Pickable>();
                        if (pickable != null && handled.Add(pickable)
                            && pickable != __instance
                            && pickable.m_harvestable
                            && pickable.CanBePicked()
                            && PrivateArea.CheckAccess(
                                pickable.transform.position, 0f, true, false))
                        {
                            // This nested call goes through the same patch, but _batchHarvesting
                            // makes its Prefix return false.
                            pickable.Interact(character, false, false);
                        }
                    }
                }
                finally
                {
                    // Reset in finally so that an exception cannot leave batch harvesting
                    // disabled.
                    _batchHarvesting = false;
                }
            }
        }
    }
}
