using System;
using FennoTia.Core;
using FennoTia.Rules;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// The numbers of a cast: rolled damage and healing, the hit that carries them, saves, and the
    /// duration and DC that ride to a status effect in one float.
    /// A spell's value is SpellPower.Power (dice points x power per point x tier) times the skill
    /// factor with its random spread, times the MAG factor and the caster's class damage bonus.
    /// </summary>
    public static class SpellMath
    {
        // ---- values ---------------------------------------------------------

        /// <summary>Rolled damage of the cast; <paramref name="x"/> adds dice points.</summary>
        public static float Damage(CastCtx c, float x)
        {
            if (c == null || c.S == null) return 0f;
            return Base(c.S, x, c.MagMod, c.Tier) * Scaling.Spread(Scaling.Factor(c.Skill)) * MagFactor(c.MagMod)
                   * ClassDamageBonus(c.R, c.MagMod, c.S.DamageType);
        }

        /// <summary>Rolled healing of the cast (the HealMultiplier hook is applied where it lands).</summary>
        public static float Healing(CastCtx c)
        {
            if (c == null || c.S == null) return 0f;
            return Base(c.S, 0f, c.MagMod, c.Tier) * Scaling.Spread(Scaling.Factor(c.Skill)) * MagFactor(c.MagMod);
        }

        /// <summary>
        /// The value a character of <paramref name="level"/> gets at <paramref name="skill"/>, for
        /// text and balancing: the tier as the focus rules give it, the MAG factor, the class damage
        /// bonus when <paramref name="damage"/>, and the random spread only when
        /// <paramref name="roll"/>.
        /// </summary>
        public static float ValueFor(SpellDef s, CharacterRecord r, int level, float skill, float x, bool damage, bool roll)
        {
            if (s == null) return 0f;
            int mag = CharacterApi.Mod(r, Stat.MAG);
            float tier = SpellFocus.TierScale(Player.m_localPlayer, r, s, level);
            float factor = roll ? Scaling.Spread(Scaling.Factor(skill)) : Scaling.Factor(skill);
            return Base(s, x, mag, tier) * factor * MagFactor(mag) * (damage ? ClassDamageBonus(r, mag, s.DamageType) : 1f);
        }

        /// <summary>A config power scaled by the caster's skill factor (no random spread), and by
        /// the MAG and class factors when <paramref name="allowBonus"/>.</summary>
        public static float Scale(CastCtx c, float power, bool allowBonus)
        {
            if (c == null) return power;
            float v = power * Scaling.Factor(c.Skill);
            if (allowBonus && c.S != null) v *= MagFactor(c.MagMod) * ClassDamageBonus(c.R, c.MagMod, c.S.DamageType);
            return v;
        }

        /// <summary>1 + MagBonusPerMod per MAG modifier point (MAG 3 at 0.05 gives 1.15); never
        /// below 0.</summary>
        public static float MagFactor(int magMod)
            => Mathf.Max(0f, 1f + SpellCfg.MagPerMod.Value * magMod);

        /// <summary>
        /// The caster's class damage factor: the Wizard's arcane_mastery multiplies every spell's
        /// damage; the Sorcerer's elemental_affinity adds SorcererAffinityPerMod per MAG point when
        /// the damage matches the draconic element chosen. Healing and no record give 1.
        /// </summary>
        public static float ClassDamageBonus(CharacterRecord r, int mag, DndDamage type)
        {
            if (r == null || type == DndDamage.Healing) return 1f;
            float bonus = 1f;
            if (CharacterApi.HasFeature(r, "arcane_mastery")) bonus *= SpellCfg.ArcaneMasteryMult.Value;
            if (CharacterApi.HasFeature(r, "elemental_affinity")
                && CharacterApi.GetChoice(r, ClassData.KeyDragonElement) == type.ToString())
                bonus *= 1f + SpellCfg.ElementalAffinityPerMod.Value * Mathf.Max(0, mag);
            return bonus;
        }

        /// <summary>The tier at a character level relative to the spell's home level.</summary>
        public static float TierScale(SpellDef s, int level)
            => Scaling.TierScale(level, Scaling.HomeLevelForSpellLevel(s != null ? s.Level : 0));

        private static float Base(SpellDef s, float x, int mag, float tier)
            => SpellPower.Power(s, x, mag, s.Level == 0 ? Scaling.CantripPowerPerDicePoint : Scaling.PowerPerDicePoint, tier);

        // ---- hits -----------------------------------------------------------

        /// <summary>A hit from the caster carrying <paramref name="amount"/> of the D&amp;D damage
        /// type, in the spell's skill, at <paramref name="point"/>, pushing along
        /// <paramref name="dir"/>.</summary>
        public static HitData MakeHit(CastCtx c, DndDamage type, float amount, Vector3 point, Vector3 dir = default, float push = 0f)
        {
            var hit = new HitData();
            SetDamage(ref hit.m_damage, type, amount, ref hit.m_pushForce);
            hit.m_pushForce += push;
            hit.m_point = point;
            hit.m_dir = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.zero;
            hit.m_skill = c.SkillType;
            // Spells are not dodged or parried away like a swing.
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.SetAttacker(c.P);
            return hit;
        }

        /// <summary>
        /// The caster's own attack modifiers on a spell hit, as the game applies them to a weapon
        /// swing: every status effect on the caster modifies it (Bless raises it, a mocked caster's
        /// is lowered in SpellHandlers).
        /// </summary>
        public static void ApplyAttackMods(CastCtx c, HitData hit)
        {
            if (c == null || c.P == null || hit == null) return;
            c.P.GetSEMan()?.ModifyAttack(c.SkillType, ref hit);
        }

        /// <summary>
        /// Adds <paramref name="amount"/> of a D&amp;D damage type to the game's damage fields:
        /// fire, cold (frost), lightning, poison and acid (poison), the physical types; radiant is
        /// spirit with RadiantTrueShare of it resist-proof; force, psychic and necrotic are
        /// resist-proof. Thunder is blunt and adds ThunderPushForce to <paramref name="pushOrExtra"/>.
        /// </summary>
        public static void SetDamage(ref HitData.DamageTypes d, DndDamage type, float amount, ref float pushOrExtra)
        {
            switch (type)
            {
                case DndDamage.Fire: d.m_fire += amount; break;
                case DndDamage.Cold: d.m_frost += amount; break;
                case DndDamage.Lightning: d.m_lightning += amount; break;
                case DndDamage.Poison:
                case DndDamage.Acid: d.m_poison += amount; break;
                case DndDamage.Bludgeoning: d.m_blunt += amount; break;
                case DndDamage.Piercing: d.m_pierce += amount; break;
                case DndDamage.Slashing: d.m_slash += amount; break;
                case DndDamage.Thunder: d.m_blunt += amount; pushOrExtra += SpellCfg.ThunderPush.Value; break;
                case DndDamage.Radiant:
                    float share = Mathf.Clamp01(SpellCfg.RadiantTrueShare.Value);
                    d.m_damage += amount * share;
                    d.m_spirit += amount * (1f - share);
                    break;
                case DndDamage.Force:
                case DndDamage.Psychic:
                case DndDamage.Necrotic: d.m_damage += amount; break;
                // Healing is no damage.
                case DndDamage.Healing: break;
            }
        }

        // ---- saves ----------------------------------------------------------

        /// <summary>The target's save against the cast; false when the spell allows none.</summary>
        public static bool TargetSaves(CastCtx c, Character t)
            => c != null && c.S != null && c.S.Save != SaveType.None && TargetSaves(c.Dc, t);

        public static bool TargetSaves(int dc, Character t) => TargetSaves(dc, t, out _, out _);

        /// <summary>A d20 save as a roll of 0..1 against the chance from the DC and the target's
        /// save bonus (a player's proficiency at its level, a creature's challenge bonus).</summary>
        public static bool TargetSaves(int dc, Character t, out int bonus, out float roll)
        {
            bonus = SaveBonus(t);
            roll = UnityEngine.Random.value;
            return t != null && DndMath.Saves(dc, bonus, roll);
        }

        public static float SaveChance(int dc, Character t) => DndMath.SaveChance(dc, SaveBonus(t));

        private static int SaveBonus(Character t)
        {
            if (t == null) return 0;
            var p = t as Player;
            return p != null ? CharacterApi.ProficiencyBonus(CharacterApi.LevelOf(p)) : ChallengeRatings.SaveBonus(t);
        }

        // ---- packing --------------------------------------------------------

        /// <summary>Packed values hold DCs 0..31 and durations in tenths of a second.</summary>
        private const int DcSlots = 32;
        /// <summary>Largest integer a float holds exactly (2^24).</summary>
        private const int FloatExact = 1 << 24;

        /// <summary>
        /// Duration and DC in one float (the skill level a status effect is added with, which
        /// travels to a remote target unchanged): tenths of a second x 32 + DC. Every value stays a
        /// whole number below 2^24, so the float is exact: durations up to 52428.7 s, DCs 0..31
        /// (clamped). A duration of 0 or less packs as 0 seconds, which unpacks as "keep the
        /// effect's own time".
        /// </summary>
        public static float Pack(float seconds, int dc = 0)
        {
            int tenths = seconds > 0f ? (int)Math.Min(Math.Round(seconds * 10.0), FloatExact / DcSlots - 1) : 0;
            return tenths * DcSlots + Mathf.Clamp(dc, 0, DcSlots - 1);
        }

        /// <summary>The inverse of Pack. A value of 0 or less (nothing packed) gives 0 seconds and
        /// DC 0.</summary>
        public static void Unpack(float packed, out float seconds, out int dc)
        {
            if (!(packed > 0f)) { seconds = 0f; dc = 0; return; }
            int n = (int)Math.Round(Math.Min(packed, FloatExact));
            seconds = n / DcSlots / 10f;
            dc = n % DcSlots;
        }
    }
}
