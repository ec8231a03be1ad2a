/*
 * Relaxes plant biome rules when AllowPlantingInAnyBiome is on, by transpiling two game methods.
 * Each transpiler replaces every read of one biome field with a call to a static getter. The
 * getter takes the same object reference and returns either the original field value or a
 * permissive one. Plant.UpdateHealth reads m_biome through GetGrowthBiomes, and
 * Player.UpdatePlacementGhost reads Piece.m_onlyInBiome through GetPlacementBiome. Because the
 * getters read Enabled on every call, changing the setting needs no re-patching.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace quadeto
{
    internal static class PlantingBiomes
    {
        private static ConfigEntry<bool> Enabled;

        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("Farming", "AllowPlantingInAnyBiome", false,
                "Permite plantar e crescer fora do bioma original, por exemplo linho e cevada em Meadows. False mantém a regra original. Não remove exigências de solo cultivado, espaço, céu aberto, suporte nem tolerância a calor/frio. Em multiplayer, o servidor sincroniza e bloqueia esta opção.");
        }

        /// <summary>
        /// Casting -1 sets every bit of the flags enum, so the result contains every biome flag.
        /// </summary>
        private static Heightmap.Biome GetGrowthBiomes(Plant plant)
        {
            return Enabled.Value
                ? (Heightmap.Biome)(-1)
                : plant.m_biome;
        }

        /// <summary>
        /// None is substituted only for pieces carrying a Plant; all other pieces keep their
        /// m_onlyInBiome value.
        /// </summary>
        private static Heightmap.Biome GetPlacementBiome(Piece piece)
        {
            return Enabled.Value && piece.GetComponent<Plant>() != null
                ? Heightmap.Biome.None
                : piece.m_onlyInBiome;
        }

        /// <summary>
        /// ldfld pops an object reference and pushes the field value. A static call whose single
        /// parameter has that type consumes the same reference, so the stack stays balanced.
        /// Instructions are changed in place, so labels and exception blocks survive.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceFieldReads(
            IEnumerable<CodeInstruction> instructions,
            FieldInfo field,
            MethodInfo getter)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld &&
                    object.Equals(instruction.operand, field))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = getter;
                }
                yield return instruction;
            }
        }

        [HarmonyPatch(typeof(Plant), "UpdateHealth")]
        private static class GrowthPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceFieldReads(
                    instructions,
                    AccessTools.Field(typeof(Plant), nameof(Plant.m_biome)),
                    AccessTools.Method(typeof(PlantingBiomes), nameof(GetGrowthBiomes)));
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class PlacementPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceFieldReads(
                    instructions,
                    AccessTools.Field(typeof(Piece), nameof(Piece.m_onlyInBiome)),
                    AccessTools.Method(typeof(PlantingBiomes), nameof(GetPlacementBiome)));
            }
        }
    }
}
