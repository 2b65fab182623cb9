/*
 * Drives the class features and race traits end to end through the engine loop: a test makes a
 * character with CoreHost, taps keys through ZInput, advances frames with EngineLoop and reads the
 * results from the centre toast, the status effects, the per-feature use counts and the player's
 * ZDO. Every test shares the one local player, the spawned scene and the global config entries, so
 * a test that changes a config value, spawns a creature or leaves a status effect or a shape puts
 * it back in a finally block. The damage helpers measure against a fresh target at full health, so
 * calm and boosted hits can be compared as ratios.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Rules;
using Icewindheim.Example;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

// The class features and race traits (issue 8, jobs 23-26): the tiles on their keys (Z, V, B), the passives through
// real hits, wild shape, the race looks, the feature descriptions and the level cap migration.
public class FeatureTests
{
    /// <summary>Taps a key; the features runner reads it in the next frame. Then the tile's anti-double-press lock
    /// runs out.</summary>
    private static void Press(string key)
    {
        // Clearing the toast first means an assertion cannot pass on a message left from an
        // earlier press.
        MessageHud.instance.m_lastCenterMessage = "";
        ZInput.Press(key);
        // Half a second covers both the next-frame read and the tile's lock, so back-to-back
        // presses each count.
        EngineLoop.Run(0.5f, CoreHost.Frame);
    }

    private static string Toast => MessageHud.instance.m_lastCenterMessage;

    /// <summary>Health a fresh boar loses to a sword hit of the local player.</summary>
    private static float Dealt(float slash)
    {
        // A new boar per call keeps earlier hits and its health from skewing the next measurement.
        Character boar = CoreHost.Spawn("Boar");
        HitData hit = CoreHost.Hit(slash, CoreHost.Local);
        // Tagging the hit with the sword skill makes it a melee hit whose rage bonus scales with
        // the player's sword skill.
        hit.m_skill = Skills.SkillType.Swords;
        float before = boar.GetHealth();
        boar.Damage(hit);
        float dealt = before - boar.GetHealth();
        ZNetScene.instance.Destroy(boar.gameObject);
        return dealt;
    }

    /// <summary>Health the local player, at full health, loses to a slash hit; full health again after.</summary>
    private static float Taken(float slash)
    {
        Player p = CoreHost.Local;
        // Starting from full health gives every call the same baseline; the reset after leaves the
        // player full for the next step.
        p.SetHealth(p.GetMaxHealth());
        float before = p.GetHealth();
        p.Damage(CoreHost.Hit(slash));
        float taken = before - p.GetHealth();
        p.SetHealth(p.GetMaxHealth());
        return taken;
    }

    [Fact]
    public void RageKey_SpendsOneRagePerPress_RefusesWithAToastWhenNoneLeft_AndSleepingRestoresThem()
    {
        CoreHost.NewCharacter(ClassId.Barbarian);
        Player p = CoreHost.Local;
        float seconds = FeatureCfg.RageSeconds.Value;
        // A one-second rage lets the one-second runs below end it without waiting out the real
        // length.
        FeatureCfg.RageSeconds.Value = 1f;
        try
        {
            // Level 1: two rages per long rest.
            Press("Z");
            Assert.True(FeatureStatus.Has(p, FeatureStatus.H_Rage));
            Assert.Equal("Rage!", Toast);
            Assert.Equal(1, CharacterApi.FeatureUsesLeft("rage", 2));
            Press("Z");
            // A press while raging is refused, and the count stays at 1, so the refusal spends no
            // use.
            Assert.Equal("You are already raging.", Toast);
            Assert.Equal(1, CharacterApi.FeatureUsesLeft("rage", 2));

            // Only after the rage runs out can the second use be spent.
            EngineLoop.Run(1f, CoreHost.Frame);
            Assert.False(FeatureStatus.Has(p, FeatureStatus.H_Rage));
            Press("Z");
            Assert.Equal(0, CharacterApi.FeatureUsesLeft("rage", 2));
            EngineLoop.Run(1f, CoreHost.Frame);
            Press("Z");
            Assert.Equal("Rage is used up until you take a long rest.", Toast);
            Assert.False(FeatureStatus.Has(p, FeatureStatus.H_Rage));

            // The sleep command counts as the long rest that refills both uses.
            CoreHost.Run("sleep");
            Assert.Equal(2, CharacterApi.FeatureUsesLeft("rage", 2));
            Press("Z");
            Assert.True(FeatureStatus.Has(p, FeatureStatus.H_Rage));
        }
        finally
        {
            FeatureCfg.RageSeconds.Value = seconds;
            // Removing the status keeps a leftover rage out of the tests that follow.
            p.GetSEMan().RemoveStatusEffect(FeatureStatus.H_Rage, true);
        }
    }

    [Fact]
    public void Rage_RaisesMeleeDamageDealt_AndHalvesPhysicalDamageTaken()
    {
        CoreHost.NewCharacter(ClassId.Barbarian);
        Player p = CoreHost.Local;
        // The calm values are taken before the press so the raging hits can be divided by them.
        float calmDealt = Dealt(4f), calmTaken = Taken(10f);
        Press("Z");
        try
        {
            Assert.True(FeatureStatus.Has(p, FeatureStatus.H_Rage));
            float skill = Mathf.Clamp01(p.GetSkillLevel(Skills.SkillType.Swords) / 100f);
            // Sword skill over 100, clamped to [0, 1], picks a point between the min and max
            // bonus; at skill 0 the bonus is RageBonusMin, so a 4 damage hit becomes 4 × (1 +
            // RageBonusMin).
            float bonus = Mathf.Lerp(FeatureCfg.RageBonusMin.Value, FeatureCfg.RageBonusMax.Value, skill);
            Assert.True(bonus > 0f);
            Assert.Equal(1f + bonus, Dealt(4f) / calmDealt, 3);
            // The physical hit taken while raging is expected to be the calm hit times
            // RageIncoming.
            Assert.Equal(FeatureCfg.RageIncoming.Value, Taken(10f) / calmTaken, 3);
        }
        finally { p.GetSEMan().RemoveStatusEffect(FeatureStatus.H_Rage, true); }
    }

    [Fact]
    public void StoneEndurance_TakesDamageOffOneBigHitPerShortRest_AndTheRacialKeyTellsTheUsesLeft()
    {
        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Goliath);
        Player p = CoreHost.Local;
        // Half of max health counts as a big hit; the first one must come in more than 1 point
        // short of full.
        float big = p.GetMaxHealth() * 0.5f;
        Assert.True(Taken(big) < big - 1f);
        // The one use per rest is spent: the next big hit lands in full.
        Assert.Equal(big, Taken(big), 2);
        Press("B");
        Assert.Contains("works by itself", Toast);
        Assert.Contains("(0/1 ready)", Toast);

        float restSeconds = CoreConfig.ShortRestSeconds.Value;
        // A five-second rest, crossed by 5.5 s of sitting, makes the sit count as a short rest
        // without the real wait.
        CoreConfig.ShortRestSeconds.Value = 5f;
        try
        {
            p.StartEmote("sit", false);
            EngineLoop.Run(5.5f, CoreHost.Frame);
        }
        finally
        {
            p.StopEmote();
            CoreConfig.ShortRestSeconds.Value = restSeconds;
        }
        Press("B");
        Assert.Contains("(1/1 ready)", Toast);
        Assert.True(Taken(big) < big - 1f);
    }

    [Fact]
    public void FamiliarKey_SummonsTheHound_AndAShortRestBringsItsUseBack()
    {
        CoreHost.NewCharacter(ClassId.Warlock);
        Player p = CoreHost.Local;
        Press("Z");
        Assert.Equal("Your familiar answers the pact.", Toast);
        Assert.Equal(0, CharacterApi.FeatureUsesLeft("pact_familiar", 1));
        float restSeconds = CoreConfig.ShortRestSeconds.Value;
        CoreConfig.ShortRestSeconds.Value = 5f;
        try
        {
            p.StartEmote("sit", false);
            EngineLoop.Run(5.5f, CoreHost.Frame);
        }
        finally
        {
            p.StopEmote();
            CoreConfig.ShortRestSeconds.Value = restSeconds;
            // The list is copied with ToArray before anything is destroyed, and only the familiar
            // prefab is removed, so no summoned hound outlives the test.
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (Utils.GetPrefabName(c.gameObject) == Familiar.Prefab) ZNetScene.instance.Destroy(c.gameObject);
        }
        Assert.Equal(1, CharacterApi.FeatureUsesLeft("pact_familiar", 1));
    }

    [Fact]
    public void BreathKey_HurtsAnEnemyInTheCone_OncePerShortRest_AndCostsNothingWithoutATarget()
    {
        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Dragonborn);
        Player p = CoreHost.Local;
        // The camera follows the look in the frame after.
        p.SetLookDir(Vector3.up);
        EngineLoop.Step(CoreHost.Frame);
        Press("B");
        Assert.Equal("No enemy in the breath cone.", Toast);
        // The cone was empty, so the use is still there: a breath with no target costs nothing.
        Assert.Equal(1, CharacterApi.FeatureUsesLeft("breath_weapon", 1));

        // A deer: an enemy that does not fight back, with health for all the waves.
        Character deer = CoreHost.Spawn("Deer", 3);
        // It stands still, so it stays in the cone.
        deer.GetComponent<BaseAI>().enabled = false;
        try
        {
            p.SetLookDir(deer.GetCenterPoint() - p.GetEyePoint());
            EngineLoop.Step(CoreHost.Frame);
            float health = deer.GetHealth();
            Press("B");
            Assert.Equal("Breath Weapon (1 target)", Toast);
            Assert.Equal(0, CharacterApi.FeatureUsesLeft("breath_weapon", 1));
            // Running the breath length plus half a second lets every wave land before the health
            // check.
            EngineLoop.Run(FeatureCfg.BreathSeconds.Value + 0.5f, CoreHost.Frame);
            // The null check guards against the deer having been destroyed by the waves.
            Assert.True(deer != null && deer.GetHealth() < health);
            Press("B");
            Assert.Equal("Breath Weapon is used up until you take a short rest.", Toast);
        }
        finally { ZNetScene.instance.Destroy(deer.gameObject); }
    }

    [Fact]
    public void WildShape_LearnsASeenDeer_TransformsFromThePicker_AbsorbsHits_AndTheKeyRevertsIt()
    {
        CharacterRecord r = CoreHost.NewCharacter(ClassId.Druid, level: 2);
        Player p = CoreHost.Local;
        Character deer = CoreHost.Spawn("Deer");
        // It stands still, so it stays in view.
        deer.GetComponent<BaseAI>().enabled = false;
        try
        {
            p.SetLookDir(deer.transform.position - p.transform.position);
            // About a second of looking at the deer records it in the comma-separated seen list
            // under SeenKey.
            EngineLoop.Run(1.2f, CoreHost.Frame);
            Assert.Contains("deer", r.Choices[WildShape.SeenKey].Split(','));
            Assert.Equal("Wild Shape discovered: Deer", Toast);

            Press("V");
            // Click returns false when no picker entry carries that exact label.
            Assert.True(Host.Click("Deer · level 2"));
            ZDO zdo = p.m_nview.GetZDO();
            // The form id in the ZDO is the shape's live state; an empty string there means the
            // druid is back in its own body.
            Assert.Equal("deer", zdo.GetString(WildShape.FormKey));
            Assert.Equal(1, CharacterApi.FeatureUsesLeft("wild_shape", 2));
            // The beast's own health takes the hit.
            float health = p.GetHealth();
            p.Damage(CoreHost.Hit(5f));
            Assert.Equal(health, p.GetHealth());

            Press("V");
            Assert.Equal("", zdo.GetString(WildShape.FormKey));

            // The second use: a hit beyond the beast's health ends the shape, and the rest reaches the druid.
            Press("V");
            // A form the druid has not seen is listed but cannot be picked.
            Assert.False(Host.Click("Wolf · level 7 · not yet seen"));
            Assert.True(Host.Click("Deer · level 2"));
            Assert.Equal(0, CharacterApi.FeatureUsesLeft("wild_shape", 2));
            // The beast's hide: body armour 8 + 2 per level, whatever is worn.
            float armor = p.GetBodyArmor();
            // At level 2 the hide gives 8 + 2 × 2 = 12.
            Assert.Equal(12f, armor);
            // The hit is sized as the beast's pool plus the armour plus 5, and the druid is
            // expected to lose exactly those 5 once the shape breaks.
            p.Damage(CoreHost.Hit(WildShape.Local.MaxHp + armor + 5f));
            Assert.Equal("", zdo.GetString(WildShape.FormKey));
            Assert.Equal(health - 5f, p.GetHealth(), 3);
        }
        finally
        {
            WildShape.Local?.Revert();
            ZNetScene.instance.Destroy(deer.gameObject);
            // Revert before healing, so the health reset lands on the druid and not on a beast
            // pool.
            p.SetHealth(p.GetMaxHealth());
        }
    }

    [Fact]
    public void WildShape_ANewFormDropsTheSwimmingAndFlightOfTheFormBefore()
    {
        Player p = CoreHost.Local;
        float swim = p.m_swimSpeed;
        try
        {
            // A level 4 druid who has seen all three forms may take each of them.
            CoreHost.NewCharacter(ClassId.Druid, level: 4).Choices[WildShape.SeenKey] = "neck,gull,deer";
            Assert.True(WildShape.Local.TransformInto(WildShape.Find("neck"), out _));
            Assert.True(p.m_swimSpeed > swim);
            Assert.True(WildShape.Local.TransformInto(WildShape.Find("gull"), out _));
            // Turning from a swimming form into the gull puts the swim speed back to the player's
            // own.
            Assert.Equal(swim, p.m_swimSpeed);
            WildShape.Local.FlightControls(true);
            Assert.True(p.m_flying);

            // A fresh character record between forms, while still flying, checks that taking the
            // deer form ends the flight.
            CoreHost.NewCharacter(ClassId.Druid, level: 4).Choices[WildShape.SeenKey] = "neck,gull,deer";
            Assert.True(WildShape.Local.TransformInto(WildShape.Find("deer"), out _));
            Assert.False(p.m_flying);
        }
        finally { WildShape.Local?.Revert(); }
    }

    [Fact]
    public void RaceLooks_ScaleTheBody_TintTheSkin_AndGiveTheDragonbornAHeadThatHidesTheHelmet()
    {
        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Human);
        Player p = CoreHost.Local;
        Transform visual = p.GetVisual().transform;
        float human = visual.localScale.y;
        // A white skin is set so a tinting race would show as a change and a non-tinting one would
        // leave it as is.
        p.SetSkinColor(Vector3.one);

        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Dwarf);
        EngineLoop.Step(CoreHost.Frame);
        // The dwarf body is 0.85 of the human height, and its skin stays white.
        Assert.Equal(human * 0.85f, visual.localScale.y, 4);
        Assert.Equal(Vector3.one, p.m_skinColor);

        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Dragonborn);
        EngineLoop.Step(CoreHost.Frame);
        Assert.Equal(human, visual.localScale.y, 4);
        // The middle of the nine scale colours: Copper.
        Assert.Equal(new Vector3(0.72f, 0.38f, 0.22f), p.m_skinColor);
        Transform sockets = p.GetComponent<VisEquipment>().m_helmet.parent;
        Assert.NotNull(sockets.Find(RaceLooksDriver.AnchorName));
        ItemDrop.ItemData helmet = CoreHost.Item("HelmetBronze");
        p.GetInventory().AddItem(helmet);
        Assert.True(p.EquipItem(helmet));
        EngineLoop.Step(CoreHost.Frame);
        GameObject worn = p.GetComponent<VisEquipment>().m_helmetItemInstance;
        Assert.NotNull(worn);
        // Every renderer of the worn helmet, inactive ones included, must be switched off under
        // the race head.
        Assert.All(worn.GetComponentsInChildren<Renderer>(true), rd => Assert.True(rd.forceRenderingOff));

        // Back to a human: no race head, the helmet shows again.
        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Human);
        EngineLoop.Step(CoreHost.Frame);
        Assert.Null(sockets.Find(RaceLooksDriver.AnchorName));
        Assert.Equal(human, visual.localScale.y, 4);
    }

    private static int Glows() =>
        Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Count(l => l.gameObject.name == "TWF_OreGlow");

    [Fact]
    public void OreGlow_MarksCopperNearADwarf_AndNotNearAHuman()
    {
        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Dwarf);
        Player p = CoreHost.Local;
        // A copper deposit above ground, five metres ahead.
        GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
        rock.name = "rock4_copper";
        // Five metres ahead and one up keeps the rock above ground and in front of the player.
        rock.transform.position = p.transform.position + p.transform.forward * 5f + Vector3.up;
        rock.AddComponent<MineRock5>();
        rock.AddComponent<ZNetView>();
        try
        {
            // One frame is enough for the dwarf's glow to appear and, after the switch to human,
            // to go.
            EngineLoop.Step(CoreHost.Frame);
            Assert.Equal(1, Glows());
            CoreHost.NewCharacter(ClassId.Fighter, RaceId.Human);
            EngineLoop.Step(CoreHost.Frame);
            Assert.Equal(0, Glows());
        }
        finally { ZNetScene.instance.Destroy(rock); }
    }

    [Fact]
    public void Describe_NamesEveryClassFeatureAndRaceTrait_WithoutDice_AndEveryTileHasAHolderAndItsOwnKey()
    {
        CoreHost.Ensure();
        // Every feature id over all levels, with the ability score increase left out, plus every
        // race trait, without repeats.
        var ids = ClassData.Defs.Values.SelectMany(d => d.FeaturesByLevel.Values.SelectMany(f => f))
            .Where(id => id != "asi").Concat(RaceData.Defs.Values.SelectMany(r => r.TraitIds)).Distinct().ToList();
        // Matches dice notation such as 2d6 as a whole word, which a description must not contain.
        var dice = new Regex(@"\b\d+d\d+\b");
        foreach (string id in ids)
        {
            FeatureInfo info = FeatureRegistry.Describe(id);
            Assert.True(info != null, "no description: " + id);
            Assert.False(string.IsNullOrWhiteSpace(info.Name), "no name: " + id);
            Assert.False(string.IsNullOrWhiteSpace(info.Description), "empty description: " + id);
            Assert.False(dice.IsMatch(info.Description), "dice text: " + id);
        }
        Assert.Null(FeatureRegistry.Describe("no_such_feature"));

        // Every class and race at level 20: at most one tile per key, and every tile is held by someone.
        var held = new System.Collections.Generic.HashSet<string>();
        // Every class and race pair at level 20 brings the largest tile set each can hold.
        foreach (ClassId cls in ClassData.Defs.Keys)
        foreach (RaceId race in RaceData.Defs.Keys)
        {
            var rec = new CharacterRecord { Class = cls, Race = race, Level = 20, Confirmed = true };
            var tiles = FeatureRegistry.ActiveFor(rec).ToList();
            foreach (var g in tiles.GroupBy(t => t.Key))
                Assert.True(g.Count() == 1, cls + "/" + race + " has " + g.Count() + " tiles on " + g.Key);
            foreach (var t in tiles) held.Add(t.Id);
        }
        // The registry's 13 tiles.
        Assert.Equal(13, held.Count);
    }

    [Fact]
    public void LevelCapMigration_AFreshConfigEndsWithMaxLevelNine()
    {
        CoreHost.Ensure();
        string text = File.ReadAllText(TWConfig.File.ConfigFilePath);
        // Multiline anchors with an optional carriage return accept either line ending in the
        // config file.
        Assert.Matches(@"(?m)^MaxLevel = 9\r?$", text);
        // The revision must be a positive whole number with no leading zero.
        Assert.Matches(@"(?m)^ConfigRevision = [1-9]\d*\r?$", text);
        Assert.Equal(9, RulesParams.MaxLevel);
        // Three bosses beaten now reach level 9 (the old cap of 6 stopped there).
        Assert.Equal(9, DndMath.LevelCap(3));
    }
}
