using System;
using System.Collections.Generic;
using System.Reflection;
using FennoTia.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FennoTia.Bestiary.Npcs
{
    /// <summary>
    /// Builds an AI humanoid from the player body: the clone keeps the body, its animations and
    /// its equipment visuals, swaps the Player for a plain Humanoid, borrows the AI of a vanilla
    /// creature, and gets the spec's name, health, side, gear, look, drops and spawns.
    /// </summary>
    public static class HumanoidNpcBuilder
    {
        public const string BodyPrefab = "Player";
        /// <summary>The AI template when the spec names none: the fuling's melee monster AI.</summary>
        public const string DefaultAiTemplate = "Goblin";

        /// <summary>Components of the player body that only a player uses.</summary>
        private static readonly HashSet<string> PlayerOnly = new HashSet<string>(StringComparer.Ordinal)
        {
            "Player", "PlayerController", "Talker", "Skills"
        };

        /// <summary>The creature, or null (with the reason logged) when a part is missing.</summary>
        public static CustomCreature Build(HumanoidNpcSpec spec)
        {
            if (spec == null || string.IsNullOrEmpty(spec.PrefabName))
            {
                TWLog.Error("[Bestiary] humanoid NPC without a prefab name");
                return null;
            }
            GameObject body = PrefabManager.Instance.GetPrefab(BodyPrefab);
            if (body == null || body.GetComponent<Player>() == null)
            {
                TWLog.Error("[Bestiary] " + spec.PrefabName + ": the player body prefab is not available");
                return null;
            }
            string templateName = string.IsNullOrEmpty(spec.AiTemplate) ? DefaultAiTemplate : spec.AiTemplate;
            GameObject template = PrefabManager.Instance.GetPrefab(templateName);
            BaseAI templateAi = template != null ? template.GetComponent<BaseAI>() : null;
            if (templateAi == null)
            {
                TWLog.Error("[Bestiary] " + spec.PrefabName + ": AI template '" + templateName + "' has no AI");
                return null;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(spec.PrefabName, body);
            Humanoid h = ToHumanoid(prefab);
            BaseAI ai = (BaseAI)prefab.AddComponent(templateAi.GetType());
            CopySerializedFields(templateAi, ai, templateAi.GetType());

            h.m_name = string.IsNullOrEmpty(spec.NameToken) ? spec.PrefabName : spec.NameToken;
            if (spec.Health > 0f) h.m_health = spec.Health;
            if (spec.Group != null) h.m_group = spec.Group;
            h.m_faction = spec.Faction;
            h.m_boss = false;
            if (spec.WalkSpeed > 0f) h.m_walkSpeed = spec.WalkSpeed;
            if (spec.RunSpeed > 0f) h.m_runSpeed = spec.RunSpeed;
            spec.TuneCharacter?.Invoke(h);

            h.m_defaultItems = Items(spec.AlwaysEquip, spec.PrefabName);
            h.m_randomWeapon = Items(spec.RandomWeapons, spec.PrefabName);
            h.m_randomShield = new GameObject[0];
            h.m_randomArmor = new GameObject[0];

            if (spec.Look != null)
                prefab.AddComponent<TWNpcLook>().Set(spec.Look);

            CharacterDrop drop = prefab.GetComponent<CharacterDrop>() ?? prefab.AddComponent<CharacterDrop>();
            drop.m_drops = Drops(spec.Drops, spec.PrefabName);

            CreatureConfig config = new CreatureConfig();
            foreach (SpawnConfig sc in spec.SpawnConfigs ?? new SpawnConfig[0])
                config.AddSpawnConfig(sc);
            CustomCreature creature = new CustomCreature(prefab, false, config);

            spec.Finish?.Invoke(prefab);
            return creature;
        }

        /// <summary>
        /// Replaces the Player with a plain Humanoid carrying the same serialized settings (body,
        /// unarmed weapon, effects, speeds), and removes the player-only components.
        /// </summary>
        private static Humanoid ToHumanoid(GameObject prefab)
        {
            Player player = prefab.GetComponent<Player>();
            Humanoid h = prefab.AddComponent<Humanoid>();
            CopySerializedFields(player, h, typeof(Humanoid));
            foreach (Component c in prefab.GetComponents<Component>())
                if (c != null && c != h && PlayerOnly.Contains(c.GetType().Name))
                    UnityEngine.Object.DestroyImmediate(c);
            return h;
        }

        /// <summary>
        /// Copies every field Unity would serialize (instance fields without [NonSerialized]),
        /// declared on type and its bases below MonoBehaviour, from one component to another.
        /// </summary>
        internal static void CopySerializedFields(Component from, Component to, Type type)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly) continue;
                    f.SetValue(to, f.GetValue(from));
                }
            }
        }

        /// <summary>The item prefabs of the names; missing names are logged and left out.</summary>
        internal static GameObject[] Items(string[] names, string owner)
        {
            List<GameObject> items = new List<GameObject>();
            foreach (string name in names ?? new string[0])
            {
                GameObject item = PrefabManager.Instance.GetPrefab(name);
                if (item == null || item.GetComponent<ItemDrop>() == null)
                {
                    TWLog.Warn("[Bestiary] " + owner + ": item '" + name + "' not found - left out");
                    continue;
                }
                items.Add(item);
            }
            return items.ToArray();
        }

        internal static List<CharacterDrop.Drop> Drops(HumanoidNpcDrop[] drops, string owner)
        {
            List<CharacterDrop.Drop> list = new List<CharacterDrop.Drop>();
            foreach (HumanoidNpcDrop d in drops ?? new HumanoidNpcDrop[0])
            {
                GameObject item = PrefabManager.Instance.GetPrefab(d.Prefab);
                if (item == null || item.GetComponent<ItemDrop>() == null)
                {
                    TWLog.Warn("[Bestiary] " + owner + ": drop '" + d.Prefab + "' is not an item prefab - skipped");
                    continue;
                }
                list.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = d.Min,
                    m_amountMax = Math.Max(d.Min, d.Max),
                    m_chance = d.Chance
                });
            }
            return list;
        }
    }
}
