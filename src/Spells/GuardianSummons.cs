/*
 * Registers a friendly armed spirit-guardian creature once vanilla creatures are available.
 * Configure stamps each spawned guardian's ZDO with owner, power and end time and sets its health.
 * GuardianBehaviour then polls that data, unsummoning the guardian or pulling it back to its
 * owner. A Damage prefix turns a guardian's hits into fire and spirit damage taken from the stored
 * power.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Bestiary.Npcs;
using FennoTia.Core;

namespace FennoTia.Spells {
    internal static class GuardianSummons {
        internal const string Prefab = "TW_SpiritGuardian";
        static bool _done;

        internal static void Init() {
            CreatureManager.OnVanillaCreaturesAvailable += OnCreatures;
        }

        internal static void OnCreatures() {
            if (!RegistrationGuard.ShouldRegister(_done, RegistrationGuard.PrefabExists(Prefab))) return;
            // The flag is set before the try, so a failed build is not attempted again.
            _done = true;
            try {
                var spec = new HumanoidNpcSpec {
                    PrefabName = Prefab, NameToken = "$tw_spirit_guardians",
                    Group = "SpiritGuardians", Faction = Character.Faction.PlayerSpawned,
                    Health = SpellTuning.Get("GuardianHealth"),
                    AiTemplate = "Skeleton_Friendly",
                    AlwaysEquip = new[] { "SwordIron", "ShieldBanded", "ArmorBronzeChest",
                                          "ArmorBronzeLegs", "HelmetBronze" },
                    Drops = new HumanoidNpcDrop[0],
                    TuneCharacter = h => { h.m_tamed = true; },
                    Finish = go => {
                        // Added only when the AI template lacks one; GuardianBehaviour unsummons
                        // through this component.
                        if (go.GetComponent<Tameable>() == null) go.AddComponent<Tameable>();
                        go.AddComponent<GuardianBehaviour>();
                    },
                };
                CustomCreature creature = HumanoidNpcBuilder.Build(spec);
                // A null build skips the creature but still registers the display name.
                if (creature != null) CreatureManager.Instance.AddCreature(creature);
                TWLoc.Add(new Dictionary<string, string> { { "tw_spirit_guardians", "Spirit Guardians" } });
            } catch (Exception ex) { TWLog.Error("[Spells] spirit guardian registration failed: " + ex); }
        }

        internal static void Configure(GameObject go, CastCtx c) {
            Character ch = go.GetComponent<Character>();
            ZDO z = ch.m_nview.GetZDO();
            z.Set("TW_guardian_owner", c.P.GetZDOID());
            // Power is GuardianPower times the tier, passed through SpellMath.Scale, and is read
            // back by the radiant damage prefix.
            z.Set("TW_guardian_power", SpellMath.Scale(c, SpellTuning.Get("GuardianPower") * c.Tier, true));
            // Stored in network-time ticks: a 30 s duration adds 30 × 10,000,000 = 300,000,000
            // ticks.
            z.Set("TW_guardian_end", ZNet.instance.GetTime().Ticks + (long)(c.Duration * TimeSpan.TicksPerSecond));
            // For example, GuardianHealth 100, Tier 2 and a factor of 1.5 give 300. Both max and
            // current health are set so it spawns full.
            float hp = SpellTuning.Get("GuardianHealth") * c.Tier * Scaling.Factor(c.Skill);
            ch.SetMaxHealth(hp);
            ch.SetHealth(hp);
        }

    }

    internal sealed class GuardianBehaviour : MonoBehaviour {
        /// <summary>
        /// Next game time at which FixedUpdate does its checks, spacing them 0.25 s apart.
        /// </summary>
        float _next;
        Character _character;

        void Start() {
            _character = GetComponent<Character>();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
                foreach (Material m in r.materials) {
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(1f, 0.85f, 0.2f, 0.55f));
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(0.6f, 0.45f, 0.05f));
                }
            }
            Light light = gameObject.AddComponent<Light>();
            light.color = new Color(1f, 0.85f, 0.2f);
            light.range = 3f;
            light.intensity = 0.7f;
            light.shadows = LightShadows.None;
        }

        void FixedUpdate() {
            if (_character == null || Time.time < _next) return;
            _next = Time.time + 0.25f;
            ZNetView nv = _character.m_nview;
            // Only the ZDO owner unsummons or moves the guardian, so peers do not act on the same
            // creature.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            GameObject owner = ZNetScene.instance.FindInstance(z.GetZDOID("TW_guardian_owner"));
            Player op = owner == null ? null : owner.GetComponent<Player>();
            // A missing end time reads as 0, so such a guardian is unsummoned on its first check.
            if (op == null || op.IsDead() || ZNet.instance.GetTime().Ticks > z.GetLong("TW_guardian_end", 0L)) {
                Tameable t = GetComponent<Tameable>();           // its spell time is over
                if (t != null) t.UnSummon();
                return;
            }
            float leash = SpellTuning.Get("GuardianLeash");
            // With a leash of 30, a guardian 31 m away drops its target, follows the owner and is
            // placed 2 m to the owner's right.
            if (Vector3.Distance(op.transform.position, transform.position) > leash) {
                MonsterAI ai = GetComponent<MonsterAI>();
                if (ai != null) { ai.m_targetCreature = null; ai.SetFollowTarget(op.gameObject); }
                transform.position = op.transform.position + op.transform.right * 2f;  // beside you
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    static class Patch_Guardian_Radiant {
        /// <summary>The sphere radiates: the guardian's strikes fall as radiance.</summary>
        static void Prefix(HitData hit) {
            // Runs before the damage is applied, so the rewritten hit is what the target takes.
            Character a = hit?.GetAttacker();
            if (a == null || a.GetComponent<GuardianBehaviour>() == null) return;
            float power = a.m_nview.GetZDO().GetFloat("TW_guardian_power", 0f);
            // Guardians without stored power deal their normal weapon damage.
            if (power <= 0f) return;
            // All damage types are cleared first, so none of the weapon's damage remains. With
            // power 50 and share 0.7: fire 35, spirit 15.
            hit.m_damage = default;
            float share = Mathf.Clamp01(SpellTuning.Get("GuardianFireShare"));
            hit.m_damage.m_fire = power * share;
            hit.m_damage.m_spirit = power * (1f - share);
            hit.m_skill = Faith.Skill;
        }
    }
}
