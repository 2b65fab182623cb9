/*
 * Holds one setup method per creature. Each takes the creature's GameObject and changes it in
 * place, adjusting Humanoid speeds and weapon or shield choices, editing Character damage
 * modifiers and adding behaviour components. Small shared helpers attach a hit-status component of
 * a given kind, make fire very effective, and strip named weapons or whole component types.
 * GelatinousCube also changes the visuals: it hides the creature's own renderers and parents a
 * see-through cube around it, with a fallback that restores them.
 */
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Behaviour installer for each creature.
    /// </summary>
    internal static class Variants
    {
        private static void DropWeapons(Humanoid h, params string[] names)
        {
            if (h == null || h.m_randomWeapon == null) return;
            // Null entries are dropped along with the named weapons, and names must match the
            // weapon objects' names exactly.
            var kept = h.m_randomWeapon.Where(w => w != null && System.Array.IndexOf(names, w.name) < 0).ToArray();
            // For example, [draugr_axe, draugr_bow] minus draugr_bow becomes [draugr_axe], but
            // [draugr_bow] alone is left as it was.
            if (kept.Length > 0) h.m_randomWeapon = kept; // never leave the list empty
        }

        public static void Zombie(GameObject go)
        {
            var h = go.GetComponent<Humanoid>();
            if (h != null)
            {
                h.m_walkSpeed = 2.2f; h.m_runSpeed = 2.8f;                 // slower than draugr
                DropWeapons(h, "draugr_bow");                              // no vanilla bow option
                // An empty array leaves the creature no shield to pick.
                h.m_randomShield = new GameObject[0];
            }
            go.AddComponent<TWUndeadFortitude>();
            go.AddComponent<TWMinion>();
        }

        public static void Ghoul(GameObject go)
        {
            var h = go.GetComponent<Humanoid>();
            if (h != null)
            {
                h.m_runSpeed = 6.5f;
                DropWeapons(h, "draugr_bow");
                h.m_randomShield = new GameObject[0];
            }
            Hit(go, TWHitKind.Paralyze);
        }

        public static void Wight(GameObject go)
        {
            go.AddComponent<TWLifeDrain>();
            go.AddComponent<TWRaiser>().Kind = TWRaiseKind.WightZombie;
        }

        public static void Ooze(GameObject go) { }

        public static void BlackPudding(GameObject go)
        {
            var c = go.GetComponent<Character>();
            if (c != null)
            {
                // Slash, lightning and blunt are reset to Normal and frost set to Resistant,
                // whatever the base prefab had.
                c.m_damageModifiers.m_slash = HitData.DamageModifier.Normal;
                c.m_damageModifiers.m_lightning = HitData.DamageModifier.Normal;
                c.m_damageModifiers.m_blunt = HitData.DamageModifier.Normal;
                c.m_damageModifiers.m_frost = HitData.DamageModifier.Resistant;
            }
            var nv = go.GetComponent<ZNetView>();
            if (nv != null) nv.m_syncInitialScale = true;                 // syncs its spawn scale
            go.AddComponent<TWPudding>();
        }

        public static void GelatinousCube(GameObject go)
        {
            var h = go.GetComponent<Humanoid>();
            if (h != null) { h.m_walkSpeed = 1.6f; h.m_runSpeed = 1.6f; }
            go.AddComponent<TWCubeMarker>();
            Hit(go, TWHitKind.Engulf);

            // Hide the vanilla jelly, then wrap it in an alpha-blended cube.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r is SkinnedMeshRenderer || r is MeshRenderer) r.enabled = false;

            var mat = SwampUtil.GlassMaterial(new Color(0.40f, 0.90f, 0.50f, 0.38f));
            // The renderers were already disabled above, so a null material means they must all be
            // turned back on before returning.
            if (mat == null)
            {
                // No usable shader anywhere: better to keep the jelly than show nothing.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    if (r is SkinnedMeshRenderer || r is MeshRenderer) r.enabled = true;
                TWLog.Warn("[Bestiary] no alpha shader found for the Gelatinous Cube shell - it keeps the blob body");
                return;
            }

            // The shell is created after the hiding loop, so its own renderer stays enabled.
            var shell = GameObject.CreatePrimitive(PrimitiveType.Cube);
            shell.name = "TW_CubeShell";
            Object.DestroyImmediate(shell.GetComponent<Collider>());       // gameplay shape stays the vanilla blob's
            shell.transform.SetParent(go.transform, false);
            // A primitive cube is one unit wide and centred on its origin, so scaling it to 1.25
            // and raising it by 0.625 puts its bottom face level with the creature's origin.
            shell.transform.localScale = Vector3.one * 1.25f;
            shell.transform.localPosition = new Vector3(0f, 0.625f, 0f);
            var mr = shell.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Shadows are off both ways, so the translucent shell neither casts nor receives them.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        public static void ShamblingMound(GameObject go)
        {
            Hit(go, TWHitKind.Grapple);
            go.AddComponent<TWMound>();
        }

        public static void Wraith(GameObject go)
        {
            Hit(go, TWHitKind.Drain);
        }

        public static void GiantLeech(GameObject go)
        {
            Hit(go, TWHitKind.LeechBleed);
        }

        public static void Magmin(GameObject go)
        {
            go.AddComponent<TWMagminBurst>();
        }

        public static void RaisedSkeleton(GameObject go)
        {
            var h = go.GetComponent<Humanoid>();
            if (h != null)
            {
                DropWeapons(h, "skeleton_bow");
                h.m_randomShield = new GameObject[0];
            }
            // Only here is CrumbleWithMaster set; zombies get a TWMinion without it.
            go.AddComponent<TWMinion>().CrumbleWithMaster = true;          // dies with whoever raised it
        }

        public static void Goblin(GameObject go)
        {
            go.AddComponent<TWNimbleEscape>();
        }

        public static void Bugbear(GameObject go) { }

        /// <summary>
        /// Twig, Needle and Vine share the fire weakness; Vine also gets a rooting hit.
        /// </summary>
        public static void Twig(GameObject go) => FireWeak(go);

        public static void Needle(GameObject go) => FireWeak(go);

        public static void Vine(GameObject go)
        {
            FireWeak(go);
            Hit(go, TWHitKind.VineRoot);
        }

        public static void Dryad(GameObject go)
        {
            go.AddComponent<TWDryadCharm>();
        }

        // ---- Valheim Bestiary ----
        public static void Troll(GameObject go) => go.AddComponent<TW_TrollRegen>();
        public static void Specter(GameObject go) => Hit(go, TWHitKind.Drain);
        /// <summary>
        /// Owlbear gets both a hit status and the look component that builds its props.
        /// </summary>
        public static void Owlbear(GameObject go) { Hit(go, TWHitKind.OwlbearRoot); go.AddComponent<TWOwlbearLook>(); }
        public static void Stirge(GameObject go) => Hit(go, TWHitKind.BloodDrain);
        public static void GiantBoar(GameObject go)
        {
            // Wild beast: strip the breeding and taming components.
            RemoveAll<Procreation>(go);
            // Breeding and taming are removed by deleting the components themselves, not by
            // changing their settings.
            RemoveAll<Tameable>(go);
        }

        // ---------------- shared helpers ----------------

        internal static void FireWeak(GameObject go)
        {
            var c = go.GetComponent<Character>();
            // Only fire changes; the other modifiers keep the prefab's values.
            if (c != null) c.m_damageModifiers.m_fire = HitData.DamageModifier.VeryWeak;
        }

        /// <summary>
        /// Each call adds another TWHitStatus, and every installer here calls it at most once.
        /// </summary>
        internal static void Hit(GameObject go, TWHitKind kind)
            => go.AddComponent<TWHitStatus>().Kind = kind;

        internal static void RemoveAll<T>(GameObject go) where T : Component
        {
            // GetComponents returns an array, so destroying components inside the loop does not
            // disturb the iteration.
            foreach (var c in go.GetComponents<T>()) Object.DestroyImmediate(c);
        }
    }
}
