/*
 * Raises natural spawn density by changing the list passed into SpawnSystem.UpdateSpawnList. Each
 * eligible entry is replaced by a shallow copy with a higher max-spawned count and a shorter
 * interval. The original SpawnData objects are never touched. The list itself is copied only when
 * at least one entry changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace quadeto;

internal static class MobSpawning
{
	private static ConfigEntry<float> Multiplier;
	/// <summary>
	/// MemberwiseClone is protected, so it is called through reflection. It returns a shallow copy
	/// of the SpawnData.
	/// </summary>
	private static readonly MethodInfo CloneMethod = AccessTools.Method(typeof(object), "MemberwiseClone");

	internal static void Initialize(ConfigFile config)
	{
		Multiplier = config.Bind("Spawning", "NaturalMobMultiplier", 1f, new ConfigDescription(
			"Multiplicador de mobs naturais: 1 mantém integralmente o spawn original; 1.5 aumenta aproximadamente 50%; 2 aproximadamente dobra. Aumenta o limite próximo e reduz o intervalo das tentativas, sem alterar grupos, chance, biomas, distâncias ou permissões. Não afeta bosses, raids, eventos persistentes, ninhos ou geradores especiais. Mais mobs podem aumentar o lag.",
			new AcceptableValueRange<float>(1f, 5f)));
	}

	[HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
	private static class NaturalSpawnListPatch
	{
		[HarmonyPrefix]
		private static void Prefix(ref List<SpawnSystem.SpawnData> __0, bool __2)
		{
			float multiplier = Multiplier?.Value ?? 1f;
			// A multiplier of 1 or less, a true third argument, or a null list leaves the call
			// unchanged.
			if (multiplier <= 1f || __2 || __0 == null) return;

			List<SpawnSystem.SpawnData> changed = null;
			for (int index = 0; index < __0.Count; index++)
			{
				SpawnSystem.SpawnData original = __0[index];
				// Disabled entries, entries without a prefab and entries tied to a persistent
				// event are left alone.
				if (original == null || !original.m_enabled || original.m_prefab == null ||
					!string.IsNullOrEmpty(original.m_requiredPersistentEvent)) continue;
				Character character = original.m_prefab.GetComponent<Character>();
				// Prefabs with no Character component, and bosses, keep their native settings.
				if (character == null || character.m_boss) continue;

				SpawnSystem.SpawnData adjusted = (SpawnSystem.SpawnData)CloneMethod.Invoke(original, null);
				if (original.m_maxSpawned > 0)
					adjusted.m_maxSpawned = (int)Math.Min(int.MaxValue, Math.Ceiling(original.m_maxSpawned * multiplier));
				// An interval of 100 s with multiplier 2 becomes 50 s. An interval of zero or less
				// stays as it is.
				if (original.m_spawnInterval > 0f) adjusted.m_spawnInterval = original.m_spawnInterval / multiplier;
				// Copy-on-write: the caller's list is duplicated on the first change, so the
				// original list is not mutated.
				if (changed == null) changed = new List<SpawnSystem.SpawnData>(__0);
				changed[index] = adjusted;
			}
			// __0 is a ref parameter, so assigning it makes the patched method receive the new
			// list.
			if (changed != null) __0 = changed;
		}
	}
}
