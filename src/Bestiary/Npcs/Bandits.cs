using System.Collections.Generic;
using FennoTia.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FennoTia.Bestiary.Npcs
{
    /// <summary>
    /// The bandits: raiders in leather with a club or an axe, archers with the bandit bow and a
    /// flint knife, and the captain in troll leather with bronze, who rallies the band.
    /// </summary>
    internal static class Bandits
    {
        internal const string BowPrefab = "TW_BanditBow";
        /// <summary>The draugr's bow: a monster bow that needs no arrows.</summary>
        internal const string BowBase = "draugr_bow";
        internal const float BowPierce = 14f;
        /// <summary>The archer shoots from this band of distances and draws the knife when closer.</summary>
        internal const float BowRangeMin = 6f;
        internal const float BowRangeMax = 22f;

        internal static void AddLocalization()
        {
            TWLoc.Add(new Dictionary<string, string>
            {
                { "tw_item_banditbow", "Bandit bow" },
                { "tw_item_banditbow_desc", "A short, well-worn hunting bow." }
            });
        }

        internal static void RegisterItems()
        {
            if (RegistrationGuard.PrefabExists(BowPrefab)) return;
            CustomItem bow = new CustomItem(BowPrefab, BowBase);
            if (bow.ItemDrop == null)
            {
                TWLog.Error("[Bestiary] bandit bow: base item '" + BowBase + "' not found");
                return;
            }
            ItemDrop.ItemData.SharedData shared = bow.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$tw_item_banditbow";
            shared.m_description = "$tw_item_banditbow_desc";
            shared.m_damages = new HitData.DamageTypes { m_pierce = BowPierce };
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_aiAttackRange = BowRangeMax;
            shared.m_aiAttackRangeMin = BowRangeMin;
            ItemManager.Instance.AddItem(bow);
        }

        internal static CustomCreature Build(CreatureDef def)
        {
            HumanoidNpcSpec spec;
            switch (def.Id)
            {
                case "BanditArcher":
                    spec = NpcDefs.Spec(def, new[]
                    {
                        new DropSpec("Coins", 2, 10, 0.6f), new DropSpec("ArrowWood", 3, 8, 0.6f),
                        new DropSpec("LeatherScraps", 1, 2, 0.4f)
                    }, null);
                    // The bow is equipped last, so it is in hand; the knife waits in the pack for
                    // close quarters.
                    spec.AlwaysEquip = new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "KnifeFlint", BowPrefab };
                    spec.Look = NpcDefs.Folk(0.4f);
                    break;
                case "BanditCaptain":
                    spec = NpcDefs.Spec(def, new[]
                    {
                        new DropSpec("Coins", 15, 40, 1f), new DropSpec("Bronze", 1, 2, 0.4f),
                        new DropSpec("TrollHide", 1, 2, 0.4f)
                    }, go =>
                    {
                        if (go.GetComponent<TWCaptainRally>() == null) go.AddComponent<TWCaptainRally>();
                    });
                    spec.AlwaysEquip = new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather" };
                    spec.RandomWeapons = new[] { "SwordBronze", "AxeBronze" };
                    spec.Look = NpcDefs.Folk(0.25f);
                    break;
                default:
                    spec = NpcDefs.Spec(def, new[]
                    {
                        new DropSpec("Coins", 2, 12, 0.6f), new DropSpec("LeatherScraps", 1, 3, 0.5f),
                        new DropSpec("Flint", 1, 2, 0.3f)
                    }, null);
                    spec.AlwaysEquip = new[] { "ArmorLeatherChest", "ArmorLeatherLegs" };
                    spec.RandomWeapons = new[] { "Club", "AxeStone", "AxeFlint" };
                    spec.Look = NpcDefs.Folk(0.3f);
                    break;
            }
            return HumanoidNpcBuilder.Build(spec);
        }
    }
}
