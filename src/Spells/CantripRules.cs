namespace FennoTia.Spells
{
    // Pure rules for cantrips: the shared recovery pool, the training guard and the
    // migration of changed defaults.
    public static class CantripRules
    {
        // The cantrips that share one recovery pool: a cast from any of them paces the rest.
        public static bool SharesRecovery(string id) =>
            id == "fire_bolt" || id == "ray_of_frost" || id == "shocking_grasp"
            || id == "acid_splash" || id == "sacred_flame" || id == "eldritch_blast"
            || id == "vicious_mockery";

        // Its own window or the shared pool's beat, whichever is longer.
        public static float ReadyAt(string id, float own, float shared) =>
            SharesRecovery(id) ? System.Math.Max(own, shared) : own;

        // Whether a cast trains: leveled casts, and any cast when training is not limited to
        // hits, always do. Otherwise Light never trains, Shillelagh at most once per
        // interval, and every other cantrip only when it landed. Pure.
        public static bool ShouldTrain(int level, string id, bool onlyOnHit, bool landed, float now, float lastShillelagh, float interval)
        {
            // Leveled casts train even when training is limited to hits.
            if (!onlyOnHit || level > 0) return true;
            if (id == "light") return false;
            // Equal counts: last 5, interval 10 trains again at 15, not at 14.9.
            if (id == "shillelagh") return now - lastShillelagh >= interval;
            // Every cantrip not named above trains only when it landed.
            return landed;
        }

        // A default that rode an upgrade: a value still holding the old default moves to
        // the new one; any other value is left alone. Pure.
        public static float MigrateDefault(float value, float oldDefault, float newDefault) =>
            value == oldDefault ? newDefault : value;
    }
}
