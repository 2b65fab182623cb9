using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// A creature that may have been raised by a master (ZDO TW_master). A raised one gives no XP
    /// and no loot; with CrumbleWithMaster it crumbles about 2 s after its master is dead or gone.
    /// A natural spawn has no master and is left alone.
    /// </summary>
    public sealed class TWMinion : MonoBehaviour
    {
        public bool CrumbleWithMaster;

        private const float CrumbleDelay = 2f;
        private Character _character;
        private CharacterDrop _drop;
        private float _next;
        private float _crumbleAt = -1f;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _drop = GetComponent<CharacterDrop>();
        }

        private void Update()
        {
            if (Time.time < _next || _character == null) return;
            _next = Time.time + 0.5f;
            ZDO zdo = SwampUtil.Zdo(_character);
            if (zdo == null) return;
            ZDOID master = zdo.GetZDOID(SwampUtil.MasterKey);
            if (master == ZDOID.None) return;
            // No loot on any peer, whoever ends up owning the body when it dies.
            if (_drop != null) _drop.m_dropsEnabled = false;
            if (!zdo.IsOwner() || _character.IsDead()) return;
            if (zdo.GetFloat(SwampUtil.XpKey, 1f) != 0f) zdo.Set(SwampUtil.XpKey, 0f);
            if (!CrumbleWithMaster) return;
            if (!MasterGone(master)) { _crumbleAt = -1f; return; }
            if (_crumbleAt < 0f) _crumbleAt = Time.time + CrumbleDelay;
            else if (Time.time >= _crumbleAt) SwampUtil.Vanish(gameObject);
        }

        /// <summary>The master's ZDO is gone, or the master is loaded here and dead.</summary>
        private static bool MasterGone(ZDOID master)
        {
            if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(master) == null) return true;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(master) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            return c != null && c.IsDead();
        }
    }
}
