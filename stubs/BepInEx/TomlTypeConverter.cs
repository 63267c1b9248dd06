// Stand-in of BepInEx's TomlTypeConverter: setting values to and from the text of a .cfg file.
// bool (true/false), int and float (invariant culture), string (backslash escapes), enums (names,
// parsed ignoring case) and UnityEngine.Color (hex RRGGBBAA, as ColorUtility.ToHtmlStringRGBA).
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This covers far fewer types than BepInEx, which also converts the other integer types,
        /// double, decimal and Unity's vectors and quaternions, so Bind here fails for any of
        /// those.
        /// </summary>
        public static bool CanConvert(Type type) => type.IsEnum || type == typeof(bool) || type == typeof(int)
            || type == typeof(float) || type == typeof(string) || type == typeof(Color);

        public static string ConvertToString(object value, Type type)
        {
            if (type.IsEnum || type == typeof(int)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (type == typeof(float)) return ((float)value).ToString(NumberFormatInfo.InvariantInfo);
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(Color))
            {
                var c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            throw new InvalidOperationException("Type " + type.Name + " is not supported by the config system");
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Any, NumberFormatInfo.InvariantInfo);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Any, NumberFormatInfo.InvariantInfo);
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(Color))
            {
                string h = text.TrimStart('#');
                // Only 6 or 8 hex digits pass here, whereas BepInEx hands the text to
                // ColorUtility.TryParseHtmlString, which also accepts shorter hex forms and colour
                // names.
                if (h.Length != 6 && h.Length != 8) throw new FormatException("Not a hex colour: " + text);
                float Byte(int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f;
                return new Color(Byte(0), Byte(2), Byte(4), h.Length == 8 ? Byte(6) : 1f);
            }
            throw new InvalidOperationException("Type " + type.Name + " is not supported by the config system");
        }

        static string Hex(float channel) =>
            ((int)Math.Round(Math.Min(1f, Math.Max(0f, channel)) * 255f, MidpointRounding.AwayFromZero)).ToString("X2");

        static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '\0': sb.Append(@"\0"); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n == '0' ? '\0' : n);
            }
            return sb.ToString();
        }
    }
}
