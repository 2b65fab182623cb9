// Stand-in for BepInEx's TomlTypeConverter: turns setting values into the text of the config file and back
// (invariant culture; bool as true/false, enums by name with ", " between flags, Color as RRGGBBAA hex,
// Vector3 as {"x":..,"y":..,"z":..}, strings with \ escapes for line breaks).
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool CanConvert(Type type)
        {
            // This stub accepts fewer types than BepInEx, which also converts the other integer
            // widths and decimal, and Unity types such as Vector2.
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float)
                || type == typeof(double) || type.IsEnum || type == typeof(Color) || type == typeof(Vector3);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType == typeof(int))
            {
                return ((int)value).ToString(Inv);
            }
            if (valueType == typeof(float))
            {
                return ((float)value).ToString(Inv);
            }
            if (valueType == typeof(double))
            {
                return ((double)value).ToString(Inv);
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            if (valueType == typeof(Color))
            {
                Color c = (Color)value;
                return ToByte(c.r).ToString("X2") + ToByte(c.g).ToString("X2") + ToByte(c.b).ToString("X2") + ToByte(c.a).ToString("X2");
            }
            if (valueType == typeof(Vector3))
            {
                Vector3 v = (Vector3)value;
                return "{\"x\":" + v.x.ToString(Inv) + ",\"y\":" + v.y.ToString(Inv) + ",\"z\":" + v.z.ToString(Inv) + "}";
            }
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value.Trim());
            }
            if (valueType == typeof(int))
            {
                return int.Parse(value, NumberStyles.Integer, Inv);
            }
            if (valueType == typeof(float))
            {
                return float.Parse(value, NumberStyles.Float, Inv);
            }
            if (valueType == typeof(double))
            {
                return double.Parse(value, NumberStyles.Float, Inv);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            if (valueType == typeof(Color))
            {
                string hex = value.Trim().TrimStart('#');
                // Only 6 or 8 hex digits parse here, while BepInEx parses with Unity's
                // ColorUtility.TryParseHtmlString, which also takes short forms such as RGB.
                if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, Inv, out _))
                {
                    throw new FormatException("Not a RRGGBB or RRGGBBAA colour: " + value);
                }
                float a = hex.Length == 8 ? Channel(hex, 6) : 1f;
                return new Color(Channel(hex, 0), Channel(hex, 2), Channel(hex, 4), a);
            }
            if (valueType == typeof(Vector3))
            {
                return new Vector3(Field(value, "x"), Field(value, "y"), Field(value, "z"));
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static int ToByte(float channel)
        {
            return (int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f, MidpointRounding.AwayFromZero);
        }

        private static float Channel(string hex, int start)
        {
            return int.Parse(hex.Substring(start, 2), NumberStyles.HexNumber, Inv) / 255f;
        }

        private static float Field(string text, string name)
        {
            Match m = Regex.Match(text, "\"" + name + "\"\\s*:\\s*([-+0-9.eE]+)");
            if (!m.Success)
            {
                throw new FormatException("No \"" + name + "\" in " + text);
            }
            return float.Parse(m.Groups[1].Value, NumberStyles.Float, Inv);
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch != '\\' || i + 1 == text.Length)
                {
                    sb.Append(ch);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
