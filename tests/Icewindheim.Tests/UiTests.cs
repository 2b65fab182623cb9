/*
 * Drives the running game as a player would. Each step is a key press through ZInput or a labelled
 * click through Host, and engine frames run after it so the input is handled before anything is
 * read back. All tests share the local player, the console, the global keys and the UI config.
 * Each test therefore builds a fresh character and undoes any global change in a finally block. A
 * cast is detected by SpellPoints dropping by 2.
 */
using System.IO;
using FennoTia.Core;
using FennoTia.Rules;
using FennoTia.Spells;
using FennoTia.UI;
using Icewindheim.Example;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

// The UI as a player uses it: the character sheet (tw_sheet, the K key), the spell bar on the hotbar keys, the HUD's
// bar and feature tiles, the spell radial and the level-up notices. Buttons are clicked and texts read through the
// host example's /click and /screen (Host.Click, Host.Screen).
public class UiTests
{
    /// <summary>The local player with a fresh record that is not created yet, as on a first start.</summary>
    private static CharacterRecord Unconfirmed()
    {
        Player p = CoreHost.Local;
        CoreHost.NewCharacter(ClassId.Fighter);
        // Deleting the saved record before Load leaves Load nothing to restore, so the record
        // comes back unconfirmed.
        p.m_customData.Remove(CharacterStore.SaveKey);
        CharacterStore.Load(p);
        // One frame lets the reload reach CharacterApi.Local before it is returned.
        EngineLoop.Step(CoreHost.Frame);
        return CharacterApi.Local;
    }

    /// <summary>A new character of the class that knows the spell, once earlier casts' cooldowns have passed.</summary>
    private static CharacterRecord Caster(ClassId cls, string spellId)
    {
        CharacterRecord r = CoreHost.NewCharacter(cls);
        Assert.Contains("Learned", CoreHost.Run("tw_learn " + spellId));
        // Steps while the spell is still cooling down from an earlier test, and stops after 600
        // frames so a cooldown that never ends cannot hang the test.
        for (int i = 0; i < 600 && SpellEngine.CooldownLeft(spellId) > 0f; i++) EngineLoop.Step(CoreHost.Frame);
        Frames(1f);
        return r;
    }

    /// <summary>
    /// Runs the engine loop for the given time, 0.2 seconds by default.
    /// </summary>
    private static void Frames(float seconds = 0.2f) => EngineLoop.Run(seconds, CoreHost.Frame);

    private static void Key(string key)
    {
        // The press is read only during the frames that follow.
        ZInput.Press(key);
        Frames();
    }

    private static void Click(params string[] labels)
    {
        // A failed click stops at that label and prints the whole screen text.
        foreach (string label in labels) Assert.True(Host.Click(label), "clicking " + label + " on:\n" + Host.Screen());
    }

    private static string CentreMessage => MessageHud.instance.m_lastCenterMessage;

