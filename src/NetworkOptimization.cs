/*
 * Tunes ZDO networking in two places. A transpiler replaces SendZDOs' fixed 10 KB budget with
 * calls to GetSendBudget, and a prefix scales the dt passed to SendZDOToPeers2. Both changes apply
 * only while Active holds: tuning is enabled, the budget rewrite succeeded, no listed plugin is
 * loaded, and a ZNet exists that is the server or has received synchronized config. Otherwise the
 * budget is the native 10240 bytes and dt is unchanged. Initialize must run before ZNet.Awake,
 * because the session log reads _settings without a null check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace quadeto;

internal static class NetworkOptimization
{
	internal static void Initialize(ConfigFile config, ManualLogSource log)
	{
		_log = log;
		_settings = new NetworkSettings(config);
		if (_settings.HadLegacySettings)
			log.LogInfo("Networking: migrated queue/update settings and removed obsolete compression, Steam rate, player-limit and crossplay settings. Transport settings now follow Valheim.");
		RefreshCompatibility();
	}

	/// <summary>
	/// GUIDs checked against Chainloader.PluginInfos. If any one is present, all tuning here is
	/// switched off.
	/// </summary>
	private static readonly string[] ConflictingPluginGuids =
	{
		"CW_Jesse.BetterNetworking", "DIT.BetterNetworking10",
		"org.bepinex.plugins.network", "com.github.dalayeth.Networkfix", "Steel.ValheimMod"
	};
	private static NetworkSettings _settings;
	private static ManualLogSource _log;
	private static string _conflictingPlugin;
	/// <summary>
	/// Set only by the transpiler. It stays false if the patch is skipped or the IL pattern does
	/// not match, and that keeps Active false.
	/// </summary>
	private static bool _budgetPatchApplied;

	private static void RefreshCompatibility()
	{
		// Keeps the first matching GUID, or null. The check runs again at each ZNet.Awake, so it
		// reflects whatever plugins are loaded by then.
		_conflictingPlugin = ConflictingPluginGuids.FirstOrDefault(Chainloader.PluginInfos.ContainsKey);
		if (_conflictingPlugin != null)
			_log?.LogWarning($"Networking: quadeto tuning disabled because {_conflictingPlugin} is installed. The other plugin is not blocked.");
	}

	private static bool Active => _settings != null && _settings.Enabled.Value && _budgetPatchApplied &&
		_conflictingPlugin == null && ZNet.instance != null && (ZNet.instance.IsServer() || Plugin.HasSynchronizedServerConfig);

	/// <summary>
	/// For example, 80 KB gives 81920 bytes. When inactive, the value is 10240, matching the
	/// constant it replaced.
	/// </summary>
	private static int GetSendBudget() => !Active ? NetworkSendBudget.VanillaBytes : _settings.QueueSizeKilobytes.Value * 1024;

	[HarmonyPatch(typeof(ZNet), "Awake")]
	private static class SessionStartPatch
	{
		private static void Postfix()
		{
			RefreshCompatibility();
			_log?.LogInfo($"Networking: enabled={_settings.Enabled.Value}, budget={_settings.QueueSizeKilobytes.Value} KB, update rate={_settings.UpdateRatePercent.Value}%, budget patch={_budgetPatchApplied}. Clients use native settings until server configuration arrives.");
		}
	}

	[HarmonyPatch]
	private static class ZdoSendBudgetPatch
	{
		private static MethodBase TargetMethod()
		{
			return AccessTools.Method(typeof(ZDOMan), "SendZDOs");
		}

		/// <summary>
		/// Returning false makes Harmony skip this patch when the method is missing.
		/// </summary>
		private static bool Prepare()
		{
			if (TargetMethod() != null) return true;
			_log?.LogWarning("Networking: SendZDOs was not found; network tuning stays disabled.");
			return false;
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> code = instructions.ToList();
			// TryRewrite changes the shared instruction objects only after every check passes. So
			// on failure, returning code leaves the method exactly as it was.
			_budgetPatchApplied = NetworkSendBudget.TryRewrite(code,
				AccessTools.Method(typeof(NetworkOptimization), nameof(GetSendBudget)));
			if (_budgetPatchApplied)
			{
				_log?.LogInfo("Networking: verified both native ZDO budget checks; socket queue readings are unchanged.");
				return code;
			}
			_log?.LogWarning("Networking: unrecognized SendZDOs budget pattern; network tuning stays disabled.");
			return code;
		}
	}

	[HarmonyPatch]
	private static class NetworkUpdateRatePatch
	{
		private static MethodBase TargetMethod()
		{
			return AccessTools.Method(typeof(ZDOMan), "SendZDOToPeers2", new[] { typeof(float) });
		}

		private static bool Prepare()
		{
			if (TargetMethod() != null) return true;
			_log?.LogWarning("Networking: SendZDOToPeers2(float) was not found; update scheduling remains native.");
			return false;
		}

		private static void Prefix(ref float dt)
		{
			// At 50%, a frame dt of 0.1 becomes 0.05, so the send timer advances half as fast.
			if (Active) dt *= _settings.UpdateRatePercent.Value / 100f;
		}
	}
}
