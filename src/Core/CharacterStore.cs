using System;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FennoTia.Core
{
    /// <summary>Keeps the local player's CharacterRecord: JSON in the player's custom data (part of
    /// the game's player profile) under one key. Loaded when the local player spawns, written back
    /// when dirty (by CoreRunner, and before the game saves the profile). A record that could not
    /// be read is never overwritten: the store stays in the failed state and saves nothing.</summary>
    public static class CharacterStore
    {
        public const string SaveKey = "telrivik.icewindheim.character";

        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            // Lists and dictionaries start filled by the record's initialisers; replace them.
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new StringEnumConverter() },
        };

        private static Player _owner;
        private static bool _dirty;
        private static bool _raising;

        /// <summary>The local record; null before the local player has spawned. The same object as
        /// CharacterApi.Local.</summary>
        public static CharacterRecord Local { get; private set; }

        /// <summary>Changes on every modification (a cache key for readers of the record).</summary>
        public static int Version { get; private set; }

        /// <summary>True when the saved record could not be read; nothing is saved then.</summary>
        public static bool LoadFailed { get; private set; }

        public static bool Dirty => _dirty;

        /// <summary>The player the record belongs to.</summary>
        internal static Player Owner => _owner;

        /// <summary>Flag the record for saving, bump the version and tell listeners.</summary>
        public static void MarkDirty()
        {
            _dirty = true;
            Version++;
            if (Local != null && _owner != null) CharacterApi.Publish(_owner, Local);
            // A listener that marks the record dirty again (e.g. RaceSkin) does not re-raise.
            if (_raising) return;
            _raising = true;
            try { CharacterApi.RaiseChanged(); }
            finally { _raising = false; }
        }

        /// <summary>Read the player's record from its custom data; a player without one gets a
        /// fresh, unconfirmed record for the character sheet to fill.</summary>
        internal static void Load(Player player)
        {
            if (player == null) return;
            // Another player becomes local (a new character, or another peer of this process): the
            // previous owner's changes go into its own profile data first.
            if (_dirty && _owner != null && _owner != player) Save();
            _owner = player;
            _dirty = false;
            LoadFailed = false;
            Local = null;
            string raw = null;
            if (player.m_customData != null && player.m_customData.TryGetValue(SaveKey, out raw) && !string.IsNullOrEmpty(raw))
            {
                try
                {
                    Local = Deserialize(raw);
                    if (Local == null) throw new JsonException("empty record");
                }
                catch (Exception e)
                {
                    // The saved text stays untouched in the profile, so nothing is lost.
                    LoadFailed = true;
                    Local = null;
                    TWLog.Error("[Core] character record of " + player.GetPlayerName() +
                                " could not be read; it is left as it is and nothing will be saved: " + e.Message);
                    Version++;
                    CharacterApi.RaiseChanged();
                    return;
                }
                Repair(Local);
                int knownBefore = Local.KnownSpells.Count;
                int pendingBefore = Local.PendingCantripPicks + Local.PendingSpellPicks;
                SpellRoster.Normalize(Local);
                PickCount migrated = SpellPickData.MigrateLegacy(Local);
                if (!migrated.IsZero || Local.KnownSpells.Count != knownBefore ||
                    Local.PendingCantripPicks + Local.PendingSpellPicks != pendingBefore)
                {
                    _dirty = true;
                    TWLog.Info("[Core] character record updated on load (picks added: " + migrated + ")");
                }
                TWLog.Info(string.Format("[Core] loaded character: {0} {1} level {2} ({3})",
                    Local.Race, Local.Class, Local.Level, Local.Confirmed ? "confirmed" : "not confirmed"));
            }
            else
            {
                Local = new CharacterRecord();
                TWLog.Info("[Core] no character record yet for " + player.GetPlayerName() + "; a new one is started");
            }
            Version++;
            CharacterApi.Publish(player, Local);
            CharacterApi.RaiseChanged();
        }

        /// <summary>Write the record into the owner's custom data (when it loaded and is dirty, or
        /// when forced). Returns true when it wrote.</summary>
        internal static bool Save(bool force = false)
        {
            if (LoadFailed || Local == null || _owner == null || _owner.m_customData == null) return false;
            if (!_dirty && !force) return false;
            _owner.m_customData[SaveKey] = Serialize(Local);
            _dirty = false;
            return true;
        }

        /// <summary>Save when dirty and the owner is still the local player.</summary>
        internal static void SaveIfDirty()
        {
            if (!_dirty || _owner == null || _owner != Player.m_localPlayer) return;
            try { Save(); }
            catch (Exception e) { TWLog.Error("[Core] character save failed: " + e.Message); }
        }

        /// <summary>Load when the local player is not the one whose record is held.</summary>
        internal static void EnsureLoaded(Player local)
        {
            if (local != null && local != _owner) Load(local);
        }

        public static string Serialize(CharacterRecord record) => JsonConvert.SerializeObject(record, Json);

        public static CharacterRecord Deserialize(string json) => JsonConvert.DeserializeObject<CharacterRecord>(json, Json);

        // Fields an older or hand-edited record lacks get their defaults, so readers need no checks.
        private static void Repair(CharacterRecord r)
        {
            if (r.BaseStats == null || r.BaseStats.Length != 4) r.BaseStats = new[] { 10, 10, 10, 10 };
            if (r.AsiStats == null || r.AsiStats.Length != 4) r.AsiStats = new int[4];
            if (r.KnownSpells == null) r.KnownSpells = new System.Collections.Generic.List<string>();
            if (r.SpellBar == null) r.SpellBar = new string[8];
            if (r.Choices == null) r.Choices = new System.Collections.Generic.Dictionary<string, string>();
            if (r.Counters == null) r.Counters = new System.Collections.Generic.Dictionary<string, int>();
            if (r.FeatureUses == null) r.FeatureUses = new System.Collections.Generic.Dictionary<string, int>();
            if (r.SlotsUsed == null || r.SlotsUsed.Length < 10) Array.Resize(ref r.SlotsUsed, 10);
            if (r.Level < 1) r.Level = 1;
        }
    }

    /// <summary>The local player's record is loaded as the player spawns.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Patch_Player_OnSpawned_Character
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == Player.m_localPlayer) CharacterStore.Load(__instance);
            }
            catch (Exception e) { TWLog.Error("[Core] character load failed: " + e); }
        }
    }

    /// <summary>The record is written into the custom data before the game serialises the player
    /// into the profile.</summary>
    [HarmonyPatch]
    internal static class Patch_Player_Save_Character
    {
        private static bool Prepare() => TargetMethod() != null;

        private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Player), "Save");

        private static void Prefix(Player __instance)
        {
            try
            {
                if (__instance == CharacterStore.Owner) CharacterStore.Save();
            }
            catch (Exception e) { TWLog.Error("[Core] character save failed: " + e.Message); }
        }
    }
}
