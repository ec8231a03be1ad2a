/*
 * Validates spawn input: the amount must be plain digits and positive, and the prefab must be
 * non-empty with no whitespace, control characters or ';'.
 */
using System.Globalization;

namespace quadeto
{
    internal static class AdminSpawnMenuInput
    {
        internal static bool TryAmount(string text, out int amount) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out amount) && amount > 0;
        internal static bool IsValid(string prefab, int amount) { if (string.IsNullOrEmpty(prefab) || amount <= 0) return false; foreach (char c in prefab) if (char.IsWhiteSpace(c) || char.IsControl(c) || c == ';') return false; return true; }
    }
}
