using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoTia.Bestiary.Npcs
{
    /// <summary>
    /// The parts every catalog humanoid shares: the spec filled from its CreatureDef, and the
    /// def's tint, scale, drop scaling, extra drops and Customize, which the registration does not
    /// apply to humanoids.
    /// </summary>
    internal static class NpcDefs
    {
        /// <summary>Natural skin tones from pale to dark brown (linear multipliers).</summary>
        internal static readonly Vector3[] HumanSkins =
        {
            new Vector3(1f, 0.86f, 0.78f), new Vector3(0.93f, 0.76f, 0.64f), new Vector3(0.8f, 0.62f, 0.5f),
            new Vector3(0.62f, 0.45f, 0.34f), new Vector3(0.42f, 0.3f, 0.22f)
        };
        internal static readonly string[] MaleHair = { "Hair1", "Hair2", "Hair3", "Hair4", "Hair5", "Hair6", "Hair7", "Hair8" };
        internal static readonly string[] FemaleHair = { "Hair9", "Hair10", "Hair11", "Hair12", "Hair13", "Hair14", "Hair15" };
        internal static readonly string[] Beards = { "BeardNone", "Beard1", "Beard2", "Beard3", "Beard4", "Beard5", "Beard6" };

        /// <summary>
        /// The spec of a catalog humanoid: prefab, name, health, group, faction and spawns from
        /// the def; drops are the def's own when it has any, else the builder's defaults, scaled
        /// and followed by the def's extras. Finish applies scale, tint and Customize, then extra.
        /// </summary>
        internal static HumanoidNpcSpec Spec(CreatureDef def, DropSpec[] defaultDrops, Action<GameObject> extra)
        {
            List<HumanoidNpcDrop> drops = new List<HumanoidNpcDrop>();
            foreach (DropSpec d in def.Drops ?? defaultDrops ?? new DropSpec[0])
                drops.Add(Drop(d, def.DropAmountScale));
            foreach (DropSpec d in def.ExtraDrops ?? new DropSpec[0])
                drops.Add(Drop(d, 1f));
            return new HumanoidNpcSpec
            {
                PrefabName = def.Prefab,
                NameToken = "$" + def.NameKey,
                Health = def.Health,
                Group = def.Group,
                Faction = def.Faction ?? Character.Faction.PlainsMonsters,
                Drops = drops.ToArray(),
                SpawnConfigs = Array.ConvertAll(def.Spawns, r => r.ToConfig(def.Prefab)),
                Finish = go =>
                {
                    if (!Mathf.Approximately(def.Scale, 1f)) go.transform.localScale *= def.Scale;
                    if (def.Tint.HasValue) TWTint.Apply(go, def.Tint.Value);
                    def.Customize?.Invoke(go);
                    extra?.Invoke(go);
                }
            };
        }

        /// <summary>A look of ordinary folk: mostly men, any natural skin, hair and beard.</summary>
        internal static HumanoidNpcLook Folk(float femaleChance)
        {
            return new HumanoidNpcLook
            {
                FemaleChance = femaleChance,
                SkinTones = HumanSkins,
                MaleHair = MaleHair,
                FemaleHair = FemaleHair,
                MaleBeard = Beards
            };
        }

        private static HumanoidNpcDrop Drop(DropSpec d, float scale)
        {
            return new HumanoidNpcDrop
            {
                Prefab = d.Prefab,
                Min = DropRules.ScaleAmount(d.Min, scale),
                Max = DropRules.ScaleAmount(d.Max, scale),
                Chance = d.Chance
            };
        }
    }
}
