using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace quadeto;

internal static class UnlimitedFlattening
{
    private static ConfigEntry<bool> Enabled;
    private static bool _placing;

    internal static void Initialize(ConfigFile config)
    {
        Enabled = config.Bind("Terrain", "UnlimitedFlattening", false,
            "Remove o limite de 8 m que o jogo impõe à Terraplanar para elevar ou rebaixar o terreno em relação à altura original. Vale só para a terraplanagem feita pelo próprio jogador. False mantém o limite original. Sincronizado e bloqueado pelo servidor.");
    }

    internal static void Reset()
    {
        _placing = false;
    }

    /// <summary>
    /// Outside a marked placement the game's limit is returned unchanged.
    /// </summary>
    private static float Limit(float limit)
    {
        if (!_placing) return limit;
        return limit < 0f ? float.NegativeInfinity : float.PositiveInfinity;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class PlacementScopePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, Piece piece, out bool __state)
        {
            __state = Enabled != null && Enabled.Value && __instance == Player.m_localPlayer && piece != null &&
                FlattenRadiusRules.IsFlattenPrefab(Utils.GetPrefabName(piece.gameObject));
            if (__state) _placing = true;
        }

        /// <summary>
        /// Runs even when PlacePiece throws, so the limit is never left lifted.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(bool __state)
        {
            if (__state) _placing = false;
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.LevelTerrain))]
    private static class LevelLimitPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo limit = AccessTools.Method(typeof(UnlimitedFlattening), nameof(Limit));
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                // Both literal limits, -8 and 8, are followed by a call that can lift them.
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && (value == 8f || value == -8f))
                {
                    yield return new CodeInstruction(OpCodes.Call, limit);
                }
            }
        }
    }
}
