using System;
using FennoTia.Bestiary;
using FennoTia.Bestiary.Npcs;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Abilities
{
    /// <summary>
    /// Illusory Decoys (the Green Hag): every interval while she fights, she conjures copies of
    /// herself beside her. They wear her rolled look and turn on her target; they vanish when hit
    /// or after their lifetime (TWIllusionDecoy).
    /// </summary>
    public sealed class TWHagIllusion : MonoBehaviour
    {
        public string m_decoyPrefab = "TW_HagDecoy";
        public float m_interval = 15f;
        public int m_copies = 2;

        private Character _character;
        private ZNetView _nview;
        private BaseAI _ai;
        private float _timer;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            // The first decoys come a few seconds into a fight, not on its first frame.
            _timer = UnityEngine.Random.Range(3f, 6f);
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                _character == null || _character.IsDead()) return;
            if (SpellStatus.IsDisabled(_character)) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            // Out of a fight she checks again shortly instead of waiting a whole interval.
            if (target == null) { _timer = 1.5f; return; }
            _timer = Mathf.Max(1f, m_interval);
            try { Conjure(target); } catch (Exception ex) { Safe.Log(nameof(TWHagIllusion), ex); }
        }

        private void Conjure(Character target)
        {
            ZDO own = _nview.GetZDO();
            for (int i = 0; i < m_copies; i++)
            {
                GameObject decoy = SwampUtil.SpawnNear(m_decoyPrefab, transform, 1.5f, 3f);
                if (decoy == null) return;
                ZNetView nv = decoy.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    TWNpcLook.CopyLook(own, nv.GetZDO());
                    nv.GetZDO().Set(SwampUtil.MasterKey, _character.GetZDOID());
                }
                MonsterAI ai = decoy.GetComponent<MonsterAI>();
                if (ai != null) ai.m_targetCreature = target;
            }
        }
    }
}
