// Stand-in for Jotunn's LocalizationManager: holds the plugins' CustomLocalizations and feeds their English words
// to the game's Localization.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager _instance;

        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        private readonly List<CustomLocalization> _localizations = new List<CustomLocalization>();
        private CustomLocalization _own;

        public void AddLocalization(CustomLocalization customLocalization)
        {
            if (_localizations.Contains(customLocalization))
            {
                return;
            }
            _localizations.Add(customLocalization);
            customLocalization.PushToGame();
        }

        /// <summary>The plugins' shared localization, registered on first use.</summary>
        public CustomLocalization GetLocalization()
        {
            if (_own == null)
            {
                _own = new CustomLocalization();
                AddLocalization(_own);
            }
            return _own;
        }
    }
}
