/*
 * Holds the set of prefab names that auto pickup should skip, with a newline-separated text form
 * for saving and loading. Names match by ordinal comparison, so case matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadeto
{
    internal sealed class PickupBlacklistState
    {
        private readonly HashSet<string> _blocked =
            new HashSet<string>(StringComparer.Ordinal);

        internal int Count
        {
            get { return _blocked.Count; }
        }

        internal bool IsBlocked(string prefab)
        {
            return prefab != null && _blocked.Contains(prefab);
        }

        /// <summary>
        /// Pickup is allowed only when the native setting is on and the prefab is not blocked.
        /// </summary>
        internal bool Allows(bool nativeEnabled, string prefab)
        {
            return nativeEnabled && !IsBlocked(prefab);
        }

        internal void Set(string prefab, bool blocked)
        {
            // Blank names and names containing line breaks are ignored, because either would break
            // the newline-separated form used by Serialize and Load.
            if (String.IsNullOrWhiteSpace(prefab)
                || prefab.Contains("\n") || prefab.Contains("\r"))
            {
                return;
            }
            if (blocked)
            {
                _blocked.Add(prefab);
            }
            else
            {
                _blocked.Remove(prefab);
            }
        }

        internal void Clear()
        {
            _blocked.Clear();
        }

        internal string Serialize()
        {
            // Ordinal sorting gives the same text for the same set.
            return String.Join("\n", _blocked.OrderBy(s => s, StringComparer.Ordinal));
        }

        internal void Load(string saved)
        {
            Clear();
            // Null loads as empty. For "a\r\nb\n", the parts "a\r", "b" and "" become "a", "b" and
            // a blank that Set ignores.
            foreach (string value in (saved ?? "").Split('\n'))
            {
                Set(value.TrimEnd('\r'), true);
            }
        }
    }
}
