// Stand-in for the game's small helpers: the stable string hash (the key of prefabs, status effects, ZDO values and
// RPC names) and Utils (GetPrefabName, FindChild, ColorToVec3).
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit hash of the characters (FNV-1a over the UTF-16 code units), the same in
    /// every run and on every peer.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab name of an instance: the object name up to "(Clone)" or a " (n)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>The first transform under the root (the root included) with the name.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        var pending = new System.Collections.Generic.List<Transform> { aParent };
        while (pending.Count > 0)
        {
            int at = searchType == IterativeSearchType.DepthFirst ? pending.Count - 1 : 0;
            Transform t = pending[at];
            pending.RemoveAt(at);
            if (t.name == aName) return t;
            var children = new System.Collections.Generic.List<Transform>();
            foreach (Transform child in t) children.Add(child);
            if (searchType == IterativeSearchType.DepthFirst) children.Reverse();
            pending.AddRange(children);
        }
        return null;
    }

    public static Vector3 ColorToVec3(Color c)
    {
        return new Vector3(c.r, c.g, c.b);
    }

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        cut = name.IndexOf(" (", System.StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        return name.Trim();
    }
}
