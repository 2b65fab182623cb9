using FennoTia.Core;

namespace FennoTia.UI
{
    /// <summary>When the UI's screens open and close: a requested sheet opens once the console,
    /// the chat and the menu have closed (a command typed in the console asks for it while the
    /// console still has the keyboard); the sheet key toggles the sheet and the radial key opens the
    /// spell radial while nothing else has the keyboard.</summary>
    internal static class UiController
    {
        private static bool _openRequested;

        public static void RequestOpen()
        {
            _openRequested = true;
        }

        public static void Tick()
        {
            if (UiInput.Typing() || Menu.IsVisible())
                return;
            if (_openRequested)
            {
                _openRequested = false;
                CharacterSheet.Open();
                return;
            }
            if (UiInput.SheetPressed())
            {
                if (CharacterSheet.IsOpen)
                    CharacterSheet.Close();
                else
                    CharacterSheet.Open();
                return;
            }
            if (UiInput.RadialPressed() && !CharacterSheet.IsOpen)
            {
                if (SpellRadial.IsOpen)
                    SpellRadial.Close();
                else if (CharacterApi.Local != null && CharacterApi.Local.Confirmed)
                    SpellRadial.OpenCast();
            }
        }
    }
}
