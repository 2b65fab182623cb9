/*
 * Runs gameplay rules in the hosted game: the order and fault handling of incoming-damage
 * handlers, going down at zero health, spell points paid and refilled, short rests, armour grading
 * and proficiency, and ability-score effects on carry weight, health and stamina. Shared settings
 * are saved and restored around each change. Time passes only through EngineLoop steps or runs, so
 * each check comes after the frames it needs.
 */
using System;
using System.Collections.Generic;
using FennoTia.Core;
using FennoTia.Effects;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

public class CoreGameTests
{
    /// <summary>
    /// Handlers act only when the damaged character is the one set here, because they stay
    /// registered for every later hit in other tests.
    /// </summary>
    private static Character _orderTarget;
    private static readonly List<int> OrderRun = new List<int>();

    private static void Note(Character target, int order)
    {
        if (target == _orderTarget) OrderRun.Add(order);
    }

    [Fact]
    public void IncomingHandlers_RunByAscendingOrder_PastAThrowingOne_AndScaleTheHit()
    {
        CoreHost.Ensure();
        // Handlers are added in the order 40, 20, 30. They must run 20, 30, 40; handler 30 throws,
        // and handler 40 must still run and halve the hit.
        DamagePipeline.AddIncoming(40, "t3.order.40", (target, hit) =>
        {
            Note(target, 40);
            if (target == _orderTarget) DamagePipeline.Scale(hit, 0.5f);
        });
        DamagePipeline.AddIncoming(20, "t3.order.20", (target, hit) => Note(target, 20));
        DamagePipeline.AddIncoming(30, "t3.order.30", (target, hit) =>
        {
            Note(target, 30);
            if (target == _orderTarget) throw new InvalidOperationException("handler 30 fails");
        });
        Character boar = CoreHost.Spawn("Boar");
        _orderTarget = boar;
        OrderRun.Clear();
        float health = boar.GetHealth();
        try { boar.Damage(CoreHost.Hit(10f)); }
        finally { _orderTarget = null; }
        Assert.Equal(new[] { 20, 30, 40 }, OrderRun);
        // 10 damage halved by handler 40 leaves the boar 5 lower.
        Assert.Equal(health - 5f, boar.GetHealth(), 3);
        ZNetScene.instance.Destroy(boar.gameObject);
    }

