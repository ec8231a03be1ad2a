/*
 * Scales every positive skill gain by the configured experience multiplier before the game applies
 * it; zero and negative amounts pass unchanged.
 */
using HarmonyLib;

namespace quadeto
{
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill), new[] { typeof(Skills.SkillType), typeof(float) })]
    internal static class SkillExperience
    {
        private static void Prefix(ref float __1)
        {
            if (__1 > 0) __1 *= Plugin.ExperienceMultiplier.Value;
        }
    }
}
