/*
 * Recognizes tree stump prefabs by exact name from a fixed list, ignoring letter case; a null or
 * empty name is never a stump.
 */
using System;
using System.Collections.Generic;

namespace quadeto
{
    internal static class StumpCatalog
    {
        /// <summary>
        /// The case-insensitive comparer makes "oakstub" match "OakStub".
        /// </summary>
        private static readonly HashSet<string> StumpPrefabs = new(StringComparer.OrdinalIgnoreCase)
        {
            "AshlandsTreeStump1", "AshlandsTreeStump2", "AshlandsTreeStump3", "Beech_Stub",
            "BirchStub", "FirTree_Big_plantable_Stub", "FirTree_Snow_Stub", "FirTree_Stub", "OakStub",
            "Pinetree_01_Stub", "Pinetree_Snow_Stub", "ShootStump", "stubbe",
            "stubbe_deepnorth", "SwampTree1_Stub"
        };

        internal static bool IsStump(string prefabName) => !string.IsNullOrEmpty(prefabName) && StumpPrefabs.Contains(prefabName);
    }
}
