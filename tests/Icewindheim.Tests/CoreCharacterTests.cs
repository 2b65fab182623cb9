/*
 * Runs character rules inside a hosted game loop: point-buy budgets and ability modifiers, XP for
 * kills and level-ups, the boss-driven level cap, and saving and loading the character record in
 * the player profile. The tests share one host and global state, so each first sets what it needs,
 * such as defeated boss keys, the point-buy budget or event handlers, and restores or removes it
 * in a finally block. Game time moves only when EngineLoop is stepped, so the effects of deaths
 * and saves are checked after a frame.
 */
using System;
using System.Collections.Generic;
using FennoTia.Core;
using FennoTia.Rules;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

public class CoreCharacterTests
{
    private static void SetBossKeys(params string[] defeated)
    {
        // Every configured boss key is cleared before the given ones are set, so the level cap
        // depends only on this call and not on earlier tests.
        CoreHost.Ensure();
        foreach (string key in CoreConfig.ParseStringList(CoreConfig.BossKeys.Value)) ZoneSystem.instance.RemoveGlobalKey(key);
        foreach (string key in defeated) ZoneSystem.instance.SetGlobalKey(key);
    }

    [Fact]
    public void PointBuy_UsesTheConfiguredBudget_AndModifiersAddRaceBonusAndIncreases()
    {
        CoreHost.Ensure();
        // 15, 15, 9, 8 costs 19 points, one over the default budget that 15, 15, 8, 8 fills
        // exactly.
        int[] nineteen = { 15, 15, 9, 8 };
        Assert.Null(DndMath.ValidatePointBuy(new[] { 15, 15, 8, 8 }));
        Assert.Contains("over budget", DndMath.ValidatePointBuy(nineteen));
        int budget = CoreConfig.PointBuyBudget.Value;
        // The budget is raised only for this check and put back in finally, because the config is
        // shared by all tests.
        CoreConfig.PointBuyBudget.Value = 19;
        try { Assert.Null(DndMath.ValidatePointBuy(nineteen)); }
        finally { CoreConfig.PointBuyBudget.Value = budget; }

        // Dwarf: +1 STR, +2 CON.
        CharacterRecord r = CoreHost.NewCharacter(ClassId.Fighter, RaceId.Dwarf, 1, nineteen);
        // With the Dwarf bonus the scores become 16, 15, 11, 8, giving modifiers 3, 2, 0 and -1.
        Assert.Equal(3, CharacterApi.Mod(r, Stat.STR));
        Assert.Equal(2, CharacterApi.Mod(r, Stat.DEX));
        Assert.Equal(0, CharacterApi.Mod(r, Stat.CON));
        Assert.Equal(-1, CharacterApi.Mod(r, Stat.MAG));
        // 16 + 6 would be 22, yet the modifier is 5, the modifier of 20, so the total is held at
        // the top of the score range.
        r.AsiStats[(int)Stat.STR] = 6;
        Assert.Equal(5, CharacterApi.Mod(r, Stat.STR));
    }

    [Fact]
    public void KillByThePlayer_RaisesTheDeathEventOnce_AndAwardsTheChallengeRatingXp()
    {
        CharacterRecord r = CoreHost.NewCharacter(ClassId.Fighter);
        Player p = CoreHost.Local;
        Character boar = CoreHost.Spawn("Boar", 2);
        int expected = ChallengeRatings.KillXp(boar);
        Assert.True(expected > 0);
        int xp = r.Xp;
        int deaths = 0;
        Character killer = null;
        Action<Character, HitData> onDied = (victim, hit) =>
        {
            // The handler ignores every victim but this boar, because other characters may die in
            // the same frame.
            if (victim != boar) return;
            deaths++;
            killer = hit.GetAttacker();
        };
        DamagePipeline.OnCharacterDied += onDied;
        try
        {
            boar.Damage(CoreHost.Hit(boar.GetMaxHealth() + 10f, p));
            // A frame passes so the death is processed. The event must fire once with the local
            // player as attacker, the boar must be destroyed (Unity's null comparison), and the XP
            // must rise by the challenge-rating award.
            EngineLoop.Step(CoreHost.Frame);
        }
        finally { DamagePipeline.OnCharacterDied -= onDied; }
        Assert.Equal(1, deaths);
        Assert.Same(p, killer);
        Assert.True(boar == null);
        Assert.Equal(xp + expected, r.Xp);
    }

