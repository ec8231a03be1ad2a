/*
 * Moves items between inventories through caller-supplied delegates. The amount moved is measured,
 * not assumed.
 */
using System;

namespace quadeto
{
    internal static class ResourcePullTransfer
    {
        /// <summary>
        /// Negative requirements become 0, which Move treats as nothing to do.
        /// </summary>
        internal static int Requested(int required) { return Math.Max(0, required); }

        internal static int Move<T>(T source, int requested, Func<T, int, T> clone,
            Func<T, int> destinationCount, Action<T> add, Action<T, int> remove)
        {
            if (requested <= 0) return 0;
            int before = destinationCount(source);
            add(clone(source, requested));
            // Example: requested 10, destination count 5 before and 12 after, so 7 are moved. Only
            // those 7 are removed from the source.
            int moved = Math.Min(requested, Math.Max(0, destinationCount(source) - before));
            if (moved > 0) remove(source, moved);
            return moved;
        }
    }
}
