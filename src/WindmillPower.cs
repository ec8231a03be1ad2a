using BepInEx.Configuration;
using HarmonyLib;

namespace quadeto;

internal static class WindmillPower
{
    private static ConfigEntry<bool> FullPower;

    internal static void Initialize(ConfigFile config)
    {
        FullPower = config.Bind("Processing", "WindmillFullPower", true,
            "Faz os moinhos de vento funcionarem sempre com potência total, independentemente do vento. False mantém a potência dada pelo vento. Sincronizado e bloqueado pelo servidor.");
    }

    [HarmonyPatch(typeof(Windmill), nameof(Windmill.GetPowerOutput))]
    private static class PowerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result)
        {
            if (FullPower != null && FullPower.Value) __result = 1f;
        }
    }
}
