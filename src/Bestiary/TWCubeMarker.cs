using System.Collections.Generic;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Marks a Gelatinous Cube. It holds at most one engulfed player, remembered in its ZDO with the
    /// cube's health at the moment it engulfed, so every peer can tell when the player breaks free:
    /// the hold has run its CubeEngulfSeconds, the cube is gone or dead, or it has lost
    /// CubeEngulfBreakFraction of its max HP since.
    /// </summary>
    public sealed class TWCubeMarker : MonoBehaviour
    {
        private const string TargetKey = "TW_engulfTarget";
        private const string HealthKey = "TW_engulfHp";
        private const string UntilKey = "TW_engulfUntil";

        private static readonly List<TWCubeMarker> Live = new List<TWCubeMarker>();

        private Character _character;

        private void Awake() { _character = GetComponent<Character>(); }

        private void OnEnable() { Live.Add(this); }

        private void OnDisable() { Live.Remove(this); }

        /// <summary>
        /// On the cube's owner: engulfs the target unless the cube still holds someone. Returns
        /// whether this is a new hold.
        /// </summary>
        internal bool Engulf(Character target)
        {
            ZDO zdo = SwampUtil.Zdo(this);
            if (zdo == null || _character == null) return false;
            // One player at a time, and a hold is not renewed while it lasts.
            if (zdo.GetZDOID(TargetKey) != ZDOID.None && HoldsNow(zdo)) return false;
            zdo.Set(TargetKey, target.GetZDOID());
            zdo.Set(HealthKey, _character.GetHealth());
            zdo.Set(UntilKey, NowMs() + (long)(SwampCfg.EngulfSeconds.Value * 1000f));
            return true;
        }

        /// <summary>Whether some living cube still holds this character.</summary>
        internal static bool Holds(Character c)
        {
            if (c == null) return false;
            ZDOID id = c.GetZDOID();
            foreach (TWCubeMarker cube in Live)
            {
                ZDO zdo = cube != null ? SwampUtil.Zdo(cube) : null;
                if (zdo != null && zdo.GetZDOID(TargetKey) == id && cube.HoldsNow(zdo)) return true;
            }
            return false;
        }

        /// <summary>Whether the hold in this cube's ZDO still lasts.</summary>
        private bool HoldsNow(ZDO zdo)
        {
            if (_character == null || _character.IsDead()) return false;
            if (NowMs() >= zdo.GetLong(UntilKey)) return false;
            float lostSince = zdo.GetFloat(HealthKey, _character.GetHealth()) - _character.GetHealth();
            return lostSince < SwampCfg.EngulfBreakFraction.Value * _character.GetMaxHealth();
        }

        /// <summary>Network time in milliseconds, comparable on every peer.</summary>
        private static long NowMs() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks / System.TimeSpan.TicksPerMillisecond : (long)(Time.time * 1000f);
    }
}
