/*
 * Engine-free math for steered spell darts. ParseSpeeds and SpeedFor pick a speed for each spell,
 * and range and speed then give lifetime, turn rate and when steering goes straight. Retarget
 * picks the nearest living enemy, and FanDirection tilts side darts off the aim.
 * ProjectileSpeedMigration raises a stored revision to at least 4 and swaps the old 40 default
 * speed for 28.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FennoTia.Rules
{
    public static class ProjectileRules
    {
        // Per-spell dart speeds; spells not listed use the fallback speed.
        public const string DefaultSpeeds = "magic_missile:12,fireball:22,fire_bolt:28,guiding_bolt:28,scorching_ray:30,eldritch_blast:32";
        public const float DefaultFallbackSpeed = 28f;
        /// <summary>
        /// ProjectileSpeedMigration replaces this exact value with DefaultFallbackSpeed for
        /// settings below revision 4.
        /// </summary>
        public const float OldDefaultSpeed = 40f;
        public const float DefaultTurnBase = 3f;
        public const float DefaultTurnNear = 12f;
        public const float FanDegrees = 30f;
        public const float RetargetRadius = 8f;
        public const float SteerStraightFactor = 1.5f;

        /// <summary>
        /// Retarget ignores any entry that is not both alive and an enemy.
        /// </summary>
        public struct Candidate
        {
            public Vector3 Position;
            public bool Alive;
            public bool Enemy;
        }

        // "id:speed" pairs, case-insensitive, invalid pairs skipped. Non-positive speeds are
        // dropped so a typo can never freeze a dart in place.
        public static Dictionary<string, float> ParseSpeeds(string text)
        {
            var result = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string raw in text.Split(','))
            {
                int i = raw.IndexOf(':');
                // Skips entries with no id (colon at 0 or absent) and entries with more than one
                // colon, such as "a:1:2".
                if (i <= 0 || i != raw.LastIndexOf(':')) continue;
                var id = raw.Substring(0, i).Trim();
                if (id.Length == 0) continue;
                if (!float.TryParse(raw.Substring(i + 1).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var speed)) continue;
                if (float.IsNaN(speed) || float.IsInfinity(speed) || speed <= 0f) continue;
                result[id] = speed;
            }
            return result;
        }

        public static float SpeedFor(Dictionary<string, float> speeds, string id, float fallback)
        {
            // The id is trimmed before lookup, and the comparer ignores case, so " Fireball" finds
            // fireball.
            return speeds != null && id != null && speeds.TryGetValue(id.Trim(), out var v) ? v : fallback;
        }

        public static float Lifetime(float range, float speed)
        {
            // Range 40 at speed 20 gives 40/20*1.6+1 = 5 s. The 0.01 floor avoids division by
            // zero, and the result is never under 1 s.
            return Math.Max(1f, range / Math.Max(0.01f, speed) * 1.6f + 1f);
        }

        public static float TurnRate(float turnBase, float turnNear, float distance)
        {
            // Turning sharpens as the target nears, with distance floored at 1. Base 3 and near 12
            // give 6 at 4 m and 15 at 0.5 m.
            return turnBase + turnNear / Math.Max(distance, 1f);
        }

        public static float SteerStraightAfter(float range, float speed)
        {
            return range / Math.Max(0.01f, speed) * SteerStraightFactor;
        }

        public static bool SteerStraight(float flightTime, float range, float speed, bool targetAlive)
        {
            // A dead target never triggers straight flight. Range 28 at speed 28 switches after
            // 1.5 s.
            return targetAlive && flightTime > SteerStraightAfter(range, speed);
        }

        // Nearest living enemy within RetargetRadius; -1 when nothing is close enough.
        // Squared distances only.
        public static int Retarget(Vector3 dart, IList<Candidate> candidates)
        {
            int best = -1;
            float bestDist = RetargetRadius * RetargetRadius;
            if (candidates == null) return best;
            for (int i = 0; i < candidates.Count; i++)
            {
                Candidate c = candidates[i];
                if (!c.Alive || !c.Enemy) continue;
                float dx = c.Position.x - dart.x;
                float dy = c.Position.y - dart.y;
                float dz = c.Position.z - dart.z;
                float d = dx * dx + dy * dy + dz * dz;
                // Because of <=, a later candidate at equal distance replaces an earlier one.
                // Starting at radius squared excludes anything beyond 8 m.
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        // Tilts `aim` by `degrees` toward the slot's side: slot 0 left, slot 2 right,
        // any other slot up.
        public static Vector3 FanDirection(Vector3 aim, int slot, float degrees = FanDegrees)
        {
            aim = Norm(aim);
            // Straight up or down aim falls back to the +X reference.
            Vector3 right = new Vector3(aim.z, 0f, -aim.x);
            if (right.x * right.x + right.z * right.z < 1e-6f) right = new Vector3(1f, 0f, 0f);
            right = Norm(right);
            // up is aim crossed with right. For aim (0,0,1), right is (1,0,0) and up is (0,1,0).
            Vector3 up = new Vector3(
                aim.y * right.z - aim.z * right.y,
                aim.z * right.x - aim.x * right.z,
                aim.x * right.y - aim.y * right.x);
            float rad = degrees * (float)Math.PI / 180f;
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            Vector3 axis = slot == 0 ? -right : (slot == 2 ? right : up);
            // aim and axis are orthonormal, so cos·aim + sin·axis is already a unit vector exactly
            // degrees away from aim, and Norm only trims rounding.
            return Norm(aim * c + axis * s);
        }

        internal static Vector3 Norm(Vector3 v)
        {
            float m = (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            // Near-zero input returns +Z instead of dividing by almost nothing.
            return m < 1e-6f ? new Vector3(0f, 0f, 1f) : new Vector3(v.x / m, v.y / m, v.z / m);
        }
    }

    public sealed class ProjectileSpeedMigration
    {
        public int Revision;
        public float Speed;

        /// <summary>
        /// Revision 2 with speed 40 becomes revision 4 with speed 28. Revision 2 with 35, or
        /// revision 5 with 40, keeps the speed.
        /// </summary>
        public static ProjectileSpeedMigration Apply(int revision, float speed)
        {
            return new ProjectileSpeedMigration
            {
                Revision = Math.Max(4, revision),
                Speed = revision < 4 && speed == ProjectileRules.OldDefaultSpeed ? ProjectileRules.DefaultFallbackSpeed : speed
            };
        }
    }
}
