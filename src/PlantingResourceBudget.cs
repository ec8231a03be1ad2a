using System;
using System.Collections.Generic;

namespace quadeto
{
    // A plant needs every configured seed item. The producible amount is therefore
    // bounded by its scarcest resource.
    internal static class PlantingResourceBudget
    {
        internal static int Calculate(IReadOnlyDictionary<string, int> costs, Func<string, int> count)
        {
            // Having no cost produces zero plants rather than int.MaxValue.
            if (costs.Count == 0)
                return 0;

            int budget = int.MaxValue;
            foreach (KeyValuePair<string, int> cost in costs)
            {
                // A zero or negative cost would divide by zero or invert the result, so it is
                // rejected.
                if (cost.Value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(costs));
                // Negative counts clamp to zero; for example, 12 seeds at cost 5 give 2 plants.
                budget = Math.Min(budget, Math.Max(0, count(cost.Key)) / cost.Value);
            }
            return budget;
        }
    }
}
