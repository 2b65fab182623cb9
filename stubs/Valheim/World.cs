// Stand-in for the game's world: EnvMan (days of m_dayLengthSec on the ZNet clock: night before 06:00 and after
// 18:00, i.e. day fractions 0.25-0.75 are day; the weather, wet in rain), ZoneSystem (global keys; the ground by biome,
// flat at m_groundHeight but for the mountains high above the water and the swamp around the water line, handed to
// UnityEngine.Physics.GroundHeight) and Heightmap (biomes in rings around the world centre: Meadows within 1500 m, Black
// Forest to 3000, Swamp to 4000, Mountain to 5000, Plains to 6500, Mistlands to 8000, Ashlands beyond).
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public const float MorningFraction = 0.25f;
    public const float EveningFraction = 0.75f;

    public static EnvMan instance;

    public long m_dayLengthSec = 1800;
    [NonSerialized] public string m_forceEnv = "";

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    }

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction()
    {
        double t = Now();
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay(double time)
    {
        return (int)(time / m_dayLengthSec);
    }

    public int GetCurrentDay()
    {
        return GetDay(Now());
    }

    public bool IsDay()
    {
        float f = GetDayFraction();
        return f >= MorningFraction && f < EveningFraction;
    }

    public bool IsNight()
    {
        return !IsDay();
    }

    /// <summary>Advances the clock to the next 06:00.</summary>
    public void SkipToMorning()
    {
        if (ZNet.instance == null) return;
        double now = Now();
        double morning = (GetDay(now) + MorningFraction) * m_dayLengthSec;
        if (morning <= now) morning += m_dayLengthSec;
        ZNet.instance.SetNetTime(morning);
    }

    /// <summary>Forces a weather by name ("" for the default clear weather).</summary>
    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
    }

    public string GetCurrentEnvironmentName()
    {
        return string.IsNullOrEmpty(m_forceEnv) ? "Clear" : m_forceEnv;
    }

    public static bool IsWet()
    {
        if (instance == null) return false;
        string env = instance.GetCurrentEnvironmentName();
        return env.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0
            || env.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_groundHeight = 32f;
    public float m_waterLevel = 30f;
    public List<string> m_globalKeys = new List<string>();

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (Physics.GroundHeight == (Func<float, float, float>)GroundAt) Physics.GroundHeight = null;
    }

    /// <summary>Stand-in only: makes the ground the terrain the physics stand-in hits.</summary>
    public void InstallGround()
    {
        Physics.GroundHeight = GroundAt;
    }

    /// <summary>The ground of each ring's biome, reached over the first RampLength metres of the ring from the ground
    /// of the ring inside it.</summary>
    private float GroundAt(float x, float z)
    {
        float distance = new Vector2(x, z).magnitude;
        float height = BiomeGround(Heightmap.Rings[0].Biome, x, z);
        for (int i = 1; i <= Heightmap.Rings.Length; i++)
        {
            Heightmap.Biome biome = i < Heightmap.Rings.Length ? Heightmap.Rings[i].Biome : Heightmap.Biome.AshLands;
            float t = Mathf.Clamp01((distance - Heightmap.Rings[i - 1].Radius) / RampLength);
            if (t > 0f) height = Mathf.Lerp(height, BiomeGround(biome, x, z), t);
        }
        return height;
    }

    private const float RampLength = 250f;

    /// <summary>Mountains stand MountainAltitude above the water; the swamp's ground rises and falls around the water
    /// line (pools up to 2 m deep, banks 1 m above); elsewhere the ground is flat at m_groundHeight.</summary>
    private float BiomeGround(Heightmap.Biome biome, float x, float z)
    {
        switch (biome)
        {
            case Heightmap.Biome.Mountain: return m_waterLevel + MountainAltitude;
            case Heightmap.Biome.Swamp: return m_waterLevel - 0.5f + 1.5f * Mathf.Sin(x * 0.1f) * Mathf.Sin(z * 0.1f);
            default: return m_groundHeight;
        }
    }

    private const float MountainAltitude = 150f;

    public float GetGroundHeight(Vector3 p)
    {
        return GroundAt(p.x, p.z);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GroundAt(p.x, p.z);
        return true;
    }

    /// <summary>The height of the highest solid thing (ground, rock, piece) under the point, searched from
    /// heightMargin above it.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        Vector3 top = new Vector3(p.x, p.y + heightMargin, p.z);
        if (Physics.Raycast(top, Vector3.down, out RaycastHit hit, heightMargin + 2000f, SolidRayMask))
        {
            height = hit.point.y;
            return true;
        }
        height = GroundAt(p.x, p.z);
        return false;
    }

    public float GetSolidHeight(Vector3 p)
    {
        GetSolidHeight(p, out float height);
        return height;
    }

    private static readonly int SolidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }

    public void SetGlobalKey(string name)
    {
        string key = name.ToLowerInvariant();
        if (!m_globalKeys.Contains(key)) m_globalKeys.Add(key);
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(name.ToLowerInvariant());
    }

    public List<string> GetGlobalKeys()
    {
        return new List<string>(m_globalKeys);
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3
    }

    internal static readonly (float Radius, Biome Biome)[] Rings =
    {
        (1500f, Biome.Meadows),
        (3000f, Biome.BlackForest),
        (4000f, Biome.Swamp),
        (5000f, Biome.Mountain),
        (6500f, Biome.Plains),
        (8000f, Biome.Mistlands)
    };

    /// <summary>The biome by the distance from the world centre on the ground plane.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        float distance = new Vector2(point.x, point.z).magnitude;
        foreach ((float radius, Biome biome) in Rings)
        {
            if (distance < radius) return biome;
        }
        return Biome.AshLands;
    }
}
