// Stand-in for the game's ZNet: server and dedicated flags, the world clock (advanced by the frame loop and by
// sleeping) and the peers. Every peer runs in this one process: one peer is the server, each player belongs to a peer,
// and code for a peer (its RPCs, the per-frame work of the objects it owns) runs with that peer made current, i.e. its
// session id is ZNet.GetUID() and its player is Player.m_localPlayer. The "local" peer is the one the host types for.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;
    /// <summary>Stand-in only: the peer's own player (Player.m_localPlayer while the peer is current).</summary>
    public Player m_player;
    /// <summary>Stand-in only: the profile of the peer's player.</summary>
    public PlayerProfile m_profile;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_dedicated;
    public double m_netTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZNetPeer m_serverPeer;
    /// <summary>Stand-in only: the peer whose code is running now.</summary>
    public ZNetPeer m_currentPeer;
    /// <summary>Stand-in only: the peer the host plays (input, console); current outside any RPC.</summary>
    public ZNetPeer m_localPeer;
    private long _nextUid = 100001;

    /// <summary>The session id of the current peer.</summary>
    public static long GetUID()
    {
        return instance != null && instance.m_currentPeer != null ? instance.m_currentPeer.m_uid : 0L;
    }

    public bool IsServer()
    {
        return m_currentPeer == m_serverPeer;
    }

    public bool IsDedicated()
    {
        return m_dedicated && IsServer();
    }

    /// <summary>The peers connected to the current one: every other peer on the server, the server on a client.</summary>
    public List<ZNetPeer> GetPeers()
    {
        var peers = new List<ZNetPeer>();
        if (IsServer())
        {
            foreach (ZNetPeer p in m_peers) if (p != m_serverPeer) peers.Add(p);
        }
        else
        {
            peers.Add(m_serverPeer);
        }
        return peers;
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    public long GetServerPeerID()
    {
        return m_serverPeer.m_uid;
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public void SetNetTime(double time)
    {
        m_netTime = time;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Stand-in only: creates the world's network with its server peer, which is also the local peer unless a
    /// client joins and is made local.</summary>
    public static ZNet Create(bool dedicated)
    {
        var go = new GameObject("_ZNet");
        DontDestroyOnLoad(go);
        ZNet net = go.AddComponent<ZNet>();
        instance = net;
        net.m_dedicated = dedicated;
        net.m_serverPeer = net.AddPeer("");
        net.m_serverPeer.m_server = true;
        net.m_currentPeer = net.m_localPeer = net.m_serverPeer;
        return net;
    }

    /// <summary>Stand-in only: a new peer (a client joining), with a fresh session id.</summary>
    public ZNetPeer AddPeer(string playerName)
    {
        var peer = new ZNetPeer { m_uid = _nextUid++, m_playerName = playerName };
        m_peers.Add(peer);
        return peer;
    }

    /// <summary>Stand-in only: makes the peer the one the host plays; its player becomes Player.m_localPlayer.</summary>
    public void SetLocalPeer(ZNetPeer peer)
    {
        Player old = m_localPeer?.m_player;
        SwitchTo(peer);
        m_localPeer = peer;
        if (old != null && old != peer.m_player) old.ClearControls();
    }

    /// <summary>Stand-in only: runs the action with the peer made current, then restores the previous one.</summary>
    public void RunAs(ZNetPeer peer, Action action)
    {
        using (Scope(peer))
        {
            action();
        }
    }

    /// <summary>Stand-in only: makes the peer current until the scope is disposed.</summary>
    public PeerScope Scope(ZNetPeer peer)
    {
        ZNetPeer previous = m_currentPeer;
        if (peer == null || peer == previous) return default;
        SwitchTo(peer);
        return new PeerScope(previous);
    }

    /// <summary>Stand-in only: the scope of the peer owning the view's object (none if it is the current peer).</summary>
    public static PeerScope OwnerScope(ZNetView view)
    {
        if (instance == null || view == null || !view.IsValid()) return default;
        return instance.Scope(instance.GetPeer(view.GetZDO().GetOwner()));
    }

    internal List<ZNetPeer> GetTargetPeers(long target)
    {
        if (target == ZRoutedRpc.Everybody) return new List<ZNetPeer>(m_peers);
        var list = new List<ZNetPeer>();
        ZNetPeer peer = GetPeer(target);
        if (peer != null) list.Add(peer);
        return list;
    }

    private void SwitchTo(ZNetPeer peer)
    {
        if (m_currentPeer != null) m_currentPeer.m_player = Player.m_localPlayer;
        m_currentPeer = peer;
        Player.m_localPlayer = peer.m_player;
    }

    public readonly struct PeerScope : IDisposable
    {
        private readonly ZNetPeer _previous;

        public PeerScope(ZNetPeer previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            if (_previous != null && instance != null) instance.SwitchTo(_previous);
        }
    }
}
