using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using FennoTia.Core;
using UnityEngine;

// PLACEHOLDER ART: the race bundle (icewindheim_races, with the Dragonborn head model) is not part of
// this build. DragonModel gives a blank placeholder: an empty object with nothing to draw, so a
// Dragonborn gets an empty head part and nothing is drawn.

namespace FennoTia.Features
{
    /// <summary>
    /// Race looks: which race a player shows (also for other players, through their ZDO), the body
    /// height of each race, the head bone the race parts hang on, the Dragonborn head model, and a
    /// texture dump shared with the bestiary's mesh export. RaceLooksDriver applies them.
    /// </summary>
    internal static class RaceLooks
    {
        /// <summary>The player's ZDO int holding the race the player shows.</summary>
        internal const string RaceKey = "TW_race";
        internal const string DragonModelName = "TW_DragonbornHead";

        /// <summary>Race looks on or off. Before Init (no entry) they count as off.</summary>
        internal static ConfigEntry<bool> Enabled;

        private static GameObject _dragon;

        internal static void Init()
        {
            Enabled = TWConfig.Bind("Races", "RaceLooks", true,
                "Show the race on the body: its height (dwarves, halflings and gnomes are shorter, goliaths taller) and the Dragonborn head. Off = every race looks human.");
            RaceAppearance.Init();
        }

        /// <summary>
        /// The race a player shows: the local player's confirmed record, or the race another
        /// player's client published on its ZDO. None before a character is confirmed.
        /// </summary>
        internal static RaceId VisualRaceOf(Player p)
        {
            if (p == null) return RaceId.None;
            if (p == Player.m_localPlayer)
            {
                CharacterRecord r = CharacterStore.Local;
                return r != null && r.Confirmed ? r.Race : RaceId.None;
            }
            if (p.m_nview == null || !p.m_nview.IsValid()) return RaceId.None;
            int v = p.m_nview.GetZDO().GetInt(RaceKey, 0);
            return Enum.IsDefined(typeof(RaceId), v) ? (RaceId)v : RaceId.None;
        }

        /// <summary>The body scale of a race, relative to a human (1).</summary>
        internal static float HeightOf(RaceId race)
        {
            RaceDef def = RaceData.Get(race);
            return def != null && def.Height > 0f ? def.Height : 1f;
        }

        /// <summary>
        /// The Dragonborn head model (an inactive template to copy). The race bundle's art is not in
        /// this build, so this is a blank placeholder with nothing to draw.
        /// </summary>
        internal static GameObject DragonModel(out string why)
        {
            if (_dragon == null)
            {
                _dragon = new GameObject(DragonModelName);
                _dragon.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_dragon);
            }
            why = "blank placeholder (the race bundle art is not part of this build)";
            return _dragon;
        }

        /// <summary>How many parents lie between the bone and the root: 0 for the root itself.
        /// A bone outside the root counts up to the top of its hierarchy.</summary>
        internal static int Depth(Transform bone, Transform root)
        {
            int depth = 0;
            for (Transform t = bone; t != null && t != root; t = t.parent) depth++;
            return depth;
        }

        /// <summary>
        /// The index of the head bone. A configured name must match a bone (ignoring case), or
        /// there is none (-1). Otherwise the shallowest bone named "head" or ending in "_head"
        /// (ignoring case) is the head; the first one on a tie.
        /// </summary>
        internal static int PickHeadBone(List<string> names, List<int> depths, string configured)
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                string want = configured.Trim();
                for (int i = 0; i < names.Count; i++)
                    if (string.Equals(names[i], want, StringComparison.OrdinalIgnoreCase)) return i;
                return -1;
            }
            int best = -1;
            for (int i = 0; i < names.Count; i++)
            {
                string n = names[i];
                if (n == null) continue;
                bool head = n.Equals("head", StringComparison.OrdinalIgnoreCase)
                            || n.EndsWith("_head", StringComparison.OrdinalIgnoreCase);
                if (head && (best < 0 || depths[i] < depths[best])) best = i;
            }
            return best;
        }

        /// <summary>
        /// Writes a PNG copy of a texture to <paramref name="path"/>. A texture the CPU cannot read
        /// is first copied through a render target. What happened is appended to
        /// <paramref name="why"/>; a failure to write throws.
        /// </summary>
        internal static void DumpTexture(Texture tex, string path, StringBuilder why, string label)
        {
            if (tex == null)
            {
                why.Append(label + ": none. ");
                return;
            }
            Texture2D source = tex as Texture2D;
            Texture2D copy = null;
            try
            {
                if (source == null || !source.isReadable)
                {
                    RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0);
                    RenderTexture previous = RenderTexture.active;
                    Graphics.Blit(tex, rt);
                    RenderTexture.active = rt;
                    copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                    copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0, false);
                    copy.Apply();
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(rt);
                    why.Append(label + " " + tex.name + " is not readable, copied through a render target. ");
                    source = copy;
                }
                File.WriteAllBytes(path, source.EncodeToPNG());
                why.Append(label + " " + tex.name + " " + tex.width + "x" + tex.height + " -> " + Path.GetFileName(path) + ". ");
            }
            finally
            {
                if (copy != null) UnityEngine.Object.Destroy(copy);
            }
        }
    }
}
