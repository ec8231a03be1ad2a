// Replacement of the one member that BepInEx's bundled Harmony adds and the plug-in calls (working, over Lib.Harmony).
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
