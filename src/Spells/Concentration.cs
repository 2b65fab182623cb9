using System.Collections.Generic;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// The one spell the local caster holds up. Beginning another ends it; so do its duration
    /// running out, the caster dying or going down, and a failed concentration check after being
    /// hurt. Ending it ends everything tied to its nonce: its zones, its summons, and on every peer
    /// its visuals and status effects.
    /// </summary>
    internal static class Concentration
    {
        /// <summary>Nonces start above every strength a status carries in the same slot (slow
        /// percent, hit counts, block power, Aid health), so ending a nonce never ends those.</summary>
        private const int FirstNonce = 1 << 16;

        private static float _until;
        private static int _lastNonce;
        private static readonly List<float> PendingDamage = new List<float>();

        /// <summary>The held cast, or null.</summary>
        public static CastCtx Ctx { get; private set; }

        public static string SpellId => Ctx != null && Ctx.S != null ? Ctx.S.Id : null;

        public static int Nonce => Ctx != null ? Ctx.Nonce : 0;

        /// <summary>A fresh cast key: random, so two players' casts never share one, never 0 and
        /// never the last one handed out.</summary>
        public static int NewNonce()
        {
            int n;
            do n = Random.Range(FirstNonce, int.MaxValue); while (n == _lastNonce);
            _lastNonce = n;
            return n;
        }

        /// <summary>The held concentration takes a new nonce (Hunter's Mark moved by a free recast).</summary>
        public static void Rebind(int nonce)
        {
            if (Ctx != null) Ctx.Nonce = nonce;
        }

        /// <summary>Hold <paramref name="ctx"/>; a spell already held ends first, with a message.</summary>
        public static void Begin(CastCtx ctx)
        {
            if (ctx == null) return;
            if (Ctx != null && !ReferenceEquals(Ctx, ctx)) End("You stop concentrating on " + Ctx.S.Name + ".");
            Ctx = ctx;
            PendingDamage.Clear();
            // A spell without a duration is held until something else ends it.
            float duration = ctx.Duration;
            _until = duration > 0f ? Time.time + duration : float.PositiveInfinity;
        }

        /// <summary>
        /// End the held spell and what its nonce keeps alive. The message is shown unless it is
        /// null or empty.
        /// </summary>
        public static void End(string message)
        {
            CastCtx c = Ctx;
            if (c == null) return;
            Ctx = null;
            PendingDamage.Clear();
            int nonce = c.Nonce;
            if (nonce != 0)
            {
                SpellZones.EndNonce(nonce);
                SpellSummons.UnsummonNonce(nonce);
                SpellFx.EndNonce(nonce, c.P != null ? c.P.GetZDOID() : ZDOID.None);
                // A Hunter's Mark held by this concentration stops marking.
                if (SpellRuntime.MarkCtx != null && SpellRuntime.MarkCtx.Nonce == nonce)
                {
                    SpellRuntime.MarkCtx = null;
                    SpellRuntime.MarkTarget = ZDOID.None;
                }
            }
            if (!string.IsNullOrEmpty(message)) SpellEngine.Notify(message);
        }

        /// <summary>Forget the held spell without ending anything (the session is being reset).</summary>
        public static void Clear()
        {
            Ctx = null;
            PendingDamage.Clear();
            _until = 0f;
        }

        /// <summary>The caster took <paramref name="damage"/>; the check is rolled on the next update.</summary>
        internal static void Damaged(float damage)
        {
            if (Ctx != null && damage > 0f) PendingDamage.Add(damage);
        }

        /// <summary>
        /// The chance to keep concentrating after a hit: ConcentrationBase + ConcentrationPerPoint x
        /// (CON mod + proficiency) - damage / max health, held between ConcentrationMin and Max.
        /// </summary>
        internal static float KeepChance(CastCtx c, float damage, float maxHealth)
        {
            float chance = SpellCfg.ConcBase.Value + SpellCfg.ConcPerPoint.Value * (c.ConMod + c.Prof)
                           - damage / Mathf.Max(1f, maxHealth);
            return Mathf.Clamp(chance, SpellCfg.ConcMin.Value, SpellCfg.ConcMax.Value);
        }

        /// <summary>Each frame: the duration, the caster's state, then one check per hit taken.</summary>
        public static void Update()
        {
            CastCtx c = Ctx;
            if (c == null) return;
            Player p = c.P;
            if (p == null || p.IsDead() || Downed.IsDowned(p)) { End("Your concentration breaks."); return; }
            if (Time.time >= _until) { End(null); return; }
            if (PendingDamage.Count == 0) return;
            float maxHealth = p.GetMaxHealth();
            foreach (float damage in PendingDamage)
            {
                if (Random.value < KeepChance(c, damage, maxHealth)) continue;
                // End clears the pending hits.
                End("Your concentration breaks.");
                return;
            }
            PendingDamage.Clear();
        }
    }
}
