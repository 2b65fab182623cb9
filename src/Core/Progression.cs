using System;
using System.Collections.Generic;
using FennoTia.Rules;
using UnityEngine;

namespace FennoTia.Core
{
    /// <summary>Kill XP and levelling. The owner of a creature notes every player who damages it;
    /// when it dies there, its XP (by challenge rating, stars and biome) is shared among them and
    /// each share reaches its player through a routed RPC. XP banks up to the level cap; a level
    /// gained adds ability points and spell picks and raises CharacterApi.OnLevelUp.</summary>
    public static class Progression
    {
        public const string XpRpc = "TW_KillXp";
        // Creatures with attackers noted; a bound keeps creatures that never die from piling up.
        private const int MaxTracked = 512;

        private static readonly Dictionary<ZDOID, List<ZDOID>> Credit = new Dictionary<ZDOID, List<ZDOID>>();
        private static readonly Queue<ZDOID> CreditOrder = new Queue<ZDOID>();
        private static ZRoutedRpc _rpcOn;

        /// <summary>Start noting attackers (an early incoming damage step).</summary>
        public static void RegisterCredit()
        {
            DamagePipeline.AddIncoming(0, "tw.xp.credit", NoteAttacker);
        }

        /// <summary>Register the XP RPC on the running session's routed RPC (a new session brings a
        /// new instance). Called every frame by CoreRunner.</summary>
        internal static void EnsureRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _rpcOn) return;
            rpc.Register<ZDOID, int, string>(XpRpc, RPC_KillXp);
            _rpcOn = rpc;
            Credit.Clear();
            CreditOrder.Clear();
        }

        /// <summary>Biome index for XP and saves: Meadows 0, Black Forest 1, Swamp 2, Mountain 3,
        /// Plains 4, Mistlands 5, Ashlands 6, Deep North 7 (the ocean counts as the Meadows).</summary>
        public static int BiomeIndex(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return 0;
            }
        }

        /// <summary>The kill XP of a creature: its challenge rating and stars (ChallengeRatings),
        /// plus BiomeXpPerIndex per biome step. Players and no-XP creatures give none.</summary>
        public static int KillXp(Character victim)
        {
            if (victim == null || victim.IsPlayer()) return 0;
            if (CrData.NoXp.Contains(Utils.GetPrefabName(victim.gameObject))) return 0;
            int xp = ChallengeRatings.KillXp(victim);
            if (xp <= 0) return 0;
            int biome = 0;
            try { biome = BiomeIndex(Heightmap.FindBiome(victim.transform.position)); } catch { }
            float perIndex = CoreConfig.BiomeXpPerIndex != null ? CoreConfig.BiomeXpPerIndex.Value : 0f;
            return Mathf.Max(0, Mathf.RoundToInt(xp * (1f + perIndex * biome)));
        }

        /// <summary>Death handler: share the creature's XP among the players who damaged it.</summary>
        public static void OnCharacterDied(Character victim, HitData hit)
        {
            if (victim == null || victim.IsPlayer()) return;
            ZDOID id = victim.GetZDOID();
            var attackers = new List<ZDOID>();
            if (Credit.TryGetValue(id, out var noted)) attackers.AddRange(noted);
            Credit.Remove(id);
            if (hit != null && hit.m_attacker != ZDOID.None && !attackers.Contains(hit.m_attacker) &&
                hit.GetAttacker() is Player) attackers.Add(hit.m_attacker);
            if (attackers.Count == 0) return;

            int xp = KillXp(victim);
            if (xp <= 0) return;
            int share = Mathf.Max(1, Mathf.CeilToInt(xp / (float)attackers.Count));
            string name = victim.m_name ?? "";
            foreach (ZDOID player in attackers) Send(player, share, name);
        }

        /// <summary>Give the local character XP: banked up to the cap's limit, levelling as it
        /// goes. Returns the XP actually gained.</summary>
        public static int AwardXp(int amount, string source)
        {
            CharacterStore.EnsureLoaded(Player.m_localPlayer);
            CharacterRecord r = CharacterApi.Local;
            if (r == null || !r.Confirmed || amount <= 0) return 0;
            int oldLevel = r.Level;
            int oldXp = r.Xp;
            r.Xp = DndMath.ApplyXp(r.Xp, r.Level, amount, CharacterApi.LevelCap(), out int newLevel);
            int gained = r.Xp - oldXp;
            Player p = Player.m_localPlayer;
            if (p != null && gained > 0)
                p.Message(MessageHud.MessageType.TopLeft, "+" + gained + " XP" + (string.IsNullOrEmpty(source) ? "" : " (" + Localize(source) + ")"));
            if (newLevel > oldLevel) LevelUp(r, oldLevel, newLevel);
            else if (gained > 0) CharacterApi.MarkDirty();
            return gained;
        }

        /// <summary>A level rise: ability points for the increases passed, the spell picks owed, the
        /// notice and the event.</summary>
        internal static void LevelUp(CharacterRecord r, int oldLevel, int newLevel)
        {
            r.Level = newLevel;
            r.PendingAsi += 2 * (DndMath.AsiCount(newLevel) - DndMath.AsiCount(oldLevel));
            PickCount picks = SpellPickData.GrantUpTo(r, newLevel);
            TWLog.Info("[Core] level up " + oldLevel + " -> " + newLevel + " (" + r.Class + "), picks " + picks + ", ability points " + r.PendingAsi);
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, "Level " + newLevel + "!");
            CharacterApi.MarkDirty();
            CharacterApi.RaiseLevelUp(oldLevel, newLevel);
        }

        /// <summary>Grant the spell picks owed up to the record's level (a freshly confirmed
        /// character gets its creation picks this way). Called by CoreRunner.</summary>
        internal static void SyncPicks(CharacterRecord r)
        {
            if (r == null || !r.Confirmed || SpellPickData.GrantedLevel(r) >= r.Level) return;
            PickCount picks = SpellPickData.GrantUpTo(r, r.Level);
            if (!picks.IsZero) TWLog.Info("[Core] spell picks granted up to level " + r.Level + ": " + picks);
            CharacterApi.MarkDirty();
        }

        private static void NoteAttacker(Character target, HitData hit)
        {
            if (target == null || target.IsPlayer() || hit == null || hit.m_attacker == ZDOID.None) return;
            if (!(hit.GetAttacker() is Player)) return;
            ZDOID id = target.GetZDOID();
            if (!Credit.TryGetValue(id, out var list))
            {
                list = new List<ZDOID>();
                Credit[id] = list;
                CreditOrder.Enqueue(id);
                while (CreditOrder.Count > MaxTracked) Credit.Remove(CreditOrder.Dequeue());
            }
            if (!list.Contains(hit.m_attacker)) list.Add(hit.m_attacker);
        }

        private static void Send(ZDOID player, int xp, string source)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || _rpcOn != rpc)
            {
                // No session RPC (single process before a world): only the local player can be meant.
                Player local = Player.m_localPlayer;
                if (local != null && local.GetZDOID() == player) AwardXp(xp, source);
                return;
            }
            // The player's client owns its ZDO; a player no longer around gets nothing.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(player) : null;
            Player target = go != null ? go.GetComponent<Player>() : null;
            if (target == null || target.m_nview == null || !target.m_nview.IsValid()) return;
            rpc.InvokeRoutedRPC(target.m_nview.GetZDO().GetOwner(), XpRpc, player, xp, source);
        }

        private static void RPC_KillXp(long sender, ZDOID player, int xp, string source)
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.GetZDOID() != player) return;
            try { AwardXp(xp, source); }
            catch (Exception e) { TWLog.Error("[Core] kill XP failed: " + e); }
        }

        private static string Localize(string token) =>
            Localization.instance != null ? Localization.instance.Localize(token) : token;
    }
}
