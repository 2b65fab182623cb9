using FennoTia.Bestiary;
using UnityEngine;

namespace FennoTia.Abilities
{
    /// <summary>
    /// A hag's decoy: an illusion that vanishes, without loot, as soon as it is hurt or once its
    /// lifetime is over. The end time lives in the ZDO, so a new owner keeps it.
    /// </summary>
    public sealed class TWIllusionDecoy : MonoBehaviour
    {
        internal const string EndKey = "TW_decoyEnd";
        public float m_lifetime = 10f;

        private Character _character;
        private ZNetView _nview;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                _character == null || _character.IsDead()) return;
            ZDO zdo = _nview.GetZDO();
            double now = ZNet.instance.GetTimeSeconds();
            float end = zdo.GetFloat(EndKey, 0f);
            if (end <= 0f)
            {
                zdo.Set(EndKey, (float)now + m_lifetime);
                return;
            }
            // Any damage at all breaks the illusion.
            bool hurt = _character.GetHealth() < _character.GetMaxHealth() - 0.01f;
            if (hurt || now >= end) SwampUtil.Vanish(gameObject);
        }
    }
}
