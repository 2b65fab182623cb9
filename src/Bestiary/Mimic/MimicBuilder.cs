using FennoTia.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace FennoTia.Bestiary.Mimic
{
    /// <summary>
    /// The Mimic: a clone of its base creature with the catalog's name, health, side and drops, a
    /// sticky bite that roots (Cfg.MimicRootSeconds), and a hoard: the contents of the chest it
    /// posed as, dropped when it dies. It never spawns on its own; forest-crypt chests turn into
    /// mimics when opened (MimicChest).
    /// </summary>
    internal static class MimicBuilder
    {
        internal static CustomCreature Build(CreatureDef def)
        {
            // No spawn configs: chest conversion is the mimic's only way into the world.
            CustomCreature creature = new CustomCreature(def.Prefab, def.Base, new CreatureConfig());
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
            character.m_name = "$" + def.NameKey;
            character.m_health = def.Health;
            if (def.Group != null) character.m_group = def.Group;
            if (def.Faction.HasValue) character.m_faction = def.Faction.Value;
            if (!Mathf.Approximately(def.Scale, 1f)) prefab.transform.localScale *= def.Scale;
            if (def.Tint.HasValue) TWTint.Apply(prefab, def.Tint.Value);
            CreatureBuilder.ApplyDrops(prefab, def);
            Variants.Hit(prefab, TWHitKind.MimicRoot);
            prefab.AddComponent<TWMimicHoard>();
            def.Customize?.Invoke(prefab);
            return creature;
        }
    }
}
