using System;
using FennoTia.Core;

namespace FennoTia.Features
{
    /// <summary>
    /// The local character's features as the damage steps and patches read them: the confirmed
    /// record, its level and one flag per feature or trait. The flags are read in the damage hot
    /// paths, so they are worked out once per change of the record (its store version, class, race,
    /// level or confirmation) and reused until the next one.
    /// </summary>
    internal static class FeatureState
    {
        private static CharacterRecord _synced;
        private static int _version = -1, _level;
        private static bool _confirmed;
        private static ClassId _class;
        private static RaceId _race;

        /// <summary>The local record once the character is created; null before.</summary>
        public static CharacterRecord R
        {
            get
            {
                CharacterRecord r = CharacterStore.Local;
                return r != null && r.Confirmed ? r : null;
            }
        }

        /// <summary>The same record as R.</summary>
        public static CharacterRecord Rec => R;

        /// <summary>Character level, 1 when there is no record.</summary>
        public static int Level => R != null ? Math.Max(1, R.Level) : 1;

        public static int ConMod => CharacterApi.Mod(R, Stat.CON);

        /// <summary>How much stronger a feature gained at <paramref name="featureLevel"/> is at the
        /// character's level.</summary>
        public static float Tier(int featureLevel) => Scaling.TierScale(Level, featureLevel);

        /// <summary>The fighting style picked, when the feature is held.</summary>
        public static FightingStyle Style
        {
            get
            {
                CharacterRecord r = R;
                if (r == null || !Sync(Has.FightingStyle)) return FightingStyle.None;
                return Enum.TryParse(CharacterApi.GetChoice(r, ClassData.KeyFightingStyle), out FightingStyle s) ? s : FightingStyle.None;
            }
        }

        /// <summary>Chest or legs heavier than robes are worn by the local player.</summary>
        public static bool WearingArmor
        {
            get
            {
                Player p = Player.m_localPlayer;
                return p != null && CharacterApi.WornArmorCategory(p) > ArmorCategory.Robes;
            }
        }

        public static bool Meta => Sync(Has.Meta);
        public static bool Blessed => Sync(Has.Blessed);
        public static bool ExtraAttack => Sync(Has.ExtraAttack);
        public static bool ArcheryMastery => Sync(Has.ArcheryMastery);
        public static bool Martial => Sync(Has.Martial);
        public static bool Sneak => Sync(Has.Sneak);
        public static bool Smite => Sync(Has.Smite);
        public static bool ImprovedCrit => Sync(Has.ImprovedCrit);
        public static bool Savage => Sync(Has.Savage);
        public static bool DangerSense => Sync(Has.DangerSense);
        public static bool GnomeCunning => Sync(Has.GnomeCunning);
        public static bool Lucky => Sync(Has.Lucky);
        public static bool Uncanny => Sync(Has.Uncanny);
        public static bool StoneEndurance => Sync(Has.StoneEndurance);
        public static bool Relentless => Sync(Has.Relentless);
        public static bool Stonecunning => Sync(Has.Stonecunning);
        public static bool Draconic => Sync(Has.Draconic);
        public static bool ArmorUnhindered => Sync(Has.ArmorUnhindered);
        public static bool Trance => Sync(Has.Trance);
        public static bool Fey => Sync(Has.Fey);
        public static bool Brave => Sync(Has.Brave);

        public static bool IsWeaponSkill(Skills.SkillType skill) => ClassData.IsWeaponSkill(skill);

        /// <summary>A weapon skill that is not a bow or crossbow.</summary>
        public static bool IsMeleeSkill(Skills.SkillType skill) =>
            IsWeaponSkill(skill) && skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows;

        /// <summary>Undead and demons: the creatures radiant strikes hurt most.</summary>
        public static bool IsUndeadOrFiend(Character c)
        {
            if (c == null) return false;
            Character.Faction f = c.GetFaction();
            return f == Character.Faction.Undead || f == Character.Faction.Demon;
        }

        // The feature id behind each flag, in the order of Flags.
        private enum Has
        {
            Meta, Blessed, ExtraAttack, ArcheryMastery, Martial, Sneak, Smite, ImprovedCrit, Savage,
            DangerSense, GnomeCunning, Lucky, Uncanny, StoneEndurance, Relentless, Stonecunning, Draconic,
            ArmorUnhindered, Trance, Fey, Brave, FightingStyle,
        }

        private static readonly string[] Ids =
        {
            "metamagic", "blessed_healer", "extra_attack", "archery_mastery", "martial_arts", "sneak_attack",
            "divine_smite", "improved_critical", "savage_attacks", "danger_sense", "gnome_cunning", "lucky",
            "uncanny_dodge", "stone_endurance", "relentless_endurance", "stonecunning", "draconic_resilience",
            "armor_unhindered", "trance", "fey_ancestry", "brave", ClassData.KeyFightingStyle,
        };

        private static readonly bool[] Flags = new bool[Ids.Length];

        private static bool Sync(Has which)
        {
            CharacterRecord r = CharacterStore.Local;
            bool fresh = r == _synced && CharacterStore.Version == _version && r != null
                && r.Confirmed == _confirmed && r.Level == _level && r.Class == _class && r.Race == _race;
            if (!fresh)
            {
                _synced = r;
                _version = CharacterStore.Version;
                if (r != null)
                {
                    _confirmed = r.Confirmed;
                    _level = r.Level;
                    _class = r.Class;
                    _race = r.Race;
                }
                for (int i = 0; i < Ids.Length; i++) Flags[i] = CharacterApi.HasFeature(r, Ids[i]);
            }
            return Flags[(int)which];
        }
    }
}
