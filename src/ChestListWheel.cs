/*
 * Forwards mouse-wheel events over this UI object to the Scroll callback as the vertical scroll
 * delta; nothing happens while no callback is set.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quadeto
{
  internal sealed class ChestListWheel : MonoBehaviour, IScrollHandler
  {
    internal Action<float> Scroll;
    public void OnScroll(PointerEventData eventData) { if (Scroll != null) Scroll(eventData.scrollDelta.y); }
  }
}
