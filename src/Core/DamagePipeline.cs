using System;
using System.Collections.Generic;
using HarmonyLib;

namespace FennoTia.Core
{
    /// <summary>Three ordered stages every hit passes, and the death event:
    /// outgoing (on the attacking local player's client, before the hit leaves: Character.Damage),
    /// incoming (on the target's owner, before armour and resistances: Character.RPC_Damage),
    /// final (with the total about to come off health: Character.ApplyDamage).
    /// Handlers run by ascending order, each on its own, so one failing handler does not stop the
    /// others. A handler added again under the same id replaces the earlier one.</summary>
    public static class DamagePipeline
    {
        public delegate void OutgoingHandler(Player attacker, Character target, HitData hit);
        public delegate void IncomingHandler(Character target, HitData hit);
        public delegate void FinalHandler(Character target, HitData hit, ref float total);

        private sealed class Entry<T>
        {
            public int Order;
            public string Id;
            public T Handler;
            public int Seq;
        }

        private static readonly List<Entry<OutgoingHandler>> Outgoing = new List<Entry<OutgoingHandler>>();
        private static readonly List<Entry<IncomingHandler>> Incoming = new List<Entry<IncomingHandler>>();
        private static readonly List<Entry<FinalHandler>> Final = new List<Entry<FinalHandler>>();
        private static int _seq;

        /// <summary>A character died (raised on the client that owns it).</summary>
        public static event Action<Character, HitData> OnCharacterDied;

        public static void AddOutgoing(int order, string id, OutgoingHandler h) => Add(Outgoing, order, id, h);

        public static void AddIncoming(int order, string id, IncomingHandler h) => Add(Incoming, order, id, h);

        public static void AddFinal(int order, string id, FinalHandler h) => Add(Final, order, id, h);

        /// <summary>Multiply every damage type of the hit.</summary>
        public static void Scale(HitData hit, float mult)
        {
            if (hit == null) return;
            hit.m_damage.Modify(Math.Max(0f, mult));
        }

        public static void RaiseDied(Character victim, HitData lastHit)
        {
            if (OnCharacterDied == null || victim == null) return;
            foreach (Action<Character, HitData> h in OnCharacterDied.GetInvocationList())
            {
                try { h(victim, lastHit); }
                catch (Exception e) { TWLog.Error("[Damage] death handler failed: " + e); }
            }
        }

        internal static void RunOutgoing(Player attacker, Character target, HitData hit)
        {
            foreach (var e in Outgoing.ToArray())
            {
                try { e.Handler(attacker, target, hit); }
                catch (Exception ex) { TWLog.Error("[Damage] outgoing " + e.Id + " failed: " + ex); }
            }
        }

        internal static void RunIncoming(Character target, HitData hit)
        {
            foreach (var e in Incoming.ToArray())
            {
                try { e.Handler(target, hit); }
                catch (Exception ex) { TWLog.Error("[Damage] incoming " + e.Id + " failed: " + ex); }
            }
        }

        /// <summary>Run the final handlers on the hit's total; a changed total rescales the hit.
        /// Returns the new total.</summary>
        internal static float RunFinal(Character target, HitData hit)
        {
            float before = hit.GetTotalDamage();
            float total = before;
            foreach (var e in Final.ToArray())
            {
                try { e.Handler(target, hit, ref total); }
                catch (Exception ex) { TWLog.Error("[Damage] final " + e.Id + " failed: " + ex); }
            }
            if (total < 0f) total = 0f;
            if (before > 0f && Math.Abs(total - before) > 0.0001f) hit.m_damage.Modify(total / before);
            return total;
        }

        private static void Add<T>(List<Entry<T>> list, int order, string id, T h) where T : Delegate
        {
            if (h == null) return;
            list.RemoveAll(e => e.Id == id);
            list.Add(new Entry<T> { Order = order, Id = id, Handler = h, Seq = _seq++ });
            // Same order keeps the order of adding.
            list.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Seq.CompareTo(b.Seq));
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Patch_DamagePipeline_Outgoing
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            Player attacker = hit.GetAttacker() as Player;
            // Only the local player's own hits: the handlers read the local character.
            if (attacker == null || attacker != Player.m_localPlayer) return;
            DamagePipeline.RunOutgoing(attacker, __instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class Patch_DamagePipeline_Incoming
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            DamagePipeline.RunIncoming(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    [HarmonyPriority(Priority.Last)]
    internal static class Patch_DamagePipeline_Final
    {
        // A hit that another prefix cancelled (e.g. on a downed player) is left alone.
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || hit == null) return;
            DamagePipeline.RunFinal(__instance, hit);
        }
    }
}
