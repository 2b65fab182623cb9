using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Split (Black Pudding): hit by slashing or lightning damage while it keeps more than
    /// PuddingSplitMinHealth HP, it divides into two smaller puddings that share its HP. A line
    /// splits at most PuddingGenerations times (ZDO GenKey; the Bonemass twin carries 99), and each
    /// half gives half the XP of what split.
    /// </summary>
    public sealed class TWPudding : MonoBehaviour, ITWDamageObserver
    {
        private const float ShrinkPerSplit = 0.8f;
        private Character _character;
        private bool _splitHit;

        private void Awake() { _character = GetComponent<Character>(); }

        /// <summary>Notes the damage types before resistances can change them.</summary>
        public void OnIncoming(HitData hit)
        {
            _splitHit = hit.m_damage.m_slash > 0f || hit.m_damage.m_lightning > 0f;
        }

        public void OnBeforeApply(HitData hit) { }

        public void OnAfterApply(HitData hit, float healthBefore)
        {
            if (!_splitHit) return;
            _splitHit = false;
            Split();
        }

        private void Split()
        {
            ZDO zdo = SwampUtil.Zdo(this);
            if (zdo == null || !zdo.IsOwner() || _character == null || _character.IsDead()) return;
            float health = _character.GetHealth();
            if (health <= SwampCfg.PuddingSplitMinHealth.Value) return;
            int gen = zdo.GetInt(SwampUtil.GenKey, 0);
            if (gen >= SwampCfg.PuddingGenerations.Value) return;
            GameObject go = SwampUtil.SpawnNear(Utils.GetPrefabName(gameObject), transform, 1f, 2f);
            Character twin = go != null ? go.GetComponent<Character>() : null;
            ZDO twinZdo = SwampUtil.Zdo(twin);
            if (twinZdo == null) return;
            float half = health * 0.5f;
            float xp = zdo.GetFloat(SwampUtil.XpKey, 1f) * 0.5f;
            Vector3 scale = transform.localScale * ShrinkPerSplit;
            Halve(_character, zdo, half, gen + 1, xp, scale);
            Halve(twin, twinZdo, half, gen + 1, xp, scale);
            FennoTia.Core.TWLog.Debug("[Bestiary] " + gameObject.name + " split at " + health.ToString("0") + " HP (generation " + (gen + 1) + ")");
        }

        private static void Halve(Character c, ZDO zdo, float half, int gen, float xp, Vector3 scale)
        {
            c.SetMaxHealth(half);
            c.SetHealth(half);
            zdo.Set(SwampUtil.GenKey, gen);
            zdo.Set(SwampUtil.XpKey, xp);
            // The scale goes into the ZDO as m_syncInitialScale does, so every peer sees the size.
            c.transform.localScale = scale;
            zdo.Set(ZDOVars.s_scaleHash, scale);
        }
    }
}
