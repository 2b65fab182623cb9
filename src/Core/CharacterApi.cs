using System;
using FennoTia.Effects;
using FennoTia.Rules;

namespace FennoTia.Core
{
    /// <summary>The character rules as the rest of the plug-in asks for them: the local record,
    /// ability modifiers, features and their uses, class and level of any player (the local ones
    /// are published on the player's ZDO), the level cap, and the character events.</summary>
    public static class CharacterApi
    {
        public const string ClassKey = "TW_class";
        public const string LevelKey = "TW_level";

        /// <summary>Raised when the record is loaded, created or changed.</summary>
        public static event Action OnChanged;
        /// <summary>Raised on a level-up with the old and the new level.</summary>
        public static event Action<int, int> OnLevelUp;
        /// <summary>Raised after a long rest.</summary>
        public static event Action OnLongRest;

        public static CharacterRecord Local => CharacterStore.Local;

        /// <summary>The ability modifier: point-buy score + race bonus + spent increases, clamped.
        /// A null record gives 0.</summary>
        public static int Mod(CharacterRecord r, Stat s)
        {
            if (r == null) return 0;
            return DndMath.Mod(Score(r, s));
        }

        public static int Score(CharacterRecord r, Stat s)
        {
            int i = (int)s;
            int score = r.BaseStats != null && r.BaseStats.Length > i ? r.BaseStats[i] : 10;
            RaceDef race = RaceData.Get(r.Race);
            if (race != null && race.StatBonus != null && race.StatBonus.Length > i) score += race.StatBonus[i];
            if (r.AsiStats != null && r.AsiStats.Length > i) score += r.AsiStats[i];
            return DndMath.ClampScore(score);
        }

        /// <summary>True when the class has the feature at the record's level or the race has the
        /// trait. Unconfirmed records have none.</summary>
        public static bool HasFeature(CharacterRecord r, string featureId)
        {
            if (r == null || !r.Confirmed || string.IsNullOrEmpty(featureId)) return false;
            ClassDef def = ClassData.Get(r.Class);
            if (def != null && def.FeaturesByLevel != null)
            {
                foreach (var kv in def.FeaturesByLevel)
                    if (kv.Key <= r.Level && kv.Value != null && Array.IndexOf(kv.Value, featureId) >= 0) return true;
            }
            RaceDef race = RaceData.Get(r.Race);
            return race != null && race.TraitIds != null && Array.IndexOf(race.TraitIds, featureId) >= 0;
        }

        /// <summary>Spend one use of a feature that has <paramref name="maxUses"/> per rest.</summary>
        public static bool TrySpendFeature(string featureId, int maxUses)
        {
            CharacterRecord r = Local;
            if (r == null || string.IsNullOrEmpty(featureId)) return false;
            if (r.FeatureUses == null) r.FeatureUses = new System.Collections.Generic.Dictionary<string, int>();
            r.FeatureUses.TryGetValue(featureId, out int used);
            if (used >= maxUses) return false;
            r.FeatureUses[featureId] = used + 1;
            MarkDirty();
            return true;
        }

        /// <summary>Uses left of a feature that has <paramref name="maxUses"/> per rest.</summary>
        public static int FeatureUsesLeft(string featureId, int maxUses = 1)
        {
            CharacterRecord r = Local;
            if (r == null || string.IsNullOrEmpty(featureId)) return 0;
            int used = 0;
            if (r.FeatureUses != null) r.FeatureUses.TryGetValue(featureId, out used);
            return Math.Max(0, maxUses - used);
        }

        public static int HighestSlotLevel(CharacterRecord r) => SpellPoints.HighestSpellLevel(r);

        public static void MarkDirty() => CharacterStore.MarkDirty();

        public static int ProficiencyBonus(int level) => DndMath.ProficiencyBonus(level);

        /// <summary>The class of any player: the local record for the local player, the published
        /// ZDO value for others (None when unknown).</summary>
        public static ClassId ClassOf(Player p)
        {
            if (p == null) return ClassId.None;
            CharacterRecord r = LocalRecordOf(p);
            if (r != null) return r.Confirmed ? r.Class : ClassId.None;
            ZDO zdo = ZdoOf(p);
            if (zdo == null) return ClassId.None;
            int v = zdo.GetInt(ClassKey, 0);
            return Enum.IsDefined(typeof(ClassId), v) ? (ClassId)v : ClassId.None;
        }

