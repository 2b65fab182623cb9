/*
 * Registers the Bestiary's creatures with Jotunn once the vanilla creatures are available. The
 * handler first registers status effects and items, each step isolated in its own try block. It
 * then walks Catalog.All, adopting prefabs that already exist or building new ones through
 * per-kind builders, and finally tunes spawns and logs the drop tables. BuildClone and ApplyDrops
 * are shared with other builders, and the Describe methods produce the text listings of creatures
 * and drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Bestiary.Mimic;
using FennoTia.Bestiary.Npcs;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Bestiary
{
    internal static class CreatureBuilder
    {
        /// <summary>
        /// Subscribes the handler only; the handler unsubscribes itself only after a pass in which
        /// the vanilla prefabs were found.
        /// </summary>
        public static void Hook()
        {
            CreatureManager.OnVanillaCreaturesAvailable += OnVanillaCreaturesAvailable;
        }

        /// <summary>
        /// Runs each time Jotunn raises OnVanillaCreaturesAvailable until a pass gets past the
        /// prefab check; status effects and items are registered before any creature, so creature
        /// builders can refer to them.
        /// </summary>
        private static void OnVanillaCreaturesAvailable()
        {
            PrefabManager prefabs = PrefabManager.Instance;
            // "Player", "Goblin" and "Troll" serve as the probe for whether vanilla prefabs are
            // loaded; returning here skips the unsubscribe, so the whole handler runs again on the
            // next event.
            if (prefabs.GetPrefab("Player") == null || prefabs.GetPrefab("Goblin") == null || prefabs.GetPrefab("Troll") == null)
            {
                TWLog.Warn("[Bestiary] vanilla prefabs are not available yet - will retry at the next menu start");
                return;
            }

            // Each registration step has its own try block, so one failing step is logged and the
            // rest still run.
            try
            {
                TWStatus.RegisterAll();
            }
            catch (Exception ex)
            {
                TWLog.Error(string.Format("[Bestiary] status effects failed: {0}", ex));
            }

            try
            {
                SwampStatus.RegisterAll();
            }
            catch (Exception ex)
            {
                TWLog.Error(string.Format("[Bestiary] swamp status effects failed: {0}", ex));
            }

            try
            {
                Bandits.RegisterItems();
            }
            catch (Exception ex)
            {
                TWLog.Error(string.Format("[Bestiary] bandit items failed: {0}", ex));
            }

            try
            {
                Cultists.RegisterItems();
            }
            catch (Exception ex)
            {
                TWLog.Error(string.Format("[Bestiary] necromancer staff failed: {0}", ex));
            }

            try
            {
                ScrollItem.RegisterItem();
            }
            catch (Exception ex)
            {
                TWLog.Error(string.Format("[Bestiary] spell scroll item failed: {0}", ex));
            }

            try
            {
                PotionItem.RegisterItem();
            }
            catch (Exception ex)
            {
                TWLog.Error(string.Format("[Bestiary] healing potion item failed: {0}", ex));
            }

            // Counts only creatures registered in this pass; adopted prefabs and ones registered
            // in an earlier pass are not included, so the final log can show fewer than
            // Catalog.All.Count.
            int registered = 0;
            foreach (CreatureDef def in Catalog.All)
            {
                if (def.Registered)
                    continue;
                // An already existing prefab is adopted rather than rebuilt, so a second pass
                // neither duplicates it nor loses its spawn tracking.
                if (RegistrationGuard.PrefabExists(def.Prefab))
                {
                    // Registered earlier (an earlier pass or another path): adopt it, so it is
                    // listed as registered and its spawns are tuned.
                    def.Registered = true;
                    def.PrefabObject = PrefabManager.Instance.GetPrefab(def.Prefab);
                    CustomCreature existing = CreatureManager.Instance.GetCreature(def.Prefab);
                    if (existing != null)
                        SpawnTuning.Track(def, existing.Spawns);
                    continue;
                }

                // A builder that throws is caught here, so one bad definition leaves the others to
                // register, and def.Registered stays false for it.
                try
                {
                    if (Register(def))
                        registered++;
                    else
                        TWLog.Error("[Bestiary] " + def.Prefab + " was NOT registered (see the messages above)");
                }
                catch (Exception ex)
                {
                    TWLog.Error(string.Format("[Bestiary] registering {0} failed: {1}", def.Prefab, ex));
                }
            }

            // Unsubscribed even when some definitions failed, so failed creatures are not retried
            // in later passes.
            CreatureManager.OnVanillaCreaturesAvailable -= OnVanillaCreaturesAvailable;

            try
            {
                // Runs after the loop, so it covers both newly registered and adopted definitions
                // tracked through SpawnTuning.Track.
                SpawnTuning.Apply(true);
            }
            catch (Exception ex)
            {
                Safe.Log("SpawnTuning.Apply", ex);
            }

            foreach (string line in DescribeAllDrops())
                TWLog.Info("[Bestiary] drops " + line);

            TWLog.Info(string.Format("[Bestiary] registered {0}/{1} creatures", registered, Catalog.All.Count));
        }

        /// <summary>
        /// Picks a builder by Kind, adds the Bestiary components, hands the creature to
        /// CreatureManager and marks the definition registered only if every step succeeded.
        /// </summary>
        private static bool Register(CreatureDef def)
        {
            CustomCreature creature;
            switch (def.Kind)
            {
                case CreatureKind.Humanoid:
                    // Among humanoids, the Id "FrostGiant" goes to MountainNpcs, any Id starting
                    // with "Bandit" goes to Bandits, and every other humanoid goes to Cultists.
                    creature = def.Id == "FrostGiant"
                        ? MountainNpcs.Build(def)
                        : def.Id.StartsWith("Bandit", StringComparison.Ordinal)
                            ? Bandits.Build(def)
                            : Cultists.Build(def);
                    break;
                case CreatureKind.Mimic:
                    creature = MimicBuilder.Build(def);
                    break;
                default:
                    creature = BuildClone(def);
                    break;
            }

            // Builders report failure by returning null, and that ends registration here.
            if (creature == null || creature.Prefab == null)
                return false;

            GameObject prefab = creature.Prefab;
            // The components are added only when missing, so a builder that already attached them
            // does not get a second copy.
            if (prefab.GetComponent<TWCreature>() == null)
                prefab.AddComponent<TWCreature>();
            if (def.LeaderGroup && prefab.GetComponent<TWLeaderGroup>() == null)
                prefab.AddComponent<TWLeaderGroup>();

            // If Jotunn rejects the creature, def stays unregistered and untracked.
            if (!CreatureManager.Instance.AddCreature(creature))
                return false;

            def.Registered = true;
            def.PrefabObject = prefab;
            SpawnTuning.Track(def, creature.Spawns);
            // Shows the live config value when a HealthCfg or DamageCfg exists, otherwise the
            // definition's default.
            TWLog.Info(string.Format("[Bestiary] {0}: HP {1:0}, damage x{2:0.##}, CR {3}, spawn rules {4}",
                def.Prefab, def.HealthCfg != null ? def.HealthCfg.Value : def.Health,
                def.DamageCfg != null ? def.DamageCfg.Value : def.DamageScale, def.Cr, def.Spawns.Length));
            return true;
        }

        /// <summary>
        /// Builds a creature by cloning def.Base and overriding its name, health, group, faction,
        /// scale and tint, then drops, then the definition's own Customize hook; returns null when
        /// the base is missing or lacks a Character.
        /// </summary>
        internal static CustomCreature BuildClone(CreatureDef def)
        {
            CreatureConfig config = new CreatureConfig();
            // One spawn config per SpawnRule, each named from the prefab and the rule's tag.
            foreach (SpawnRule rule in def.Spawns)
                config.AddSpawnConfig(rule.ToConfig(def.Prefab));

            CustomCreature creature = new CustomCreature(def.Prefab, def.Base, config);
            GameObject prefab = creature.Prefab;
            if (prefab == null)
            {
                TWLog.Error("[Bestiary] base prefab '" + def.Base + "' for " + def.Prefab + " not found");
                return null;
            }

            Character character = prefab.GetComponent<Character>();
            if (character == null)
            {
                TWLog.Error("[Bestiary] base prefab '" + def.Base + "' has no Character component");
                return null;
            }

            // A "$" prefix turns NameKey into a localization token.
            character.m_name = "$" + def.NameKey;
            character.m_health = def.Health;
            if (def.Group != null)
                character.m_group = def.Group;
            if (def.Faction.HasValue)
                character.m_faction = def.Faction.Value;
            // Scale multiplies the base's existing scale instead of replacing it, and values
            // approximately equal to 1 skip the write.
            if (!Mathf.Approximately(def.Scale, 1f))
                prefab.transform.localScale *= def.Scale;
            if (def.Tint.HasValue)
                TWTint.Apply(prefab, def.Tint.Value);

            // Customize runs after drops and tint, so it sees, and can override, everything set
            // above.
            ApplyDrops(prefab, def);
            def.Customize?.Invoke(prefab);
            return creature;
        }

        /// <summary>
        /// Three cases: explicit def.Drops replace the base table, with extras appended; otherwise
        /// an existing table is passed to DropRules.Build with the amount scale and extras;
        /// otherwise a CharacterDrop is added only if there are extras. An empty, non-null Drops
        /// array therefore leaves only the extras.
        /// </summary>
        internal static void ApplyDrops(GameObject prefab, CreatureDef def)
        {
            CharacterDrop characterDrop = prefab.GetComponent<CharacterDrop>();
            List<CharacterDrop.Drop> extras = new List<CharacterDrop.Drop>();
            // A null ExtraDrops counts as empty; specs whose prefab is not an item are dropped
            // with a warning by MakeDrop.
            foreach (DropSpec spec in def.ExtraDrops ?? new DropSpec[0])
            {
                CharacterDrop.Drop drop = MakeDrop(def, spec);
                if (drop != null)
                    extras.Add(drop);
            }

            if (def.Drops != null)
            {
                if (characterDrop == null)
                    characterDrop = prefab.AddComponent<CharacterDrop>();

                List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();
                foreach (DropSpec spec in def.Drops)
                {
                    CharacterDrop.Drop drop = MakeDrop(def, spec);
                    if (drop != null)
                        drops.Add(drop);
                }
                drops.AddRange(extras);
                characterDrop.m_drops = drops;
                return;
            }

            if (characterDrop != null)
            {
                characterDrop.m_drops = DropRules.Build(characterDrop.m_drops, def.DropAmountScale, extras, DropName);
                return;
            }

            if (extras.Count > 0)
            {
                characterDrop = prefab.AddComponent<CharacterDrop>();
                characterDrop.m_drops = extras;
            }
        }

        /// <summary>
        /// Returns null for a missing prefab or one without ItemDrop; the maximum is raised to at
        /// least the minimum, so Min 3 with Max 1 yields exactly 3.
        /// </summary>
        private static CharacterDrop.Drop MakeDrop(CreatureDef def, DropSpec spec)
        {
            GameObject item = PrefabManager.Instance.GetPrefab(spec.Prefab);
            if (item == null || item.GetComponent<ItemDrop>() == null)
            {
                TWLog.Warn("[Bestiary] " + def.Prefab + ": drop '" + spec.Prefab + "' is not an item prefab - skipped");
                return null;
            }

            return new CharacterDrop.Drop
            {
                m_prefab = item,
                m_amountMin = spec.Min,
                m_amountMax = Math.Max(spec.Min, spec.Max),
                m_chance = spec.Chance
            };
        }

        /// <summary>
        /// Passed to DropRules as the naming function; a drop without a prefab gets a null name.
        /// </summary>
        private static string DropName(CharacterDrop.Drop d)
        {
            return d.m_prefab != null ? d.m_prefab.name : null;
        }

        /// <summary>
        /// An unregistered definition, or one without a CharacterDrop, passes null to
        /// DropRules.Format.
        /// </summary>
        public static string DescribeDrops(CreatureDef def)
        {
            CharacterDrop characterDrop = def.PrefabObject != null ? def.PrefabObject.GetComponent<CharacterDrop>() : null;
            return DropRules.Format(characterDrop != null ? characterDrop.m_drops : null, DropName);
        }

        /// <summary>
        /// One line per catalog entry, with the prefab name padded to 18 characters; unregistered
        /// ones say NOT REGISTERED instead of listing drops.
        /// </summary>
        public static IEnumerable<string> DescribeAllDrops()
        {
            return Catalog.All.Select(d =>
                string.Format("{0,-18} {1}", d.Prefab, d.Registered ? DescribeDrops(d) : "NOT REGISTERED"));
        }

        /// <summary>
        /// A definition with no Enabled entry is listed as disabled, and the spawn factor is
        /// appended only when it differs from 1.
        /// </summary>
        public static IEnumerable<string> Describe()
        {
            return Catalog.All.Select(d =>
                string.Format("{0,-18} CR {1,-4} HP {2,5:0} dmg x{3:0.##}  ",
                    d.Prefab,
                    FormatCr(d.Cr),
                    d.HealthCfg != null ? d.HealthCfg.Value : d.Health,
                    d.DamageCfg != null ? d.DamageCfg.Value : d.DamageScale)
                + (d.Registered ? "registered" : "NOT REGISTERED")
                + ", " + (d.Enabled != null && d.Enabled.Value ? "enabled" : "disabled")
                + (d.SpawnMultiplier != null && !Mathf.Approximately(d.SpawnMultiplier.Value, 1f)
                    ? string.Format(", spawn x{0:0.##}", d.SpawnMultiplier.Value)
                    : ""));
        }

        /// <summary>
        /// Only 1/8, 1/4 and 1/2 get fraction text; anything else uses up to two decimals, e.g. 2
        /// gives "2" and 0.75 gives "0.75".
        /// </summary>
        public static string FormatCr(float cr)
        {
            if (Mathf.Approximately(cr, 0.125f))
                return "1/8";
            if (Mathf.Approximately(cr, 0.25f))
                return "1/4";
            if (Mathf.Approximately(cr, 0.5f))
                return "1/2";
            return cr.ToString("0.##");
        }
    }
}
