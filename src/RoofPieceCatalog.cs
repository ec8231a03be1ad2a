/*
 * Maps roof piece prefab names to a shape code and a material family, and back again. TryDescribe
 * splits a prefab into family and shape, and Equivalent finds the prefab of the same shape in
 * another family. All lookups are case-insensitive. A family missing a shape yields null.
 */
using System;
using System.Collections.Generic;

namespace quadeto
{
    // Immutable compatibility table for vanilla and Darkwood/Grausten roof
    // references. Families are isolated to preserve their distinct looks.
    internal static class RoofPieceCatalog
    {
        internal const string Thatch = "thatch", Darkwood = "darkwood", Grausten = "grausten";
        /// <summary>
        /// The shape code combines the form with its slope angle: plain pieces are 26, and the _45
        /// and _67 suffixes give 45 and 67. Grausten only defines 45-degree pieces.
        /// </summary>
        private static readonly Dictionary<string, string> PrefabToShape = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "wood_roof","slope26" },{ "wood_roof_45","slope45" },{ "wood_roof_67","slope67" },
            { "wood_roof_icorner","icorner26" },{ "wood_roof_icorner_45","icorner45" },{ "wood_roof_icorner_67","icorner67" },
            { "wood_roof_ocorner","ocorner26" },{ "wood_roof_ocorner_45","ocorner45" },{ "wood_roof_ocorner_67","ocorner67" },
            { "wood_roof_top","top26" },{ "wood_roof_top_45","top45" },{ "wood_roof_top_67","top67" },
            { "darkwood_roof","slope26" },{ "darkwood_roof_45","slope45" },{ "darkwood_roof_67","slope67" },
            { "darkwood_roof_icorner","icorner26" },{ "darkwood_roof_icorner_45","icorner45" },{ "darkwood_roof_icorner_67","icorner67" },
            { "darkwood_roof_ocorner","ocorner26" },{ "darkwood_roof_ocorner_45","ocorner45" },{ "darkwood_roof_ocorner_67","ocorner67" },
            { "darkwood_roof_top","top26" },{ "darkwood_roof_top_45","top45" },{ "darkwood_roof_top_67","top67" },
            { "grausten_roof_45","slope45" },{ "grausten_roof_45_corner","icorner45" },{ "grausten_roof_45_corner2","ocorner45" }
        };
        /// <summary>
        /// Static initializers run in declaration order, so PrefabToShape must stay above these
        /// fields or BuildFamily would read a null dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> ThatchByShape = BuildFamily("wood_roof");
        private static readonly Dictionary<string, string> DarkwoodByShape = BuildFamily("darkwood_roof");
        private static readonly Dictionary<string, string> GraustenByShape = BuildFamily("grausten_roof");

        internal static bool TryDescribe(string prefabName, out string family, out string shape)
        {
            family = null; shape = null;
            if (string.IsNullOrEmpty(prefabName) || !PrefabToShape.TryGetValue(prefabName, out shape)) return false;
            // The family comes from the prefix. Anything else that matched the table falls through
            // to thatch, e.g. "wood_roof_67" gives thatch, slope67.
            if (prefabName.StartsWith("darkwood_roof", StringComparison.OrdinalIgnoreCase)) family = Darkwood;
            else if (prefabName.StartsWith("grausten_roof", StringComparison.OrdinalIgnoreCase)) family = Grausten;
            else family = Thatch;
            return true;
        }

        /// <summary>
        /// Example: Equivalent("thatch", "icorner45") returns "wood_roof_icorner_45", while
        /// Equivalent("grausten", "slope26") returns null. An unknown family also returns null.
        /// </summary>
        internal static string Equivalent(string family, string shape)
        {
            Dictionary<string, string> target;
            if (string.Equals(family, Thatch, StringComparison.OrdinalIgnoreCase)) target = ThatchByShape;
            else if (string.Equals(family, Darkwood, StringComparison.OrdinalIgnoreCase)) target = DarkwoodByShape;
            else if (string.Equals(family, Grausten, StringComparison.OrdinalIgnoreCase)) target = GraustenByShape;
            else return null;
            return target.TryGetValue(shape, out string prefab) ? prefab : null;
        }

        private static Dictionary<string, string> BuildFamily(string prefix)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> item in PrefabToShape)
                if (item.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) result[item.Value] = item.Key;
            return result;
        }
    }
}