        /// <summary>The level of any player, like ClassOf (1 when unknown).</summary>
        public static int LevelOf(Player p)
        {
            if (p == null) return 1;
            CharacterRecord r = LocalRecordOf(p);
            if (r != null) return r.Confirmed ? Math.Max(1, r.Level) : 1;
            ZDO zdo = ZdoOf(p);
            return zdo == null ? 1 : Math.Max(1, zdo.GetInt(LevelKey, 1));
        }

        /// <summary>Write the record's class and level on the player's ZDO so other clients read them.</summary>
        internal static void Publish(Player p, CharacterRecord r)
        {
            if (p == null || r == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;
            ZDO zdo = p.m_nview.GetZDO();
            int cls = r.Confirmed ? (int)r.Class : 0;
            int level = r.Confirmed ? Math.Max(1, r.Level) : 1;
            if (zdo.GetInt(ClassKey, 0) != cls) zdo.Set(ClassKey, cls);
            if (zdo.GetInt(LevelKey, 1) != level) zdo.Set(LevelKey, level);
        }

        /// <summary>The highest level reachable now: the boss-defeat caps, limited by MaxLevel.</summary>
        public static int LevelCap()
        {
            int max = CoreConfig.MaxLevel != null ? CoreConfig.MaxLevel.Value : RulesParams.MaxLevel;
            return DndMath.LevelCap(BossesDefeated(), max, RulesParams.BossLevelCaps);
        }

        /// <summary>Configured boss keys that count as beaten, per BossKeyMode: "World" reads the
        /// world's keys, "Player" the player's own, anything else either.</summary>
        public static int BossesDefeated()
        {
            if (CoreConfig.BossKeys == null) return 0;
            string mode = CoreConfig.BossKeyMode != null ? CoreConfig.BossKeyMode.Value : "";
            bool checkWorld = mode != "Player";
            bool checkPlayer = mode != "World";
            ZoneSystem zs = ZoneSystem.instance;
            Player player = Player.m_localPlayer;
            int count = 0;
            foreach (string key in CoreConfig.ParseStringList(CoreConfig.BossKeys.Value))
                if ((checkWorld && zs != null && zs.GetGlobalKey(key)) || (checkPlayer && player != null && player.HaveUniqueKey(key)))
                    count++;
            return count;
        }

        public static bool IsArmorProficient(Player p)
        {
            if (p == null) return true;
            if (p == Player.m_localPlayer) return ArmorClassifier.IsLocalProficientCached(p);
            return ArmorClassifier.IsProficient(p, ClassData.Get(ClassOf(p)));
        }

        public static ArmorCategory WornArmorCategory(Player p) => p == null ? ArmorCategory.None : ArmorClassifier.Worn(p);

        public static ClassDef GetClassDef(ClassId id) => ClassData.Get(id);

        public static RaceDef GetRaceDef(RaceId id) => RaceData.Get(id);

        public static int GetCounter(string key)
        {
            CharacterRecord r = Local;
            if (r == null || r.Counters == null || key == null) return 0;
            return r.Counters.TryGetValue(key, out int v) ? v : 0;
        }

        public static void SetCounter(string key, int value)
        {
            CharacterRecord r = Local;
            if (r == null || key == null) return;
            if (r.Counters == null) r.Counters = new System.Collections.Generic.Dictionary<string, int>();
            if (r.Counters.TryGetValue(key, out int old) && old == value) return;
            r.Counters[key] = value;
            MarkDirty();
        }

        public static string GetChoice(CharacterRecord r, string key)
        {
            if (r == null || r.Choices == null || key == null) return null;
            return r.Choices.TryGetValue(key, out string v) ? v : null;
        }

        internal static void RaiseChanged() => Raise(OnChanged, "OnChanged");

        internal static void RaiseLongRest() => Raise(OnLongRest, "OnLongRest");

        internal static void RaiseLevelUp(int oldLevel, int newLevel)
        {
            if (OnLevelUp == null) return;
            foreach (Action<int, int> h in OnLevelUp.GetInvocationList())
            {
                try { h(oldLevel, newLevel); }
                catch (Exception e) { TWLog.Error("[Core] OnLevelUp handler failed: " + e); }
            }
        }

        // Each listener runs on its own, so one failing listener does not stop the others.
        private static void Raise(Action ev, string name)
        {
            if (ev == null) return;
            foreach (Action h in ev.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { TWLog.Error("[Core] " + name + " handler failed: " + e); }
            }
        }

        private static CharacterRecord LocalRecordOf(Player p) =>
            p == CharacterStore.Owner && p == Player.m_localPlayer ? CharacterStore.Local : null;

        private static ZDO ZdoOf(Player p) =>
            p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
    }
}
