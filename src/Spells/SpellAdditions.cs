/*
 * Registers custom status effects and a consumable item, hooks them to game events, and keeps a
 * per-client record of placed lights that is replayed to peers. Init creates each effect, queues
 * its icon name, and subscribes to long-rest, death, prefab and item events. RegisterRpc adds the
 * mark-jump and light-request handlers on the routed RPC system. Placed lights are shared state in
 * PlacedLights and LightPositions, filled by RememberLight and cleared on a long rest or when a
 * different player spawns. The effect classes keep their numbers in Param, and two Harmony patches
 * read those effects back to change food maximums and incoming status effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Bestiary;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Aid, protection, recovery and utility mechanics.
    /// Magnitudes come from SpellTuning entries.</summary>
    internal static class SpellAdditions
    {
        /// <summary>
        /// Stable hashes of effect names used for SEMan lookups; each must match an id passed to
        /// Register in Init.
        /// </summary>
        internal static readonly int AidHash = "SE_TW_Aid".GetStableHashCode();
        internal static readonly int RegenHash = "SE_TW_CureRegeneration".GetStableHashCode();
        internal static readonly int RestoreHash = "SE_TW_Restoration".GetStableHashCode();
        internal const string RestoringBerry = "TW_GoodberryRestoring";
        /// <summary>
        /// Kept in step with LightPositions by RememberLight and ForgetLight; LightPositions drives
        /// replay, and this list drives stopping.
        /// </summary>
        internal static readonly List<string> PlacedLights = new List<string>();
        private static readonly Dictionary<string, Vector3> LightPositions = new Dictionary<string, Vector3>();
        /// <summary>
        /// Player ID of whoever last placed a light; zero means no light has been placed yet.
        /// </summary>
        private static long LightOwner;
        internal const short WetGraspMarker = -31101;
        private const string MarkRpc = "TW_MarkDied";

        internal static void RememberLight(string key, Vector3 position, Player caster)
        {
            // Each call overwrites the owner, so all remembered lights count as the latest
            // caster's.
            LightOwner = caster.GetPlayerID();
            PlacedLights.Add(key); LightPositions[key] = position;
        }

        internal static void ForgetLight(string key)
        {
            LightPositions.Remove(key); PlacedLights.Remove(key);
        }
        /// <summary>Replay this client's placed lights to a peer (0 = everyone). Runs when a
        /// peer asks for them (the RPC below) and on every local spawn.</summary>
        internal static void ReplayLights(long peer)
        {
            foreach (var kv in LightPositions)
                SpellFx.ReplayPlacedLight(peer, kv.Key, SpellCfg.LightRange.Value, kv.Value);
        }

        internal static void OnSpawn(Player player)
        {
            if (player == null || ZRoutedRpc.instance == null) return;
            // When a different player spawns on this client, the previous owner's lights are
            // stopped and forgotten before replay, so they are not shown for the new player.
            if (LightOwner != 0 && LightOwner != player.GetPlayerID())
            {
                foreach (var key in PlacedLights)
                    SpellFx.Stop(key, 0f);
                PlacedLights.Clear();
                LightPositions.Clear();
            }
            // Broadcasts whatever lights remain, then asks every peer to send its own lights back
            // through TW_RequestPlacedLights.
            ReplayLights(0);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "TW_RequestPlacedLights");
        }

        internal static bool Has(CastCtx c, string key)
        {
            return SpellUnlocks.Has(c.R, c.S.Id, key);
        }

        /// <summary>Damage multiplier against a wet target once unlocked.</summary>
        internal static float WetMultiplier(bool unlocked, bool wet, float bonus)
        {
            // With the unlock, a wet target and bonus 0.25 the result is 1.25; a negative bonus is
            // clamped to 0, giving 1.
            return unlocked && wet ? 1f + Math.Max(0f, bonus) : 1f;
        }

        /// <summary>A spiritual weapon's reaction stagger itself requires the unlock.</summary>
        internal static void SpiritualStagger(bool unlocked, System.Action send)
        {
            // send runs only when the unlock is held and the tuning value is positive.
            if (unlocked && SpellTuning.Get("SpiritualWeaponStagger") > 0f) send();
        }

        internal static float Residual(float damage, float block)
        {
            // Damage left after a block, never below 0: 30 damage against a block of 12 gives 18,
            // and a negative block counts as 0.
            return Math.Max(0f, damage - Math.Max(0f, block));
        }

        /// <summary>
        /// Effects made by Register, kept so their icons can be set later and the berry item can
        /// find its consume effect.
        /// </summary>
        private static readonly List<StatusEffect> Added = new List<StatusEffect>();

        internal static void Init()
        {
            Register<SE_TW_Ignited>("SE_TW_Ignited", "Burning", "Additional fire damage.", "fire_bolt");
            Register<SE_TW_Aid>("SE_TW_Aid", "Aid", "Extra maximum health.", "aid");
            Register<SE_TW_CureRegeneration>("SE_TW_CureRegeneration", "Restoring", "Health regenerates.", "cure_wounds");
            Register<SE_TW_Restoration>("SE_TW_Restoration", "Restoration", "Cleansed ailments are warded.", "lesser_restoration");
            Register<SE_TW_RestoringBerry>("SE_TW_GoodberryRestoring", "Goodberry", "Health and stamina.", "goodberry");
            CharacterApi.OnLongRest += OnLongRest;
            DamagePipeline.OnCharacterDied += MarkDied;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterBerry;
            // Icons are assigned only after items are registered, trying Icon with the queued name
            // first and IconByName second.
            ItemManager.OnItemsRegistered += () =>
            {
                foreach (var effect in Added)
                    effect.m_icon = SpellEngine.Icon(IconSources[effect.name]) ?? SpellEngine.IconByName(IconSources[effect.name]);
            };
            GuardianSummons.Init();
            Revivify.Init();
        }
        private static readonly Dictionary<string, string> IconSources = new Dictionary<string, string>();

        /// <summary>
        /// id becomes the effect's name and, lowercased with a tw_ prefix, its localization key;
        /// for example SE_TW_Aid gives $tw_se_tw_aid and $tw_se_tw_aid_tip.
        /// </summary>
        private static void Register<T>(string id, string title, string description, string icon) where T : StatusEffect
        {
            var effect = ScriptableObject.CreateInstance<T>();
            var key = "tw_" + id.ToLowerInvariant();
            effect.name = id;
            effect.m_name = "$" + key;
            effect.m_tooltip = "$" + key + "_tip";
            TWLoc.Add(new Dictionary<string, string> { [key] = title, [key + "_tip"] = description });
            IconSources[id] = icon;
            effect.m_startMessage = effect.m_stopMessage = "";
            Added.Add(effect);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        }

        private static bool _berryDone;
        private static void RegisterBerry()
        {
            // RegistrationGuard decides from the done flag and whether the prefab already exists.
            // The flag is set before the attempt, so a failure is logged once and not retried.
            if (!RegistrationGuard.ShouldRegister(_berryDone, RegistrationGuard.PrefabExists(RestoringBerry))) return;
            _berryDone = true;
            try { RegisterBerryItem(); }
            catch (Exception ex) { TWLog.Error("[Spells] restoring berry registration failed: " + ex); }
        }
        private static void RegisterBerryItem()
        {
            // Clones the Blueberries prefab under the new name, with its item config disabled.
            var berry = new CustomItem(RestoringBerry, "Blueberries",
                new ItemConfig { Enabled = false });
            // The cloned prefab may lack an ItemDrop; its shared data lives there.
            if (berry.ItemDrop == null) { TWLog.Warn("[Spells] restoring berry: no ItemDrop on the cloned prefab"); return; }
            ItemDrop.ItemData.SharedData shared = berry.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$tw_item_goodberry_restoring";
            shared.m_description = "$tw_item_goodberry_restoring_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // All food values are zeroed, so eating the berry only applies its consume effect.
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = shared.m_foodRegen = 0f;
            // First throws if Init has not registered the berry effect; RegisterBerry catches and
            // logs that.
            shared.m_consumeStatusEffect = Added.First(s => s is SE_TW_RestoringBerry);
            ItemManager.Instance.AddItem(berry);
            TWLoc.Add(new Dictionary<string, string>
            {
                ["tw_item_goodberry_restoring"] = "Goodberry",
                ["tw_item_goodberry_restoring_desc"] = "A magic berry that restores health and stamina.",
            });
        }

        private static void OnLongRest()
        {
            var player = Player.m_localPlayer;
            if (player != null)
            {
                // A long rest removes Aid and the shield effect from the local player and stops
                // and forgets every placed light.
                player.GetSEMan().RemoveStatusEffect(AidHash, true);
                player.GetSEMan().RemoveStatusEffect(SpellStatus.H_Shield, true);
            }
            foreach (var key in PlacedLights)
                SpellFx.Stop(key, 0f);
            PlacedLights.Clear();
            LightPositions.Clear();
        }

        internal static bool IsHumanoid(Character target)
        {
            // Bosses never count and players always do. Otherwise the catalog kind decides, with
            // name prefixes as a fallback for creatures not cataloged as humanoid.
            if (target == null || target.IsBoss()) return false;
            if (target.IsPlayer()) return true;
            string prefab = Utils.GetPrefabName(target.gameObject);
            var def = Catalog.All.FirstOrDefault(c => c.Prefab == prefab);
            if (def != null && def.Kind == CreatureKind.Humanoid) return true;
            return prefab.StartsWith("Goblin", StringComparison.Ordinal)
                || prefab.StartsWith("TW_Goblin", StringComparison.Ordinal)
                || prefab.StartsWith("TW_Bugbear", StringComparison.Ordinal);
        }

        internal static void RegisterRpc()
        {
            // MarkDied broadcasts to everyone with target 0, so each client receives every death
            // and checks locally whether it was its own mark.
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(MarkRpc, (long sender, ZDOID id, Vector3 position) =>
            {
                JumpMark(id, position);
            });
            ZRoutedRpc.instance.Register("TW_RequestPlacedLights", (long sender) => { ReplayLights(sender); });
            Revivify.RegisterRpc();
        }
        private static void MarkDied(Character target, HitData hit)
        {
            if (target != null && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    0, MarkRpc, target.GetZDOID(), target.transform.position);
        }
        private static void JumpMark(ZDOID id, Vector3 position)
        {
            // The jump proceeds only if this client holds a mark context, the dead character is
            // the marked target, the mark has not expired and the caster has the jump unlock.
            var c = SpellRuntime.MarkCtx; if (c == null || id != SpellRuntime.MarkTarget || Time.time >= SpellRuntime.MarkUntil || !Has(c, "jump")) return;
            // Picks the nearest enemy within MarkJumpRadius of the death position, excluding the
            // dead target; if none is found, the mark is cleared.
            var next = SpellAim.EnemiesInSphere(c.P, position, SpellTuning.Get("MarkJumpRadius"), true)
                .Where(candidate => candidate.GetZDOID() != id).OrderBy(candidate => Vector3.Distance(candidate.transform.position, position)).FirstOrDefault();
            if (next == null) { SpellRuntime.MarkTarget = ZDOID.None; return; }
            SpellRuntime.MarkTarget = next.GetZDOID();
            // The new target receives only the remaining mark time: MarkUntil 12.0 at time 9.5
            // gives 2.5 seconds.
            SpellStatus.Apply(next, SpellStatus.H_Mark, SpellRuntime.MarkUntil - Time.time, 0, c.Nonce);
        }

        internal static void Tick()
        {
            Revivify.Tick();
        }
    }

    /// <summary>Aid: the integer parameter packs bonus health in the high bits and a
    /// stamina flag in the low bit.</summary>
    public class SE_TW_Aid : SE_TW
    {
        public override bool IsBuff { get { return true; } }
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // Merges a new level into Param. The health half becomes the larger of old and new,
            // and the stamina bit is set if either value is odd. Example: Param 41 (health 20,
            // stamina) with itemLevel 30 (health 15) gives max(20, 15) * 2 + 1 = 41.
            Param = Math.Max(Param / 2, itemLevel / 2) * 2 + (Param % 2 == 0 && itemLevel % 2 == 0 ? 0 : 1);
            m_ttl = 0f;
        }
        internal int Health { get { return Param / 2; } }
        internal bool Stamina { get { return Param % 2 != 0; } }
    }

    /// <summary>Heals the Param budget gradually, once per second.</summary>
    public class SE_TW_CureRegeneration : SE_TW
    {
        private float _next, _remaining;
        public override bool IsBuff { get { return true; } }
        /// <summary>
        /// Each new level resets the budget to Param, floored at 0, and clears the timer so the
        /// first heal comes on the next update.
        /// </summary>
        protected override void OnLevelSet() { _remaining = Math.Max(0, Param); _next = 0f; }
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _next -= dt;
            if (_next > 0f || _remaining <= 0f || m_character == null) return;
            _next = 1f;
            // Each tick heals Param divided by CureRegenerationSeconds (at least 1), capped by
            // what is left; Param 30 over 10 seconds heals 3 per second for ten ticks.
            float heal = Mathf.Min(_remaining, Param / Mathf.Max(1f, SpellTuning.Get("CureRegenerationSeconds")));
            _remaining -= heal;
            m_character.Heal(heal, true);
        }
    }

    /// <summary>A goodberry variant that also restores stamina to a player.</summary>
    public class SE_TW_RestoringBerry : SE_TW_Goodberry
    {
        public override void Setup(Character character)
        {
            // Stamina goes only to players; other characters get just the base goodberry setup.
            base.Setup(character);
            (character as Player)?.AddStamina(SpellTuning.Get("GoodberryStamina"));
        }
    }

    /// <summary>Lesser Restoration: removes the listed ailments and, with a positive Param,
    /// wards the removed ones for a configured time.</summary>
    public class SE_TW_Restoration : SE_TW
    {
        internal HashSet<int> Warded;
        internal static readonly string[] Ailments = {
            "Poison", "Burning", "Frost", "Cold", "Freezing", "Spirit",
            "SE_TW_NoHeal", "SE_TW_Drained", "SE_TW_BloodDrain" };
        public override bool IsBuff { get { return true; } }
        protected override void OnLevelSet()
        {
            // Warded is created once and kept across level sets, so ailments warded earlier stay
            // warded.
            if (Warded == null) Warded = new HashSet<int>();
            foreach (string name in Ailments)
            {
                int hash = name.GetStableHashCode();
                // An ailment is warded only if it was actually removed and Param is positive.
                if (m_character.GetSEMan().RemoveStatusEffect(hash, true) && Param > 0) Warded.Add(hash);
            }
            // Without a ward, a ttl of 0.1 ends the effect almost immediately after cleansing.
            m_ttl = Param > 0 ? Mathf.Max(0.1f, SpellTuning.Get("RestorationWardSeconds")) : 0.1f;
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Patch_Aid_Maximums
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina)
        {
            // Adds Aid's health to the health total and, when the stamina bit is set, scales
            // stamina by 1 + AidStaminaBonus; a bonus of 0.2 turns 100 stamina into 120.
            var aid = __instance.GetSEMan().GetStatusEffect(SpellAdditions.AidHash) as SE_TW_Aid;
            if (aid == null) return;
            hp += aid.Health;
            if (aid.Stamina) stamina *= 1f + SpellTuning.Get("AidStaminaBonus");
        }
    }

    [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
    internal static class Patch_Restoration_Immunity
    {
        private static bool Prefix(SEMan __instance, int nameHash, bool resetTime, out bool __state)
        {
            // __state is true when the call starts or restarts the effect (resetTime, or the
            // effect is not present yet), so the postfix ignores adds that only touch an existing
            // effect.
            __state = resetTime || __instance.GetStatusEffect(nameHash) == null;
            // Returning false skips the original add while an active Restoration wards this hash;
            // with no Restoration or no Warded set, the add proceeds.
            return (__instance.GetStatusEffect(SpellAdditions.RestoreHash) as SE_TW_Restoration)?.Warded?.Contains(nameHash) != true;
        }
        private static void Postfix(SEMan __instance, int nameHash, bool __state)
        {
            // Only while Blessed, the listed control effects have their duration multiplied by
            // BlessControlDurationMultiplier, floored at 0.01; a multiplier of 0.5 turns a
            // 6-second hold into 3.
            if (!__state) return; if (!__instance.HaveStatusEffect(SpellStatus.H_Bless)) return;
            var effect = __instance.GetStatusEffect(nameHash); if (effect == null) return;
            if (nameHash == SpellStatus.H_Held || nameHash == SpellStatus.H_Rooted
                || nameHash == SpellStatus.H_Frightened || nameHash == SpellStatus.H_Slowed
                || nameHash == SpellStatus.H_Asleep || nameHash == SpellStatus.H_Incap)
                effect.m_ttl *= Mathf.Max(0.01f, SpellTuning.Get("BlessControlDurationMultiplier"));
        }
    }
}
