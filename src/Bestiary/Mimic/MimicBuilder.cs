using Jotunn.Entities;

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
            // The catalog gives the Mimic no spawn rules: chest conversion is its only way into
            // the world.
            CustomCreature creature = CreatureBuilder.BuildClone(def);
            if (creature == null) return null;
            Variants.Hit(creature.Prefab, TWHitKind.MimicRoot);
            creature.Prefab.AddComponent<TWMimicHoard>();
            return creature;
        }
    }
}
