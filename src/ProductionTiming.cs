/*
 * Scales the per-product time of Smelter-type machines by a configurable multiplier. Initialize
 * binds the setting. A Harmony transpiler on Smelter.UpdateSmelter then sends every read of
 * m_secPerProduct through EffectiveSeconds before the game uses the value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace quadeto
{
    internal static class ProductionTiming
    {
        private static ConfigEntry<float> Multiplier;

        internal static void Initialize(ConfigFile config)
        {
            Multiplier = config.Bind("Processing", "ProductionTimeMultiplier",
                0.5f, new ConfigDescription("Multiplica o tempo por produto de carvoarias, fundições, moinhos, rocas e outras máquinas Smelter. 0.5 reduz pela metade; 1 preserva o tempo original. Não altera cozinha, fermentação, receitas ou combustível por produto. Condições originais continuam necessárias. Sincronizado e bloqueado pelo servidor.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
        }


        /// <summary>
        /// Falls back to a factor of 1 (time unchanged) while Multiplier is still unbound. With
        /// 0.5, a 30-second product takes 15 seconds, and the bound range keeps the factor between
        /// 0.1 and 10.
        /// </summary>
        internal static float EffectiveSeconds(float original) =>
            original * (Multiplier?.Value ?? 1f);


        [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
        private static class UpdatePatch
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                FieldInfo duration = AccessTools.Field(typeof(Smelter), nameof(Smelter.m_secPerProduct));

                MethodInfo scale = AccessTools.Method(typeof(ProductionTiming), nameof(EffectiveSeconds));
                bool found = false;

                foreach (CodeInstruction instruction in instructions)
                {
                    // The original load is yielded first, so the inserted call takes the field
                    // value from the stack and leaves the scaled value in its place.
                    yield return instruction;
                    if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, duration)) continue;

                    found = true;
                    yield return new CodeInstruction(OpCodes.Call, scale);
                }

                // Throwing makes the patch fail loudly if UpdateSmelter contains no load of the
                // field, instead of silently leaving production time unscaled.
                if (!found) throw new InvalidOperationException("Smelter production duration field not found.");
            }
        }
    }
}
