using HarmonyLib;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.UI;

// -------------------------------------------------------------------------
// UiApi — the player-facing surface of the UI: "Toast" (centre-screen
// message) vs "Notify" (top-left message feed), and the character sheet.
// -------------------------------------------------------------------------
public static class UiApi
{
    // Centre of the screen.
    public static void Toast(string text)
    {
        // Before the HUD exists, MessageHud.instance is null and the message is dropped.
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }

    // Top-left message feed.
    public static void Notify(string text)
    {
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
    }

    /// <summary>
    /// Opening goes through the controller's request, while closing acts on the sheet at once.
    /// </summary>
    public static void OpenCharacterSheet() => UiController.RequestOpen();

    public static void CloseCharacterSheet() => CharacterSheet.Close();

    public static bool IsCharacterSheetOpen => CharacterSheet.IsOpen;
}
