// The host example: does the host's part around the plug-in, in the game's order. It builds the stand-in world and
// its vanilla prefabs, loads FennoTiaPlugin as BepInEx does, raises the main-menu moment, starts the world and spawns
// the local player; then it plays the game by lines: console commands as typed in the game's console, and host verbs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using FennoTia;
using UnityEngine;
using UnityEngine.UI;

namespace Icewindheim.Example
{
    public static class Host
    {
        public const float Frame = 1f / 30f;

        /// <summary>Starts the game around the plug-in: boot, plug-in load, main menu, world, local player.</summary>
        public static void Start(string root, bool dedicated, string playerName = "Player")
        {
            Paths.SetRoot(root);
            PlayerProfile.m_profileFolder = System.IO.Path.Combine(root, "profiles");
            if (dedicated) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            Game.Boot();
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<FennoTiaPlugin>();
            Jotunn.Main.MainMenu();
            Game.StartWorld(dedicated);
            if (!dedicated) Game.SpawnLocalPlayer(playerName);
            EngineLoop.Run(0.5f, Frame);
        }

        /// <summary>Runs one input line; returns false on /quit.</summary>
        public static bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return true;
            if (!line.StartsWith("/"))
            {
                Console.instance.TryRunCommand(line, false, false);
                EngineLoop.Step(Frame);
                return true;
            }
            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "/tick":
                    float seconds = 1f;
                    if (arg.Length > 0 && !float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    {
                        Print("usage: /tick [seconds]");
                        break;
                    }
                    EngineLoop.Run(seconds, Frame);
                    break;
                case "/key":
                    ZInput.Press(arg);
                    EngineLoop.Step(Frame);
                    break;
                case "/click":
                    Click(arg);
                    break;
                case "/screen":
                    Print(Screen());
                    break;
                case "/status":
                    Print(Status());
                    break;
                case "/join":
                    Join(arg);
                    break;
                case "/as":
                    As(arg);
                    break;
                case "/quit":
                    Game.instance?.SavePlayerProfile(false);
                    return false;
                default:
                    Print("unknown verb " + parts[0] + " (/tick /key /click /screen /status /join /as /quit)");
                    break;
            }
            return true;
        }

        private static void Print(string text)
        {
            System.Console.WriteLine(text);
        }

        private static IEnumerable<T> Visible<T>() where T : Component
        {
            return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(c => c != null && c.gameObject.activeInHierarchy);
        }

        /// <summary>The visible UI texts, a line each; buttons marked with brackets.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (Text t in Visible<Text>())
            {
                if (string.IsNullOrWhiteSpace(t.text)) continue;
                bool button = t.GetComponentInParent<Button>() != null;
                sb.AppendLine(button ? "[" + t.text + "]" : t.text);
            }
            return sb.Length > 0 ? sb.ToString().TrimEnd() : "(nothing on screen)";
        }

        /// <summary>Clicks the visible, interactable button whose label is the text (case-insensitive).</summary>
        public static bool Click(string label)
        {
            foreach (Button b in Visible<Button>())
            {
                Text t = b.GetComponentInChildren<Text>();
                if (t == null || !string.Equals(t.text.Trim(), label, StringComparison.OrdinalIgnoreCase)) continue;
                if (!b.interactable) { Print("button '" + label + "' is disabled"); return false; }
                b.onClick.Invoke();
                EngineLoop.Step(Frame);
                return true;
            }
            Print("no visible button '" + label + "'");
            return false;
        }

        public static string Status()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no local player";
            var sb = new StringBuilder();
            Vector3 pos = p.transform.position;
            sb.AppendLine($"{p.GetPlayerName()}: health {p.GetHealth():0.#}/{p.GetMaxHealth():0.#}, stamina {p.GetStamina():0.#}/{p.GetMaxStamina():0.#}");
            sb.AppendLine($"position {pos.x:0.#} {pos.y:0.#} {pos.z:0.#}, biome {Heightmap.FindBiome(pos)}");
            string effects = string.Join(", ", p.GetSEMan().GetStatusEffects().Select(se => se.name));
            sb.AppendLine("status effects: " + (effects.Length > 0 ? effects : "none"));
            var near = new List<Character>();
            Character.GetCharactersInRange(pos, 30f, near);
            foreach (Character c in near.Where(c => c != p).OrderBy(c => Vector3.Distance(c.transform.position, pos)))
            {
                sb.AppendLine($"  {c.GetHoverName()} ({Utils.GetPrefabName(c.gameObject)}) {Vector3.Distance(c.transform.position, pos):0.#} m, health {c.GetHealth():0.#}/{c.GetMaxHealth():0.#}");
            }
            return sb.ToString().TrimEnd();
        }

        private static ZNetPeer PeerOf(string name)
        {
            return ZNet.instance.m_peers.FirstOrDefault(p => p.m_playerName == name);
        }

        /// <summary>A second player joins on a new peer and spawns; the local player stays who it was.</summary>
        public static void Join(string name)
        {
            if (string.IsNullOrEmpty(name) || PeerOf(name) != null) { Print("usage: /join <new name>"); return; }
            ZNetPeer peer = ZNet.instance.AddPeer(name);
            ZNet.instance.RunAs(peer, () => Game.instance.SpawnPlayer(Game.instance.GetSpawnPoint()));
            EngineLoop.Step(Frame);
            Print(name + " joined");
        }

        /// <summary>Makes the named player the one the host plays.</summary>
        public static void As(string name)
        {
            ZNetPeer peer = PeerOf(name);
            if (peer == null) { Print("no player " + name); return; }
            ZNet.instance.SetLocalPeer(peer);
            EngineLoop.Step(Frame);
            Print("playing as " + name);
        }
    }
}
