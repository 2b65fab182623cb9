// Stand-in for the game's Game (spawning and respawning players, saving their profiles), PlayerProfile (a player's
// name, id and saved player data, kept as a JSON file when a profile folder is set) and Version; with the stand-in-only
// start: Game.Boot (the main menu: registries, vanilla prefabs, HUD, console), Game.StartWorld and
// Game.SpawnLocalPlayer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

public struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public override string ToString()
    {
        return m_major + "." + m_minor + "." + m_patch;
    }
}

public static class Version
{
    public static GameVersion CurrentVersion = new GameVersion(0, 220, 5);
}

public class PlayerProfile
{
    /// <summary>Stand-in only: the folder of the profile files; null keeps profiles in memory.</summary>
    public static string m_profileFolder;

    public string m_playerName;
    public long m_playerID;
    public byte[] m_playerData;

    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = 1000000L + (uint)name.GetStableHashCode();
    }

    public string GetName()
    {
        return m_playerName;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null && m_playerData.Length > 0) player.Load(new ZPackage(m_playerData));
    }

    private static string PathOf(string name)
    {
        return Path.Combine(m_profileFolder, name + ".json");
    }

    /// <summary>Writes the profile file (when a folder is set).</summary>
    public bool Save()
    {
        if (string.IsNullOrEmpty(m_profileFolder)) return false;
        Directory.CreateDirectory(m_profileFolder);
        var data = new Dictionary<string, object>
        {
            { "name", m_playerName },
            { "id", m_playerID },
            { "data", m_playerData != null ? Convert.ToBase64String(m_playerData) : "" }
        };
        File.WriteAllText(PathOf(m_playerName), JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }

    /// <summary>The saved profile of that name, or a new one.</summary>
    public static PlayerProfile Load(string name)
    {
        var profile = new PlayerProfile(name);
        if (string.IsNullOrEmpty(m_profileFolder) || !File.Exists(PathOf(name))) return profile;
        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(PathOf(name))))
        {
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("id", out JsonElement id)) profile.m_playerID = id.GetInt64();
            if (root.TryGetProperty("data", out JsonElement data) && data.GetString().Length > 0)
            {
                profile.m_playerData = Convert.FromBase64String(data.GetString());
            }
        }
        return profile;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private static bool _booted;

    public float m_respawnDelay = 10f;
    private readonly Dictionary<ZNetPeer, float> _respawns = new Dictionary<ZNetPeer, float>();

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The session's routed RPCs: every peer's player goes to sleep and wakes with the others.</summary>
    private void Start()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register("SleepStart", SleepStart);
        ZRoutedRpc.instance.Register("SleepStop", SleepStop);
    }

    private void SleepStart(long sender)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetSleeping(true);
    }

    private void SleepStop(long sender)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetSleeping(false);
    }

    /// <summary>The profile of the current peer's player.</summary>
    public PlayerProfile GetPlayerProfile()
    {
        return ZNet.instance?.m_currentPeer?.m_profile;
    }

    /// <summary>The current peer's player comes back after the delay.</summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        if (ZNet.instance == null) return;
        _respawns[ZNet.instance.m_currentPeer] = Time.time + delay;
    }

    private void Update()
    {
        if (ZNet.instance == null || _respawns.Count == 0) return;
        foreach (KeyValuePair<ZNetPeer, float> due in new List<KeyValuePair<ZNetPeer, float>>(_respawns))
        {
            if (Time.time < due.Value) continue;
            _respawns.Remove(due.Key);
            ZNet.instance.RunAs(due.Key, () => SpawnPlayer(GetSpawnPoint()));
        }
    }

    /// <summary>How many players are within 200 m of the point (at least 1): the difficulty creatures scale by.</summary>
    public int GetPlayerDifficulty(Vector3 pos)
    {
        int count = 0;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && Vector3.Distance(player.transform.position, pos) < 200f) count++;
        }
        return Mathf.Max(1, count);
    }

    public Vector3 GetSpawnPoint()
    {
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(Vector3.zero) : 0f;
        return new Vector3(2f * Player.GetAllPlayers().Count, ground, 0f);
    }

    /// <summary>The current peer's player from the "Player" prefab, with the profile's data, made the local player.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        ZNetPeer peer = ZNet.instance.m_currentPeer;
        peer.m_profile ??= PlayerProfile.Load(peer.m_playerName);
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        peer.m_player = player;
        peer.m_characterID = player.GetZDOID();
        peer.m_profile.LoadPlayerData(player);
        player.OnSpawned(true);
        return player;
    }

    /// <summary>Keeps every peer's living player in its profile and writes the profile files.</summary>
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.m_peers)
        {
            Player player = peer == ZNet.instance.m_currentPeer ? Player.m_localPlayer : peer.m_player;
            if (peer.m_profile == null) continue;
            if (player != null && !player.IsDead()) ZNet.instance.RunAs(peer, () => peer.m_profile.SavePlayerData(player));
            peer.m_profile.Save();
        }
    }

    /// <summary>Stand-in only: the main-menu state: Localization, the registries with the vanilla prefabs, the HUD
    /// windows and the console. Runs once.</summary>
    public static void Boot()
    {
        if (_booted) return;
        _booted = true;
        var main = new GameObject("_GameMain");
        DontDestroyOnLoad(main);
        ZNetScene.instance = main.AddComponent<ZNetScene>();
        ObjectDB.instance = main.AddComponent<ObjectDB>();
        MessageHud.instance = main.AddComponent<MessageHud>();
        DamageText.instance = main.AddComponent<DamageText>();
        Hud.instance = main.AddComponent<Hud>();
        InventoryGui.instance = main.AddComponent<InventoryGui>();
        Menu.instance = main.AddComponent<Menu>();
        Minimap.instance = main.AddComponent<Minimap>();
        TextInput.instance = main.AddComponent<TextInput>();
        StoreGui.instance = main.AddComponent<StoreGui>();
        TextViewer.instance = main.AddComponent<TextViewer>();
        UnifiedPopup.instance = new GameObject("UnifiedPopup", typeof(RectTransform)).AddComponent<UnifiedPopup>();
        DontDestroyOnLoad(UnifiedPopup.instance.gameObject);
        main.AddComponent<Console>();
        main.AddComponent<Chat>();
        var camera = new GameObject("GameCamera");
        DontDestroyOnLoad(camera);
        GameCamera.instance = camera.AddComponent<GameCamera>();
        VanillaContent.Load(ZNetScene.instance, ObjectDB.instance);
    }

    /// <summary>Stand-in only: starts a world: the network with its server peer (the local peer), ZDOs, RPCs, zones
    /// with their flat ground, the environment clock at day 1, 06:00, natural spawning, and Game.</summary>
    public static void StartWorld(bool dedicated)
    {
        Boot();
        ZNet net = ZNet.Create(dedicated);
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        var world = new GameObject("_World");
        DontDestroyOnLoad(world);
        ZoneSystem.instance = world.AddComponent<ZoneSystem>();
        ZoneSystem.instance.InstallGround();
        EnvMan.instance = world.AddComponent<EnvMan>();
        world.AddComponent<SpawnSystem>();
        instance = world.AddComponent<Game>();
        net.m_netTime = EnvMan.instance.m_dayLengthSec * (1f + EnvMan.MorningFraction);
    }

    /// <summary>Stand-in only: the current peer's player, named and loaded from its profile, spawned at the spawn
    /// point.</summary>
    public static Player SpawnLocalPlayer(string name)
    {
        ZNetPeer peer = ZNet.instance.m_currentPeer;
        peer.m_playerName = name;
        peer.m_profile = PlayerProfile.Load(name);
        return instance.SpawnPlayer(instance.GetSpawnPoint());
    }
}
