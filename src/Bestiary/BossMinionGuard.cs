/*
 * Once a second, the owner of a flagged boss minion's network object dissolves it when its master
 * is gone or dead, or when its time is up.
 */
using System;
using UnityEngine;

namespace FennoTia.Bestiary;

/// <summary>Dissolves an abandoned boss minion after its window - owner-side, never a DoT to players.</summary>
public sealed class BossMinionGuard : MonoBehaviour
{
    private float _next;

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }

        _next = Time.time + 1.0f;
        ZDO? zdo = SwampUtil.Zdo(this);
        if (zdo == null || !zdo.IsOwner() || !zdo.GetBool("TW_bossMinion"))
        {
            return;
        }

        GameObject? master = ZNetScene.instance?.FindInstance(zdo.GetZDOID("TW_master"));
        // Times compare in milliseconds; when no end is stored, the long.MaxValue default keeps
        // the minion from expiring.
        bool expired = ZNet.instance != null && ZNet.instance.GetTime().Ticks / TimeSpan.TicksPerMillisecond >= zdo.GetLong("TW_bossMinionEnd", long.MaxValue);
        bool vanished = ZDOMan.instance?.GetZDO(zdo.GetZDOID("TW_master")) == null;
        // A master that is not loaded locally gives null here and counts as alive.
        bool masterDead = master != null && (master.GetComponent<Character>()?.IsDead() ?? false);

        if (vanished || masterDead || expired)
        {
            SwampUtil.Vanish(gameObject);
        }
    }
}
