using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace quadeto;

internal static class OneHitStumps
{
	private const float LethalChopDamage = 1000000f;
	private static ConfigEntry<bool> Enabled;

	internal static void Initialize(ConfigFile config)
	{
		Enabled = config.Bind("Woodcutting", "OneHitStumps", true,
			"Destrói cepos de árvores reconhecidos com um único golpe válido de corte de madeira. Não altera árvores em pé, toras, construções, drops, tier exigido pela ferramenta ou golpes sem dano de corte. Sincronizado e bloqueado pelo servidor.");
	}

	[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
	private static class StumpDamagePatch
	{
		// Prefix keeps Valheim's native tool, padding, special-damage, and action checks.
		// The armor reduction, official HUD, hit events, drops, VFX, and destruction stay native.
		[HarmonyPrefix]
		private static void Prefix(Destructible __instance, HitData hit)
		{
			// Only player hits that carry chop damage on catalogued stumps are raised; every other
			// hit passes through unchanged.
			if (Enabled == null || !Enabled.Value || __instance == null || hit == null ||
				hit.m_damage.m_chop <= 0f || !(hit.GetAttacker() is Player) ||
				!StumpCatalog.IsStump(Utils.GetPrefabName(__instance.gameObject))) return;
			// Raised rather than overwritten, so a larger existing chop value is kept; everything
			// after this prefix stays native.
			hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, LethalChopDamage);
		}
	}
}
