// Stand-in for the BepInEx loader: converts setting values to and from their .cfg text (invariant culture).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only enums, string, bool, int, long, float and double are accepted here, so binding
        /// another built-in numeric type throws, whereas BepInEx converts those types too.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType.IsEnum || valueType == typeof(int) || valueType == typeof(long)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(long)) return long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            throw new InvalidOperationException($"Cannot convert to type {valueType}");
        }

        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { result.Append(c); continue; }
                char next = text[++i];
                result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return result.ToString();
        }
    }
}
