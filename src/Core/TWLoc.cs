using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FennoTia.Core
{
    /// <summary>English strings for the game's $tokens. Keys come without '$'; repeated calls
    /// add to (or replace entries of) one localization handed to Jotunn, which feeds the game's
    /// Localization.</summary>
    public static class TWLoc
    {
        public const string Language = "English";
        private static CustomLocalization _localization;

        public static void Add(Dictionary<string, string> strings)
        {
            if (strings == null || strings.Count == 0) return;
            if (_localization == null) _localization = LocalizationManager.Instance.GetLocalization();
            _localization.AddTranslation(Language, strings);
        }
    }
}
