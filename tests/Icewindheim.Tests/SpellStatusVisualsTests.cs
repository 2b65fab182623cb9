using System;
using System.IO;
using System.Linq;
using BepInEx;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

// Spell statuses and visuals: Mage Armor, Death Ward, the heal visuals' timing and colours, the focus staves and
// tw_focus.
public class SpellStatusVisualsTests
{
    private static readonly int MageArmorHash = "SE_TW_MageArmor".GetStableHashCode();
    private static readonly int DeathWardHash = "SE_TW_DeathWard".GetStableHashCode();

    /// <summary>Runs out the global, shared cantrip and spell cooldowns an earlier cast may have left.</summary>
    private static void Recover() => EngineLoop.Run(1.6f, CoreHost.Frame);

    /// <summary>Learns the spell, casts it through tw_cast once ready and runs past its cast time; the console's
    /// reply.</summary>
    private static string Cast(string spell, float seconds = 1.2f)
    {
        Recover();
        CoreHost.Run("tw_learn " + spell);
        string reply = CoreHost.Run("tw_cast " + spell);
        EngineLoop.Run(seconds, CoreHost.Frame);
        return reply;
    }

    /// <summary>Takes the status off the local player again, so no other test meets it; a player left downed gives
    /// up and respawns.</summary>
    private static void Clear(int hash)
    {
        Player p = CoreHost.Local;
        p.GetSEMan().RemoveStatusEffect(hash, true);
        if (Downed.IsDowned(p))
        {
            ZInput.Hold("Use");
            try { EngineLoop.Run(Downed.GiveUpHoldSeconds.Value + 0.3f, CoreHost.Frame); }
            finally { ZInput.Release("Use"); }
            p = CoreHost.Local;
        }
        p.Heal(p.GetMaxHealth(), false);
    }

    private static ItemDrop.ItemData Wear(Player p, string prefab)
    {
        ItemDrop.ItemData item = CoreHost.Item(prefab);
        p.GetInventory().AddItem(item);
        Assert.True(p.EquipItem(item));
        return item;
    }

    [Fact]
    public void MageArmor_RaisesArmourToTheProgressionMinimum_UnlessTheArmourIsHeavy()
    {
        CoreHost.NewCharacter(ClassId.Wizard, level: 5);
        Player p = CoreHost.Local;
        Assert.Equal(0f, p.GetBodyArmor());
        try
        {
            Assert.Equal("Casting Mage Armor.", Cast("mage_armor"));
            Assert.True(p.GetSEMan().HaveStatusEffect(MageArmorHash));

            // Level 5 is the third biome (anchor 33, cap 42), scaled from 60% at Blood Magic 0 to the full anchor at
            // 100, and +3% for 3rd-level spells (two levels above the first).
            float skill = p.GetSkillLevel(Skills.SkillType.BloodMagic);
            float minimum = 33f * (0.6f + 0.4f * skill / 100f) * 1.06f;
            Assert.Equal(minimum, p.GetBodyArmor(), 3);

            // Heavy armour nullifies it: only the iron itself counts, and the tooltip says why.
            ItemDrop.ItemData iron = Wear(p, "ArmorIronChest");
            Assert.Equal(iron.GetArmor(), p.GetBodyArmor(), 3);
            StatusEffect se = p.GetSEMan().GetStatusEffect(MageArmorHash);
            Assert.Contains("too heavy", se.GetTooltipString());

            // Off again, the floor is back.
            p.UnequipItem(iron);
            Assert.Equal(minimum, p.GetBodyArmor(), 3);
        }
        finally { Clear(MageArmorHash); }
    }

    [Fact]
    public void MageArmor_HangsTheConjuredHelmAtThePrefabsOwnScale_OnASmallerRace()
    {
        CoreHost.NewCharacter(ClassId.Wizard, RaceId.Halfling, level: 5);
        Player p = CoreHost.Local;
        try
        {
            Cast("mage_armor");
            Transform joint = p.GetComponent<VisEquipment>().m_helmet;
            Assert.NotEqual(1f, joint.lossyScale.x, 3);
            Transform helm = joint.Find("TW_MageArmorShell");
            Assert.NotNull(helm);
            Assert.Equal(ObjectDB.instance.GetItemPrefab("HelmetDrake").transform.Find("attach").localScale, helm.localScale);
        }
        finally { Clear(MageArmorHash); }
    }

