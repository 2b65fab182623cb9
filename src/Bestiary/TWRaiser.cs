using System;
using System.Collections.Generic;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Raises minions in a fight, on the owner: a Wight a Zombie every WightRaiseInterval (at most
    /// WightRaiseMax alive), a Necromancer a skeleton every NecromancerRaiseInterval (at most
    /// NecromancerRaiseMax). The raised give no XP and drop nothing.
    /// </summary>
    public sealed class TWRaiser : MonoBehaviour
    {
        public TWRaiseKind Kind;

        private Character _character;
        private ZNetView _nview;
        private BaseAI _ai;
        private float _timer;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            // The first raise comes a few seconds into the first fight.
            _timer = UnityEngine.Random.Range(3f, 6f);
        }

        private string Prefab => Kind == TWRaiseKind.NecromancerSkeleton ? "TW_RaisedSkeleton" : "TW_Zombie";

        private float Interval => Kind == TWRaiseKind.NecromancerSkeleton ? SwampCfg.NecromancerRaiseInterval.Value : SwampCfg.WightRaiseInterval.Value;

        private int Max => Kind == TWRaiseKind.NecromancerSkeleton ? SwampCfg.NecromancerRaiseMax.Value : SwampCfg.WightRaiseMax.Value;

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                _character == null || _character.IsDead()) return;
            if (SpellStatus.IsDisabled(_character)) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // Out of a fight, look again in 1.5 s.
            if (_ai == null || _ai.GetTargetCreature() == null) { _timer = 1.5f; return; }
            _timer = Mathf.Max(1f, Interval);
            try { Raise(); } catch (Exception ex) { Safe.Log(nameof(TWRaiser) + ".Raise", ex); }
        }

        private void Raise()
        {
            ZDOID me = _character.GetZDOID();
            int alive = 0;
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && SwampUtil.MasterOf(c) == me) alive++;
            if (alive >= Max) return;
            GameObject go = SwampUtil.SpawnNear(Prefab, transform, 1.5f, 3f);
            if (go == null) { TWLog.Warn("[Bestiary] raise prefab '" + Prefab + "' is not registered"); return; }
            ZDO zdo = SwampUtil.Zdo(go.transform);
            if (zdo != null)
            {
                zdo.Set(SwampUtil.MasterKey, me);
                zdo.Set(SwampUtil.XpKey, 0f);
            }
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>();
            TWLog.Debug("[Bestiary] " + Utils.GetPrefabName(gameObject) + " raised " + Prefab + " (" + (alive + 1) + "/" + Max + ")");
        }
    }
}
