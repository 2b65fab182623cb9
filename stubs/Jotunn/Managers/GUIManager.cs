// Stand-in for Jotunn's GUIManager: whether the game runs headless (no graphics device), the custom GUI canvases
// (front and back) made at the main menu when it is not headless (raising OnCustomGUIAvailable), the game's fonts,
// and BlockInput, which keeps the game's input from the player while any caller blocks it.
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;

        public static GUIManager Instance => _instance ??= new GUIManager();

        public static event Action OnCustomGUIAvailable;

        public static GameObject CustomGUIFront { get; private set; }
        public static GameObject CustomGUIBack { get; private set; }

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        private static int _inputBlockers;

        public static bool IsHeadless()
        {
            return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }

        public static bool InputBlocked => _inputBlockers > 0;

        public static void BlockInput(bool block)
        {
            _inputBlockers = block ? _inputBlockers + 1 : Math.Max(0, _inputBlockers - 1);
        }

        internal static void CreateCustomGUI()
        {
            if (IsHeadless()) return;
            if (CustomGUIFront == null)
            {
                CustomGUIBack = NewCanvas("CustomGUIBack");
                CustomGUIFront = NewCanvas("CustomGUIFront");
            }
            OnCustomGUIAvailable?.Invoke();
        }

        private static GameObject NewCanvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Canvas>();
            ((RectTransform)go.transform).sizeDelta = new Vector2(1920f, 1080f);
            return go;
        }

        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        private static class BlockControllerInput
        {
            private static void Postfix(ref bool __result)
            {
                if (InputBlocked) __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        private static class BlockPlayerInput
        {
            private static void Postfix(ref bool __result)
            {
                if (InputBlocked) __result = false;
            }
        }
    }
}
