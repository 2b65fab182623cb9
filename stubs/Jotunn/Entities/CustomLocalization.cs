// Stand-in for Jotunn's CustomLocalization: a plugin's translations by language; English words go into the
// game's Localization at once.
using System;
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _byLanguage =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public void AddTranslation(string language, Dictionary<string, string> tokenValues)
        {
            if (!_byLanguage.TryGetValue(language, out var words))
            {
                words = new Dictionary<string, string>();
                _byLanguage[language] = words;
            }
            foreach (var pair in tokenValues)
            {
                words[pair.Key.TrimStart('$')] = pair.Value;
            }
            if (string.Equals(language, "English", StringComparison.OrdinalIgnoreCase))
            {
                PushToGame();
            }
        }

        /// <summary>Puts the English words into the game's Localization (keys without '$').</summary>
        internal void PushToGame()
        {
            if (Localization.instance == null || !_byLanguage.TryGetValue("English", out var words))
            {
                return;
            }
            foreach (var pair in words)
            {
                Localization.instance.AddWord(pair.Key, pair.Value);
            }
        }
    }
}
