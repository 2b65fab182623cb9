using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>Death Burst (Magmin): when it dies, players within MagminBurstRadius take MagminBurstDamage fire.</summary>
    public sealed class TWMagminBurst : MonoBehaviour
    {
        private Character _character;

        private void Awake() { _character = GetComponent<Character>(); }

        /// <summary>Called from the death event (SwampHooks), which is raised on the owner only, so the
        /// burst is dealt once.</summary>
        internal void Burst()
        {
            if (_character == null) return;
            float radius = SwampCfg.MagminBurstRadius.Value;
            Vector3 center = _character.GetCenterPoint();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || Vector3.Distance(p.GetCenterPoint(), center) > radius) continue;
                HitData hit = new HitData { m_point = p.GetCenterPoint(), m_dir = (p.transform.position - transform.position).normalized };
                hit.m_damage.m_fire = SwampCfg.MagminBurstDamage.Value;
                hit.SetAttacker(_character);
                p.Damage(hit);
            }
        }
    }
}
