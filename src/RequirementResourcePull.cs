/*
 * A click handler attached to a UI object. A left click with the pull modifier held asks
 * CraftFromContainers to pull RequiredAmount of ItemName for the local player.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace quadeto
{
    internal sealed class RequirementResourcePull : MonoBehaviour, IPointerClickHandler
    {
        internal Player Player;
        internal string ItemName;
        internal int RequiredAmount;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !CraftFromContainers.IsResourcePullModifierHeld()) return;
            // The fields are set by whoever adds this component. Clicks are ignored unless Player
            // is the local player and ItemName is set.
            if (Player != null && Player == global::Player.m_localPlayer && !string.IsNullOrEmpty(ItemName))
                CraftFromContainers.PullResources(Player, ItemName, RequiredAmount);
        }
    }
}
