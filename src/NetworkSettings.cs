/*
 * Builds the three networking entries, migrating values from older keys first. Legacy values
 * become the defaults of the new entries, which BepInEx uses only when those keys are not already
 * in the file. Obsolete keys are read and removed with no further effect. Auto-save is paused
 * during all this, restored in finally, and then the file is saved once if auto-save had been on.
 */
using BepInEx.Configuration;

namespace quadeto;

/// <summary>Migrates and persists only effective ZDO budget/update settings.</summary>
internal sealed class NetworkSettings
{
	internal readonly ConfigEntry<bool> Enabled;
	internal readonly ConfigEntry<int> QueueSizeKilobytes;
	internal readonly ConfigEntry<int> UpdateRatePercent;
	/// <summary>
	/// True if any legacy key read here had a non-empty value, including the obsolete ones.
	/// </summary>
	internal bool HadLegacySettings { get; private set; }

	internal NetworkSettings(ConfigFile config)
	{
		bool saveOnConfigSet = config.SaveOnConfigSet;
		// Stops each Bind and Remove from rewriting the file.
		config.SaveOnConfigSet = false;
		try
		{
			string oldQueue = ReadAndRemove(config, "Networking", "Queue Size");
			string oldRate = ReadAndRemove(config, "Networking", "Update Rate");
			Enabled = config.Bind("Networking", "Enabled", true,
				"Enable quadeto's ZDO send-budget and update-scheduling adjustments. False restores native behavior for both. Synchronized and locked by the server.");
			QueueSizeKilobytes = config.Bind("Networking", "QueueSizeKilobytes", MigrateQueue(oldQueue),
				new ConfigDescription(
					"ZDO send budget in KB (1024 bytes). Fresh-install default: 80; range: 10-80. Socket queue measurements and transport speed limits remain native. A larger budget can increase traffic and latency on limited upload. Synchronized and locked by the server.",
					new AcceptableValueRange<int>(10, 80)));
			UpdateRatePercent = config.Bind("Networking", "UpdateRatePercent", MigrateRate(oldRate),
				new ConfigDescription(
					"100 preserves native update scheduling (0.05-second base interval); 75 and 50 slow the scheduling timer to reduce traffic. Actual frequency also depends on frames and peers. Synchronized and locked by the server.",
					new AcceptableValueList<int>(50, 75, 100)));
			ReadAndRemove(config, "Networking", "Compression Enabled");
			ReadAndRemove(config, "Networking (Steamworks)", "Minimum Send Rate");
			ReadAndRemove(config, "Networking (Steamworks)", "Maximum Send Rate");
			ReadAndRemove(config, "Dedicated Server", "Force Crossplay");
			ReadAndRemove(config, "Dedicated Server", "Player Limit");
			ReadAndRemove(config, "Logging", "Log Level");
		}
		finally { config.SaveOnConfigSet = saveOnConfigSet; }
		// One save writes the new keys and leaves out the removed legacy ones.
		if (saveOnConfigSet) config.Save();
	}

	private string ReadAndRemove(ConfigFile config, string section, string key)
	{
		// Binding with an empty default picks up a value still stored in the file under that key.
		// If the key is absent, the value is the empty string.
		ConfigEntry<string> legacy = config.Bind(section, key, string.Empty);
		string value = legacy.Value;
		HadLegacySettings |= !string.IsNullOrEmpty(value);
		// After removal, the legacy key is no longer written on save.
		config.Remove(legacy.Definition);
		return value;
	}

	/// <summary>
	/// For example, "_48KB" becomes 48. A missing, empty or unrecognised value becomes 80.
	/// </summary>
	private static int MigrateQueue(string value) => value switch
	{
		"_vanilla" => 10,
		"_32KB" => 32,
		"_48KB" => 48,
		"_64KB" => 64,
		_ => 80
	};

	/// <summary>
	/// Anything other than "_50" or "_75", including empty, becomes 100.
	/// </summary>
	private static int MigrateRate(string value) => value switch
	{
		"_50" => 50,
		"_75" => 75,
		_ => 100
	};
}