    [Fact]
    public void Sheet_CreatesTheCharacter_WithinThePointBudget_AndTheProfileKeepsIt()
    {
        CharacterRecord r = Unconfirmed();
        // Run from the console, the command only queues the sheet; the frames after it open the
        // sheet.
        Assert.Equal("The character sheet opens as soon as the console is closed.", CoreHost.Run("tw_sheet"));
        Frames();
        Assert.Contains("Create your character", Host.Screen());

        Click("Dragonborn", "Fighter", "Archery", "Cold");
        // 10/10/10/10 spends 8 of 18; STR to 15 (the maximum) and DEX to 13 spend the rest.
        Click("STR +", "STR +", "STR +", "STR +", "STR +", "DEX +", "DEX +", "DEX +");
        // With 18 of 18 points spent, both buttons and the direct Raise call refuse another point.
        Assert.False(Host.Click("STR +"));
        Assert.False(Host.Click("DEX +"));
        Assert.False(CharacterSheet.Raise(Stat.CON));
        string screen = Host.Screen();
        Assert.Contains("18 of 18 points spent", screen);
        // Raising CON from 10 to 11 would need a 19th point.
        Assert.Contains("Not enough points: CON 11 would spend 19 of 18.", screen);
        Assert.False(r.Confirmed);

        Click("Confirm");
        Assert.Contains("Level 1 Dragonborn Fighter", Host.Screen());
        Click("Close");
        Assert.False(CharacterSheet.IsOpen);
        Assert.True(r.Confirmed);

        // Saving, destroying the player and spawning a new one makes the record load back from the
        // profile, which the NotSame check confirms.
        Player old = CoreHost.Local;
        Game.instance.GetPlayerProfile().SavePlayerData(old);
        ZNetScene.instance.Destroy(old.gameObject);
        EngineLoop.Step(CoreHost.Frame);
        Game.instance.SpawnPlayer(Game.instance.GetSpawnPoint());
        CharacterRecord loaded = CharacterApi.Local;
        Assert.NotSame(r, loaded);
        Assert.True(loaded.Confirmed);
        Assert.Equal(RaceId.Dragonborn, loaded.Race);
        Assert.Equal(ClassId.Fighter, loaded.Class);
        // STR and DEX as raised above; the other two scores stay at 10.
        Assert.Equal(new[] { 15, 13, 10, 10 }, loaded.BaseStats);
        Assert.Equal("Archery", loaded.Choices[ClassData.KeyFightingStyle]);
        Assert.Equal("Cold", loaded.Choices[ClassData.KeyDragonElement]);
    }

    [Fact]
    public void Sheet_OffersTheWarlockTwoInvocations_AndAPickJoinsTheLastOne()
    {
        CharacterRecord r = Unconfirmed();
        CoreHost.Run("tw_sheet");
        Frames();
        // Only Devil's Sight is clicked, because Repelling Blast is already chosen.
        Click("Human", "Warlock", "Devil's Sight", "Confirm");
        Click("Close");
        Assert.True(r.Confirmed);
        Assert.Equal("repelling_blast,devils_sight", r.Choices[ClassData.KeyInvocations]);
    }

    [Fact]
    public void Sheet_SpellPick_LearnsTheSpell_AndPutsItOnTheBarAndTheHud()
    {
        CharacterRecord r = CoreHost.NewCharacter(ClassId.Wizard);
        Key("K");
        Assert.True(CharacterSheet.IsOpen);
        Click("Spells");
        // Learning Fire Bolt uses one cantrip pick (3 becomes 2) and puts the spell in bar slot 0.
        Assert.Contains("Learn: 3 cantrips and 3 spells to pick", Host.Screen());
        Click("Learn Fire Bolt");
        Assert.Contains("fire_bolt", r.KnownSpells);
        Assert.Equal("fire_bolt", r.SpellBar[0]);
        string screen = Host.Screen();
        Assert.Contains("Learned Fire Bolt.", screen);
        Assert.Contains("Learn: 2 cantrips and 3 spells to pick", screen);
        // The sheet's slot button and the HUD bar both name the spell.
        Assert.Contains("[Slot 1: Fire Bolt]", screen);
        Assert.Contains("[1: Fire Bolt]", screen);
        Assert.DoesNotContain("[Learn Fire Bolt]", screen);
        Key("K");
        Assert.False(CharacterSheet.IsOpen);
    }

