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
                Frames(Frame);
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
                    Frames(seconds);
                    break;
                case "/key":
                    ZInput.Press(arg);
                    Frames(Frame);
                    break;
                case "/look":
                    Look(arg);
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
                    return As(arg);
                case "/quit":
                    Game.instance?.SavePlayerProfile(false);
                    return false;
                default:
                    Print("unknown verb " + parts[0] + " (/tick /key /look /click /screen /status /join /as /quit)");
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
                Frames(Frame);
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
            Vector3 look = p.GetLookDir();
            sb.AppendLine($"position {pos.x:0.#} {pos.y:0.#} {pos.z:0.#}, looking {Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg:0} {Mathf.Asin(look.y) * Mathf.Rad2Deg:0}, biome {Heightmap.FindBiome(pos)}");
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
            Frames(Frame);
            Print(name + " joined");
        }

        /// <summary>`/as name`: makes the named player the one the host plays. `/as name line`: runs the line on that
        /// player's client (its console, keys and view) while the host keeps playing its own player.</summary>
        public static bool As(string arg)
        {
            string[] parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            ZNetPeer peer = parts.Length > 0 ? PeerOf(parts[0]) : null;
            if (peer == null) { Print("no player " + arg); return true; }
            if (parts.Length > 1)
            {
                using (ZNet.instance.Scope(peer))
                {
                    GameCamera.instance?.Follow(Player.m_localPlayer);
                    return Execute(parts[1]);
                }
            }
            // No frame here: the next line may still run on the former player's client with its character in memory.
            ZNet.instance.SetLocalPeer(peer);
            Print("playing as " + parts[0]);
            return true;
        }

        /// <summary>Turns and tilts the view: yaw degrees from +z towards +x, pitch degrees above the level.</summary>
        private static void Look(string arg)
        {
            string[] parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Player p = Player.m_localPlayer;
            if (p == null || parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float yaw)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch))
            {
                Print("usage: /look <yaw> <pitch>");
                return;
            }
            yaw *= Mathf.Deg2Rad;
            pitch *= Mathf.Deg2Rad;
            p.SetLookDir(new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch)));
            GameCamera.instance?.Follow(p);
            Frames(Frame);
        }

        /// <summary>Runs frames as the host's own client, also while a line runs for another player's.</summary>
        private static void Frames(float seconds)
        {
            using (ZNet.instance.Scope(ZNet.instance.m_localPeer))
            {
                EngineLoop.Run(seconds, Frame);
            }
        }
    }
}
