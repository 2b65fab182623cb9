// Stand-in for the game's Localization: words registered per key (AddWord), and Localize, which replaces each $token
// by its word, $KEY_<button> by the key bound to the button, and an unknown token by "[token]".
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization _instance;
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    private readonly Dictionary<string, string> _translations = new Dictionary<string, string>();

    public static Localization instance => _instance ??= new Localization();

    public string GetSelectedLanguage()
    {
        return "English";
    }

    /// <summary>Registers (or replaces) the word for a key, given with or without its '$'.</summary>
    public void AddWord(string key, string value)
    {
        _translations[key.TrimStart('$')] = value;
    }

    public bool TryTranslate(string word, out string translated)
    {
        return _translations.TryGetValue(word.TrimStart('$'), out translated);
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return Token.Replace(text, m =>
        {
            string key = m.Groups[1].Value;
            if (_translations.TryGetValue(key, out string word)) return word;
            if (key.StartsWith("KEY_")) return ZInput.GetBoundKeyString(key.Substring(4));
            return "[" + key + "]";
        });
    }
}
