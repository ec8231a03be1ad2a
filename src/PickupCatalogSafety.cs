/*
 * Helpers for the blacklist menu: ordering entries with blocked ones first, and choosing an item
 * icon that tolerates bad variants and empty icon slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadeto
{
    internal static class PickupCatalogSafety
    {
        internal static IEnumerable<T> BlockedFirst<T>(
            IEnumerable<T> entries, Func<T, bool> isBlocked)
        {
            // True sorts before false, and LINQ ordering is stable, so the input order holds
            // within each group.
            return entries.OrderByDescending(isBlocked);
        }

        internal static T SelectIcon<T>(T[] icons, int variant) where T : class
        {
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            // With icons [null, X], variant 0 or variant 5 both fall through to the scan and
            // return X.
            if (variant >= 0 && variant < icons.Length && icons[variant] != null)
            {
                return icons[variant];
            }
            foreach (T icon in icons)
            {
                if (icon != null)
                {
                    return icon;
                }
            }
            return null;
        }
    }
}
