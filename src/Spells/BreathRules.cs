using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoTia.Spells;

// ---------------------------------------------------------------------------
// BreathRules — the pure rules shared by the breath-weapon spells: sweep
// length, damage ticks and saves, mouth and aim points, and the look of each
// element. Nothing here needs a Character or the engine.
// ---------------------------------------------------------------------------
public static class BreathRules
{
    // Sweep length in seconds: the default for an unreadable value, and the
    // range it is clamped to.
    public const float DefaultSeconds = 1.0f;
    public const float MinSeconds = 0.3f;
    public const float MaxSeconds = 3.0f;

    // Damage ticks along the sweep (one at each end, one in the middle). The
    // total is split across them.
    public const int TickCount = 3;

    // How far below the front of the head the mouth sits.
    public const float MouthDrop = 0.03f;
    // How far along the look direction the fallback mouth sits.
    public const float FallbackForward = 0.35f;

    // Element names, and the config keys of their effects.
    public const string Fire = "Fire";
    public const string Cold = "Cold";
    public const string Lightning = "Lightning";
    public const string Poison = "Poison";
    public const string Acid = "Acid";
    public const string KeyFire = "BreathFxFire";
    public const string KeyCold = "BreathFxCold";
    public const string KeyLightning = "BreathFxLightning";
    public const string KeyPoison = "BreathFxPoison";

    // How often an emitter is spawned, how long a finished one fades, and the
    // particle life.
    public const float SpawnInterval = 0.15f;
    public const float FadeSeconds = 0.15f;
    public const float ParticleLife = 0.6f;

    // The nearest distance an effect prefab is placed at, and the fraction of
    // the range the farthest one reaches.
    public const float PrefabNearest = 0.3f;
    public const float PrefabRangeFraction = 0.6f;

    public static float ClampSeconds(float seconds)
    {
        // NaN gets the default. Infinities fall to the clamp and end at 0.3 or 3.0.
        if (float.IsNaN(seconds))
            return DefaultSeconds;
        return Math.Max(MinSeconds, Math.Min(MaxSeconds, seconds));
    }

    // When each tick lands, counted from the start of the sweep.
    public static float[] TickTimes(float seconds)
    {
        float s = ClampSeconds(seconds);
        float[] times = new float[TickCount];
        for (int i = 0; i < TickCount; i++)
            times[i] = s * i / (TickCount - 1f);
        return times;
    }

    // One tick's share of the damage, halved on a successful save.
    public static float TickAmount(float full, bool saved) => full * (saved ? 0.5f : 1f) / TickCount;

    // Each target rolls its save once; later ticks reuse the result.
    public static bool SaveOnce<K>(Dictionary<K, bool> rolled, K target, Func<bool> roll)
    {
        // The first roll per target is stored in the caller's dictionary. Reusing one dictionary
        // across breaths would carry old saves over.
        if (rolled.TryGetValue(target, out bool saved))
            return saved;
        saved = roll();
        rolled[target] = saved;
        return saved;
    }

    // The point on a box's surface straight along the facing from its centre.
    public static Vector3 FrontCentre(Vector3 center, Vector3 extents, Vector3 facing)
    {
        if (facing.sqrMagnitude < 1e-8f)
            return center;
        Vector3 dir = facing.normalized;
        // This is the box's reach along dir. For extents (0.2, 0.3, 0.1) facing +z, the reach is
        // 0.1, the centre of the front face.
        float reach = Mathf.Abs(dir.x) * Mathf.Abs(extents.x)
            + Mathf.Abs(dir.y) * Mathf.Abs(extents.y)
            + Mathf.Abs(dir.z) * Mathf.Abs(extents.z);
        return center + dir * reach;
    }

    public static Vector3 MouthPoint(Vector3 center, Vector3 extents, Vector3 facing)
    {
        return FrontCentre(center, extents, facing) + Vector3.down * MouthDrop;
    }

