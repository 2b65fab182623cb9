// Stand-in for the game's ZInput: buttons by name (Use, Jump, Crouch, Attack, ...) bound to keys, and keys by KeyCode.
// The host presses them through the stand-in-only Press (down for the next frame, read or not), Hold and Release
// (kept down until released). Every peer runs in this one process, so each peer has its own keys: a press and a read
// are the current peer's (ZNet.GetUID()).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static readonly Dictionary<string, string> Bindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Use", "E" }, { "Jump", "Space" }, { "Crouch", "LeftControl" }, { "Run", "LeftShift" }, { "AutoRun", "Q" },
        { "Forward", "W" }, { "Backward", "S" }, { "Left", "A" }, { "Right", "D" }, { "Attack", "Mouse0" },
        { "SecondaryAttack", "Mouse2" }, { "Block", "Mouse1" }, { "Inventory", "Tab" }, { "Map", "M" }, { "Hide", "R" },
        { "Sit", "X" }, { "GP", "F" }, { "AltPlace", "LeftAlt" }, { "ToggleWalk", "C" }, { "Hotbar1", "Alpha1" },
        { "Hotbar2", "Alpha2" }, { "Hotbar3", "Alpha3" }, { "Hotbar4", "Alpha4" }, { "Hotbar5", "Alpha5" },
        { "Hotbar6", "Alpha6" }, { "Hotbar7", "Alpha7" }, { "Hotbar8", "Alpha8" }, { "Console", "F5" },
        { "Chat", "Return" }, { "Menu", "Escape" }
    };

    // Per peer and key: the first and the last frame of the key's present or latest run of frames down.
    private static readonly Dictionary<(long, string), (int First, int Last)> Runs = new Dictionary<(long, string), (int, int)>();
    private const int Held = int.MaxValue;

    public static ZInput instance = new ZInput();

    /// <summary>The key a button is bound to; a joypad button (Joy...) is its own key; a key name stands for itself.</summary>
    private static string KeyOf(string buttonOrKey)
    {
        if (Bindings.TryGetValue(buttonOrKey, out string key)) return key;
        if (buttonOrKey.Length == 1 && char.IsDigit(buttonOrKey[0])) return "Alpha" + buttonOrKey;
        return Enum.TryParse(buttonOrKey, true, out KeyCode code) ? code.ToString() : buttonOrKey;
    }

    /// <summary>Stand-in only: a tap; down in the next frame. Pressed again for the frame after, the key stays down.</summary>
    public static void Press(string buttonOrKey)
    {
        Begin(KeyOf(buttonOrKey), Time.frameCount + 1);
    }

    /// <summary>Stand-in only: pressed and kept down until Release.</summary>
    public static void Hold(string buttonOrKey)
    {
        Begin(KeyOf(buttonOrKey), Held);
    }

    /// <summary>Stand-in only: lets a held button or key go; it is up from the next frame.</summary>
    public static void Release(string buttonOrKey)
    {
        var id = (ZNet.GetUID(), KeyOf(buttonOrKey));
        if (Runs.TryGetValue(id, out var run) && run.Last == Held) Runs[id] = (run.First, Time.frameCount);
    }

    /// <summary>Stand-in only: releases everything.</summary>
    public static void ReleaseAll()
    {
        Runs.Clear();
    }

    // A run goes on when the key is down in the frame before the next one, else a new run begins there.
    private static void Begin(string key, int last)
    {
        var id = (ZNet.GetUID(), key);
        int next = Time.frameCount + 1;
        bool goesOn = Runs.TryGetValue(id, out var run) && run.Last >= next - 1 && run.First <= next;
        Runs[id] = (goesOn ? run.First : next, Math.Max(last, goesOn ? run.Last : last));
    }

    private static (int First, int Last) RunOf(string key)
    {
        return Runs.TryGetValue((ZNet.GetUID(), key), out var run) ? run : (0, -1);
    }

    private static bool IsDown(string key)
    {
        var run = RunOf(key);
        return run.First <= Time.frameCount && Time.frameCount <= run.Last;
    }

    private static bool WentDown(string key)
    {
        return RunOf(key).First == Time.frameCount;
    }

    private static bool WentUp(string key)
    {
        return RunOf(key).Last == Time.frameCount - 1;
    }

    public static bool GetButton(string name)
    {
        return IsDown(KeyOf(name));
    }

    public static bool GetButtonDown(string name)
    {
        return WentDown(KeyOf(name));
    }

    public static bool GetButtonUp(string name)
    {
        return WentUp(KeyOf(name));
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return IsDown(key.ToString());
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return WentDown(key.ToString());
    }

    public static bool GetKeyUp(KeyCode key, bool logWarning = true)
    {
        return WentUp(key.ToString());
    }

    /// <summary>The name of the key bound to a button, as $KEY_ tokens show it.</summary>
    public static string GetBoundKeyString(string name, bool emptyNoKeyBind = false)
    {
        if (Bindings.TryGetValue(name, out string key)) return key;
        return emptyNoKeyBind ? "" : name;
    }
}
