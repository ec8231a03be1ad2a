using BepInEx.Configuration;
using HarmonyLib;

namespace quadeto;

internal static class UnlimitedBuildHeight
{
    private static ConfigEntry<bool> Enabled;

    internal static void Initialize(ConfigFile config)
    {
        Enabled = config.Bind("Building", "UnlimitedBuildHeight", false,
            "Remove a perda de suporte estrutural com a altura: peças empilhadas verticalmente não perdem estabilidade. Perda horizontal, material e dano continuam iguais. False mantém o comportamento original. Sincronizado e bloqueado pelo servidor.");
    }

    [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
    private static class MaterialPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref float verticalLoss)
        {
            if (Enabled != null && Enabled.Value) verticalLoss = 0f;
        }
    }
}
