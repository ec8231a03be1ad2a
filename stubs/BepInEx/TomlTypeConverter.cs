// Replacement of BepInEx's TomlTypeConverter (working: bool, numbers, string, enum; invariant culture).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public static partial class TomlTypeConverter
{
    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == null) throw new ArgumentNullException(nameof(valueType));
        if (valueType == typeof(string)) return Escape((string)value);
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        if (valueType.IsEnum) return value.ToString();
        // Only IConvertible values are handled here; BepInEx keeps a converter table that also
        // covers Unity types such as Color and Vector3 and can be extended with AddConverter.
        if (value is IConvertible) return Convert.ToString(value, CultureInfo.InvariantCulture);
        throw new InvalidOperationException($"Cannot convert from type {valueType}");
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (valueType == typeof(string)) return Unescape(value);
        if (valueType == typeof(bool)) return bool.Parse(value);
        if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
        if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (valueType == typeof(double)) return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (typeof(IConvertible).IsAssignableFrom(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        throw new InvalidOperationException($"Cannot convert to type {valueType}");
    }

    public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));
    public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

    static string Escape(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            sb.Append(c switch { '\\' => @"\\", '\n' => @"\n", '\r' => @"\r", '\t' => @"\t", '"' => "\\\"", _ => c.ToString() });
        return sb.ToString();
    }

    static string Unescape(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c != '\\' || i + 1 == text.Length)
            {
                sb.Append(c);
                continue;
            }
            char n = text[++i];
            sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
        }
        return sb.ToString();
    }
}
