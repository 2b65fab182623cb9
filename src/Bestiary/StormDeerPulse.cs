/*
 * Every six seconds, triggers a MountainEncounter lightning attack centred on the living stag.
 */
using UnityEngine;

namespace FennoTia.Bestiary;

/// <summary>A lightning pulse around the stag every six seconds.</summary>
public sealed class StormDeerPulse : MonoBehaviour
{
    private float _next;

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }

        // The timer advances before the alive check, so a dead stag is rechecked only every six
        // seconds.
        _next = Time.time + 6.0f;
        Character? c = GetComponent<Character>();
        if (c == null || c.IsDead())
        {
            return;
        }

        MountainEncounter.Attack(c, transform.position, 4.0f, 12.0f, MountainAttack.Lightning, 2.0f);
    }
}
