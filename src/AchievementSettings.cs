using BepInEx.Configuration;

namespace quadeto;

internal static class AchievementSettings
{
    private static ConfigEntry<bool> ReportModded;
    private static bool? _gameValue;

    internal static void Initialize(ConfigFile config)
    {
        ReportModded = config.Bind("Achievements", "ReportModdedGame", true,
            "Informa ao jogo, pela própria marcação dele, que há mods instalados, o que desativa as conquistas como o jogo pede aos mods. False devolve a marcação ao valor que o jogo tinha. Sincronizado e bloqueado pelo servidor.");
        ReportModded.SettingChanged += (_, _) => Apply();
        Apply();
    }

    /// <summary>
    /// The game's own value is kept the first time the flag is raised, so turning the key off
    /// puts back exactly what the game had.
    /// </summary>
    private static void Apply()
    {
        if (ReportModded.Value)
        {
            _gameValue ??= Game.isModded;
            Game.isModded = true;
        }
        else if (_gameValue.HasValue)
        {
            Game.isModded = _gameValue.Value;
            _gameValue = null;
        }
    }
}
