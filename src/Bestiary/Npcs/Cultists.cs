using System.Collections.Generic;
using FennoTia.Abilities;
using FennoTia.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FennoTia.Bestiary.Npcs
{
    /// <summary>
    /// The swamp's people: the Green Hag with her flint-knife claws and illusory decoys, the
    /// decoys themselves, robed cultists with club or knife, and the Necromancer, who keeps his
    /// distance, fires slow spirit bolts from his staff and raises skeletons.
    /// </summary>
    internal static class Cultists
    {
        internal const string StaffPrefab = "TW_NecromancerStaff";
        /// <summary>The fuling shaman's fire staff: a monster staff that fires a projectile.</summary>
        internal const string StaffBase = "GoblinShaman_Staff_Fireball";
        internal const float StaffBlunt = 8f;
        internal const float StaffSpirit = 22f;
        /// <summary>A slow bolt that can be sidestepped (the fuling fireball flies at about 25 m/s).</summary>
        internal const float StaffBoltSpeed = 10f;
        /// <summary>He casts from this band of distances and only draws the knife when cornered.</summary>
        internal const float StaffRangeMin = 8f;
        internal const float StaffRangeMax = 25f;
        /// <summary>The greydwarf shaman's AI: a caster that hangs back.</summary>
        internal const string CasterAi = "Greydwarf_Shaman";

        private static readonly Vector3[] HagSkins =
        {
            new Vector3(0.55f, 0.8f, 0.45f), new Vector3(0.45f, 0.7f, 0.38f), new Vector3(0.6f, 0.75f, 0.5f)
        };
        private static readonly Vector3[] HagHairColors =
        {
            new Vector3(0.12f, 0.14f, 0.1f), new Vector3(0.3f, 0.33f, 0.28f), new Vector3(0.2f, 0.28f, 0.15f)
        };

        internal static void AddLocalization()
        {
            TWLoc.Add(new Dictionary<string, string>
            {
                { "tw_item_necromancerstaff", "Necromancer's staff" },
                { "tw_item_necromancerstaff_desc", "Blackened bone bound with sinew. It hums with a cold, hungry light." }
            });
        }

        internal static void RegisterItems()
        {
            if (RegistrationGuard.PrefabExists(StaffPrefab)) return;
            CustomItem staff = new CustomItem(StaffPrefab, StaffBase);
            if (staff.ItemDrop == null)
            {
                TWLog.Error("[Bestiary] necromancer staff: base item '" + StaffBase + "' not found");
                return;
            }
            ItemDrop.ItemData.SharedData shared = staff.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$tw_item_necromancerstaff";
            shared.m_description = "$tw_item_necromancerstaff_desc";
            shared.m_damages = new HitData.DamageTypes { m_blunt = StaffBlunt, m_spirit = StaffSpirit };
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_attack.m_projectileVel = StaffBoltSpeed;
            shared.m_aiAttackRange = StaffRangeMax;
            shared.m_aiAttackRangeMin = StaffRangeMin;
            ItemManager.Instance.AddItem(staff);
        }

        internal static CustomCreature Build(CreatureDef def)
        {
            HumanoidNpcSpec spec;
            switch (def.Id)
            {
                case "GreenHag":
                    spec = NpcDefs.Spec(def, new[]
                    {
                        new DropSpec("Coins", 10, 30, 0.8f), new DropSpec("Guck", 1, 3, 0.6f),
                        new DropSpec("Bloodbag", 1, 2, 0.5f)
                    }, go => go.AddComponent<TWHagIllusion>());
                    // The knife stands in for her claws.
                    spec.AlwaysEquip = new[] { "KnifeFlint" };
                    spec.Look = Hag();
                    break;
                case "HagDecoy":
                    // Unarmed, no loot: an illusion wearing the hag's look (copied when she
                    // conjures it).
                    spec = NpcDefs.Spec(def, new DropSpec[0], go => go.AddComponent<TWIllusionDecoy>());
                    spec.Look = Hag();
                    break;
                case "Necromancer":
                    spec = NpcDefs.Spec(def, new[]
                    {
                        new DropSpec("Coins", 8, 24, 1f), new DropSpec("BoneFragments", 2, 4, 0.6f)
                    }, go => go.AddComponent<TWRaiser>().Kind = TWRaiseKind.NecromancerSkeleton);
                    spec.AiTemplate = CasterAi;
                    // The staff is equipped last, so it is in hand; the knife waits for close
                    // quarters.
                    spec.AlwaysEquip = new[] { "ArmorRagsChest", "ArmorRagsLegs", "KnifeFlint", StaffPrefab };
                    spec.Look = NpcDefs.Folk(0.3f);
                    break;
                default:
                    spec = NpcDefs.Spec(def, new[]
                    {
                        new DropSpec("Coins", 1, 6, 0.5f), new DropSpec("BoneFragments", 1, 2, 0.3f)
                    }, null);
                    spec.AlwaysEquip = new[] { "ArmorRagsChest", "ArmorRagsLegs" };
                    spec.RandomWeapons = new[] { "Club", "KnifeFlint" };
                    spec.Look = NpcDefs.Folk(0.4f);
                    break;
            }
            return HumanoidNpcBuilder.Build(spec);
        }

        private static HumanoidNpcLook Hag()
        {
            return new HumanoidNpcLook
            {
                FemaleChance = 1f,
                SkinTones = HagSkins,
                FemaleHair = NpcDefs.FemaleHair,
                HairColors = HagHairColors
            };
        }
    }
}
