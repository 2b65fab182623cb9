using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// The Warlock's pact familiar (Features.Familiar): TW_PactHound, a wolf that is summoned tamed
    /// and commandable, follows its Warlock and never spawns in the wild. It breeds not and drops
    /// nothing.
    /// </summary>
    public static class TW_PactHound
    {
        public const string Prefab = "TW_PactHound";
        private const string Base = "Wolf";

        public static void AddLocalization()
        {
            TWLoc.Add(new Dictionary<string, string> { { "tw_pacthound_name", "Pact Hound" } });
        }

        /// <summary>Jotunn's vanilla-creatures moment: clones the wolf once, then unhooks.</summary>
        public static void Register()
        {
            try
            {
                if (PrefabManager.Instance.GetPrefab(Base) == null) return;
                CustomCreature creature = new CustomCreature(Prefab, Base, new CreatureConfig());
                GameObject go = creature.Prefab;
                if (go == null) { TWLog.Warn("[Bestiary] " + Prefab + ": base prefab " + Base + " not found"); return; }
                Character c = go.GetComponent<Character>();
                if (c != null) c.m_name = "$tw_pacthound_name";
                // Summoned, never bred: a tameable that can be commanded, without procreation.
                Tameable tame = go.GetComponent<Tameable>() ?? go.AddComponent<Tameable>();
                tame.m_commandable = true;
                Variants.RemoveAll<Procreation>(go);
                CharacterDrop drop = go.GetComponent<CharacterDrop>();
                if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>();
                if (CreatureManager.Instance.AddCreature(creature)) TWLog.Info("[Bestiary] registered " + Prefab);
                CreatureManager.OnVanillaCreaturesAvailable -= Register;
            }
            catch (Exception e) { Safe.Log(Prefab + ".Register", e); }
        }
    }
}
