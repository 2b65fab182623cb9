/*
 * Builds the Frost Giant as a humanoid NPC: it turns a CreatureDef into a HumanoidNpcSpec with
 * fixed mountain group, faction, speeds, gear and appearance, and passes the spec to
 * HumanoidNpcBuilder.
 */
using System;
using Jotunn.Entities;
using FennoTia.Bestiary.Npcs;
using UnityEngine;

namespace FennoTia.Bestiary
{
    internal static class MountainNpcs
    {
        internal static CustomCreature Build(CreatureDef d)
        {
            // Array.ConvertAll throws on a null array, so d.Drops and d.Spawns must be non-null
            // here, unlike BuildClone where Drops may be null.
            HumanoidNpcSpec spec = new HumanoidNpcSpec
            {
                PrefabName = d.Prefab,
                NameToken = "$" + d.NameKey,
                Health = d.Health,
                Group = "TW_Mountain",
                Faction = Character.Faction.MountainMonsters,
                WalkSpeed = 2.2f,
                RunSpeed = 6f,
                AlwaysEquip = new[] { "ArmorWolfChest", "ArmorWolfLegs" },
                RandomWeapons = new[] { "BattleaxeCrystal" },
                Look = new HumanoidNpcLook
                {
                    FemaleChance = 0.3f,
                    SkinTones = new[] { new Vector3(0.55f, 0.8f, 1f) },
                    MaleHair = new[] { "Hair1" },
                    FemaleHair = new[] { "Hair1" },
                    MaleBeard = new[] { "Beard1" }
                },
                Drops = Array.ConvertAll(d.Drops, x => new HumanoidNpcDrop
                {
                    Prefab = x.Prefab,
                    Min = x.Min,
                    Max = x.Max,
                    Chance = x.Chance
                }),
                SpawnConfigs = Array.ConvertAll(d.Spawns, x => x.ToConfig(d.Prefab)),
                Finish = go => go.transform.localScale *= d.Scale
            };
            // Finish multiplies the built object's scale by d.Scale, with no check for a value of
            // 1.
            return HumanoidNpcBuilder.Build(spec);
        }
    }
}