    [Fact]
    public void MageArmor_RunsOnTheWorldClock_SoASleptNightUsesItUp()
    {
        CoreHost.NewCharacter(ClassId.Wizard);
        Player p = CoreHost.Local;
        try
        {
            Cast("mage_armor");
            StatusEffect se = p.GetSEMan().GetStatusEffect(MageArmorHash);
            Assert.NotNull(se);
            // Eight in-game hours of the world's day.
            Assert.Equal(8f / 24f * EnvMan.instance.m_dayLengthSec, se.m_ttl, 2);

            // The world clock nearly to the end: still there, with the few seconds left.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + se.m_ttl - 10f);
            EngineLoop.Step(CoreHost.Frame);
            Assert.True(p.GetSEMan().HaveStatusEffect(MageArmorHash));
            Assert.InRange(se.GetRemaningTime(), 8f, 11f);

            // A night's sleep carries the clock past it.
            Cast("mage_armor");
            Assert.True(p.GetSEMan().HaveStatusEffect(MageArmorHash));
            CoreHost.Run("sleep");
            EngineLoop.Step(CoreHost.Frame);
            Assert.False(p.GetSEMan().HaveStatusEffect(MageArmorHash));
            Assert.Equal(0f, p.GetBodyArmor());
        }
        finally { Clear(MageArmorHash); }
    }

    [Fact]
    public void DeathWard_LeavesOneHealthAfterALethalHit_AndIsUsedUp()
    {
        CoreHost.NewCharacter(ClassId.Cleric, level: 7);
        Player p = CoreHost.Local;
        try
        {
            Assert.Equal("Casting Death Ward.", Cast("death_ward"));
            Assert.True(p.GetSEMan().HaveStatusEffect(DeathWardHash));

            // A hit that is not lethal passes and leaves the ward.
            float health = p.GetHealth();
            p.Damage(CoreHost.Hit(10f));
            Assert.Equal(health - 10f, p.GetHealth(), 3);
            Assert.True(p.GetSEMan().HaveStatusEffect(DeathWardHash));

            // A lethal one leaves 1 health, and the ward is gone.
            p.Damage(CoreHost.Hit(p.GetMaxHealth() + 50f));
            EngineLoop.Step(CoreHost.Frame);
            Assert.Equal(1f, p.GetHealth(), 3);
            Assert.False(Downed.IsDowned(p));
            Assert.False(p.GetSEMan().HaveStatusEffect(DeathWardHash));
        }
        finally { Clear(DeathWardHash); }
    }

    /// <summary>Seconds from the call until the character's health first rises (frames run meanwhile).</summary>
    private static float UntilHealed(Character c, float limit = 3f)
    {
        float before = c.GetHealth();
        float t = 0f;
        while (t < limit && c.GetHealth() <= before)
        {
            EngineLoop.Step(CoreHost.Frame);
            t += CoreHost.Frame;
        }
        return t;
    }

