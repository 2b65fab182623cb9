/*
 * Drives the spell engine through the console commands sent by CoreHost.Run, advances time with
 * EngineLoop, then checks the state of the player, creatures and statuses. All tests share one
 * local player. Each test makes a fresh character with Caster, and Dispose puts concentration,
 * recovery, stamina and look direction back to the same starting point for the next test.
 * Creatures come from Dummy or Hunter and are destroyed in a finally block or by NoSpread, because
 * nothing else in these tests removes them. Damage checks run under NoSpread, so a hit equals
 * SpellMath.ValueFor exactly, and they measure damage as 1000 minus the remaining health.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

// The spell engine's jobs (JOBS.md 11-20, 22) through the plug-in's own commands and the game's frames and hits:
// casting with its costs, saves, refunds and concentration; picks and tw_learn; statuses; the damage handlers;
// healing, buffs, control, summons and unlocks; tw_power and tw_fx.
public class SpellEngineTests : IDisposable
{
    /// <summary>After each test: no concentration held, past the recovery it started, stamina full, looking ahead.</summary>
    public void Dispose()
    {
        Player p = CoreHost.Local;
        // Ending concentration and then running frames clears the held spell's status and summons,
        // as the Bless and wolf tests check.
        SpellEngine.EndConcentration();
        // Waiting 0.1 s past the shared cantrip cooldown keeps the next test's first tw_cast from
        // being refused as not ready.
        EngineLoop.Run(SpellCfg.CantripSharedCooldown.Value + 0.1f, CoreHost.Frame);
        p.AddStamina(p.GetMaxStamina());
        p.SetLookDir(Vector3.forward);
    }

    /// <summary>A new character for the local player, on its feet and rested: past any cast or recovery left
    /// running, full health and stamina.</summary>
    private static CharacterRecord Caster(ClassId cls, int level = 1)
    {
        // A new record each time resets level, points and picks. The test keeps it to read those
        // back.
        CharacterRecord r = CoreHost.NewCharacter(cls, RaceId.Human, level);
        Player p = CoreHost.Local;
        // A test that left the player downed would otherwise carry that state into the next one.
        if (Downed.IsDowned(p)) Downed.TryRevive(p);
        // Without this wait, a cast still running would answer "You are already casting." and a
        // fresh recovery "not ready", as the Thunderwave test shows.
        EngineLoop.Run(SpellCfg.CantripSharedCooldown.Value + 0.1f, CoreHost.Frame);
        p.SetHealth(p.GetMaxHealth());
        p.AddStamina(p.GetMaxStamina());
        return r;
    }

    /// <summary>A creature that stands still (its AI off) at an offset from the local player, with plenty of health.</summary>
    private static Character Dummy(string prefab, Vector3 offset, float health = 1000f)
    {
        Player p = CoreHost.Local;
        Character c = CoreHost.Spawn(prefab);
        c.transform.position = p.transform.position + offset;
        // With its AI off the creature neither moves nor attacks, so positions and the player's
        // health stay fixed for the assertions.
        c.GetComponent<BaseAI>().enabled = false;
        // The 1000 default leaves room for every hit, since tests read damage as 1000 minus
        // health.
        c.SetMaxHealth(health);
        c.SetHealth(health);
        return c;
    }

    private static void Remove(params Character[] creatures)
    {
        foreach (Character c in creatures)
            if (c != null) ZNetScene.instance.Destroy(c.gameObject);
        // One frame lets the removal take effect before later steps. The Moonbeam test needs its
        // target gone by the time the cast resolves.
        EngineLoop.Step(CoreHost.Frame);
    }

    /// <summary>The local player looks at the creature (the camera follows the look).</summary>
    private static void Face(Character c)
    {
        Player p = CoreHost.Local;
        // The aim runs from the eye to the creature's centre point, not its feet.
        p.SetLookDir(c.GetCenterPoint() - p.GetEyePoint());
        EngineLoop.Step(CoreHost.Frame);
    }

    /// <summary>A focus staff of the tier in the local player's hand.</summary>
    private static void Staff(string tier)
    {
        Player p = CoreHost.Local;
        // The item name is the tier appended to "TW_Staff", for example TW_StaffWood.
        ItemDrop.ItemData staff = CoreHost.Item("TW_Staff" + tier);
        p.GetInventory().AddItem(staff);
        p.EquipItem(staff);
    }

    /// <summary>tw_learn and tw_cast the spell, then runs frames past its cast time; returns the cast's reply.</summary>
    private static string Cast(string spell, float seconds = 1.2f)
    {
        // Learning first keeps the cast from failing with "You do not know". Learning a spell
        // already known only answers "You already know", so calling this twice is harmless.
        CoreHost.Run("tw_learn " + spell);
        string reply = CoreHost.Run("tw_cast " + spell);
        // Tests that expect a refusal pass 0 seconds here, so no time runs.
        EngineLoop.Run(seconds, CoreHost.Frame);
        return reply;
    }

    /// <summary>Runs the body with the rolled values' random spread off, then removes the creatures.</summary>
    private static void NoSpread(Action body, params Character[] creatures)
    {
        // The Scaling/Variance entry is read from the config file as a float entry so it can be
        // set and restored.
        var variance = (ConfigEntry<float>)TWConfig.File["Scaling", "Variance"];
        float old = variance.Value;
        variance.Value = 0f;
        // The finally block restores the variance and removes the creatures even when an assertion
        // throws.
        try { body(); }
        finally { variance.Value = old; Remove(creatures); }
    }

    [Fact]
    public void TwCast_NeedsAFocus_ThenPaysPointsStaminaAndCooldown_AndASaveHalvesThunderwave()
    {
        CharacterRecord r = Caster(ClassId.Wizard, 3);
        Player p = CoreHost.Local;
        int points = SpellPoints.Current(r);
        // Without a focus the cast is refused before anything is paid, so the points stay the
        // same.
        Assert.Equal("You need a focus in hand to cast Thunderwave.", Cast("thunderwave", 0f));
        Assert.Equal(points, SpellPoints.Current(r));

        Staff("Wood");
        var ring = new List<Character>();
        // Eight Greydwarfs stand 3 m from the player at 45-degree steps, covering every direction
        // around the caster.
        for (int i = 0; i < 8; i++)
            ring.Add(Dummy("Greydwarf", Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 3f));
        NoSpread(() =>
        {
            SpellDef s = SpellEngine.Get("thunderwave");
            // This is the full damage a failed save takes with no spread. A passed save takes half
            // of it.
            float full = SpellMath.ValueFor(s, r, r.Level, p.GetSkillLevel(Skills.SkillType.ElementalMagic), 0f, true, false);
            float stamina = p.GetStamina();
            // A fixed seed makes the saves repeatable, so the mix of at least one full hit and one
            // half hit asserted below holds on every run.
            UnityEngine.Random.InitState(6);
            Assert.Equal("Casting Thunderwave.", CoreHost.Run("tw_cast thunderwave"));
            // Thunderwave is a 1st-level spell, so Cost(1) points are taken when the cast starts.
            Assert.Equal(points - SpellPoints.Cost(1), SpellPoints.Current(r));
            // Stamina falls by the base cost plus the per-level cost once, for a level-1 spell.
            Assert.Equal(stamina - SpellCfg.StaminaBase.Value - SpellCfg.StaminaPerLevel.Value, p.GetStamina(), 3);
            // A second cast during the cast time is refused, and no creature is damaged until the
            // cast time has passed.
            Assert.Equal("You are already casting.", CoreHost.Run("tw_cast thunderwave"));
            Assert.All(ring, c => Assert.Equal(1000f, c.GetHealth()));

            // Running 0.1 s past the cast time lets the spell resolve.
            EngineLoop.Run(s.CastTime + 0.1f, CoreHost.Frame);
            // Once resolved, the spell's cooldown refuses a new cast.
            Assert.StartsWith("Thunderwave is not ready", CoreHost.Run("tw_cast thunderwave"));
            float[] taken = ring.Select(c => 1000f - c.GetHealth()).ToArray();
            // Each creature took either the full or the half value, within 0.01.
            Assert.All(taken, t => Assert.True(Math.Abs(t - full) < 0.01f || Math.Abs(t - full / 2f) < 0.01f, "took " + t + " of " + full));
            Assert.Contains(taken, t => Math.Abs(t - full) < 0.01f);
            Assert.Contains(taken, t => Math.Abs(t - full / 2f) < 0.01f);
            // The thunder pushed each one away from the caster.
            Assert.All(ring, c => Assert.True(Vector3.Distance(c.transform.position, p.transform.position) > 3.05f));
        }, ring.ToArray());
    }

    [Fact]
    public void TwCast_RefusesIceStorm_WithoutAFocus()
    {
        Caster(ClassId.Wizard, 7);
        Assert.Equal("You need a focus in hand to cast Ice Storm.", Cast("ice_storm", 0f));
    }

    [Fact]
    public void ACastWhoseRunFails_RefundsPointsStaminaAndCooldown()
    {
        // Moonbeam is a 2nd-level spell, so a level-5 Druid can cast it and pays Cost(2).
        CharacterRecord r = Caster(ClassId.Druid, 5);
        Player p = CoreHost.Local;
        Staff("Finewood");
        Character target = Dummy("Greydwarf", new Vector3(0f, 0f, 8f));
        try
        {
            Face(target);
            // Using 20 stamina first puts the bar below full, so both the cost and the refund show
            // up in the readings.
            p.UseStamina(20f);
            float stamina = p.GetStamina();
            int points = SpellPoints.Current(r);

            CoreHost.Run("tw_learn moonbeam");
            Assert.Equal("Casting Moonbeam.", CoreHost.Run("tw_cast moonbeam"));
            Assert.Equal(points - SpellPoints.Cost(2), SpellPoints.Current(r));
            Assert.True(p.GetStamina() < stamina);
            // The target is gone before the cast time ends: the run finds no one and fails.
            Remove(target);
            // Once the cast time passes, the run fails on the missing target, and everything paid
            // comes back.
            EngineLoop.Run(SpellEngine.Get("moonbeam").CastTime, CoreHost.Frame);

            // Points, stamina and cooldown are all back where they were, and no concentration is
            // left held.
            Assert.Equal(points, SpellPoints.Current(r));
            Assert.Equal(stamina, p.GetStamina(), 3);
            Assert.Equal(0f, SpellEngine.CooldownLeft("moonbeam"));
            Assert.Null(SpellEngine.Concentrating);
        }
        finally { Remove(target); }
    }

    [Fact]
    public void CastingASecondConcentrationSpell_EndsTheFirst()
    {
        Caster(ClassId.Cleric, 3);
        Player p = CoreHost.Local;
        try
        {
            Assert.Equal("Casting Bless.", Cast("bless"));
            // Bless is held as concentration and puts its status on the caster.
            Assert.Equal("bless", SpellEngine.Concentrating);
            Assert.True(SpellStatus.Has(p, SpellStatus.H_Bless));

            Assert.Equal("Casting Shield of Faith.", Cast("shield_of_faith"));
            Assert.Equal("shield_of_faith", SpellEngine.Concentrating);
            // Starting Shield of Faith removed Bless's status, so only one concentration spell
            // holds at a time.
            Assert.False(SpellStatus.Has(p, SpellStatus.H_Bless));
            Assert.True(SpellStatus.Has(p, SpellStatus.H_ShieldOfFaith));
        }
        finally { SpellEngine.EndConcentration(); EngineLoop.Step(CoreHost.Frame); }
        Assert.False(SpellStatus.Has(p, SpellStatus.H_ShieldOfFaith));
    }

    [Fact]
    public void TwPick_SpendsAPickOnAClassSpellOfACastableLevel_AndPutsItOnTheBar()
    {
        CharacterRecord r = Caster(ClassId.Wizard);
        // A new level-1 Wizard starts with at least one spell pick.
        int picks = r.PendingSpellPicks;
        Assert.True(picks > 0);

        // A spell outside the class list is refused, and so is a level above what the character
        // can cast.
        Assert.Equal("Cure Wounds is not on your class spell list.", CoreHost.Run("tw_pick cure_wounds"));
        Assert.Equal("Hold Person needs 2nd-level spells (you can cast up to 1st).", CoreHost.Run("tw_pick hold_person"));
        // The spell name is matched without regard to case, and the lowercase id is what lands on
        // the bar.
        Assert.Equal("Learned Sleep.", CoreHost.Run("tw_pick Sleep"));
        Assert.Equal(picks - 1, r.PendingSpellPicks);
        Assert.Contains("sleep", r.SpellBar);
        Assert.Contains(SpellEngine.KnownTo(r), s => s.Id == "sleep");
        Assert.Equal("You already know Sleep.", CoreHost.Run("tw_pick sleep"));

        string usage = CoreHost.Run("tw_pick");
        // The usage line gives the cantrip picks and the spell picks left. Spells already known
        // are not offered.
        Assert.StartsWith("usage: tw_pick <spell>   picks left: " + r.PendingCantripPicks + " cantrip(s), " + (picks - 1) + " spell(s)", usage);
        Assert.DoesNotContain("sleep", usage);
        // Picking every remaining pickable spell uses up the picks. The list is copied first so
        // the loop does not read it while picks change it.
        foreach (SpellDef s in SpellEngine.PickableFor(r, false).ToList()) CoreHost.Run("tw_pick " + s.Id);
        // Once the picks are gone, the refusal is about picks even for a spell not yet known.
        Assert.Equal("You have no spell picks left.", CoreHost.Run("tw_pick shield"));
    }

    [Fact]
    public void TwLearn_IgnoresTheClassList_AndTheSpellIsCastable()
    {
        CharacterRecord r = Caster(ClassId.Wizard);
        int picks = r.PendingSpellPicks;
        // tw_cast refuses a spell the character has not learned.
        Assert.Equal("You do not know Cure Wounds.", CoreHost.Run("tw_cast cure_wounds"));
        // A space in the name works like the underscore, and tw_learn takes no pick.
        Assert.Equal("Learned Cure Wounds.", CoreHost.Run("tw_learn cure wounds"));
        Assert.Equal(picks, r.PendingSpellPicks);
        Assert.Contains("cure_wounds", r.SpellBar);
        Assert.Equal("You already know Cure Wounds.", CoreHost.Run("tw_learn cure_wounds"));
        Assert.Equal("Casting Cure Wounds.", CoreHost.Run("tw_cast cure_wounds"));
        // Running frames finishes the cast before Dispose runs.
        EngineLoop.Run(1.2f, CoreHost.Frame);
    }

    [Fact]
    public void RayOfFrost_SlowsItsTarget_ForTheSkillScaledDuration_ThenTheSlowEnds()
    {
        Caster(ClassId.Wizard);
        Player p = CoreHost.Local;
        Staff("Wood");
        Character target = Dummy("Greydwarf", new Vector3(0f, 0f, 6f));
        try
        {
            Face(target);
            SpellDef s = SpellEngine.Get("ray_of_frost");
            // One frame past the cast time is enough for the ray to land.
            Assert.Equal("Casting Ray of Frost.", Cast("ray_of_frost", s.CastTime + CoreHost.Frame));
            Assert.True(target.GetHealth() < 1000f);

            SE_TW slow = SpellStatus.Get(target, SpellStatus.H_Slowed);
            Assert.NotNull(slow);
            // The slow lasts the spell's duration times the Elemental Magic skill factor, compared
            // to one decimal.
            float duration = s.Duration * SpellPower.DurationFactor(p.GetSkillLevel(Skills.SkillType.ElementalMagic));
            Assert.Equal(duration, slow.m_ttl, 1);
            float speed = 10f;
            // Applying the speed mods to a base of 10 should give 10 × (1 − RayOfFrostSlow).
            target.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            Assert.Equal(10f * (1f - SpellCfg.RayOfFrostSlow.Value), speed, 3);

            float left = slow.GetRemaningTime();
            EngineLoop.Run(0.5f, CoreHost.Frame);
            // The remaining time falls by the half second that ran.
            Assert.Equal(left - 0.5f, slow.GetRemaningTime(), 1);
            // Running out the rest removes the slow, and the speed mods go back to leaving 10
            // unchanged.
            EngineLoop.Run(left, CoreHost.Frame);
            Assert.False(SpellStatus.Has(target, SpellStatus.H_Slowed));
            speed = 10f;
            target.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            Assert.Equal(10f, speed);
        }
        finally { Remove(target); }
    }

    [Fact]
    public void HuntersMark_AddsItsDamage_ToTheCastersHitsOnTheMarkedCreatureOnly()
    {
        CharacterRecord r = Caster(ClassId.Ranger, 2);
        Player p = CoreHost.Local;
        Character marked = Dummy("Greydwarf", new Vector3(0f, 0f, 6f));
        // The second Greydwarf is an unmarked control hit with the same 10 damage.
        Character other = Dummy("Greydwarf", new Vector3(3f, 0f, 6f));
        NoSpread(() =>
        {
            Face(marked);
            Assert.Equal("Casting Hunter's Mark.", Cast("hunters_mark", 0.1f));
            Assert.True(SpellStatus.Has(marked, SpellStatus.H_Mark));
            // The mark's bonus comes from the same formula as spell damage and must be positive
            // for the check to mean anything.
            float mark = SpellMath.ValueFor(SpellEngine.Get("hunters_mark"), r, r.Level, p.GetSkillLevel(Skills.SkillType.ElementalMagic), 0f, true, false);
            Assert.True(mark > 0f);

            marked.Damage(CoreHost.Hit(10f, p));
            other.Damage(CoreHost.Hit(10f, p));
            float plain = 1000f - other.GetHealth();
            // The caster's hit on the marked creature deals the plain damage plus the mark's
            // bonus.
            Assert.Equal(plain + mark, 1000f - marked.GetHealth(), 2);
            // Someone else's hit on the marked creature gets nothing.
            float health = marked.GetHealth();
            // A hit credited to another creature gets no bonus, only the plain amount.
            marked.Damage(CoreHost.Hit(10f, other));
            Assert.Equal(plain, health - marked.GetHealth(), 2);
        }, marked, other);
    }

    [Fact]
    public void Bless_RaisesTheDamageOfTheCastersSpells()
    {
        Caster(ClassId.Cleric, 3);
        Staff("Wood");
        // The target stands 1.5 m away, within reach of Shocking Grasp.
        Character target = Dummy("Greydwarf", new Vector3(0f, 0f, 1.5f));
        NoSpread(() =>
        {
            Face(target);
            Assert.Equal("Casting Shocking Grasp.", Cast("shocking_grasp", 1.6f));
            float plain = 1000f - target.GetHealth();
            Assert.True(plain > 0f);
            Assert.Equal("Casting Bless.", Cast("bless"));
            float health = target.GetHealth();
            Face(target);
            Assert.Equal("Casting Shocking Grasp.", Cast("shocking_grasp", 1.6f));
            // With Bless held, the same spell deals plain × BlessDamage.
            Assert.Equal(plain * SpellCfg.BlessDamage.Value, health - target.GetHealth(), 2);
        }, target);
    }

    [Fact]
    public void Sleep_TakesTheWeakestCreaturesInItsPool_UntilDamageWakesThem()
    {
        Caster(ClassId.Wizard);
        Player p = CoreHost.Local;
        Staff("Wood");
        // The 10-health Boar is the weakest creature in range. The 1000-health Greydwarf beside it
        // is not taken.
        Character weak = Dummy("Boar", new Vector3(0f, 0f, 6f), 10f);
        Character strong = Dummy("Greydwarf", new Vector3(1.5f, 0f, 6f));
        try
        {
            Face(weak);
            Assert.Equal("Casting Sleep.", Cast("sleep"));
            Assert.False(SpellStatus.Has(strong, SpellStatus.H_Asleep));
            SE_TW sleep = SpellStatus.Get(weak, SpellStatus.H_Asleep);
            Assert.NotNull(sleep);
            // A sleeping creature counts as disabled.
            Assert.True(SpellStatus.IsDisabled(weak));
            // The status carries the caster's DC next to its duration.
            Assert.Equal(SpellEngine.SpellDcFor(p, Skills.SkillType.BloodMagic), sleep.Dc);

            // One point of damage credited to the caster wakes it by the next frame.
            weak.Damage(CoreHost.Hit(1f, p));
            EngineLoop.Step(CoreHost.Frame);
            Assert.False(SpellStatus.Has(weak, SpellStatus.H_Asleep));
        }
        finally { Remove(weak, strong); }
    }

    /// <summary>
    /// Counts the living Wolf_spiritcaller creatures in the scene, so a summon can be seen
    /// appearing and leaving.
    /// </summary>
    private static Character[] Wolves() => Character.GetAllCharacters()
        .Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "Wolf_spiritcaller").ToArray();

    [Fact]
    public void ConjureAnimals_SummonsTwoTamedWolves_ThatLeaveWhenConcentrationEnds()
    {
        Caster(ClassId.Ranger, 9);
        // No wolves are left over from earlier tests, so the count of two below comes from this
        // cast alone.
        Assert.Empty(Wolves());
        try
        {
            Assert.Equal("Casting Conjure Animals.", Cast("conjure_animals", 1.5f));
            Character[] wolves = Wolves();
            Assert.Equal(2, wolves.Length);
            Assert.All(wolves, w => Assert.True(w.IsTamed()));
            Assert.Equal("conjure_animals", SpellEngine.Concentrating);
        }
        finally
        {
            SpellEngine.EndConcentration();
            // Half a second after concentration ends, both wolves are gone.
            EngineLoop.Run(0.5f, CoreHost.Frame);
        }
        Assert.Empty(Wolves());
    }

    [Fact]
    public void CureWounds_AddsRegeneration_OnceTheCasterHasSecondLevelSpells()
    {
        Caster(ClassId.Cleric);
        Player p = CoreHost.Local;
        Assert.Equal("Casting Cure Wounds.", Cast("cure_wounds"));
        // A level-1 Cleric's Cure Wounds adds no regeneration.
        Assert.False(SpellStatus.Has(p, SpellAdditions.RegenHash));

        // A new level-3 character, able to cast 2nd-level spells, gets the regeneration from the
        // same spell.
        Caster(ClassId.Cleric, 3);
        Assert.Equal("Casting Cure Wounds.", Cast("cure_wounds"));
        Assert.True(SpellStatus.Has(p, SpellAdditions.RegenHash));
    }

    [Fact]
    public void TwPower_PrintsTheValueAndSaveDcAtSkill0_50_100()
    {
        CharacterRecord r = Caster(ClassId.Wizard);
        SpellDef s = SpellEngine.Get("thunderwave");
        // The name is matched without regard to case, and 5 sets the character level.
        string[] lines = CoreHost.Run("tw_power Thunderwave 5").Split('\n');
        Assert.StartsWith("Thunderwave: level 1 spell, Elemental Magic | character level 5", lines[0]);
        // The output is one header line and then one line each for skill 0, 50 and 100.
        Assert.Equal(4, lines.Length);
        for (int i = 0; i < 3; i++)
        {
            float skill = i * 50f;
            int value = Mathf.RoundToInt(SpellMath.ValueFor(s, r, 5, skill, 0f, true, false));
            // The skill is padded to three places, so 50 appears as " 50". TrimEnd drops any
            // trailing spaces before comparing.
            Assert.Equal("  skill " + ((int)skill).ToString().PadLeft(3) + ": " + value + " thunder   save DC " + SpellEngine.SpellDcFor(r, skill), lines[i + 1].TrimEnd());
        }
        // A spell with no damage or healing value says so, and an unknown spell gets the usage
        // line.
        Assert.Contains("no damage / healing value", CoreHost.Run("tw_power bless"));
        Assert.StartsWith("usage: tw_power <spell> [level]", CoreHost.Run("tw_power no_such_spell"));
    }

    [Fact]
    public void TwFxList_PrintsTheMatchingEffects_AndWritesThemToTheDumpFolder()
    {
        CoreHost.Ensure();
        string path = Path.Combine(Paths.BepInExRootPath, "FennoTia-dump", "fx_list_shield.txt");
        // Deleting an old dump makes sure the lines read back were written by this command.
        if (File.Exists(path)) File.Delete(path);
        string reply = CoreHost.Run("tw_fx list shield");
        Assert.StartsWith("3 effect prefab(s) match 'shield'", reply);
        Assert.EndsWith("-> FennoTia-dump/fx_list_shield.txt", reply);
        string[] lines = File.ReadAllLines(path);
        // The file is a header line followed by the matching names in alphabetical order.
        Assert.Equal(new[] { "fx_shield_break", "fx_shield_hit", "fx_shield_start" }, lines.Skip(1).ToArray());
    }

    [Fact]
    public void PackedDurationAndDc_RoundTripThroughTheStatusFloat()
    {
        // Durations from 0.1 s to 52428.7 s and DCs from 0 to 31 come back within three decimals.
        foreach (float seconds in new[] { 0.1f, 2f, 28800f, 52428.7f })
            foreach (int dc in new[] { 0, 13, 31 })
            {
                SpellMath.Unpack(SpellMath.Pack(seconds, dc), out float back, out int dcBack);
                Assert.Equal(seconds, back, 3);
                Assert.Equal(dc, dcBack);
            }
        // Out of range: the DC is clamped, no duration keeps the effect's own, nothing packed unpacks as nothing.
        SpellMath.Unpack(SpellMath.Pack(5f, 40), out float five, out int high);
        // A DC of 40 is clamped to 31.
        Assert.Equal((5f, 31), (five, high));
        SpellMath.Unpack(SpellMath.Pack(-3f, 12), out float none, out int twelve);
        // A negative duration unpacks as 0 while its DC is kept.
        Assert.Equal((0f, 12), (none, twelve));
        SpellMath.Unpack(0f, out float zero, out int noDc);
        // A raw 0 unpacks as no duration and DC 0.
        Assert.Equal((0f, 0), (zero, noDc));
    }

    /// <summary>A creature with its AI on at an offset from the local player, with plenty of health.</summary>
    private static Character Hunter(string prefab, Vector3 offset)
    {
        Character c = Dummy(prefab, offset);
        c.GetComponent<BaseAI>().enabled = true;
        return c;
    }

    [Fact]
    public void AHeldCreature_StaysPut_AndDoesNotHit()
    {
        Caster(ClassId.Wizard, 3);
        Player p = CoreHost.Local;
        Character goblin = Hunter("Goblin", new Vector3(0f, 0f, 6f));
        try
        {
            // Held is applied directly for 10 s, without any spell, with the Goblin's AI running.
            SpellStatus.Apply(goblin, SpellStatus.H_Held, 10f);
            Vector3 start = goblin.transform.position;
            EngineLoop.Run(3f, CoreHost.Frame);
            // Over 3 s the Goblin moves less than 0.1 m, and the player takes no damage.
            Assert.True(Vector3.Distance(start, goblin.transform.position) < 0.1f);
            Assert.Equal(p.GetMaxHealth(), p.GetHealth());
        }
        finally { Remove(goblin); }
    }

    [Fact]
    public void AFrightenedCreature_EndsFartherFromTheCaster_ThanItBegan()
    {
        Caster(ClassId.Wizard, 3);
        Player p = CoreHost.Local;
        Character goblin = Hunter("Goblin", new Vector3(0f, 0f, 6f));
        try
        {
            // A short run first lets the Goblin's AI start before the status goes on.
            EngineLoop.Run(0.2f, CoreHost.Frame);
            SpellStatus.Apply(goblin, SpellStatus.H_Frightened, 10f);
            float start = Vector3.Distance(p.transform.position, goblin.transform.position);
            EngineLoop.Run(2f, CoreHost.Frame);
            // Frightened for 2 s, it ends more than 1 m farther away than it started.
            Assert.True(Vector3.Distance(p.transform.position, goblin.transform.position) > start + 1f);
        }
        finally { Remove(goblin); }
    }

    [Fact]
    public void AnInvisiblePlayer_IsNotAttacked_ByACreatureBesideThem()
    {
        Caster(ClassId.Wizard, 3);
        Player p = CoreHost.Local;
        // The Boar stands 1.5 m away with its AI on. Three seconds beside an invisible player
        // leave the player's health full.
        Character boar = Hunter("Boar", new Vector3(0f, 0f, 1.5f));
        try
        {
            SpellStatus.Apply(p, SpellStatus.H_Invisible, 30f);
            EngineLoop.Run(3f, CoreHost.Frame);
            // The finally block removes the invisibility so it does not last into later tests.
            Assert.Equal(p.GetMaxHealth(), p.GetHealth());
        }
        finally { SpellStatus.RemoveLocal(p, SpellStatus.H_Invisible); Remove(boar); }
    }

    [Fact]
    public void FaerieFire_MakesItsTargetTakeMoreDamage()
    {
        Caster(ClassId.Wizard, 3);
        Character target = Dummy("Greydwarf", new Vector3(0f, 0f, 6f));
        try
        {
            // These hits name no attacker, so only Faerie Fire changes the second one.
            target.Damage(CoreHost.Hit(10f));
            float plain = 1000f - target.GetHealth();
            SpellStatus.Apply(target, SpellStatus.H_FaerieFire, 10f);
            Assert.True(SpellStatus.Has(target, SpellStatus.H_FaerieFire));
            float before = target.GetHealth();
            target.Damage(CoreHost.Hit(10f));
            // The second hit deals the plain damage times FaerieFireIncoming.
            Assert.Equal(plain * SpellCfg.FaerieFireIncoming.Value, before - target.GetHealth(), 3);
        }
        finally { Remove(target); }
    }

    [Fact]
    public void ASpellSlow_StillSlowsARangerWithLandsStride()
    {
        // A level-8 Ranger is the subject named in the test.
        Caster(ClassId.Ranger, 8);
        Player p = CoreHost.Local;
        try
        {
            SpellStatus.Apply(p, SpellStatus.H_Slowed, 5f, 0, 40);
            float speed = 10f;
            p.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            // The base of 10 comes out as 6, so the ranger's level does not cancel the spell slow.
            Assert.Equal(6f, speed, 3);
        }
        finally { SpellStatus.RemoveLocal(p, SpellStatus.H_Slowed); }
    }
}
