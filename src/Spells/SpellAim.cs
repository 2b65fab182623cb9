using System.Collections.Generic;
using System.Linq;
using FennoTia.Features;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Where a cast points.</summary>
    public struct AimInfo
    {
        /// <summary>The creature picked (under the crosshair or by aim assist), or null.</summary>
        public Character Target;
        /// <summary>Where the aim reaches: the spot struck on the target or the world, or the end
        /// of the reach.</summary>
        public Vector3 Point;
        /// <summary>From the muzzle to the target's centre, or to the point.</summary>
        public Vector3 Dir;
        /// <summary>Where the caster's spells leave from.</summary>
        public Vector3 Muzzle;
        /// <summary>The camera's (crosshair's) own direction.</summary>
        public Vector3 CamDir;
    }

    /// <summary>
    /// Targeting through the game's physics and characters: the crosshair ray from the camera
    /// (the player's eyes when there is no camera), aim assist, and the creatures in a sphere, a
    /// cone or along a line. Friend and foe are the game's own (BaseAI.IsEnemy). Reach is
    /// measured from the caster, and a creature counts by the nearest point of its body.
    /// </summary>
    public static class SpellAim
    {
        /// <summary>What the crosshair ray stops at: the world, building pieces and characters.</summary>
        public static readonly int RayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox");

        /// <summary>What a body cannot pass: the world and building pieces, no characters.</summary>
        public static int SolidMask => Targeting.SolidMask;

        /// <summary>How far past its body a caster's hand holds the spell.</summary>
        private const float MuzzleReach = 0.3f;

        /// <summary>
        /// The cast's aim. The crosshair ray runs from the camera, lengthened by the camera's
        /// distance to the caster so a third-person camera does not shorten reach. It passes through
        /// the caster and through characters the filter leaves out, and stops at the first
        /// character it keeps or at the world. With a filter and nothing struck, aim assist picks
        /// the visible creature in reach nearest the crosshair within AimAssistDegrees.
        /// </summary>
        public static AimInfo Compute(Player p, float range, bool hostileOnly, bool allyOnly = false)
        {
            var aim = new AimInfo();
            if (p == null) return aim;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 origin = cam != null ? cam.position : p.GetEyePoint();
            Vector3 camDir = cam != null ? cam.forward : p.GetLookDir();
            if (camDir.sqrMagnitude < 1e-6f) camDir = p.transform.forward;
            camDir.Normalize();
            aim.CamDir = camDir;
            aim.Muzzle = MuzzleOf(p);

            Vector3 body = p.GetCenterPoint();
            float length = range + Vector3.Distance(origin, body);
            Vector3 point = origin + camDir * length;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, camDir, length, RayMask, QueryTriggerInteraction.Ignore)
                         .OrderBy(h => h.distance))
            {
                Character c = CharacterOf(hit.collider);
                if (c == p) continue;
                if (c != null && (c.IsDead() || !Wanted(p, c, hostileOnly, allyOnly))) continue;
                if (c != null && Reach(c, body) <= range) aim.Target = c;
                point = hit.point;
                break;
            }
            if (aim.Target == null && (hostileOnly || allyOnly))
            {
                aim.Target = Assist(p, origin, camDir, range, hostileOnly, allyOnly);
                if (aim.Target != null) point = aim.Target.GetCenterPoint();
            }
            // Without a target the point never lies beyond reach.
            if (aim.Target == null && (point - body).magnitude > range)
                point = body + (point - body).normalized * range;
            aim.Point = point;
            Vector3 dir = (aim.Target != null ? aim.Target.GetCenterPoint() : aim.Point) - aim.Muzzle;
            aim.Dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : camDir;
            return aim;
        }

        // The creature nearest the crosshair within the assist angle, in reach and in sight.
        private static Character Assist(Player p, Vector3 origin, Vector3 camDir, float range, bool hostileOnly, bool allyOnly)
        {
            float limit = SpellCfg.AimAssistDegrees.Value;
            if (limit <= 0f) return null;
            Vector3 body = p.GetCenterPoint();
            Character best = null;
            float bestAngle = limit;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || !Wanted(p, c, hostileOnly, allyOnly)) continue;
                if (Reach(c, body) > range) continue;
                Vector3 centre = c.GetCenterPoint();
                float angle = Vector3.Angle(camDir, centre - origin);
                if (angle > bestAngle) continue;
                if (!Targeting.HasLineOfSight(origin, centre)) continue;
                best = c;
                bestAngle = angle;
            }
            return best;
        }

        private static bool Wanted(Character p, Character c, bool hostileOnly, bool allyOnly)
        {
            if (hostileOnly) return IsEnemyOf(p, c);
            if (allyOnly) return !BaseAI.IsEnemy(p, c);
            return true;
        }

        /// <summary>Enemies of the caster within <paramref name="radius"/> of the centre; other
        /// players only when <paramref name="includePlayers"/> (and hostile, as in PvP).</summary>
        public static List<Character> EnemiesInSphere(Player caster, Vector3 centre, float radius, bool includePlayers)
        {
            var list = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsEnemyOf(caster, c) || (!includePlayers && c.IsPlayer())) continue;
                if (Reach(c, centre) <= radius) list.Add(c);
            }
            return list;
        }

        /// <summary>Enemies in a cone from <paramref name="origin"/> along <paramref name="dir"/>,
        /// up to <paramref name="range"/>, within <paramref name="halfAngleDeg"/> of its axis and
        /// not behind a wall.</summary>
        public static IEnumerable<Character> EnemiesInCone(Player p, Vector3 origin, Vector3 dir, float range, float halfAngleDeg)
        {
            var list = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsEnemyOf(p, c)) continue;
                float reach = Reach(c, origin);
                if (reach > range) continue;
                Vector3 centre = c.GetCenterPoint();
                if (Vector3.Angle(dir, centre - origin) > halfAngleDeg && reach > 0f) continue;
                if (!Targeting.HasLineOfSight(origin, centre)) continue;
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Enemies along a line from <paramref name="from"/>, nearest first: their body within
        /// <paramref name="halfWidth"/> of the line, between its start and where it first meets
        /// the world (<paramref name="freeLength"/>, at most <paramref name="range"/>).
        /// </summary>
        public static IEnumerable<Character> EnemiesOnLine(Player p, Vector3 from, Vector3 dir, float range, float halfWidth,
            out float freeLength)
        {
            dir = dir.normalized;
            float length = FreeLength(from, dir, range);
            freeLength = length;
            var found = new List<KeyValuePair<float, Character>>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsEnemyOf(p, c)) continue;
                Vector3 v = c.GetCenterPoint() - from;
                float along = Vector3.Dot(v, dir);
                float size = c.GetRadius();
                if (along < -size || along > length + size) continue;
                if ((v - dir * along).magnitude - size > halfWidth) continue;
                found.Add(new KeyValuePair<float, Character>(along, c));
            }
            return found.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
        }

        /// <summary>How far a line runs before it meets the world, at most <paramref name="range"/>.</summary>
        public static float FreeLength(Vector3 from, Vector3 dir, float range)
        {
            return Physics.Raycast(from, dir.normalized, out RaycastHit hit, range, SolidMask, QueryTriggerInteraction.Ignore)
                ? hit.distance : range;
        }

        /// <summary>The caster's allies within <paramref name="radius"/> of the centre, the caster
        /// included: players, tamed creatures and anything else that is not its enemy.</summary>
        public static IEnumerable<Character> AlliesInSphere(Player p, Vector3 centre, float radius)
        {
            var list = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || (c != p && BaseAI.IsEnemy(p, c))) continue;
                if (Reach(c, centre) <= radius) list.Add(c);
            }
            return list;
        }

        /// <summary>The character a collider belongs to, or null.</summary>
        public static Character CharacterOf(Collider col) => col != null ? col.GetComponentInParent<Character>() : null;

        /// <summary>A living character the game counts as the caster's enemy.</summary>
        public static bool IsEnemyOf(Character p, Character c)
            => p != null && c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c);

        public static bool IsUndead(Character c) => c != null && c.GetFaction() == Character.Faction.Undead;

        /// <summary>Where the caster's spells leave from: the casting hand, between chest and eyes,
        /// just past the body along the look direction.</summary>
        public static Vector3 MuzzleOf(Player p)
        {
            if (p == null) return Vector3.zero;
            Vector3 look = p.GetLookDir();
            if (look.sqrMagnitude < 1e-6f) look = p.transform.forward;
            Vector3 hand = Vector3.Lerp(p.GetCenterPoint(), p.GetEyePoint(), 0.5f);
            return hand + look.normalized * (p.GetRadius() + MuzzleReach);
        }

        /// <summary>The ground (world or a building piece) under a point, searched from
        /// <paramref name="up"/> above it to <paramref name="down"/> below it.</summary>
        public static bool GroundNear(Vector3 point, out float groundY, float up, float down)
        {
            if (Physics.Raycast(point + Vector3.up * up, Vector3.down, out RaycastHit hit, up + down, SolidMask,
                    QueryTriggerInteraction.Ignore))
            {
                groundY = hit.point.y;
                return true;
            }
            groundY = point.y;
            return false;
        }

        // How far a point is from the character's body: its upright axis from the feet to the top,
        // less its radius.
        private static float Reach(Character c, Vector3 from)
        {
            Vector3 feet = c.transform.position;
            Vector3 top = c.GetTopPoint();
            Vector3 axis = top - feet;
            float t = axis.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(from - feet, axis) / axis.sqrMagnitude) : 0f;
            return Mathf.Max(0f, Vector3.Distance(from, feet + axis * t) - c.GetRadius());
        }
    }
}
