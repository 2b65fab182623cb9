using System.IO;
using BepInEx;
using FennoTia.Core;
using Icewindheim.Example;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

// The Core jobs not covered by CoreCharacterTests/CoreGameTests: weapon damage and skill XP by ability and class,
// the equipment guide, Downed between two players, and the Faith skill.
public class CoreJobTests
{
    // Human +1 to each: STR 16 (+3) DEX 9 (-1), and the reverse.
    private static readonly int[] Strong = { 15, 8, 10, 10 };
    private static readonly int[] Nimble = { 8, 15, 10, 10 };

    /// <summary>Health a fresh boar loses to a 10-point hit of the skill by the local Paladin with these scores (a class
    /// without critical hits at level 1).</summary>
    private static float Dealt(int[] stats, Skills.SkillType skill)
    {
        CoreHost.NewCharacter(ClassId.Paladin, RaceId.Human, 1, stats);
        Character boar = CoreHost.Spawn("Boar");
        HitData hit = CoreHost.Hit(10f, CoreHost.Local);
        hit.m_skill = skill;
        float before = boar.GetHealth();
        boar.Damage(hit);
        float dealt = before - boar.GetHealth();
        ZNetScene.instance.Destroy(boar.gameObject);
        return dealt;
    }

    [Fact]
    public void WeaponDamage_GrowsWithStrengthForMelee_AndDexterityForRanged()
    {
        CoreHost.Ensure();
        float str = CoreConfig.StrMeleeDamagePerMod.Value, dex = CoreConfig.DexRangedDamagePerMod.Value;
        Assert.True(str > 0f && dex > 0f);
        Assert.Equal((1f + 3f * str) / (1f - str), Dealt(Strong, Skills.SkillType.Swords) / Dealt(Nimble, Skills.SkillType.Swords), 3);
        Assert.Equal((1f - dex) / (1f + 3f * dex), Dealt(Strong, Skills.SkillType.Bows) / Dealt(Nimble, Skills.SkillType.Bows), 3);

        // A bow's arrow flies and hits (once the boars above are gone from its path).
        EngineLoop.Step(CoreHost.Frame);
        Player p = CoreHost.Local;
        ItemDrop.ItemData bow = CoreHost.Item("Bow");
        p.GetInventory().AddItem(bow);
        p.EquipItem(bow);
        Character boar = CoreHost.Spawn("Boar");
        boar.SetMaxHealth(1000f);
        boar.SetHealth(1000f);
        p.SetLookDir(boar.GetCenterPoint() - p.GetEyePoint());
        p.StartAttack(null, false);
        EngineLoop.Run(0.5f, CoreHost.Frame);
        Assert.True(boar.GetHealth() < 1000f);
        ZNetScene.instance.Destroy(boar.gameObject);
    }

    private static float Gain(Player p, Skills.SkillType skill)
    {
        Skills.Skill s = p.GetSkills().GetSkill(skill);
        float before = s.m_accumulator;
        p.RaiseSkill(skill, 0.01f);
        return s.m_accumulator - before;
    }

    [Fact]
    public void SkillXp_IsFasterForClassCoreSkills_AndSlowerForNonProficientWeapons()
    {
        CoreHost.NewCharacter(ClassId.Wizard);
        Player p = CoreHost.Local;
        // Run is neither a Wizard core skill nor a weapon: the plain rate. All three have the same increase step.
        float plain = Gain(p, Skills.SkillType.Run);
        Assert.Equal(CoreConfig.ClassCoreXpMultiplier.Value, Gain(p, Skills.SkillType.ElementalMagic) / plain, 3);
        Assert.Equal(CoreConfig.NonProfWeaponSkillGain.Value, Gain(p, Skills.SkillType.Swords) / plain, 3);
    }

    [Fact]
    public void TwEquipment_WritesTheGuide_WithTheArmourTable()
    {
        CoreHost.Ensure();
        string path = Path.Combine(Paths.BepInExRootPath, "Icewindheim-equipment.md");
        File.Delete(path);
        Assert.StartsWith("Equipment guide written: " + path, CoreHost.Run("tw_equipment"));
        string[] lines = File.ReadAllLines(path);
        Assert.Contains("## Armor and shields", lines);
        string iron = System.Array.Find(lines, l => l.Contains("| `ArmorIronChest` |"));
        Assert.NotNull(iron);
        Assert.Contains("| Heavy | Metal |", iron);
        Assert.Contains("Fighter", iron);
        Assert.DoesNotContain("Wizard", iron);
    }

    private static Player KnockDown()
    {
        CoreHost.NewCharacter(ClassId.Fighter);
        Player p = CoreHost.Local;
        p.Damage(CoreHost.Hit(p.GetMaxHealth() + 50f));
        EngineLoop.Step(CoreHost.Frame);
        Assert.True(Downed.IsDowned(p));
        return p;
    }

    [Fact]
    public void Downed_ShowsDownedToAnAlly_WhoRevivesThemByHoldingUse()
    {
        Player p = KnockDown();
        // A second player joins, stands by the downed one and looks at them; the host goes on playing Tester.
        Host.Execute("/join Ally");
        ZNetPeer peer = ZNet.instance.m_peers.Find(x => x.m_playerName == "Ally");
        Player ally = peer.m_player;
        try
        {
            ally.transform.position = p.transform.position + new Vector3(1.5f, 0f, 0f);
            CoreHost.LookAt("Ally", ally, p.GetCenterPoint());
            string hover = null;
            ZNet.instance.RunAs(peer, () => hover = p.GetHoverText());
            Assert.Contains("Downed", hover);

            // The ally's client holds Use, a key press each frame.
            float hold = Downed.HoldSeconds.Value;
            for (float t = 0f; t < hold + 0.5f; t += CoreHost.Frame)
            {
                Host.Execute("/as Ally /key Use");
                if (t < hold * 0.5f) Assert.True(Downed.IsDowned(p));
            }
            Assert.False(Downed.IsDowned(p));
            Assert.False(p.IsDead());
            Assert.Equal(p.GetMaxHealth() * Downed.ReviveHealth.Value, p.GetHealth(), 2);
            Assert.Equal("Revived!", MessageHud.instance.m_lastCenterMessage);
        }
        finally
        {
            ZNetScene.instance.Destroy(ally.gameObject);
            ZNet.instance.m_peers.Remove(peer);
            EngineLoop.Step(CoreHost.Frame);
        }
    }

    [Fact]
    public void Downed_ZeroesMovement_AndHoldingUseGivesUpIntoDeath()
    {
        Player p = KnockDown();
        p.SetControls(Vector3.forward, true, true, false, false, false, false, false, false, true, false, false);
        Assert.Equal(Vector3.zero, p.m_moveDir);
        Assert.False(p.InAttack());

        ZInput.Hold("Use");
        try { EngineLoop.Run(Downed.GiveUpHoldSeconds.Value + 0.3f, CoreHost.Frame); }
        finally { ZInput.Release("Use"); }
        // Well inside the bleed-out, the player died.
        Assert.True(Downed.Seconds.Value > 5f);
        Assert.True(p == null);
    }

    [Fact]
    public void FaithSkill_IsRegisteredWithTheGame_AndTrainingRaisesIt()
    {
        CoreHost.NewCharacter(ClassId.Cleric);
        Player p = CoreHost.Local;
        Assert.Equal("Faith", Skills.GetSkillName(Faith.Skill));
        float level = p.GetSkillLevel(Faith.Skill);
        p.RaiseSkill(Faith.Skill, 100f);
        Assert.Equal(level + 1f, p.GetSkillLevel(Faith.Skill));
    }
}
