/*
 * Decides whether a character's class and spell need a focus and what spell level the held focus
 * allows. It then scales spell power by a capped character level and the focus quality. Init binds
 * the config entries, builds the seven staff tiers, runs config migrations in revision order and
 * hooks two manager events. Register later clones the base prefab into craftable staffs and
 * records each recipe and requirement object in shared sets. The two Harmony prefixes read those
 * sets, so upgrades cost a fixed amount and need only the tier's minimum station level.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using FennoTia.Core;
using FennoTia.Rules;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Pure focus-channeling rules used by the item, UI, cast and recipe paths.</summary>
    public static class FocusRules
    {
        /// <summary>
        /// Entries are prefab:tier pairs, and the tier is a 1-based index into SpellFocus.Tiers.
        /// For example, ShieldBanded:3 channels with the third tier's TopLevel.
        /// </summary>
        public const string DefaultShieldTiers = "ShieldWood:1,ShieldWoodTower:1,ShieldBronzeBuckler:2,ShieldBoneTower:3,ShieldBanded:3,ShieldIronBuckler:3,ShieldIronTower:3,ShieldSilver:4,ShieldSerpentscale:4,ShieldBlackmetal:5,ShieldBlackmetalTower:5,ShieldCarapace:6,ShieldCarapaceBuckler:6,ShieldFlametal:7,ShieldFlametalTower:7";
        /// <summary>
        /// Read by index in Init, one value per staff tier in the same order as the names there, so
        /// it needs at least seven entries.
        /// </summary>
        public static readonly int[] DefaultTopLevels = {2,4,6,9,12,15,20};

        /// <summary>
        /// Null spells, racial free casts and the None setting never need a focus, and neither does
        /// any class outside the six listed. All covers every spell, while Offensive covers only
        /// the archetypes listed below.
        /// </summary>
        public static bool Required(ClassId cls, SpellDef spell, FocusRequirement requirement, bool racialFree = false)
        {
            if (spell == null || racialFree || requirement == FocusRequirement.None) return false;
            if (cls != ClassId.Bard && cls != ClassId.Cleric && cls != ClassId.Druid && cls != ClassId.Sorcerer && cls != ClassId.Warlock && cls != ClassId.Wizard) return false;
            if (requirement == FocusRequirement.All) return true;
            switch (spell.Archetype)
            {
                case SpellArchetype.Projectile: case SpellArchetype.Ray: case SpellArchetype.Cone: case SpellArchetype.Line:
                case SpellArchetype.SphereAtPoint: case SpellArchetype.Melee: case SpellArchetype.Zone:
                case SpellArchetype.Summon: case SpellArchetype.Control: case SpellArchetype.AreaAttack: case SpellArchetype.Concentration: return true;
                default: return false;
            }
        }
        /// <summary>
        /// A top level of zero means no focus, so nothing is allowed. Otherwise the spell's home
        /// level from Scaling must not exceed the focus ceiling.
        /// </summary>
        public static bool Allows(int spellLevel, int topLevel) => topLevel > 0 && Scaling.HomeLevelForSpellLevel(spellLevel) <= topLevel;
        /// <summary>
        /// For example, a level 10 caster holding a focus with top level 6 casts as level 6.
        /// </summary>
        public static int CappedLevel(int characterLevel, int topLevel) => System.Math.Min(characterLevel, topLevel);
        /// <summary>
        /// Quality below one counts as one. Quality 3 with bonus 0.1 gives 1 + 0.1 × 2 = 1.2.
        /// </summary>
        public static float QualityMultiplier(int quality, float bonus) => 1f + bonus * (System.Math.Max(1, quality) - 1);
        /// <summary>
        /// Rounds up, so Wood:10 at fraction 0.5 costs 5 per upgrade, and an amount of 1 still
        /// costs 1.
        /// </summary>
        public static int UpgradeAmount(int baseAmount, float fraction) => (int)System.Math.Ceiling(baseAmount * fraction);
        /// <summary>Returns 1..7 for a listed shield prefab; malformed config or unlisted prefabs return 0.</summary>
        public static int ShieldTier(string prefab, string table)
        {
            // The first entry whose trimmed, case-sensitive name matches decides the result. If
            // that entry's tier is outside 1..7, the method returns 0 without searching later
            // entries.
            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(table)) return 0;
            foreach (string entry in table.Split(','))
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2 && parts[0].Trim() == prefab && int.TryParse(parts[1], out int tier))
                    return tier >= 1 && tier <= 7 ? tier : 0;
            }
            return 0;
        }
    }

    /// <summary>Seven custom focus tiers plus equipment restrictions and stat scaling.</summary>
    internal static class SpellFocus
    {
        internal const string CloneBasePrefab = "StaffShield";
        /// <summary>
        /// Filled by Register and checked by the two Harmony prefixes, so only recipes and
        /// requirements created for focus staffs get the special upgrade rules.
        /// </summary>
        internal static readonly HashSet<Piece.Requirement> FocusMaterials = new HashSet<Piece.Requirement>();
        internal static readonly HashSet<Recipe> FocusRecipes = new HashSet<Recipe>();

        // Tier table: prefab, level ceiling, station, blocking power, hand-fit tuning, colour.
        internal sealed class TierConfig
        {
            /// <summary>
            /// Prefab and Name are fixed when the tier is built, while the other fields are live
            /// config entries read on use.
            /// </summary>
            public string Prefab, Name;
            public ConfigEntry<int> TopLevel;
            public ConfigEntry<int> StationLevel;
            public ConfigEntry<float> BlockArmor;
            public ConfigEntry<float> FitScale;
            public ConfigEntry<UnityEngine.Vector3> FitOffset;
            public ConfigEntry<UnityEngine.Vector3> FitRotation;
            public ConfigEntry<string> Materials;
            public ConfigEntry<string> Station;
            public ConfigEntry<string> Tint;
        }

        internal static ConfigEntry<FocusRequirement> RequireFor;
        internal static ConfigEntry<string> ShieldClasses, ShieldTiers;
        internal static ConfigEntry<float> QualityBonus;
        internal static ConfigEntry<float> UpgradeMaterialFraction;
        internal static ConfigEntry<int> MaxQuality;
        internal static readonly List<TierConfig> Tiers = new List<TierConfig>();

        internal static void Init()
        {
            // These bindings must exist before Register and the cast checks run, which read them
            // with fallbacks in case they are still null.
            RequireFor = TWConfig.Bind("Focus", "RequireFor", FocusRequirement.Offensive, "Spells requiring a focus: Offensive, All or None.");
            ShieldClasses = TWConfig.Bind("Focus", "HolySymbolShieldClasses", "Cleric,Paladin", "Classes that can channel through a held shield.");
            ShieldTiers = TWConfig.Bind("Focus", "ShieldTiers", FocusRules.DefaultShieldTiers, "Shield prefab:tier pairs.");
            QualityBonus = TWConfig.Bind("Focus", "QualityBonus", 0.1f, "Spell power per focus quality above one.");
            MaxQuality = TWConfig.Bind("Focus", "MaxQuality", 4, "Highest focus upgrade quality.", new AcceptableValueRange<int>(1, 10));
            UpgradeMaterialFraction = TWConfig.Bind("Focus", "UpgradeMaterialFraction", .5f, "Fraction of base materials used for each upgrade, independent of quality.");
            // These parallel arrays must keep the same length and order, because index i builds
            // tier i with prefab name TW_Staff plus names[i].
            string[] names = { "Wood", "Finewood", "Barkwood", "Silver", "Blackmetal", "Yggdrasil", "Ashwood" };
            string[] recipes = {
                "Wood:10,Resin:4,LeatherScraps:2", "FineWood:8,Bronze:2,SurtlingCore:1",
                "ElderBark:8,Iron:2,Guck:4", "FineWood:8,Silver:4,Crystal:2,FreezeGland:2",
                "FineWood:8,BlackMetal:4,LinenThread:4,Needle:4", "YggdrasilWood:10,Eitr:4,Sap:2",
                "Blackwood:10,FlametalNew:4,CharredBone:4" };
            int[] stations = { 1, 2, 2, 3, 4, 1, 3 };
            string[] works = { "piece_workbench", "piece_workbench", "forge", "forge", "forge", "piece_magetable", "piece_magetable" };
            float[] armor = { 8, 14, 20, 28, 36, 48, 56 };
            string[] tints = { "#C59B6D", "#E8D3A0", "#809A65", "#B6D8F2", "#677E82", "#9FE5C4", "#E96C48" };
            for (int i = 0; i < names.Length; i++)
            {
                string section = $"Focus.{names[i]}";
                Tiers.Add(new TierConfig {
                    Prefab = "TW_Staff" + names[i], Name = names[i] + " Staff",
                    TopLevel = TWConfig.Bind(section, "TopLevel", FocusRules.DefaultTopLevels[i], "Highest character level this focus channels.", new AcceptableValueRange<int>(1, 20)),
                    StationLevel = TWConfig.Bind(section, "StationLevel", stations[i], "Minimum station level for crafting and upgrades."),
                    Station = TWConfig.Bind(section, "Station", works[i], "Crafting and repair station prefab."),
                    Materials = TWConfig.Bind(section, "Materials", recipes[i], "Base recipe prefab:amount pairs."),
                    BlockArmor = TWConfig.Bind(section, "BlockArmor", armor[i], "Block armor at quality one."),
                    FitOffset = TWConfig.Bind(section, "FitOffset", UnityEngine.Vector3.zero, "Offset in metres on top of automatic hand fitting.", false),
                    FitRotation = TWConfig.Bind(section, "FitRotation", UnityEngine.Vector3.zero, "Degrees applied after automatic fitting, in attach axes.", false),
                    FitScale = TWConfig.Bind(section, "FitScale", 1f, "Positive uniform multiplier on the metre-sized model.", false),
                    Tint = TWConfig.Bind(section, "Tint", tints[i], "Unused since CHANGE-5 for models; retained for placeholder fallback.", false) });
            }
            // Runs only after the full tier list exists.
            StaffVisuals.Init();
            // Each migration step raises ConfigRevision and saves the file, so each step runs at
            // most once per config file, in the order 3, 4, 5. The revision 3 step rewrites only
            // the Finewood recipe.
            if (SpellCfg.ConfigRevision.Value < 3)
            {
                TierConfig plain = Tiers.First(t => t.Prefab == "TW_StaffFinewood");
                plain.Materials.Value = StaffModelRules.MigrateRecipe(SpellCfg.ConfigRevision.Value, plain.Materials.Value);
                SpellCfg.ConfigRevision.Value = 3; TWConfig.File.Save();
            }
            if (SpellCfg.ConfigRevision.Value < 4)
            {
                ProjectileSpeedMigration migration = ProjectileSpeedMigration.Apply(SpellCfg.ConfigRevision.Value, SpellCfg.ProjectileSpeed.Value);
                SpellCfg.ProjectileSpeed.Value = migration.Speed; SpellCfg.ConfigRevision.Value = migration.Revision; TWConfig.File.Save();
            }
            if (SpellCfg.ConfigRevision.Value < 5)
            {
                ImpactAutoMigration migration = ImpactAutoMigration.Apply(SpellCfg.ConfigRevision.Value, SpellCfg.ImpactDelays.Value, SpellCfg.ImpactFxAdvance.Value);
                SpellCfg.ImpactDelays.Value = migration.Delays; SpellCfg.ImpactFxAdvance.Value = migration.Advances; SpellCfg.ConfigRevision.Value = migration.Revision; TWConfig.File.Save();
            }
            // Registration waits for vanilla prefabs because the base staff and the Club are
            // looked up then. Verification waits until items are registered in ObjectDB.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += VerifyShields;
        }

        internal static bool IsStaff(ItemDrop.ItemData item) => StaffTier(item) != null;
        private static TierConfig StaffTier(ItemDrop.ItemData item)
        {
            // A null item or a missing drop prefab gives a null name, which matches no tier, so
            // the result is null.
            string prefab = item?.m_dropPrefab?.name;
            return Tiers.FirstOrDefault(t => t.Prefab == prefab);
        }

        internal static bool Required(CharacterRecord r, SpellDef s)
        {
            // A racial free cast only waives the focus while that feature still has uses left.
            bool racial = SpellEngine.RacialFreeCast(r, s, out string family) && CharacterApi.FeatureUsesLeft(family) > 0;
            return r != null && FocusRules.Required(r.Class, s, RequireFor?.Value ?? FocusRequirement.Offensive, racial);
        }

        /// <summary>
        /// A staff in the right hand wins. Otherwise, only classes listed in
        /// HolySymbolShieldClasses may use a left-hand shield, whose table tier selects Tiers[tier
        /// - 1]. For example, a Cleric holding ShieldIronTower gets tier 3, the third staff's
        /// TopLevel (default 6). With no focus, the method returns 0, quality 1 and a null name.
        /// </summary>
        internal static int EquippedTop(Player p, CharacterRecord r, out int quality, out string name)
        {
            quality = 1; name = null;
            if (p == null) return 0;
            var item = p.m_rightItem; var tier = StaffTier(item);
            if (tier != null) { quality = item.m_quality; name = tier.Name; return tier.TopLevel.Value; }
            // Class names are matched against the enum's ToString after trimming, and the match is
            // case-sensitive.
            if (r == null || !(ShieldClasses?.Value ?? "Cleric,Paladin").Split(',').Any(c => c.Trim() == r.Class.ToString())) return 0;
            item = p.m_leftItem;
            if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return 0;
            int index = FocusRules.ShieldTier(item.m_dropPrefab?.name, ShieldTiers?.Value ?? FocusRules.DefaultShieldTiers);
            if (index <= 0 || index > Tiers.Count) return 0;
            quality = item.m_quality; name = Localization.instance.Localize(item.m_shared.m_name);
            return Tiers[index - 1].TopLevel.Value;
        }

        /// <summary>
        /// Returns null when the cast may go ahead and a player-facing message otherwise. The
        /// suggested staff is the first tier in list order whose TopLevel allows the spell.
        /// </summary>
        internal static string Failure(Player p, CharacterRecord r, SpellDef s)
        {
            if (!Required(r, s)) return null;
            int top = EquippedTop(p, r, out _, out string name);
            if (top <= 0) return "You need a focus in hand to cast " + s.Name + ".";
            if (FocusRules.Allows(s.Level, top)) return null;
            var needed = Tiers.FirstOrDefault(t => FocusRules.Allows(s.Level, t.TopLevel.Value));
            return "Your " + name + " can't channel " + SpellPoints.Ordinal(s.Level) + "-level spells." + (needed != null ? " Craft a " + needed.Name + "." : "");
        }

        /// <summary>
        /// Without a focus requirement, the uncapped level is used with no quality factor. For
        /// example, level 12 holding a staff with top 9 at quality 2 and bonus 0.1 gives
        /// SpellMath.TierScale(s, 9) × 1.1.
        /// </summary>
        internal static float TierScale(Player p, CharacterRecord r, SpellDef s, int level)
        {
            if (!Required(r, s)) return SpellMath.TierScale(s, level);
            int quality; int top = EquippedTop(p, r, out quality, out string unused);
            level = FocusRules.CappedLevel(level, top);
            return SpellMath.TierScale(s, level) * FocusRules.QualityMultiplier(quality, QualityBonus?.Value ?? .1f);
        }

        private static void Register()
        {
            // Unsubscribing first means the staffs are registered only once, even if the event
            // fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            foreach (var tier in Tiers)
            {
                // Each tier has its own try, so a bad recipe logs an error and skips only that
                // staff.
                try
                {
                    var requirements = new List<RequirementConfig>();
                    foreach (string part in tier.Materials.Value.Split(','))
                    {
                        string[] pair = part.Split(':');
                        // Any pair without exactly one colon, or with a non-numeric or below-one
                        // amount, rejects the whole tier.
                        if (pair.Length != 2 || !int.TryParse(pair[1], out int amount) || amount < 1) throw new System.ArgumentException("Invalid materials: " + part);
                        // The per-upgrade amount is the rounded-up fraction of the base amount.
                        // Patch_Focus_UpgradeAmount returns it for every quality above one.
                        requirements.Add(new RequirementConfig(pair[0].Trim(), amount, FocusRules.UpgradeAmount(amount, UpgradeMaterialFraction.Value), true));
                    }
                    string key = "tw_item_" + tier.Prefab.ToLowerInvariant();
                    var item = new CustomItem(tier.Prefab, CloneBasePrefab, new ItemConfig {
                        Name = "$" + key, Description = "$" + key + "_desc", CraftingStation = tier.Station.Value,
                        RepairStation = tier.Station.Value, MinStationLevel = tier.StationLevel.Value, Requirements = requirements.ToArray() });
                    var shared = item.ItemDrop.m_itemData.m_shared;
                    // Block power comes from the tier, and the quality cap comes from MaxQuality,
                    // read once at registration.
                    shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                    shared.m_blockPower = tier.BlockArmor.Value;
                    shared.m_maxQuality = MaxQuality.Value;
                    shared.m_attack = shared.m_attack.Clone();
                    // Spawns, the projectile and the eitr and stamina costs are cleared on the
                    // cloned attack, so the staff's primary attack carries none of the base
                    // prefab's effects.
                    shared.m_attack.m_spawnOnTrigger = null; shared.m_attack.m_spawnOnHit = null;
                    shared.m_attack.m_attackProjectile = null; shared.m_attack.m_attackEitr = 0; shared.m_attack.m_attackStamina = 0;
                    // Non-cast melee and Shillelagh-state behaviour, based on the Club.
                    var baseShared = PrefabManager.Instance.GetPrefab("Club")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                    StaffMelee.Configure(shared, baseShared);
                    // Tinting happens only when the configured string parses as an HTML colour.
                    // StaffVisuals.TryApply runs afterwards.
                    if (ColorUtility.TryParseHtmlString(tier.Tint.Value, out Color color)) Tint(item.ItemPrefab, color);
                    // Staff models override the tinted clone.
                    StaffVisuals.TryApply(item.ItemPrefab, tier);
                    var text = new Dictionary<string, string>{
                        {key, tier.Name}, {key + "_desc", "Arcane focus. Channels spells up to level " + HighestSpellLevel(tier.TopLevel.Value) + " for Bard, Cleric, Druid, Sorcerer, Warlock and Wizard. Secondary attack (middle mouse by default): melee swing, using Clubs. Shillelagh enchants its melee hits." } };
                    { TWLoc.Add(text); FocusRecipes.Add(item.Recipe.Recipe);
                        foreach (var requirement in item.Recipe.Recipe.m_resources) FocusMaterials.Add(requirement);
                        ItemManager.Instance.AddItem(item); }
                }
                catch (System.Exception error) { TWLog.Error("[Focus] " + tier.Prefab + ": " + error); }
            }
        }
        /// <summary>
        /// Scans spell levels 1 to 9 and keeps the highest one Allows accepts, returning 0 if none
        /// qualifies.
        /// </summary>
        internal static int HighestSpellLevel(int top) { int n = 0; for (int i = 1; i <= 9; i++) if (FocusRules.Allows(i, top)) n = i; return n; }
        private static void Tint(GameObject prefab, Color color)
        {
            // Skipped when there is no graphics device, since rendering and texture reads below
            // need one.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.materials) if (material.HasProperty("_Color")) material.color *= color;
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Only the first icon is replaced, on a copy of the icon array.
            if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) return;
            // The temporary render target matches the full texture size, and the previously active
            // target is saved so finally can restore it.
            var original = shared.m_icons[0]; var texture = original.texture; var target = RenderTexture.GetTemporary(texture.width, texture.height, 0); var previous = RenderTexture.active;
            try
            {
                // Blit first and read the readable render target, since the icon texture itself may not be readable.
                Graphics.Blit(texture, target); RenderTexture.active = target;
                var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                // ReadPixels copies from the active render target set just above. Because the copy
                // has the same size as the source, original.rect still points at the right region.
                copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                var pixels = copy.GetPixels();
                for (int i = 0; i < pixels.Length; i++) pixels[i] *= color;
                copy.SetPixels(pixels); copy.Apply();
                // Cloning the array keeps any other holder of the old array on the untinted icon.
                var sprites = (Sprite[])shared.m_icons.Clone();
                sprites[0] = Sprite.Create(copy, original.rect, new Vector2(0.5f, 0.5f), original.pixelsPerUnit);
                shared.m_icons = sprites;
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(target); }
        }
        /// <summary>
        /// Only logs missing shield and material prefabs and changes nothing. It does nothing while
        /// ObjectDB is not yet created.
        /// </summary>
        private static void VerifyShields()
        {
            if (ObjectDB.instance == null) return;
            foreach (string part in ShieldTiers.Value.Split(','))
            {
                // The text before the first colon is taken as the prefab, so an entry without a
                // colon is checked as a whole name.
                string prefab = part.Split(':')[0].Trim();
                if (ObjectDB.instance.GetItemPrefab(prefab) == null) TWLog.Error("[Focus] ObjectDB missing shield prefab: " + prefab);
            }
            foreach (var tier in Tiers)
                foreach (string part in tier.Materials.Value.Split(','))
                {
                    string prefab = part.Split(':')[0].Trim();
                    if (ObjectDB.instance.GetItemPrefab(prefab) == null) TWLog.Error("[Focus] ObjectDB missing material prefab: " + prefab);
                }
        }
    }

    /// <summary>Keeps focus upgrade material amounts constant at every quality above one.</summary>
    [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
    internal static class Patch_Focus_UpgradeAmount
    {
        /// <summary>
        /// Quality one uses the normal amount. At higher qualities, focus requirements return
        /// m_amountPerLevel and skip the original method. For example, Wood:10 costs 10 to craft
        /// and 5 for every upgrade.
        /// </summary>
        private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            if (qualityLevel <= 1 || !SpellFocus.FocusMaterials.Contains(__instance)) return true;
            __result = __instance.m_amountPerLevel; return false;
        }
    }

    /// <summary>Focus recipes require only their minimum station level, also for upgrades.</summary>
    [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
    internal static class Patch_Focus_UpgradeStation
    {
        /// <summary>
        /// Non-focus recipes fall through to the original method. Focus recipes always report their
        /// minimum level, raised to at least 1 if configured lower.
        /// </summary>
        private static bool Prefix(Recipe __instance, ref int __result)
        {
            if (!SpellFocus.FocusRecipes.Contains(__instance)) return true;
            __result = System.Math.Max(1, __instance.m_minStationLevel); return false;
        }
    }
}
