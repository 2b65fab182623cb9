/*
 * Gives vanilla staves with an empty secondary attack a club swing, and swaps club-derived melee
 * data onto the staff only for the length of each secondary melee swing. RegisterVanilla looks up
 * the Club prefab and fills the empty secondaries of Staff-named elemental and blood magic items.
 * It records their prefab names in the Vanilla set. During DoMeleeAttack the Harmony prefix asks
 * Begin for a Scope, which puts a shallow copy of the item's shared data, with club damage, skill
 * and hit fields, on the item; the finalizer puts the original back. Configure instead writes club
 * data permanently onto a staff definition. Until RegisterVanilla has found the club, Begin
 * returns null and swings are left alone.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace FennoTia.Spells
{
    internal static class StaffMelee
    {
        internal const string Help =
            "Secondary attack (middle mouse by default): melee swing, using Clubs. Shillelagh enchants its melee hits.";

        /// <summary>
        /// Set by RegisterVanilla; while it is null, Begin never installs melee data.
        /// </summary>
        static ItemDrop.ItemData.SharedData _club;

        internal static void Configure(ItemDrop.ItemData.SharedData staff,
            ItemDrop.ItemData.SharedData club)
        {
            // Throws rather than leave the staff half-changed, since an attack with no animation
            // name cannot play.
            if (club?.m_attack == null || string.IsNullOrEmpty(club.m_attack.m_attackAnimation))
                throw new InvalidOperationException("Club melee attack is unavailable.");
            // Unlike MeleeShared, this writes onto the staff definition itself, so the change
            // lasts for every later use.
            ApplyMeleeData(staff, club);
            staff.m_secondaryAttack = club.m_attack.Clone();
        }

        /// <summary>Fills only a genuinely absent secondary attack. Authored attacks remain
        /// untouched.</summary>
        internal static bool AddVanillaSecondary(ItemDrop.ItemData.SharedData staff,
            ItemDrop.ItemData.SharedData club)
        {
            // An attack object whose animation is null or empty counts as absent, the same as no
            // object; returning false keeps the staff out of the Vanilla set.
            if (!string.IsNullOrEmpty(staff.m_secondaryAttack?.m_attackAnimation))
                return false;
            staff.m_secondaryAttack = club.m_attack.Clone();
            return true;
        }

        /// <summary>Matching runs on every melee swing, so the vanilla set is a prefab-name
        /// lookup.</summary>
        internal static void RegisterVanilla()
        {
            var objectDb = ObjectDB.instance;
            // Any missing link (ObjectDB, prefab or component) yields null and takes the warning
            // path below.
            _club = objectDb?.GetItemPrefab("Club")?.GetComponent<ItemDrop>()
                    ?.m_itemData.m_shared;
            if (_club?.m_attack == null)
            {
                FennoTia.Core.TWLog.Warn(
                    "[Staff melee] Club unavailable; vanilla staves skipped.");
                return;
            }
            // objectDb cannot be null here, because a non-null _club could only come through it.
            foreach (var gameObject in objectDb.m_items)
            {
                // The magic-skill and name tests come before AddVanillaSecondary, so only
                // qualifying staves are modified, and only staves whose secondary was actually
                // filled are recorded; the name test is case-sensitive.
                if (gameObject != null
                    && gameObject.name.StartsWith("Staff", StringComparison.Ordinal)
                    && gameObject.GetComponent<ItemDrop>()?.m_itemData.m_shared
                        is ItemDrop.ItemData.SharedData shared
                    && (shared.m_skillType == Skills.SkillType.ElementalMagic
                        || shared.m_skillType == Skills.SkillType.BloodMagic)
                    && AddVanillaSecondary(shared, _club))
                {
                    Vanilla.Add(gameObject.name);
                }
            }
            FennoTia.Core.TWLog.Info("[Staff melee] " + Vanilla.Count
                + " vanilla staves with an unused secondary attack enabled.");
        }

        /// <summary>
        /// A null prefab name becomes "", which is never in the set because every entry starts with
        /// Staff.
        /// </summary>
        internal static bool IsVanilla(ItemDrop.ItemData item) =>
            Vanilla.Contains(FennoTia.Effects.ArmorClassifier.PrefabName(item) ?? "");

        /// <summary>Derived from <paramref name="original"/> so all other fields keep their
        /// authored values; only damage, skill and on-hit data are taken from the club.</summary>
        internal static ItemDrop.ItemData.SharedData MeleeShared(
            ItemDrop.ItemData.SharedData original, ItemDrop.ItemData.SharedData club)
        {
            // MemberwiseClone gives a shallow copy, so reference fields stay shared with the
            // original; ApplyMeleeData only reassigns fields on the copy, which leaves the
            // original's values as they were.
            var shared = (ItemDrop.ItemData.SharedData)
                CopyShared.Invoke(original, null);
            ApplyMeleeData(shared, club);
            return shared;
        }

        /// <summary>An explicit whitelist; the club's attack status effect carries over too.</summary>
        private static void ApplyMeleeData(
            ItemDrop.ItemData.SharedData copy, ItemDrop.ItemData.SharedData club)
        {
            copy.m_skillType = Skills.SkillType.Clubs;
            copy.m_damages = club.m_damages;
            copy.m_damagesPerLevel = club.m_damagesPerLevel;
            copy.m_attackForce = club.m_attackForce;
            copy.m_backstabBonus = club.m_backstabBonus;
            copy.m_toolTier = club.m_toolTier;
            copy.m_attackStatusEffect = club.m_attackStatusEffect;
            copy.m_attackStatusEffectChance = club.m_attackStatusEffectChance;
            copy.m_spawnOnHit = club.m_spawnOnHit;
            copy.m_spawnOnHitTerrain = club.m_spawnOnHitTerrain;
            copy.m_hitEffect = club.m_hitEffect;
            copy.m_hitTerrainEffect = club.m_hitTerrainEffect;
        }

        /// <summary>
        /// Reflection is needed because MemberwiseClone is protected on object.
        /// </summary>
        private static readonly MethodInfo CopyShared =
            typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.NonPublic | BindingFlags.Instance);

        internal static Scope Begin(Attack attack)
        {
            // Primary swings, other weapons and the time before the club is found all get null,
            // which the patch treats as nothing to restore.
            if (_club == null || attack.m_character == null
                || !attack.m_character.m_currentAttackIsSecondary
                || !IsVanilla(attack.m_weapon)) return null;
            return new Scope(attack.m_weapon, _club);
        }

        private static readonly System.Collections.Generic.HashSet<string> Vanilla =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Holds the item and the exact shared object it had, so Restore returns the item to that
        /// same instance.
        /// </summary>
        internal sealed class Scope
        {
            readonly ItemDrop.ItemData _item;
            readonly ItemDrop.ItemData.SharedData _original;

            internal Scope(ItemDrop.ItemData item, ItemDrop.ItemData.SharedData club)
            {
                _item = item;
                _original = item.m_shared;
                // The swap happens in the constructor, so a Scope exists only while the melee data
                // is installed.
                _item.m_shared = MeleeShared(_original, club);
            }

            internal void Restore() => _item.m_shared = _original;
        }
    }

    /// <summary>
    /// DoMeleeAttack reads m_shared at several points, so the melee shared is installed on the
    /// item for the whole swing and restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    static class Patch_StaffMelee_Trigger
    {
        /// <summary>
        /// The scope travels to the finalizer through Harmony's state parameter.
        /// </summary>
        static void Prefix(Attack __instance, out StaffMelee.Scope __state)
        {
            __state = StaffMelee.Begin(__instance);
        }

        /// <summary>
        /// A finalizer runs whether DoMeleeAttack returns or throws, so the club data cannot stay
        /// on the item after a failed swing.
        /// </summary>
        static void Finalizer(StaffMelee.Scope __state) => __state?.Restore();
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
        typeof(int), typeof(bool))]
    static class Patch_StaffMelee_Tooltip
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // An empty tooltip is left empty, so the help text never shows on its own.
            if (StaffMelee.IsVanilla(item) && !string.IsNullOrEmpty(__result))
                __result += "\n\n" + StaffMelee.Help;
        }
    }
}