    [Fact]
    public void ConfirmedPlayer_AtZeroHealth_GoesDown_AndKeepsTheRecordThroughTheDeathThatEndsIt()
    {
        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Goliath);
        Player p = CoreHost.Local;
        try
        {
            // The hit exceeds max health. After a frame the player must still exist, be downed
            // rather than dead, and sit at exactly zero health.
            p.Damage(CoreHost.Hit(p.GetMaxHealth() + 50f));
            EngineLoop.Step(CoreHost.Frame);
            Assert.True(p != null);
            Assert.True(Downed.IsDowned(p));
            Assert.False(p.IsDead());
            Assert.Equal(0f, p.GetHealth());
        }
        finally
        {
            // Turning Downed off ends a bleed-out in the vanilla death.
            Downed.Enabled.Value = false;
            EngineLoop.Step(CoreHost.Frame);
            Downed.Enabled.Value = true;
        }
        // Once the bleed-out ends, the old player object is destroyed.
        Assert.True(p == null);
        // The game respawns the player from its profile, where the record was saved at death.
        Player again = CoreHost.Local;
        Assert.False(Downed.IsDowned(again));
        Assert.True(CharacterApi.Local.Confirmed);
        Assert.Equal(RaceId.Goliath, CharacterApi.Local.Race);
    }

    [Fact]
    public void SpellPoints_ArePaidAndRefunded_AndRefilledBySleeping()
    {
        CharacterRecord r = CoreHost.NewCharacter(ClassId.Wizard, level: 11);
        Player p = CoreHost.Local;
        // Level 11 full caster: 4,3,3,3,2,1 slots of levels 1-6, one more of each for a Wizard: 5*2 + 4*3 + 4*5 +
        // 4*6 + 3*7 + 2*9 points.
        int max = SpellPoints.Max(p);
        // That sums to 10 + 12 + 20 + 24 + 21 + 18 = 105.
        Assert.Equal(105, max);
        Assert.True(SpellPoints.TrySpend(p, 5));
        // 5 points spent plus 9 for a level-6 slot leaves max - 14. A second level-6 cast is
        // refused until a long rest, and level 7 is beyond the slots.
        Assert.True(SpellPoints.TryPay(r, 6, "Chain Lightning", out string fail), fail);
        Assert.Equal(max - 14, SpellPoints.Current(p));
        Assert.False(SpellPoints.TryPay(r, 6, "Chain Lightning", out fail));
        Assert.Contains("since your last long rest", fail);
        Assert.False(SpellPoints.TryPay(r, 7, "Fire Storm", out fail));
        Assert.Contains("7th-level", fail);
        Assert.False(SpellPoints.TrySpend(p, max));
        // Refunding the level-6 cast returns its 9 points, back to max - 5, and frees it for one
        // more cast.
        SpellPoints.Refund(r, 6);
        Assert.Equal(max - 5, SpellPoints.Current(p));
        Assert.True(SpellPoints.TryPay(r, 6, "Chain Lightning", out fail), fail);

        int longRests = 0;
        Action onLongRest = () => longRests++;
        CharacterApi.OnLongRest += onLongRest;
        // Sleeping must raise exactly one long rest, refill every point and lift the level-6
        // limit.
        try { CoreHost.Run("sleep"); }
        finally { CharacterApi.OnLongRest -= onLongRest; }
        Assert.Equal(1, longRests);
        Assert.Equal(max, SpellPoints.Current(p));
        Assert.Null(SpellPoints.CannotPay(r, 6, "Chain Lightning"));
    }

    [Fact]
    public void ShortRest_BySitting_RestoresOnlyShortRestFeatures()
    {
        CoreHost.NewCharacter(ClassId.Druid, level: 2);
        Assert.True(CharacterApi.TrySpendFeature("wild_shape", 2));
        Assert.True(CharacterApi.TrySpendFeature("wild_shape", 2));
        // wild_shape allows two spends here and refuses a third.
        Assert.False(CharacterApi.TrySpendFeature("wild_shape", 2));
        Assert.True(CharacterApi.TrySpendFeature("wild_growth", 1));
        Player p = CoreHost.Local;
        float seconds = CoreConfig.ShortRestSeconds.Value;
        CoreConfig.ShortRestSeconds.Value = 5f;
        try
        {
            // 5.5 seconds without sitting restores nothing. The same time spent sitting, past the
            // 5-second short rest, restores wild_shape to 2 while wild_growth stays spent.
            EngineLoop.Run(5.5f, CoreHost.Frame);
            Assert.Equal(0, CharacterApi.FeatureUsesLeft("wild_shape", 2));
            p.StartEmote("sit", false);
            EngineLoop.Run(5.5f, CoreHost.Frame);
        }
        finally
        {
            p.StopEmote();
            CoreConfig.ShortRestSeconds.Value = seconds;
        }
        Assert.Equal(2, CharacterApi.FeatureUsesLeft("wild_shape", 2));
        Assert.Equal(0, CharacterApi.FeatureUsesLeft("wild_growth", 1));
    }

    private static void Wear(Player p, string prefab)
    {
        ItemDrop.ItemData item = CoreHost.Item(prefab);
        p.GetInventory().AddItem(item);
        // The equip is asserted so that later checks never run against armour that was not put on.
        Assert.True(p.EquipItem(item));
    }

    [Fact]
    public void Armour_IsGradedFromTheItems_AndProficiencyFollowsTheClass()
    {
        CoreHost.Ensure();
        Assert.Equal(ArmorCategory.Robes, ArmorClassifier.Classify(CoreHost.Item("ArmorRagsChest")));
        Assert.Equal(ArmorCategory.Robes, ArmorClassifier.Classify(CoreHost.Item("ArmorMageChest")));
        Assert.Equal(ArmorCategory.Light, ArmorClassifier.Classify(CoreHost.Item("ArmorLeatherChest")));
        Assert.Equal(ArmorCategory.Medium, ArmorClassifier.Classify(CoreHost.Item("ArmorWolfChest")));
        Assert.Equal(ArmorCategory.Heavy, ArmorClassifier.Classify(CoreHost.Item("ArmorIronChest")));

        CoreHost.NewCharacter(ClassId.Fighter);
        Player p = CoreHost.Local;
        Wear(p, "ArmorIronChest");
        Assert.True(CharacterApi.IsArmorProficient(p));
        // The Fighter's stamina cost in proficient heavy armour is the baseline for the Wizard
        // below, on the same player object.
        float proficientStamina = p.GetEquipmentAttackStaminaModifier();

        CoreHost.NewCharacter(ClassId.Wizard);
        Wear(p, "ArmorIronChest");
        Assert.Equal(ArmorCategory.Heavy, CharacterApi.WornArmorCategory(p));
        Assert.False(CharacterApi.IsArmorProficient(p));
        // Attacks in armour the class is not proficient with cost more stamina.
        Assert.Equal(proficientStamina + CoreConfig.NonProfArmorStamina.Value, p.GetEquipmentAttackStaminaModifier(), 4);
        Assert.StartsWith("Armor: Heavy (chest Heavy, legs None). Wizard: NOT proficient", CoreHost.Run("tw_armor"));

        // A Druid may wear leather, but no metal, not even a helmet.
        CoreHost.NewCharacter(ClassId.Druid);
        Wear(p, "ArmorLeatherChest");
        Assert.True(CharacterApi.IsArmorProficient(p));
        // Adding a bronze helmet to the leather turns proficiency off.
        Wear(p, "HelmetBronze");
        Assert.False(CharacterApi.IsArmorProficient(p));
    }

    private static (float carry, float maxHealth, float attackStamina) Measure(int[] stats)
    {
        CoreHost.NewCharacter(ClassId.Fighter, RaceId.Human, 1, stats);
        Player p = CoreHost.Local;
        p.UpdateFood(0f, true);
        return (p.GetMaxCarryWeight(), p.GetMaxHealth(), p.GetEquipmentAttackStaminaModifier());
    }

    [Fact]
    public void AbilityScores_ChangeCarryWeightMaxHealthAndStaminaCosts()
    {
        CoreHost.Ensure();
        // Human +1: scores 14 (modifier +2) against 9 (modifier -1), three modifier points apart.
        var high = Measure(new[] { 13, 13, 13, 10 });
        var low = Measure(new[] { 8, 8, 8, 15 });
        // Each modifier point adds StrCarryPerMod carry weight and HpPerLevelScale health and
        // lowers attack stamina by DexStaminaPerMod, so the three-point gap triples each.
        Assert.Equal(3 * CoreConfig.StrCarryPerMod.Value, high.carry - low.carry, 3);
        // Fighter level 1: d10 average 5 + 1 + CON modifier.
        Assert.Equal(3 * CoreConfig.HpPerLevelScale.Value, high.maxHealth - low.maxHealth, 3);
        Assert.Equal(-3 * CoreConfig.DexStaminaPerMod.Value, high.attackStamina - low.attackStamina, 4);
    }
}
