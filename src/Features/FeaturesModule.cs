using System;
using FennoTia.Core;
using FennoTia.UI;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// Starts the class features and race traits: their settings, the damage steps of the
    /// passives, Divine Strike and Wild Shape, the ore glow, the default race skins, the metamagic
    /// hooks of the spell engine and the feature status effects; then a runner that ticks the ore
    /// glow and uses a feature tile when its key is pressed.
    /// </summary>
    public static class FeaturesModule
    {
        private static bool _inited;

        public static void Init()
        {
            if (_inited) return;
            _inited = true;

            // Bound first, outside Step: every part below reads these entries.
            FeatureCfg.Init();
            AbilityRules.Init();
            Step("mountain features", MountainFeatures.Init);
            Step("ore glow", OreGlow.Init);
            Step("passives", Passives.Register);
            Step("race skin", RaceSkin.Init);
            Step("wild shape", WildShape.Init);
            Step("metamagic", Metamagic.Attach);
            Step("status effects", FeatureStatus.Register);
            Step("runner", FeatureRunner.Create);
        }

        private static void Step(string what, Action a)
        {
            try { a(); } catch (Exception e) { TWLog.Error($"[Features] {what} failed: {e}"); }
        }

        /// <summary>The features' per-frame driver.</summary>
        private sealed class FeatureRunner : MonoBehaviour
        {
            private static FeatureRunner _inst;
            private static readonly FeatureKey[] AllKeys = (FeatureKey[])Enum.GetValues(typeof(FeatureKey));
            private float _errorLogAt;

            internal static void Create()
            {
                if (_inst != null) return;
                var go = new GameObject("TW_FeatureRunner");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<FeatureRunner>();
            }

            private void Update()
            {
                Player p = Player.m_localPlayer;
                Step("ore glow", () => OreGlow.Tick(p));
                if (p == null) return;
                Step("feature keys", () => Keys(p));
            }

            /// <summary>A pressed feature key uses the record's tile on that key; a refusal with a
            /// reason is shown in the centre. The keys are the UI's (UiConfig), so nothing is read
            /// while the UI is not running, or while the player types or has the sheet open.</summary>
            private static void Keys(Player p)
            {
                CharacterRecord r = FeatureState.R;
                if (r == null || UiConfig.Feature1Key == null || !p.TakeInput() || UiApi.IsCharacterSheetOpen) return;
                foreach (FeatureKey key in AllKeys)
                {
                    KeyCode code = UiInput.KeyFor(key);
                    if (code == KeyCode.None || !ZInput.GetKeyDown(code)) continue;
                    foreach (ActiveBase tile in FeatureRegistry.ActiveFor(r))
                    {
                        if (tile.Key != key) continue;
                        if (!tile.TryActivate(p, out string fail) && !string.IsNullOrEmpty(fail)) FeatureUi.Toast(fail);
                        TwHud.MarkDirty();
                        break;
                    }
                }
            }

            // Each part on its own, so one failure does not stop the rest; errors are logged at
            // most once every 5 s.
            private void Step(string what, Action a)
            {
                try { a(); }
                catch (Exception e)
                {
                    if (Time.realtimeSinceStartup < _errorLogAt) return;
                    _errorLogAt = Time.realtimeSinceStartup + 5f;
                    TWLog.Error("[Features] runner " + what + " failed: " + e);
                }
            }
        }
    }
}
