// Stand-in for the game's console: Terminal (the command table, parsing and dispatch; a cheat command runs only after
// devcommands; lines print to standard output as "[Console] text"), Console and Chat, and the vanilla commands the
// jobs need: devcommands, heal, killall, sleep, skiptime <seconds>, spawn <prefab> [count] [level], goto <x> <z>.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        public bool TryParameterInt(int parameterIndex, out int value, int defaultValue = 0)
        {
            value = defaultValue;
            return parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool TryParameterFloat(int parameterIndex, out float value, float defaultValue = 0f)
        {
            value = defaultValue;
            return parameterIndex < Args.Length && float.TryParse(Args[parameterIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>A console command; making one enters it into the command table.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            return !IsCheat || m_cheat || skipAllowedCheck;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            action(args);
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    private static bool _terminalInitialized;

    [NonSerialized] public List<string> m_chatBuffer = new List<string>();

    public virtual void Awake()
    {
        m_chatBuffer = new List<string>();
        InitTerminal();
    }

    protected virtual string OutputName => "Console";

    /// <summary>Adds a line to this terminal's output (printed to standard output).</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        HudOut.Print(OutputName, text);
    }

    /// <summary>Parses the line and runs its command (the first word); a cheat needs devcommands first.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        string name = args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + name);
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + name + "' is a cheat: enable cheats with devcommands first.");
            return;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Error in " + name + ": " + e.Message);
            Debug.LogException(e);
        }
    }

    public static void InitTerminal()
    {
        if (_terminalInitialized) return;
        _terminalInitialized = true;
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            // Cheats switch on here for anyone, whereas the game allows devcommands on a server
            // only for admins.
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("heal", "heals the local player fully", args =>
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Heal(p.GetMaxHealth(), true);
        }, true);
        new ConsoleCommand("killall", "kills every creature (not players)", args =>
        {
            int killed = 0;
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                c.Damage(new HitData(1E+10f));
                killed++;
            }
            args.Context?.AddString("Killing all the monsters: " + killed);
        }, true);
        new ConsoleCommand("sleep", "every player sleeps until the next morning", args =>
        {
            if (Player.m_localPlayer == null || EnvMan.instance == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
            EnvMan.instance.SkipToMorning();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
            args.Context?.AddString("Slept until day " + EnvMan.instance.GetCurrentDay() + " morning");
        }, true);
        new ConsoleCommand("skiptime", "skiptime <seconds>: moves the world clock on", args =>
        {
            if (ZNet.instance == null || !args.TryParameterFloat(1, out float seconds) || seconds <= 0f)
            {
                args.Context?.AddString("skiptime <seconds>");
                return;
            }
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
            args.Context?.AddString("Skipping " + seconds + "s, day " + EnvMan.instance?.GetCurrentDay());
        }, true);
        new ConsoleCommand("spawn", "spawn <prefab> [count] [level]: spawns in front of you", Spawn, true);
        new ConsoleCommand("goto", "goto <x> <z>: teleports you", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null || !args.TryParameterFloat(1, out float x) || !args.TryParameterFloat(2, out float z))
            {
                args.Context?.AddString("goto <x> <z>");
                return;
            }
            float y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : p.transform.position.y;
            p.TeleportTo(new Vector3(x, y, z), p.transform.rotation, true);
            args.Context?.AddString("Teleported to " + x + ", " + z);
        }, true);
    }

    private static void Spawn(ConsoleEventArgs args)
    {
        Player p = Player.m_localPlayer;
        GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (args.Length < 2 || p == null)
        {
            args.Context?.AddString("spawn <prefab> [count] [level] (needs a local player)");
            return;
        }
        if (prefab == null)
        {
            args.Context?.AddString("Missing object " + args[1]);
            return;
        }
        args.TryParameterInt(2, out int count, 1);
        args.TryParameterInt(3, out int level, 1);
        for (int i = 0; i < Mathf.Max(1, count); i++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f * i;
            Vector3 pos = p.transform.position + p.transform.forward * 2f + new Vector3(offset.x, 0.5f, offset.y);
            GameObject go = Instantiate(prefab, pos, Quaternion.identity);
            Character c = go.GetComponent<Character>();
            if (c != null && level > 1) c.SetLevel(level);
            ItemDrop item = go.GetComponent<ItemDrop>();
            if (item != null && level > 1) item.SetQuality(level);
        }
        args.Context?.AddString("Spawning object " + args[1]);
    }
}

public class Console : Terminal
{
    private static Console _instance;

    public static Console instance => _instance;

    [NonSerialized] public bool m_visible;

    public override void Awake()
    {
        base.Awake();
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    public static bool IsVisible()
    {
        return _instance != null && _instance.m_visible;
    }

    /// <summary>Stand-in only: opens or closes the console window.</summary>
    public void SetVisible(bool visible)
    {
        m_visible = visible;
    }

    public void Print(string text)
    {
        AddString(text);
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    [NonSerialized] public bool m_focused;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    protected override string OutputName => "Chat";

    public bool HasFocus()
    {
        return m_focused;
    }

    /// <summary>Stand-in only: gives the chat input field the focus, or takes it away.</summary>
    public void SetFocus(bool focused)
    {
        m_focused = focused;
    }
}
