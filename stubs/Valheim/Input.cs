// Stand-in for the game's ZInput: buttons by name (Use, Jump, Crouch, Attack, ...) bound to keys, and keys by KeyCode.
// The host presses them through the stand-in-only Press (down for the next frame that reads it), Hold and Release
// (kept down until released).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private const int Pending = -1;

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

    private static readonly Dictionary<string, int> Down = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> Up = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static ZInput instance = new ZInput();

    /// <summary>The key a button is bound to; a joypad button (Joy...) is its own key; a key name stands for itself.</summary>
    private static string KeyOf(string buttonOrKey)
    {
        if (Bindings.TryGetValue(buttonOrKey, out string key)) return key;
        return Enum.TryParse(buttonOrKey, true, out KeyCode code) ? code.ToString() : buttonOrKey;
    }

    /// <summary>Stand-in only: a tap; down (and up) in the next frame that reads it.</summary>
    public static void Press(string buttonOrKey)
    {
        string key = KeyOf(buttonOrKey);
        Down[key] = Pending;
        Up[key] = Pending;
    }

    /// <summary>Stand-in only: pressed and kept down until Release.</summary>
    public static void Hold(string buttonOrKey)
    {
        string key = KeyOf(buttonOrKey);
        if (Held.Add(key)) Down[key] = Pending;
    }

    /// <summary>Stand-in only: lets a held button or key go.</summary>
    public static void Release(string buttonOrKey)
    {
        string key = KeyOf(buttonOrKey);
        if (Held.Remove(key)) Up[key] = Pending;
    }

    /// <summary>Stand-in only: releases everything.</summary>
    public static void ReleaseAll()
    {
        Held.Clear();
        Down.Clear();
        Up.Clear();
    }

    // A pending edge belongs to the first frame that reads it, and ends with that frame.
    private static bool InFrame(Dictionary<string, int> edges, string key)
    {
        if (!edges.TryGetValue(key, out int frame)) return false;
        if (frame == Pending)
        {
            edges[key] = Time.frameCount;
            return true;
        }
        if (frame == Time.frameCount) return true;
        edges.Remove(key);
        return false;
    }

    private static bool IsDown(string key)
    {
        return Held.Contains(key) || InFrame(Down, key);
    }

    public static bool GetButton(string name)
    {
        return IsDown(KeyOf(name));
    }

    public static bool GetButtonDown(string name)
    {
        return InFrame(Down, KeyOf(name));
    }

    public static bool GetButtonUp(string name)
    {
        return InFrame(Up, KeyOf(name));
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return IsDown(key.ToString());
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return InFrame(Down, key.ToString());
    }

    public static bool GetKeyUp(KeyCode key, bool logWarning = true)
    {
        return InFrame(Up, key.ToString());
    }

    /// <summary>The name of the key bound to a button, as $KEY_ tokens show it.</summary>
    public static string GetBoundKeyString(string name, bool emptyNoKeyBind = false)
    {
        if (Bindings.TryGetValue(name, out string key)) return key;
        return emptyNoKeyBind ? "" : name;
    }
}
