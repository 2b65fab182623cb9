using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Small helpers shared by the swamp creatures and the boss minions: the ZDO of a creature, its
    /// master, spawning next to it and removing it without loot or XP.
    /// </summary>
    public static class SwampUtil
    {
        /// <summary>ZDO int: how many times this pudding line has split (99 never splits).</summary>
        public const string GenKey = "TW_gen";
        /// <summary>ZDO float: the kill XP multiplier (0 = none, 0.5 = half); missing means 1.</summary>
        public const string XpKey = "TW_xp";
        /// <summary>ZDO ZDOID: the creature that raised or summoned this one.</summary>
        public const string MasterKey = "TW_master";

        /// <summary>The object's valid ZDO, or null.</summary>
        public static ZDO Zdo(Component c)
        {
            if (c == null) return null;
            ZNetView nview = c.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>The creature that raised this one, or ZDOID.None for a natural spawn.</summary>
        public static ZDOID MasterOf(Character c)
        {
            ZDO zdo = Zdo(c);
            return zdo != null ? zdo.GetZDOID(MasterKey) : ZDOID.None;
        }

        /// <summary>
        /// Removes a creature from the world without a death, so it drops nothing and gives no XP.
        /// The destroy runs as its owner.
        /// </summary>
        public static void Vanish(GameObject go)
        {
            if (go == null) return;
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && ZNetScene.instance != null)
            {
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                return;
            }
            Object.Destroy(go);
        }

        /// <summary>
        /// Spawns a registered prefab on the ground minDist to maxDist metres around a point, facing a
        /// random way. Null when the prefab is not registered.
        /// </summary>
        public static GameObject SpawnNear(string prefab, Transform around, float minDist, float maxDist)
        {
            if (around == null || ZNetScene.instance == null) return null;
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            if (template == null) return null;
            Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(minDist, maxDist);
            Vector3 pos = around.position + new Vector3(ring.x, 0f, ring.y);
            float ground;
            // The ground is used only within 4 m of the spawner's height, so nothing lands on a
            // ledge or in a pit; otherwise the spawner's height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out ground, 1000) &&
                Mathf.Abs(ground - around.position.y) < 4f) pos.y = ground + 0.2f;
            else pos.y = around.position.y;
            return Object.Instantiate(template, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }

        /// <summary>
        /// An alpha-blended material in the given colour (alpha included), or null when no shader that
        /// blends is available.
        /// </summary>
        public static Material GlassMaterial(Color rgba)
        {
            // Both shaders blend by source alpha; the first found wins.
            foreach (string name in new[] { "Sprites/Default", "Legacy Shaders/Transparent/Diffuse" })
            {
                Shader shader = Shader.Find(name);
                if (shader != null) return new Material(shader) { name = "TW_Glass", color = rgba };
            }
            return null;
        }
    }
}