    [Fact]
    public void SpellBarKey_CastsTheSlotsSpell_ShowsTheRefusal_AndAnEmptySlotKeepsTheItemHotbar()
    {
        CharacterRecord r = Caster(ClassId.Wizard, "magic_missile");
        Player p = CoreHost.Local;
        Assert.Equal("magic_missile", r.SpellBar[0]);
        int points = SpellPoints.Current(r);

        Key("Hotbar1");
        // Without a focus in hand the cast is refused and costs nothing.
        Assert.Equal("You need a focus in hand to cast Magic Missile.", CentreMessage);
        Assert.Equal(points, SpellPoints.Current(r));

        // The staff lands in the first hotbar slot; key 1 casts the bar's spell instead of using it.
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TW_StaffFinewood"), 1);
        p.EquipItem(p.GetInventory().GetItemAt(0, 0));
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
        ItemDrop.ItemData club = p.GetInventory().GetItemAt(1, 0);
        Assert.NotNull(club);
        Key("Hotbar1");
        // The cast costs 2 points, and the club in the second slot stays unequipped.
        Assert.Equal(points - 2, SpellPoints.Current(r));
        Assert.False(club.m_equipped);

        // Slot 2 holds no spell: key 2 uses the hotbar item.
        Key("Hotbar2");
        Assert.True(club.m_equipped);
        Assert.Equal(points - 2, SpellPoints.Current(r));
    }

    [Fact]
    public void Hud_ShowsTheFeatureTilesWithTheirKeysAndUses_AndAUseCountsDown()
    {
        CoreHost.NewCharacter(ClassId.Barbarian, RaceId.Dragonborn, 2);
        Player p = CoreHost.Local;
        Frames();
        string screen = Host.Screen();
        Assert.Contains("Z  Rage  2/2", screen);
        Assert.Contains("V  Reckless Attack", screen);
        Assert.Contains("B  Breath Weapon  1/1", screen);
        Assert.Contains("[1: empty]", screen);
        // The finally clears the status effects that Rage adds, even when an assert fails.
        try
        {
            Key("Z");
            Assert.Contains("Z  Rage  1/2  (on)", Host.Screen());
        }
        finally { p.GetSEMan().RemoveAllStatusEffects(true); }
    }

    [Fact]
    public void Radial_ChoosesTheSpellOfABarSlot_AndItsKeyCastsTheChosenSpell()
    {
        CharacterRecord r = Caster(ClassId.Wizard, "shield");
        CoreHost.Run("tw_learn fire_bolt");
        Frames();
        // Clicking a HUD bar slot opens the picker for that slot.
        Click("1: Shield");
        Assert.Contains("Spell bar slot 1: Shield", Host.Screen());
        // The chosen spell stands in slot 1; the spell it replaced moves to the chosen spell's old slot.
        Click("Fire Bolt");
        Frames();
        Assert.Equal(new[] { "fire_bolt", "shield" }, r.SpellBar[..2]);
        string screen = Host.Screen();
        Assert.Contains("[1: Fire Bolt]", screen);
        Assert.Contains("[2: Shield]", screen);
        Assert.DoesNotContain("Spell bar slot", screen);

        int points = SpellPoints.Current(r);
        // G opens the cast radial, and clicking a spell there casts it for 2 points and closes the
        // radial.
        Key("G");
        Assert.Contains("Cast a spell", Host.Screen());
        Click("Shield");
        Frames();
        Assert.Equal(points - 2, SpellPoints.Current(r));
        Assert.DoesNotContain("Cast a spell", Host.Screen());

        // Opened from the sheet's bar, Escape closes the radial first, then the sheet.
        Key("K");
        Click("Spells", "Slot 1: Fire Bolt");
        Assert.Contains("Spell bar slot 1: Fire Bolt", Host.Screen());
        Key("Escape");
        Assert.True(CharacterSheet.IsOpen);
        Assert.DoesNotContain("Spell bar slot", Host.Screen());
        Key("Escape");
        Assert.False(CharacterSheet.IsOpen);
        // With both windows closed, the game's input must no longer be blocked.
        Assert.False(Jotunn.Managers.GUIManager.InputBlocked);
    }

