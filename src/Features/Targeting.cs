using System;
using System.Collections.Generic;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// Who a beneficial or hostile cast can land on.
    /// </summary>
    internal static class Targeting
    {
        public static bool IsEnemy(Player p, Character c)
        {
            // Self and dead characters never count, whatever BaseAI reports.
            return c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c);
        }

        /// <summary>The player or something the player can heal: tamed creatures and
        /// other players that are not hostile. Wild creatures do not count.</summary>
        public static bool IsAlly(Player p, Character c)
        {
            if (c == null || c.IsDead()) return false;
            if (c == p) return true;
            // Wild creatures are excluded even when they are not hostile.
            if (!c.IsPlayer() && !c.IsTamed()) return false;
            return !BaseAI.IsEnemy(p, c);
        }

        public static List<Character> Around(Vector3 center, float radius)
        {
            // The same list is returned on every call and cleared each time. Callers must not keep
            // it, or call Around again while iterating it.
            Scratch.Clear();
            Character.GetCharactersInRange(center, radius, Scratch);
            return Scratch;
        }

        /// <summary>Ground-plane distance, ignoring height.</summary>
        public static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static int _solidMask;

        /// <summary>What a sight ray is stopped by: terrain, static geometry, build
        /// pieces and vehicles. Players and creatures are not included. The mask is
        /// looked up once and cached.</summary>
        public static int SolidMask
        {
            get
            {
                // 0 means "not looked up yet". If none of the layers exist, the mask stays 0 and
                // is looked up again on each read.
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _solidMask;
            }
        }

        /// <summary>True when nothing solid is on the straight line between the two
        /// points.</summary>
        public static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            // Trigger colliders do not block sight.
            return !Physics.Linecast(from, to, SolidMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// A visible creature under the crosshair. The camera, not the player's
        /// facing, is what aims, so third person works. A creature counts when its
        /// angle from the aim, less its own angular radius at its distance, is below
        /// maxAngle; the smallest such angle wins.
        /// </summary>
        public static Character UnderCrosshair(Player p, float range, Func<Character, bool> accept, float maxAngle = 7f)
        {
            if (p == null) return null;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 origin = cam != null ? cam.position : p.GetEyePoint();
            Vector3 aim = cam != null ? cam.forward : p.GetLookDir();

            Character best = null;
            float bestAngle = maxAngle;
            // The 3 m padding lets large creatures whose centre lies past range be gathered. The
            // exact test below allows for each one's radius.
            List<Character> got = Around(p.transform.position, range + 3f);
            for (int i = 0; i < got.Count; i++)
            {
                Character c = got[i];
                if (c == null || c == p || c.IsDead()) continue;
                if (accept != null && !accept(c)) continue;
                if (Vector3.Distance(p.transform.position, c.transform.position) > range + c.GetRadius()) continue;
                Vector3 to = c.GetCenterPoint() - origin;
                // The floor keeps the half-width bounded when a creature's centre sits at the
                // camera.
                float dist = Mathf.Max(0.1f, to.magnitude);
                // A radius of 0.5 at 10 m subtends about 2.9 degrees. A creature 8 degrees off the
                // aim then scores about 5.1 and passes the default 7. The score goes negative when
                // the aim falls inside the body.
                float halfWidth = Mathf.Atan2(c.GetRadius(), dist) * Mathf.Rad2Deg;
                float angle = Vector3.Angle(aim, to) - halfWidth;
                // The angle test comes before the raycast, so the ray is cast only for creatures
                // that would beat the current best.
                if (angle >= bestAngle) continue;
                // Sight is checked from the player's eye, not the camera, so a third-person camera
                // seeing over a wall does not make a target visible.
                if (!HasLineOfSight(p.GetEyePoint(), c.GetCenterPoint())) continue;
                best = c;
                bestAngle = angle;
            }
            return best;
        }

        /// <summary>The aim direction: the camera's forward when there is a camera,
        /// otherwise the player's look direction.</summary>
        public static Vector3 AimDirection(Player p)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            return cam != null ? cam.forward : p.GetLookDir();
        }

        private static readonly List<Character> Scratch = new List<Character>(64);
    }
}
