/*
 * Holds the local player's passive class and race effects. OreGlow.Tick, called per update, scans
 * networked scene objects near the player for ore deposits. It keeps up to 32 glowing sphere
 * markers on the ones it may reveal and destroys markers whose deposits drop out.
 * Passives.Register hooks static handlers into three damage pipeline stages. Outgoing handlers
 * scale or add damage on the player's weapon hits, incoming handlers change damage types aimed at
 * the local player, and final handlers adjust the total by reference. Most handlers read shared
 * FeatureState flags and FeatureRuntime ready times, and return early while FeatureState.R is
 * null.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using FennoTia.Core;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoTia.Features {
internal static class OreGlow {
    /// <summary>
    /// One marker per deposit view. Seen and Remove are scratch collections reused every tick, so
    /// finding stale markers allocates nothing new.
    /// </summary>
    static readonly Dictionary<ZNetView, GameObject> Markers = new Dictionary<ZNetView, GameObject>();
    static readonly HashSet<ZNetView> Seen = new HashSet<ZNetView>();
    static readonly List<ZNetView> Remove = new List<ZNetView>();
    static ConfigEntry<float> Range;
    /// <summary>
    /// Shared by every marker and built lazily when the first marker is made.
    /// </summary>
    static Material Material;
    internal static void Init() { Range = TWConfig.Bind("Races", "DwarfOreGlowRange", 25f, "Local ore glow radius. Buried silver requires Bonemass.", new AcceptableValueRange<float>(1f, 100f)); }
    /// <summary>
    /// Surface deposits always show. Buried ones show only when they are silver and the bonemass
    /// key is set.
    /// </summary>
    internal static bool CanReveal(bool buried, bool silver, bool bonemass) => !buried || (silver && bonemass);
    internal static void Clear() { foreach(var marker in Markers.Values) if(marker != null) Object.Destroy(marker); Markers.Clear(); }
    internal static void Tick(Player player) {
        if(Headless.Active) { Clear(); return; }
        // Any disabling condition destroys all markers at once rather than leaving them frozen in
        // place.
        if(player == null || player.IsDead() || FeatureState.R == null || !FeatureState.Stonecunning || ZNetScene.instance == null) { Clear(); return; }
        bool bonemass = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_bonemass");
        Seen.Clear();
        foreach(var pair in ZNetScene.instance.m_instances) {
            // Squared distances are compared to skip a square root; a range of 25 is tested
            // against 625.
            ZNetView view = pair.Value; if(view == null || !view.IsValid() || (view.transform.position - player.transform.position).sqrMagnitude > Range.Value * Range.Value) continue;
            string name = Utils.GetPrefabName(view.gameObject).ToLowerInvariant(); bool silver = name.Contains("silvervein");
            if(!silver && !name.Contains("copper") && !name.Contains("tinore") && !name.Contains("iron_ore") && !name.Contains("ironore")) continue;
            // Only objects with a mining or destructible component count, so other prefabs whose
            // names contain these words are skipped.
            if(view.GetComponent<MineRock>() == null && view.GetComponent<MineRock5>() == null && view.GetComponent<Destructible>() == null) continue;
            var renderer = view.GetComponentInChildren<Renderer>(); if(renderer == null) continue; Vector3 center = renderer.bounds.center;
            // A deposit is buried when a downward ray from 100 units above its renderer centre
            // hits terrain above the renderer's top. For example, a top at y 40 and terrain hit at
            // 42 means buried. A ray that hits nothing counts as not buried.
            bool buried = Physics.Raycast(center + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 200f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) && hit.point.y > renderer.bounds.max.y;
            if(!CanReveal(buried, silver, bonemass)) continue; Seen.Add(view);
            if(!Markers.TryGetValue(view, out GameObject marker)) {
                // New markers stop at 32, while tracked ones keep moving. A deposit skipped here
                // is still in Seen, so it can get a marker on a later tick once one is freed.
                if(Markers.Count >= 32) continue;
                // The collider is removed so the sphere neither blocks movement nor takes hits.
                marker = GameObject.CreatePrimitive(PrimitiveType.Sphere); marker.name = "TWF_OreGlow"; Object.Destroy(marker.GetComponent<Collider>()); marker.transform.localScale = Vector3.one * .25f;
                // If neither shader is found, the marker is destroyed and the deposit skipped.
                // Material stays null, so the lookup is tried again next time.
                if(Material == null) { var shader = Shader.Find("GUI/Text Shader") ?? Shader.Find("Sprites/Default"); if(shader == null) { Object.Destroy(marker); continue; } Material = new Material(shader) { color = new Color(.65f, .85f, 1f, .8f) }; }
                marker.GetComponent<Renderer>().sharedMaterial = Material; var light = marker.AddComponent<Light>(); light.color = new Color(.6f, .8f, 1f); light.range = 3f; light.intensity = .5f; light.shadows = LightShadows.None; Markers[view] = marker;
            } marker.transform.position = center;
        }
        // Stale keys are collected first and removed afterwards, because a Dictionary cannot
        // change while it is being enumerated. Destroyed views compare equal to null under Unity's
        // operator, so their markers are dropped too.
        Remove.Clear(); foreach(var pair in Markers) if(pair.Key == null || !Seen.Contains(pair.Key)) Remove.Add(pair.Key);
        foreach(var view in Remove) { if(Markers[view] != null) Object.Destroy(Markers[view]); Markers.Remove(view); }
    }
}

internal static class Passives {
    /// <summary>
    /// Each hook gets a numeric order value and a name within its stage.
    /// </summary>
    internal static void Register() {
        DamagePipeline.AddOutgoing(100, "twf.out.mods", OutMods);
        DamagePipeline.AddOutgoing(130, "twf.out.riders", OutRiders);
        DamagePipeline.AddOutgoing(150, "twf.out.crit", OutCrit);
        DamagePipeline.AddIncoming(100, "twf.in.class", InClass);
        DamagePipeline.AddIncoming(400, "twf.in.race", InRace);
        DamagePipeline.AddIncoming(499, "twf.in.lucky", InLucky);
        DamagePipeline.AddFinal(150, "twf.final.uncanny", FinalUncanny);
        DamagePipeline.AddFinal(410, "twf.final.stone", FinalStone);
        DamagePipeline.AddFinal(490, "twf.final.relentless", FinalRelentless);
    }

    /// <summary>
    /// Gathers every applicable factor into one multiplier and applies it once. Unarmored defense,
    /// Rage and Reckless apply only to melee. Rage uses skill level over 100, clamped: at skill 50
    /// with a min of .1 and a max of .3, the factor is 1.2. Surge and Extra Attack apply to any
    /// weapon skill, while Archery Mastery applies only to ranged.
    /// </summary>
    static void OutMods(Player attacker, Character target, HitData hit) {
        Skills.SkillType skill = hit.m_skill; if(!FeatureState.IsWeaponSkill(skill)) return;
        var record = FeatureState.R; if(record == null) return;
        bool melee = FeatureState.IsMeleeSkill(skill); var effects = attacker.GetSEMan(); float mult = 1f;
        if(melee) {
            if(AbilityRules.BarbarianDefense(attacker)) mult *= 1f + AbilityRules.UnarmoredMelee.Value;
            if(effects.HaveStatusEffect(FeatureStatus.H_Rage)) mult *= 1f + Mathf.Lerp(FeatureCfg.RageBonusMin.Value, FeatureCfg.RageBonusMax.Value, Mathf.Clamp01(attacker.GetSkillLevel(skill) / 100f));
            if(effects.HaveStatusEffect(FeatureStatus.H_Reckless)) mult *= FeatureCfg.RecklessDealt.Value;
        }
        if(effects.HaveStatusEffect(FeatureStatus.H_Surge)) mult *= FeatureCfg.SurgeDamage.Value;
        if(FeatureState.ExtraAttack) mult *= FeatureCfg.ExtraAttackMult.Value; if(!melee && FeatureState.ArcheryMastery) mult *= FeatureCfg.ArcheryMastery.Value;
        switch(FeatureState.Style) {
            case FightingStyle.Archery: if(!melee) mult *= FeatureCfg.StyleArchery.Value; break;
            // Either two-handed item type counts, including the left-hand variant.
            case FightingStyle.GreatWeapon: if(melee) { var weapon = attacker.GetCurrentWeapon(); if(weapon != null && (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)) mult *= FeatureCfg.StyleGreatWeapon.Value; } break;
            // Needs a one-handed weapon with no second one-handed weapon in the left hand; a
            // shield or an empty hand still qualifies.
            case FightingStyle.Dueling: if(melee) { var weapon = attacker.GetCurrentWeapon(); var left = attacker.LeftItem; if(weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && (left == null || left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)) mult *= FeatureCfg.StyleDueling.Value; } break;
        }
        // Scaling is skipped when the factors cancel out to about 1.
        if(!Mathf.Approximately(mult, 1f)) DamagePipeline.Scale(hit, mult);
    }

    static void OutRiders(Player attacker, Character target, HitData hit) {
        Skills.SkillType skill = hit.m_skill; if(target == null || !FeatureState.IsWeaponSkill(skill)) return;
        var record = FeatureState.R; if(record == null) return; bool melee = FeatureState.IsMeleeSkill(skill);
        // The martial rider adds blunt damage to any unarmed hit, before the enemy check below, so
        // it also applies against players and tamed creatures.
        if(FeatureState.Martial && skill == Skills.SkillType.Unarmed) { float power = FeatureState.Level >= 5 ? FeatureCfg.MartialPower5.Value : FeatureCfg.MartialPower1.Value; hit.m_damage.m_blunt += Scaling.Value(power * FeatureState.Tier(1), attacker, Skills.SkillType.Unarmed); }
        // Players and tamed creatures are never enemies, so Sneak Attack and Smite skip them.
        bool enemy = !target.IsPlayer() && !target.IsTamed();
        if(FeatureState.Sneak && enemy && Time.time >= FeatureRuntime.SneakReadyAt && IsSneakWeapon(skill) && CanSneakAttack(attacker, target)) {
            // The number of dice is the level halved and rounded up. Level 5 gives 3 times
            // SneakPower before tier and skill scaling.
            float dice = FeatureCfg.SneakPower.Value * Mathf.CeilToInt(FeatureState.Level / 2f) * FeatureState.Tier(1);
            // One ready time covers all targets, so a sneak hit on any creature blocks the next
            // one until the cooldown ends.
            hit.m_damage.m_damage += Scaling.Value(dice, attacker, Skills.SkillType.Sneak); FeatureRuntime.SneakReadyAt = Time.time + FeatureCfg.SneakCooldown.Value;
            Scaling.Train(attacker, Skills.SkillType.Sneak, 1f); FeatureUi.Popup(target.GetTopPoint(), "Sneak Attack!");
        }
        if(FeatureStatus.Has(attacker, FeatureStatus.H_Smite) && FeatureState.Smite && melee && enemy) {
            // The undead or fiend bonus is added to the base before the hit fraction and tier
            // multiply it.
            bool undead = FeatureState.IsUndeadOrFiend(target); float amount = Scaling.Value((FeatureCfg.SmiteBase.Value + (undead ? FeatureCfg.SmiteVsUndead.Value : 0f)) * AbilityRules.SmiteHitFraction.Value * FeatureState.Tier(2), attacker, Faith.Skill);
            var typed = new HitData.DamageTypes(); SpellBridge.SetRadiant(ref typed, amount); hit.m_damage.m_damage += typed.m_damage; hit.m_damage.m_spirit += typed.m_spirit;
            hit.m_staggerMultiplier *= AbilityRules.SmiteStagger.Value; SpellBridge.FxOneShot("fx_lightningweapon_hit", target.GetCenterPoint(), Vector3.zero);
        }
    }
    static bool IsSneakWeapon(Skills.SkillType s) => s == Skills.SkillType.Knives || s == Skills.SkillType.Swords || s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows;
    /// <summary>
    /// Targets with no AI, or not alerted, always allow the attack. An alerted target allows it
    /// only when an ally other than the attacker and the target stands within SneakAllyRange. A
    /// range of 0 or less makes alerted targets immune.
    /// </summary>
    static bool CanSneakAttack(Player p, Character target) {
        var ai = target.GetBaseAI();
        if(ai == null || !ai.IsAlerted()) return true;
        float range = FeatureCfg.SneakAllyRange.Value;
        if(range <= 0f) return false;
        var list = Targeting.Around(target.transform.position, range);
        for(int i = 0; i < list.Count; i++) {
            Character other = list[i];
            if(other != p && other != target && Targeting.IsAlly(p, other)) return true;
        }
        return false;
    }

    /// <summary>
    /// The crit chance comes from AbilityRules, plus the brutal chance on melee hits. The
    /// multiplier is the largest applicable value, not their product: a brutal 1.5 with a crit
    /// multiplier of 2 gives 2. The random roll happens only after every other check passes, and
    /// players and tamed targets are never scaled.
    /// </summary>
    static void OutCrit(Player attacker, Character target, HitData hit) {
        if(target == null || !FeatureState.IsWeaponSkill(hit.m_skill)) return;
        var record = FeatureState.R; if(record == null) return;
        float chance = AbilityRules.CriticalChance(FeatureState.ImprovedCrit, FeatureState.Savage, FeatureCfg.ImprovedCritChance.Value, FeatureCfg.SavageChance.Value);
        float multiplier = 1f;
        if(CharacterApi.HasFeature(record, "brutal_critical") && FeatureState.IsMeleeSkill(hit.m_skill)) {
            chance += MountainFeatures.BrutalChance.Value;
            multiplier = Mathf.Max(multiplier, 1f + MountainFeatures.BrutalBonus.Value);
        }
        if(FeatureState.ImprovedCrit) multiplier = Mathf.Max(multiplier, FeatureCfg.CritMultiplier.Value);
        if(FeatureState.Savage) multiplier = Mathf.Max(multiplier, FeatureCfg.SavageMult.Value);
        if(chance <= 0f || target.IsPlayer() || target.IsTamed() || Random.value >= chance) return;
        DamagePipeline.Scale(hit, multiplier); FeatureUi.Popup(target.GetTopPoint(), "Critical!");
    }

    /// <summary>
    /// Rage multiplies only blunt, slash and pierce directly. Every other factor builds one
    /// multiplier applied to all damage through Modify. Danger Sense applies only when the attacker
    /// stands farther away than DangerSenseRange.
    /// </summary>
    static void InClass(Character target, HitData hit) {
        var player = Player.m_localPlayer; if(target != player || player == null || FeatureState.R == null) return;
        var effects = player.GetSEMan(); float mult = AbilityRules.BarbarianDefense(player) ? 1f - AbilityRules.UnarmoredReduction.Value : 1f;
        if(effects.HaveStatusEffect(FeatureStatus.H_Rage)) { float v = FeatureCfg.RageIncoming.Value; hit.m_damage.m_blunt *= v; hit.m_damage.m_slash *= v; hit.m_damage.m_pierce *= v; }
        if(effects.HaveStatusEffect(FeatureStatus.H_Reckless)) mult *= FeatureCfg.RecklessTaken.Value;
        if(FeatureState.Style == FightingStyle.Defense && FeatureState.WearingArmor) mult *= FeatureCfg.StyleDefense.Value;
        if(FeatureState.DangerSense && hit.HaveAttacker()) { var attacker = hit.GetAttacker(); if(attacker != null && Vector3.Distance(attacker.transform.position, player.transform.position) > FeatureCfg.DangerSenseRange.Value) mult *= FeatureCfg.DangerSenseMult.Value; }
        // An aura reduction of .2 multiplies incoming damage by .8.
        var aura = FeatureStatus.Get<SE_TWF_Aura>(player, FeatureStatus.H_Aura); if(aura != null) mult *= 1f - aura.Reduction;
        if(!Mathf.Approximately(mult, 1f)) hit.m_damage.Modify(mult);
    }

    static void InRace(Character target, HitData hit) {
        var player = Player.m_localPlayer; if(target != player || player == null || FeatureState.R == null) return;
        // Only hits with no attacker or a non-player attacker are reduced, and only their fire,
        // frost, lightning and spirit parts.
        if(FeatureState.GnomeCunning) { var attacker = hit.GetAttacker(); if(attacker == null || !attacker.IsPlayer()) { float factor = FeatureCfg.GnomeCunning.Value; hit.m_damage.m_fire *= factor; hit.m_damage.m_frost *= factor; hit.m_damage.m_lightning *= factor; hit.m_damage.m_spirit *= factor; } }
    }

    static void InLucky(Character target, HitData hit) {
        var player = Player.m_localPlayer; if(target != player || player == null || FeatureState.R == null || !FeatureState.Lucky) return;
        // Zero-damage hits never use luck, and a roll below LuckyChance cancels the hit.
        if(hit.GetTotalDamage() <= 0f || Random.value >= FeatureCfg.LuckyChance.Value) return;
        // Damage, push, stagger and the status hash are all cleared, so the hit lands with no
        // effect.
        hit.m_damage = default(HitData.DamageTypes); hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f; hit.m_statusEffectHash = 0;
        FeatureUi.Popup(player.GetTopPoint(), "Lucky!", true);
    }

    static void FinalUncanny(Character target, HitData hit, ref float total) {
        var player = Player.m_localPlayer; if(target != player || player == null || FeatureState.R == null || !FeatureState.Uncanny) return;
        // Hits below 1 total, or without an attacker, are ignored and do not start the cooldown.
        if(total < 1f || !hit.HaveAttacker() || Time.time < FeatureRuntime.UncannyReadyAt) return;
        total *= FeatureCfg.UncannyMult.Value; FeatureRuntime.UncannyReadyAt = Time.time + FeatureCfg.UncannyCooldown.Value;
        FeatureUi.Popup(player.GetTopPoint(), "Uncanny Dodge!", true);
    }

    static void FinalStone(Character target, HitData hit, ref float total) {
        var player = Player.m_localPlayer; if(target != player || player == null || FeatureState.R == null || !FeatureState.StoneEndurance) return;
        // With 100 max health and a threshold of .2, only hits of 20 or more qualify. A use is
        // spent only after the other checks pass.
        if(total <= 0f || total < player.GetMaxHealth() * FeatureCfg.StoneEndThreshold.Value || !CharacterApi.TrySpendFeature("stone_endurance", 1)) return;
        float dice = (FeatureCfg.StoneEndPower.Value + FeatureCfg.StoneEndPerCon.Value * FeatureState.ConMod) * FeatureState.Tier(1);
        // The reduction is kept non-negative and the total is floored at 0, so the popup shows the
        // amount actually removed.
        float reduction = Mathf.Max(0f, Scaling.Value(dice, player, Skills.SkillType.Blocking)); float before = total; total = Mathf.Max(0f, total - reduction);
        Scaling.Train(player, Skills.SkillType.Blocking, 1f); FeatureUi.Popup(player.GetTopPoint(), "Stone's Endurance -" + Mathf.RoundToInt(before - total), true);
    }

    static void FinalRelentless(Character target, HitData hit, ref float total) {
        var player = Player.m_localPlayer; if(target != player || player == null || FeatureState.R == null || !FeatureState.Relentless) return;
        // Triggers only when the hit would bring health to 0 or below. With health 30 and a total
        // of 45, the total becomes 29, leaving 1 health. At 1 health or less it does nothing.
        float health = player.GetHealth(); if(total < health || health <= 1f || !CharacterApi.TrySpendFeature("relentless_endurance", 1)) return;
        total = health - 1f; FeatureUi.Toast("Relentless Endurance!");
    }
}
}