    [Fact]
    public void CureWounds_OnAnAlly_LandsWhenTheGreenStreamArrives_AndOnSelfAtOnce()
    {
        CoreHost.NewCharacter(ClassId.Cleric);
        Player p = CoreHost.Local;
        Recover();
        float castTime = SpellData.Find("cure_wounds").CastTime * SpellCfg.CastTimeScale.Value;
        float stream = SpellCfg.HealStreamSeconds.Value;

        // Self: the heal lands as the cast time ends.
        p.Damage(CoreHost.Hit(20f));
        CoreHost.Run("tw_learn cure_wounds");
        Assert.Equal("Casting Cure Wounds.", CoreHost.Run("tw_cast cure_wounds"));
        Assert.InRange(UntilHealed(p), castTime - CoreHost.Frame, castTime + 2.1f * CoreHost.Frame);
        EngineLoop.Run(1.5f, CoreHost.Frame);

        // A tamed boar under the crosshair: the stream flies first, then the heal lands with the column.
        Character boar = CoreHost.Spawn("Boar");
        try
        {
            boar.SetTamed(true);
            // It stands still, so it stays under the crosshair.
            boar.GetComponent<BaseAI>().enabled = false;
            boar.Damage(CoreHost.Hit(5f));
            // Look at it, so it is under the crosshair.
            p.SetLookDir(boar.GetCenterPoint() - p.GetEyePoint());
            EngineLoop.Step(CoreHost.Frame);
            Assert.Equal("Casting Cure Wounds.", CoreHost.Run("tw_cast cure_wounds"));
            float landed = UntilHealed(boar);
            Assert.InRange(landed, castTime + stream - CoreHost.Frame, castTime + stream + 2.1f * CoreHost.Frame);

            ParticleSystem[] systems = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
            ParticleSystem head = systems.FirstOrDefault(s => s.name == "stream" && s.transform.parent.name == "tw_heal_stream");
            Assert.NotNull(head);
            Color core = head.main.startColor.colorMin;
            HealColor green = HealFxRules.Core("green");
            Assert.Equal(new Color(green.R, green.G, green.B, green.A), core);
            Assert.Contains(systems, s => s.name == "motes" && s.transform.parent.name == "column"
                && Vector3.Distance(s.transform.position, boar.transform.position) < 0.5f);
        }
        finally
        {
            p.SetLookDir(Vector3.forward);
            ZNetScene.instance.Destroy(boar.gameObject);
            EngineLoop.Run(2f, CoreHost.Frame);
        }
    }

    [Fact]
    public void HealRules_StyleColourAndTiming()
    {
        // Restorations are white-blue, every other heal green-gold; unknown styles are green.
        Assert.Equal("blue", HealFxRules.StyleFor("lesser_restoration"));
        Assert.Equal("green", HealFxRules.StyleFor("cure_wounds"));
        Assert.Equal(HealFxRules.Core("green").G, HealFxRules.Core("sparkly").G);
        Assert.True(HealFxRules.Core("blue").B > HealFxRules.Core("blue").G);
        Assert.True(HealFxRules.Core("green").G > HealFxRules.Core("green").B);
        // The veil and motes stay translucent; sparks are opaque.
        Assert.True(HealFxRules.Edge("green").A < 1f && HealFxRules.Spark("green").A == 1f);

        // Streams: none for a self-cast or Vanilla, else the configured time within 0.1..1.
        Assert.Equal(0f, HealFxRules.StreamSeconds(HealVisualsMode.Built, true, 0.3f));
        Assert.Equal(0f, HealFxRules.StreamSeconds(HealVisualsMode.Vanilla, false, 0.3f));
        Assert.Equal(1f, HealFxRules.StreamSeconds(HealVisualsMode.Both, false, 4f));
        // The mass-heal ring reaches an ally in proportion to the distance.
        Assert.Equal(0.175f, HealFxRules.RingArrival(0.35f, 5f, 10f), 4);
        Assert.Equal(0.35f, HealFxRules.RingArrival(0.35f, 20f, 10f), 4);
        // A number in ImpactDelays wins; Vanilla keeps the old timing; Built waits for the arrival, uncapped.
        Assert.Equal(0.9f, HealFxRules.ResolveDelay(false, 0.9f, HealVisualsMode.Built, false, 0.3f, () => 2f));
        Assert.Equal(2f, HealFxRules.ResolveDelay(true, 0.9f, HealVisualsMode.Vanilla, false, 0.3f, () => 2f));
        Assert.Equal(0.3f, HealFxRules.ResolveDelay(true, 0.9f, HealVisualsMode.Both, false, 0.3f, () => 2f));
        Assert.Equal(0f, HealFxRules.ResolveDelay(true, 0.9f, HealVisualsMode.Built, true, 0.3f, () => 2f));
        Assert.Equal(HealVisualsMode.Built, HealFxRules.ParseMode("nonsense"));
        Assert.Equal(HealVisualsMode.Vanilla, HealFxRules.ParseMode("vanilla"));
    }