    // A mouth a little out from the head along the look; the head itself
    // when there is no look.
    public static Vector3 FallbackMouth(Vector3 head, Vector3 look)
    {
        if (look.sqrMagnitude < 1e-8f)
            return head;
        return head + look.normalized * FallbackForward;
    }

    // The aim: the announced direction's pitch on the body's heading. Without
    // an announced direction, the body's forward (or world forward).
    public static Vector3 AimFallback(Vector3 bodyForward, Vector3 announced)
    {
        if (announced.sqrMagnitude < 1e-8f)
            return bodyForward.sqrMagnitude < 1e-8f ? Vector3.forward : bodyForward.normalized;
        Vector3 aim = announced.normalized;
        Vector3 flat = new Vector3(bodyForward.x, 0f, bodyForward.z);
        if (flat.sqrMagnitude < 1e-8f)
            return aim;
        // The pitch is clamped to ±0.99 so the horizontal part never vanishes, and the result
        // stays unit length. Straight up gives 0.99 up and about 0.14 along the heading.
        float pitch = Mathf.Clamp(aim.y, -0.99f, 0.99f);
        return flat.normalized * Mathf.Sqrt(1f - pitch * pitch) + Vector3.up * pitch;
    }

    // The look an element uses: acid shares poison's, unknown ones use fire's.
    public static string LookElement(string element)
    {
        // The match is case-sensitive after trimming, so "cold" gets fire's look.
        switch ((element ?? "").Trim())
        {
            case Cold:
                return Cold;
            case Lightning:
                return Lightning;
            case Poison:
            case Acid:
                return Poison;
            default:
                return Fire;
        }
    }

    public static string ConfigKey(string element)
    {
        // Acid has no key of its own and reads poison's.
        switch (LookElement(element))
        {
            case Cold:
                return KeyCold;
            case Lightning:
                return KeyLightning;
            case Poison:
                return KeyPoison;
            default:
                return KeyFire;
        }
    }

    public static string DefaultFx(string element)
    {
        switch (LookElement(element))
        {
            case Cold:
                return "vfx_dragon_coldbreath";
            case Lightning:
                return "fx_chainlightning_hit";
            case Poison:
                return "fx_BonemawSerpent_poisonbreath";
            default:
                return "fx_fenring_flames";
        }
    }

    public static Color ColorOf(string element)
    {
        switch (LookElement(element))
        {
            case Cold:
                return new Color(0.75f, 0.9f, 1f, 1f);
            case Lightning:
                return new Color(0.55f, 0.8f, 1f, 1f);
            case Poison:
                return new Color(0.45f, 0.85f, 0.25f, 1f);
            default:
                return new Color(1f, 0.62f, 0.15f, 1f);
        }
    }

    // Distance of the index-th effect prefab, from the nearest out to a
    // fraction of the range, reached at the fifth.
    public static float PrefabDistance(int index, float range)
    {
        // The far end is never nearer than 0.3, and the index is clamped to 0..5. For a range of
        // 10, far is 6: index 0 gives 0.3, index 2 gives 2.58, and index 5 or more gives 6.
        float far = Math.Max(PrefabNearest, range * PrefabRangeFraction);
        float t = Mathf.Clamp01(Math.Max(0, index) / 5f);
        return PrefabNearest + (far - PrefabNearest) * t;
    }

    // Full strength during the sweep, then a linear fade.
    public static float EmitterFactor(float age, float seconds)
    {
        // Past the sweep, strength drops linearly over FadeSeconds. Half a fade past the sweep
        // (0.075 s) gives 0.5.
        if (age <= seconds)
            return 1f;
        return Mathf.Clamp01(1f - (age - seconds) / FadeSeconds);
    }

    public static float Lifetime(float seconds)
    {
        // For example, 1 s gives 1 + 0.15 + 0.6 = 1.75 s, which lets the last spawned particles
        // finish.
        return ClampSeconds(seconds) + FadeSeconds + ParticleLife;
    }
}