    [Fact]
    public void LevelUp_AddsAbilityPointsAndSpellPicks_AndRaisesOnLevelUp()
    {
        // Two defeated bosses lift the cap high enough that the level-4 award below is not held
        // back.
        SetBossKeys("defeated_eikthyr", "defeated_gdking");
        CharacterRecord r = CoreHost.NewCharacter(ClassId.Wizard, level: 3);
        // The runner granted the creation picks up to level 3: 3c3s, then 2s at 2 and at 3.
        Assert.Equal(3, r.PendingCantripPicks);
        Assert.Equal(7, r.PendingSpellPicks);
        Assert.Equal(0, r.PendingAsi);
        var ups = new List<(int, int)>();
        Action<int, int> onLevelUp = (from, to) => ups.Add((from, to));
        CharacterApi.OnLevelUp += onLevelUp;
        // The amount is exactly the gap to level 4, so a single level-up from 3 to 4 is raised.
        try { Progression.AwardXp(DndMath.XpForLevel(4) - r.Xp, "test"); }
        finally { CharacterApi.OnLevelUp -= onLevelUp; }
        Assert.Equal(4, r.Level);
        Assert.Equal(new[] { (3, 4) }, ups);
        // Level 4 is an ability score improvement: two points (+2 to one score, or +1 to two).
        Assert.Equal(2, r.PendingAsi);
        // Level 4 also adds one cantrip pick and two spell picks.
        Assert.Equal(4, r.PendingCantripPicks);
        Assert.Equal(9, r.PendingSpellPicks);
    }

    [Fact]
    public void LevelCap_RisesWithEachBossDefeated()
    {
        SetBossKeys();
        CharacterRecord r = CoreHost.NewCharacter(ClassId.Fighter);
        Assert.Equal(2, CharacterApi.LevelCap());
        // With no boss defeated the cap is 2, so 5000 XP stops at the level-2 threshold instead of
        // being banked for later levels.
        Progression.AwardXp(5000, null);
        Assert.Equal(2, r.Level);
        Assert.Equal(DndMath.XpForLevel(2), r.Xp);
        KillBoss("Eikthyr");
        Assert.Equal(4, CharacterApi.LevelCap());
        KillBoss("gd_king");
        Assert.Equal(6, CharacterApi.LevelCap());
    }

    /// <summary>The local player kills the boss with one hit, and a frame passes.</summary>
    private static void KillBoss(string prefab)
    {
        Character boss = CoreHost.Spawn(prefab);
        // Ten times max health ensures that one hit kills.
        boss.Damage(CoreHost.Hit(boss.GetMaxHealth() * 10f, CoreHost.Local));
        EngineLoop.Step(CoreHost.Frame);
    }

    [Fact]
    public void Record_IsSavedInTheProfile_AndLoadedBackOnSpawn()
    {
        CharacterRecord r = CoreHost.NewCharacter(ClassId.Cleric, RaceId.Dwarf, 2);
        r.KnownSpells.Add("sacred_flame");
        r.KnownSpells.Add("healing_word");
        CharacterApi.MarkDirty();
        Player old = CoreHost.Local;
        Game.instance.GetPlayerProfile().SavePlayerData(old);
        // Destroying the player and stepping a frame leaves no live record holder, so the spawn
        // below must read the record back from the profile.
        ZNetScene.instance.Destroy(old.gameObject);
        EngineLoop.Step(CoreHost.Frame);

        Player fresh = Game.instance.SpawnPlayer(Game.instance.GetSpawnPoint());
        CharacterRecord loaded = CharacterApi.Local;
        // A different instance shows the record was read back from the save and not kept in
        // memory.
        Assert.NotSame(r, loaded);
        Assert.True(loaded.Confirmed);
        Assert.Equal(ClassId.Cleric, loaded.Class);
        Assert.Equal(RaceId.Dwarf, loaded.Race);
        Assert.Equal(2, loaded.Level);
        // Loading normalises the spells: a merged one becomes its current id.
        Assert.Equal(new[] { "sacred_flame", "cure_wounds" }, loaded.KnownSpells);
        // Class and level are published for other clients.
        Assert.Equal((int)ClassId.Cleric, fresh.m_nview.GetZDO().GetInt(CharacterApi.ClassKey));
    }

    [Fact]
    public void UnreadableRecord_IsNeverOverwritten()
    {
        CoreHost.NewCharacter(ClassId.Fighter);
        Player p = CoreHost.Local;
        // Broken text in the save slot makes loading fail. The test then marks the record dirty,
        // runs a frame and saves the profile, and the broken text must still be there.
        p.m_customData[CharacterStore.SaveKey] = "{ broken";
        CharacterStore.Load(p);
        Assert.True(CharacterStore.LoadFailed);
        Assert.Null(CharacterApi.Local);
        CharacterApi.MarkDirty();
        EngineLoop.Step(CoreHost.Frame);
        Game.instance.GetPlayerProfile().SavePlayerData(p);
        Assert.Equal("{ broken", p.m_customData[CharacterStore.SaveKey]);
    }
}