    [Fact]
    public void FocusRule_AWizardNeedsAStaffForAttacks_AndTheStaffCapsTheSpellLevel()
    {
        CoreHost.NewCharacter(ClassId.Wizard, level: 5);
        Player p = CoreHost.Local;
        CoreHost.Run("tw_learn fire_bolt");
        CoreHost.Run("tw_learn fireball");
        Recover();
        Assert.Equal("You need a focus in hand to cast Fire Bolt.", CoreHost.Run("tw_cast fire_bolt"));

        Wear(p, "TW_StaffWood");
        Assert.Equal("Casting Fire Bolt.", CoreHost.Run("tw_cast fire_bolt"));
        EngineLoop.Run(2f, CoreHost.Frame);
        // The Wood Staff channels up to character level 2, so no 3rd-level spells.
        Assert.Equal("Your Wood Staff can't channel 3rd-level spells. Craft a Barkwood Staff.",
            CoreHost.Run("tw_cast fireball"));
    }

    [Fact]
    public void HolySymbol_AClericChannelsThroughAListedShield_AWizardCannot()
    {
        CoreHost.NewCharacter(ClassId.Wizard);
        Wear(CoreHost.Local, "ShieldWood");
        CoreHost.Run("tw_learn fire_bolt");
        Recover();
        Assert.Equal("You need a focus in hand to cast Fire Bolt.", CoreHost.Run("tw_cast fire_bolt"));

        CoreHost.NewCharacter(ClassId.Cleric);
        Wear(CoreHost.Local, "ShieldWood");
        Assert.Equal("Casting Sacred Flame.", Cast("sacred_flame"));
    }

    [Fact]
    public void StaffSecondaryAttack_IsAClubSwing()
    {
        CoreHost.NewCharacter(ClassId.Wizard);
        Player p = CoreHost.Local;
        Wear(p, "TW_StaffWood");
        Character boar = CoreHost.Spawn("Boar");
        try
        {
            boar.transform.position = p.transform.position + p.transform.forward * 1.5f;
            float health = boar.GetHealth();
            Skills.Skill clubs = p.GetSkills().GetSkill(Skills.SkillType.Clubs);
            float trained = clubs.m_accumulator + clubs.m_level;
            Assert.True(p.StartAttack(null, true));
            EngineLoop.Run(1f, CoreHost.Frame);
            Assert.True(boar.GetHealth() < health);
            Assert.True(clubs.m_accumulator + clubs.m_level > trained);
        }
        finally
        {
            ZNetScene.instance.Destroy(boar.gameObject);
        }
    }

    /// <summary>The skill-0 damage tw_power reports for the spell with what the player holds.</summary>
    private static int PowerAtSkillZero(string spell)
    {
        string reply = CoreHost.Run("tw_power " + spell);
        string row = reply.Split('\n').First(l => l.Contains("skill   0:"));
        return int.Parse(row.Split(':')[1].Trim().Split(' ')[0]);
    }

    [Fact]
    public void StaffQuality_MakesSpellsHitHarder_AndTheStaffCapsTheLevelTheyScaleWith()
    {
        CoreHost.NewCharacter(ClassId.Wizard, level: 9);
        Player p = CoreHost.Local;
        ItemDrop.ItemData silver = Wear(p, "TW_StaffSilver");
        float atLevel9 = PowerAtSkillZero("magic_missile");
        // Quality 3: +10% per quality above one.
        silver.m_quality = 3;
        Assert.InRange(PowerAtSkillZero("magic_missile"), atLevel9 * 1.2f - 1f, atLevel9 * 1.2f + 1f);

        // A Wood Staff channels like character level 2.
        p.UnequipItem(silver);
        Wear(p, "TW_StaffWood");
        float capped = PowerAtSkillZero("magic_missile");
        Assert.True(capped < atLevel9);
        Assert.Equal(PowerAtSkillZero("magic_missile 2"), capped);
    }

    [Fact]
    public void FocusStaves_AreRegisteredWithRecipes_AndUpgradesCostAFlatHalfAtTheFirstStationLevel()
    {
        CoreHost.Ensure();
        string[] tiers = { "Wood", "Finewood", "Barkwood", "Silver", "Blackmetal", "Yggdrasil", "Ashwood" };
        foreach (string tier in tiers)
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("TW_Staff" + tier));

