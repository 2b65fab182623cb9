using System;
using FennoTia.Effects;
using UnityEngine;

namespace FennoTia.Core
{
    /// <summary>The Core's per-frame driver: the session's XP RPC,
    /// loading the local player's record, rests, the spell picks owed, starting skills for a newly
    /// confirmed character, the armour table log, and saving a changed record.</summary>
    internal sealed class CoreRunner : MonoBehaviour
    {
        private static CoreRunner _inst;
        private float _errorLogAt;
        private float _seedRetryAt;

        internal static void Create()
        {
            if (_inst != null) return;
            var go = new GameObject("TW_CoreRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<CoreRunner>();
        }

        private void Update()
        {
            Step("server check", ServerCheck.Tick);
            Step("xp rpc", Progression.EnsureRpc);
            Step("armor table", ArmorClassifier.LogTableOnce);

            Player p = Player.m_localPlayer;
            if (p == null) return;
            Step("character load", () => CharacterStore.EnsureLoaded(p));
            Step("rests", () => Rests.Tick(Time.deltaTime));
            CharacterRecord r = CharacterStore.Local;
            if (r != null && r.Confirmed && !CharacterStore.LoadFailed)
            {
                Step("spell picks", () => Progression.SyncPicks(r));
                if (!r.SkillsSeeded) Step("skill seeding", () => Seed(p, r));
            }
            Step("save", CharacterStore.SaveIfDirty);
        }

        private void Seed(Player p, CharacterRecord r)
        {
            // A failed seeding (skills not ready yet, or an error Seed logged) is retried every 5 s.
            if (Time.realtimeSinceStartup < _seedRetryAt) return;
            if (SkillSeeding.Seed(p, r) >= 0) CharacterApi.MarkDirty();
            else _seedRetryAt = Time.realtimeSinceStartup + 5f;
        }

        // Each step on its own, so one failure does not stop the rest; errors are logged at most
        // once every 5 s.
        private void Step(string what, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                if (Time.realtimeSinceStartup < _errorLogAt) return;
                _errorLogAt = Time.realtimeSinceStartup + 5f;
                TWLog.Error("[Core] runner " + what + " failed: " + e);
            }
        }
    }
}
