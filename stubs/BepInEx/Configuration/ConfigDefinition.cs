// Stand-in for BepInEx's ConfigDefinition: the section + key that name one setting (compared ordinally).
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidChars = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        private static void Check(string text, string what)
        {
            if (text == null)
            {
                throw new ArgumentNullException(what);
            }
            if (text != text.Trim())
            {
                throw new ArgumentException("Cannot use whitespace characters at the start or end of a " + what, what);
            }
            if (text.IndexOfAny(InvalidChars) >= 0)
            {
                throw new ArgumentException("Cannot use any of these characters in a " + what + ": = \\n \\r \\t \\ \" ' [ ]", what);
            }
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }
}
