/*
 * Lets a creature, on the client that owns it, launch a frost attack at its current target every
 * 12 seconds through MountainEncounter.Attack.
 */
using UnityEngine;

namespace FennoTia.Bestiary
{
    public sealed class MountainBreath : MonoBehaviour
    {
        private Character _c;
        private float _next;

        private void Awake()
        {
            _c = GetComponent<Character>();
        }

        private void Update()
        {
            if (_c == null || _c.IsDead() || _c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner() || Time.time < _next)
                return;

            // The timer restarts even without a target, so a check happens at most every 12 s;
            // _next starts at 0, so the first check comes on the first owned frame.
            _next = Time.time + 12f;
            Character target = (_c.GetBaseAI() as MonsterAI)?.GetTargetCreature();
            if (target != null)
                MountainEncounter.Attack(_c, target.transform.position, 4f, 30f, MountainAttack.Frost, 1.5f);
        }
    }
}
