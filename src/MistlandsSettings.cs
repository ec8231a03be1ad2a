/*
 * Removes Mistlands particle mist when enabled and enlarges the light radius of the equipped wisp.
 * A postfix on SE_Demister.Setup records each Demister under the wisp ball with its original
 * endRange. Update then rewrites every recorded range from that original and drops entries whose
 * objects are gone. Prefixes on ParticleMist skip its Update and report "not in mist" and "not
 * blocked" while MistRemoved holds. Reset runs before ZNet.OnDestroy: it puts the original ranges
 * back and clears the shared state. Initialize must run before Update, which reads both config
 * entries directly.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace quadeto;

internal static class MistlandsSettings
{
	private static ConfigEntry<bool> DisableMist;
	private static ConfigEntry<float> RadiusMultiplier;
	/// <summary>
	/// Values are the ranges captured at Setup, so scaling never compounds: an original of 6 with
	/// multiplier 2 becomes 12 on every Update, never 24.
	/// </summary>
	private static readonly Dictionary<Demister, float> OriginalRanges = new Dictionary<Demister, float>();
	/// <summary>
	/// Scratch list for dead entries, because removing from OriginalRanges while enumerating it
	/// would throw.
	/// </summary>
	private static readonly List<Demister> Removed = new List<Demister>();
	/// <summary>
	/// Reads SE_Demister's private m_ballInstance field, which holds the wisp ball object.
	/// </summary>
	private static readonly AccessTools.FieldRef<SE_Demister, GameObject> Ball =
		AccessTools.FieldRefAccess<SE_Demister, GameObject>("m_ballInstance");

	internal static void Initialize(ConfigFile config)
	{
		DisableMist = config.Bind("Mistlands", "DisableMist", false,
			"Remove completamente a névoa de partículas de Mistlands e sua obstrução de visão. Não altera clima, fog de outros biomas ou terreno. Quando true, WispRadiusMultiplier é irrelevante. Sincronizado e bloqueado pelo servidor.");
		RadiusMultiplier = config.Bind("Mistlands", "WispRadiusMultiplier", 2f, new ConfigDescription(
			"Multiplica o raio original da Wisp equipada (Wisplight). 2 dobra o raio; 1 preserva o original. Não altera tochas de Wisp. Ignorado quando DisableMist=true. Sincronizado e bloqueado pelo servidor.",
			new AcceptableValueRange<float>(1f, 10f)));
	}

	/// <summary>
	/// The null check on DisableMist lets the patches run safely before Initialize. Removal also
	/// needs the current ParticleMist instance to belong to Mistlands.
	/// </summary>
	private static bool MistRemoved => DisableMist != null && DisableMist.Value &&
		ParticleMist.instance != null && ParticleMist.instance.m_biome == Heightmap.Biome.Mistlands;

	internal static void Update()
	{
		Removed.Clear();
		foreach (KeyValuePair<Demister, float> range in OriginalRanges)
		{
			// Unity's == null is also true for destroyed components. When DisableMist is on, the
			// factor is 1, so the original range is restored.
			if (range.Key == null || range.Key.m_forceField == null) Removed.Add(range.Key);
			else range.Key.m_forceField.endRange = range.Value * (DisableMist.Value ? 1f : RadiusMultiplier.Value);
		}
		foreach (Demister inactive in Removed) OriginalRanges.Remove(inactive);
	}

	internal static void Reset()
	{
		foreach (KeyValuePair<Demister, float> range in OriginalRanges)
			if (range.Key != null && range.Key.m_forceField != null) range.Key.m_forceField.endRange = range.Value;
		OriginalRanges.Clear();
		Removed.Clear();
	}

	[HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.Setup))]
	private static class WispPatch
	{
		[HarmonyPostfix]
		private static void Postfix(SE_Demister __instance)
		{
			GameObject ball = Ball(__instance);
			if (ball == null) return;
			// Passing true also includes inactive children. The ContainsKey check stops a repeat
			// Setup from storing an already-scaled range as the original.
			foreach (Demister demister in ball.GetComponentsInChildren<Demister>(true))
				if (demister.m_forceField != null && !OriginalRanges.ContainsKey(demister))
					OriginalRanges.Add(demister, demister.m_forceField.endRange);
			// Applies the current multiplier right away to the new entries and to all older ones.
			Update();
		}
	}

	[HarmonyPatch(typeof(ParticleMist), "Update")]
	private static class MistPatch
	{
		[HarmonyPrefix]
		private static bool Prefix(ParticleMist __instance)
		{
			// Lets the native Update run when removal is off or for mist outside Mistlands.
			if (!MistRemoved || __instance.m_biome != Heightmap.Biome.Mistlands) return true;
			ParticleSystem particles = __instance.GetComponent<ParticleSystem>();
			// Clear(true) also clears child systems, so mist particles that were already emitted
			// disappear.
			if (particles != null) particles.Clear(true);
			return false;
		}
	}

	[HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.IsInMist))]
	private static class InMistPatch
	{
		[HarmonyPrefix]
		private static bool Prefix(ref bool __result)
		{
			if (!MistRemoved) return true;
			// Skipping the original method and forcing false means nothing treats the player as
			// inside mist.
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.IsMistBlocked))]
	private static class VisibilityPatch
	{
		[HarmonyPrefix]
		private static bool Prefix(ref bool __result)
		{
			if (!MistRemoved) return true;
			// Same pattern: mist is never reported as blocking sight while removal is active.
			__result = false;
			return false;
		}
	}

	/// <summary>
	/// Restores the ranges before the network object is torn down, so the next session starts
	/// without stale references.
	/// </summary>
	[HarmonyPatch(typeof(ZNet), "OnDestroy")]
	private static class DisconnectPatch
	{
		[HarmonyPrefix]
		private static void Prefix() => Reset();
	}
}
