using System;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.UI
{
    /// <summary>The UI's heartbeat: one persistent object whose Update runs the controller, the
    /// screens and the HUD every frame.</summary>
    internal static class UiRunner
    {
        private static GameObject _go;

        public static void Create()
        {
            if (_go != null)
                return;
            _go = new GameObject("TW_UiRunner");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.AddComponent<Runner>();
            TWLog.Info("[UI] runner started");
        }

        private sealed class Runner : MonoBehaviour
        {
            private float _errorLogAt;

            private void Update()
            {
                Step("controller", UiController.Tick);
                Step("sheet", CharacterSheet.Tick);
                Step("radial", SpellRadial.Tick);
                Step("wild shape picker", WildShapePicker.Tick);
                Step("hud", TwHud.Tick);
            }

            // Each part on its own, so one failure does not stop the rest; errors are logged at
            // most once every 5 s.
            private void Step(string what, Action a)
            {
                try { a(); }
                catch (Exception e)
                {
                    if (Time.realtimeSinceStartup < _errorLogAt)
                        return;
                    _errorLogAt = Time.realtimeSinceStartup + 5f;
                    TWLog.Error("[UI] " + what + " failed: " + e);
                }
            }
        }
    }
}