    [Fact]
    public void LevelUp_NoticesTheAbilityPoints_WhichAreSpentOnTheSheet()
    {
        CoreHost.Ensure();
        // These global keys are world state, so the finally removes them whatever happens.
        foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking" }) ZoneSystem.instance.SetGlobalKey(key);
        var printed = new StringWriter();
        TextWriter stdout = System.Console.Out;
        CharacterRecord r;
        try
        {
            r = CoreHost.NewCharacter(ClassId.Sorcerer, level: 2);
            // Output is captured only around the award, so the checked notices come from the
            // level-up alone.
            System.Console.SetOut(printed);
            // Awards exactly the XP still missing for level 4, which lifts the level-2 Sorcerer
            // two levels at once.
            Progression.AwardXp(DndMath.XpForLevel(4) - r.Xp, "test");
        }
        finally
        {
            System.Console.SetOut(stdout);
            foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking" }) ZoneSystem.instance.RemoveGlobalKey(key);
        }
        Assert.Equal(4, r.Level);
        string notices = printed.ToString();
        Assert.Contains("[MessageHud:TopLeft] New: Metamagic\n", notices);
        Assert.Contains("[MessageHud:TopLeft] New: 2nd-level spells\n", notices);
        Assert.Contains("[MessageHud:TopLeft] Press K to spend 2 ability points\n", notices);
        Assert.Contains("[MessageHud:TopLeft] Press K to learn 4 cantrips and 5 spells\n", notices);

        // MAG is read before spending so the two raises can be checked as +2.
        int mag = CharacterApi.Score(r, Stat.MAG);
        Key("K");
        Click("Character");
        Assert.Contains("Ability scores: 2 ability points to spend", Host.Screen());
        Click("Raise MAG", "Raise MAG");
        Assert.Equal(mag + 2, CharacterApi.Score(r, Stat.MAG));
        // Spending both points leaves none pending and removes the Raise button.
        Assert.Equal(0, r.PendingAsi);
        string screen = Host.Screen();
        Assert.Contains("MAG is now " + (mag + 2) + ".", screen);
        Assert.DoesNotContain("[Raise MAG]", screen);
        Key("K");
        Assert.False(CharacterSheet.IsOpen);
    }

    [Fact]
    public void Sheet_OpensOnceTheConsoleCloses_AndKeepsTheHotbarFromCastingWhileOpen()
    {
        CharacterRecord r = Caster(ClassId.Wizard, "shield");
        int points = SpellPoints.Current(r);
        // While the console is visible the queued sheet waits, and it opens on the frames after
        // the console is hidden.
        Console.instance.SetVisible(true);
        try
        {
            CoreHost.Run("tw_sheet");
            Frames();
            Assert.False(CharacterSheet.IsOpen);
        }
        finally { Console.instance.SetVisible(false); }
        Frames();
        Assert.True(CharacterSheet.IsOpen);

        // While the sheet is open the hotbar key casts nothing.
        Key("Hotbar1");
        Assert.Equal(points, SpellPoints.Current(r));
        // The stand-in keeps an unread key press for a later frame; the game would have dropped it.
        ZInput.ReleaseAll();
        Key("Escape");
        Assert.False(CharacterSheet.IsOpen);
        // Once Escape has closed the sheet, the same key casts Shield.
        Key("Hotbar1");
        Assert.Equal(points - 2, SpellPoints.Current(r));
    }

    [Fact]
    public void SpellBarModifier_MakesTheHotbarKeyCastOnlyWhileItIsHeld()
    {
        CharacterRecord r = Caster(ClassId.Wizard, "shield");
        int points = SpellPoints.Current(r);
        // With a modifier set, the bar label shows it and the bare hotbar key no longer casts.
        UiConfig.SpellBarModifier.Value = KeyCode.LeftAlt;
        try
        {
            Frames();
            Assert.Contains("[LeftAlt+1: Shield]", Host.Screen());
            Key("Hotbar1");
            Assert.Equal(points, SpellPoints.Current(r));
            ZInput.Hold("LeftAlt");
            Key("Hotbar1");
            Assert.Equal(points - 2, SpellPoints.Current(r));
        }
        finally
        {
            // Both the held key and the setting are shared by all tests, so both are reset.
            ZInput.Release("LeftAlt");
            UiConfig.SpellBarModifier.Value = KeyCode.None;
        }
    }
}