        ItemDrop.ItemData wood = CoreHost.Item("TW_StaffWood");
        Assert.Equal(ItemDrop.ItemData.ItemType.TwoHandedWeapon, wood.m_shared.m_itemType);
        Assert.Equal(8f, wood.m_shared.m_blockPower);
        Assert.Equal(4, wood.m_shared.m_maxQuality);

        Recipe recipe = ObjectDB.instance.GetRecipe(wood);
        Assert.NotNull(recipe);
        Piece.Requirement woodReq = recipe.m_resources.First(r => r.m_resItem.name == "Wood");
        Assert.Equal(10, woodReq.GetAmount(1));
        Assert.Equal(5, woodReq.GetAmount(2));
        Assert.Equal(5, woodReq.GetAmount(4));
        Assert.Equal(1, recipe.GetRequiredStationLevel(1));
        Assert.Equal(1, recipe.GetRequiredStationLevel(4));
    }

    [Fact]
    public void TwFocusFit_SavesTheTiersFitToTheConfig_AndRefitsTheDroppedStaff()
    {
        CoreHost.Ensure();
        SpellFocus.TierConfig wood = SpellFocus.Tiers.First(t => t.Prefab == "TW_StaffWood");
        Vector3 offset = wood.FitOffset.Value, rotation = wood.FitRotation.Value;
        float scale = wood.FitScale.Value;
        Player p = CoreHost.Local;
        GameObject drop = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("TW_StaffWood"),
            p.transform.position + p.transform.forward * 2f, Quaternion.identity);
        try
        {
            EngineLoop.Step(CoreHost.Frame);
            Transform model = drop.transform.Find("tw_staff_drop/tw_staff_model");
            Assert.NotNull(model);
            Vector3 before = model.position;

            string reply = CoreHost.Run("tw_focus fit wood 0.25 0 0 0 0 0 1.5");
            Assert.StartsWith("Wood Staff: offset (0.25, 0, 0) m", reply);
            string cfg = File.ReadAllText(TWConfig.File.ConfigFilePath);
            string section = cfg.Substring(cfg.IndexOf("[Focus.Wood]", StringComparison.Ordinal));
            Assert.Contains("FitOffset = {\"x\":0.25,\"y\":0,\"z\":0}", section);
            Assert.Contains("FitScale = 1.5", section);

            EngineLoop.Step(CoreHost.Frame);
            Assert.NotEqual(before, model.position);

            // Bad arguments change nothing and give the usage.
            Assert.StartsWith("usage: tw_focus fit", CoreHost.Run("tw_focus fit wood 1 2"));
            Assert.StartsWith("usage: tw_focus fit", CoreHost.Run("tw_focus fit wood 0 0 0 0 0 0 -1"));
            Assert.StartsWith("Unknown staff 'Birch'", CoreHost.Run("tw_focus fit Birch 0 0 0 0 0 0"));
            Assert.StartsWith("usage: tw_focus exportref | fit", CoreHost.Run("tw_focus polish"));
            Assert.Equal(1.5f, wood.FitScale.Value);
        }
        finally
        {
            UnityEngine.Object.Destroy(drop);
            wood.FitOffset.Value = offset;
            wood.FitRotation.Value = rotation;
            wood.FitScale.Value = scale;
            TWConfig.File.Save();
        }
    }

    [Fact]
    public void TwFocusExportref_WritesTheStaffReference()
    {
        CoreHost.Ensure();
        string path = Path.Combine(Paths.BepInExRootPath, "FennoTia-dump", "staff_ref.txt");
        if (File.Exists(path)) File.Delete(path);
        Assert.Equal("Staff bounds and attachment reference written to " + path, CoreHost.Run("tw_focus exportref"));
        string[] lines = File.ReadAllLines(path);
        Assert.StartsWith("# Staff reference", lines[0]);
        Assert.Contains("source_prefab = StaffShield", lines);
        Assert.Contains(lines, l => l.StartsWith("hand_bone = "));
        Assert.Contains(lines, l => l.StartsWith("combined.bounds_min_max_in_attach = "));
    }
}
