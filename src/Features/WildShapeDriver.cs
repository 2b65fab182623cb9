/*
 * A per-player component, attached in Player.Awake, runs Wild Shape. On the local player it checks
 * each frame whether the shape must end, runs flight stamina and landing, and once a second
 * records beasts the druid can see as discovered. On every client it reads the replicated ZDO keys
 * TW_beast, TW_beastAttack and TW_beastFly to build and animate the beast visual. TransformInto
 * writes those keys and saves the human eye height, swim speed and fly speeds, which Land and
 * Revert restore. Harmony patches turn the attack button into the beast strike and jump into
 * flight, block equipping and building, replace body armor, and revert on death.
 */
using System;
using HarmonyLib;
using FennoTia.Core;
using FennoTia.Rules;
using FennoTia.Spells;
using FennoTia.UI;
using UnityEngine;

namespace FennoTia.Features;

/// <summary>Live half of Wild Shape: discovery, transformation, stat model, per-frame bookkeeping.
/// Lives on every client so remote druids render their beast from the replicated ZDO.</summary>
public sealed class WildShapeDriver : MonoBehaviour
{
    Player _p;
    BeastVisual _visual;
    string _shown = "";
    bool _localStarted;
    /// <summary>
    /// _scan is the next discovery scan time, _end the shape's expiry, _attackAt the earliest next
    /// strike, and _hp/_maxHp the beast's own hit-point pool that Absorb drains.
    /// </summary>
    float _scan, _end, _attackAt, _hp, _maxHp;
    Vector3 _eye;
    /// <summary>
    /// The original eye position is captured only once, so going straight from one form to another
    /// still restores the human eye in Revert.
    /// </summary>
    bool _eyeSaved;
    bool _flying, _flySaved, _swimSaved;
    /// <summary>
    /// Takeoff time, used for the short lift window in Vertical and passed to FlightEnds.
    /// </summary>
    float _flyAt;
    float _baseSlow, _baseFast, _baseSwim;
    internal float Hp => _hp;
    internal float MaxHp => _maxHp;

    void Awake() => _p = GetComponent<Player>();

    void Update()
    {
        if (_p is null || _p.m_nview is null || !_p.m_nview.IsValid()) return;

        if (_p == Player.m_localPlayer)
        {
            // The first local frame reverts. This clears any TW_beast or TW_beastFly value left on
            // the owned ZDO, so the player never starts already shifted.
            if (!_localStarted) { _localStarted = true; Revert(); }
            // Drop an active shape on death, teleport, downing, or entering water in a form that
            // cannot swim, and when its time runs out or the wild_shape feature is gone.
            if (WildShape.Active(_p) && ((_p.IsDead() || _p.IsTeleporting() ||
                 WildShapeRules.EndsInWater(_p.IsSwimming(), WildShape.Find(_shown)?.Swim == true) ||
                 Downed.IsDowned(_p)) ||
                (Time.time >= _end || !CharacterApi.HasFeature(CharacterApi.Local, "wild_shape"))))
                Revert();
            // Flight stamina drain and landing are resolved only by the owner.
            if (_flying) FlightTick();
            // Discovery is throttled to one scan per second.
            if (Time.time >= _scan) { _scan = Time.time + 1f; Discover(); }
        }

        // This part runs on every client. The ZDO string is the shared truth, and the visual is
        // rebuilt only when that string differs from what is shown. If Find returns no form, the
        // old visual is only disposed.
        string desired = _p.m_nview.GetZDO().GetString("TW_beast");
        if (desired != _shown)
        {
            _visual?.Dispose();
            _visual = null;
            _shown = desired;
            var form = WildShape.Find(desired);
            // A Null graphics device, as on a headless server, gets no beast model.
            if (form != null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                _visual = BeastVisual.Create(_p, form.Prefab);
        }
        var zdo = _p.m_nview.GetZDO();
        _visual?.Tick(zdo.GetInt("TW_beastAttack"), zdo.GetBool("TW_beastFly"), _p.IsSwimming());
    }

    void Discover()
    {
        var record = CharacterApi.Local;
        // Only a living local Druid learns forms.
        if (record is null || record.Class != ClassId.Druid || _p.IsDead()) return;
        var seen = WildShape.Seen(record);
        bool learned = false;
        foreach (var c in Character.GetAllCharacters())
        {
            // Only creatures within 25 m are considered.
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, _p.transform.position) > 25f) continue;
            string prefab = Utils.GetPrefabName(c.gameObject);
            // The wolf form also matches two wolf variant prefabs, not just its own prefab.
            var form = Array.Find(WildShape.Forms, f => f.Prefab == prefab
                || (f.Id == "wolf" && (prefab == "TW_DireWolf" || prefab == "TW_WinterWolf")));
            if (form == null || seen.Contains(form.Id)) continue;
            var to = c.GetCenterPoint() - _p.GetEyePoint();
            // The creature must be roughly in front of the player: the dot product is at least
            // 0.15, about 81° off the look direction. No solid geometry may lie between the eye
            // and the creature's center.
            if (Vector3.Dot(_p.GetLookDir(), to.normalized) < 0.15f || Physics.Linecast(_p.GetEyePoint(), c.GetCenterPoint(), Targeting.SolidMask, QueryTriggerInteraction.Ignore)) continue;
            seen.Add(form.Id);
            learned = true;
            FeatureUi.Toast("Wild Shape discovered: " + form.Name);
        }
        // Birds are not Characters, so they are found with a scene-wide search. That search runs
        // only while some flying form is still unseen.
        if (Array.Exists(WildShape.Forms, f => f.Fly && !seen.Contains(f.Id)))
            foreach (var bird in UnityEngine.Object.FindObjectsByType<RandomFlyingBird>(FindObjectsSortMode.None))
            {
                if (bird == null || Vector3.Distance(bird.transform.position, _p.transform.position) > 25f) continue;
                string prefab = Utils.GetPrefabName(bird.gameObject);
                var form = Array.Find(WildShape.Forms, f => f.Prefab == prefab);
                if (form == null || seen.Contains(form.Id)) continue;
                var to = bird.transform.position - _p.GetEyePoint();
                if (Vector3.Dot(_p.GetLookDir(), to.normalized) < 0.15f ||
                    Physics.Linecast(_p.GetEyePoint(), bird.transform.position, Targeting.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                seen.Add(form.Id);
                learned = true;
                FeatureUi.Toast("Wild Shape discovered: " + form.Name);
            }
        if (learned)
        {
            // The seen set is stored as a comma-joined list in the record's choices, and the
            // record is marked for saving.
            record.Choices["wild_shape_seen"] = string.Join(",", seen);
            CharacterApi.MarkDirty();
        }
    }

    /// <summary>Local, picker-chosen. Eligibility and feasibility are both checked here so a stale
    /// picker list fails with a reason.</summary>
    internal bool TransformInto(BeastForm form, out string fail)
    {
        fail = null;
        // Every refusal fills fail with a message for the picker.
        if (_p != Player.m_localPlayer || !WildShape.Eligible(CharacterApi.Local, form)) { fail = "See this beast and meet its level and boss progression requirements first."; return false; }
        if (_p.IsDead() || WildShapeRules.EndsInWater(_p.IsSwimming(), form.Swim) || _p.IsTeleporting() || Downed.IsDowned(_p)) { fail = "You cannot transform now."; return false; }
        if (ZNetScene.instance?.GetPrefab(form.Prefab) == null) { fail = "This beast is unavailable in this game build."; return false; }
        // The model is loaded before any use is spent, so a load failure costs nothing. If
        // spending then fails, the model is disposed.
        var visual = BeastVisual.Create(_p, form.Prefab);
        if (visual == null) { fail = "Could not load this beast's model."; return false; }
        if (!CharacterApi.TrySpendFeature("wild_shape", 2))
        {
            visual.Dispose();
            fail = "Wild Shape needs a short rest.";
            return false;
        }
        Concentration.End("");

        _visual?.Dispose();
        _visual = visual;
        _shown = form.Id;
        _maxHp = _hp = WildShape.Scale(_p, form, form.Health * WildShape.HealthScale.Value);
        _end = Time.time + WildShape.Duration.Value;
        // The first strike is held back 0.3 s after transforming.
        _attackAt = Time.time + 0.3f;
        var zdo = _p.m_nview.GetZDO();
        zdo.Set("TW_beast", form.Id);
        zdo.Set("TW_beastAttack", 0);
        // The eye is lowered or raised to the form's height, keeping the original x and z.
        if (!_eyeSaved) { _eye = _p.m_eye.localPosition; _eyeSaved = true; }
        _p.m_eye.localPosition = new Vector3(_eye.x, form.Eye, _eye.z);
        if (form.Swim)
        {
            // The base swim speed is saved once, like the eye, so chained swimming forms restore
            // the human value.
            if (!_swimSaved) { _baseSwim = _p.m_swimSpeed; _swimSaved = true; }
            _p.m_swimSpeed = WildShapeRules.SwimSpeed(_baseSwim, WildShape.NeckSwim.Value, true);
        }
        // A form without swimming or flight drops what the previous form had of them.
        else if (_swimSaved) { _p.m_swimSpeed = _baseSwim; _swimSaved = false; }
        // Switching into a non-flying form ends any flight from the previous form.
        if (!form.Fly) Land();
        Scaling.Train(_p, Skills.SkillType.BloodMagic, 1f);
        return true;
    }

    /// <summary>Vertical flight input: jump climbs, crouch descends, resolved here on the owner and
    /// limited by the height above solid ground.</summary>
    float Vertical()
    {
        bool up = false, down = false;
        // Input counts only when the player accepts input.
        if (_p.TakeInput()) { up = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"); down = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"); }
        // During the first 0.6 s after takeoff, the rules are told a lift window is active.
        float v = WildShapeRules.Vertical(up, down, Time.time < _flyAt + 0.6f);
        var zone = ZoneSystem.instance;
        float max = WildShape.FlightMaxHeight.Value;
        // With no zone system, or a max height of zero or less, climbing is unlimited.
        if (zone == null || max <= 0f) return v;
        return WildShapeRules.LimitHeight(v, _p.transform.position.y - zone.GetSolidHeight(_p.transform.position), max);
    }

    /// <summary>Jump on the ground takes off while in a flying form, provided there is stamina for it.</summary>
    internal void FlightControls(bool jumpPressed)
    {
        // Takeoff needs a grounded, non-swimming player with at least 5 stamina available. A
        // player already flying is ignored.
        if (_flying || !jumpPressed || !_p.IsOnGround() || _p.IsSwimming() || !_p.HaveStamina(5f)) return;
        if (!_flySaved)
        {
            _baseSlow = _p.m_flySlowSpeed;
            _baseFast = _p.m_flyFastSpeed;
            _flySaved = true;
        }
        _p.m_flySlowSpeed = WildShape.FlightSpeed.Value;
        // Fast flight is 1.7× the configured speed; a FlightSpeed of 10 gives 17.
        _p.m_flyFastSpeed = WildShape.FlightSpeed.Value * 1.7f;
        _p.m_flying = true;
        _flying = true;
        _flyAt = Time.time;
        // The fly flag is replicated so remote clients can pose the beast in flight.
        _p.m_nview.GetZDO().Set("TW_beastFly", true);
    }

    /// <summary>
    /// Called from the SetControls postfix, after the game has set m_moveDir. It replaces the
    /// vertical component and caps length at 1: forward (1,0,0) with full climb becomes about
    /// (0.71,0.71,0).
    /// </summary>
    internal void ApplyFlightMove()
    {
        if (!_flying) return;
        var dir = _p.m_moveDir;
        dir.y = Vertical();
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        _p.m_moveDir = dir;
    }

    void FlightTick()
    {
        // Stamina is drained every frame, using frame time, the run state and a factor of 2.
        _p.UseStamina(WildShapeRules.FlightDrain(WildShape.FlightStamina.Value, Time.deltaTime, _p.m_run, 2f));
        if (WildShapeRules.FlightEnds(_p.GetStamina() > 0.1f, _p.IsOnGround(), Vertical(), Time.time - _flyAt))
            Land();
    }

    void Land()
    {
        // Null guards matter here because Land is also called through Revert from OnDeath and from
        // an unfinished setup.
        if (_p != null) _p.m_flying = false;
        _flying = false;
        if (_flySaved && _p != null)
        {
            _p.m_flySlowSpeed = _baseSlow;
            _p.m_flyFastSpeed = _baseFast;
        }
        _flySaved = false;
        // Only the ZDO owner may write the fly flag.
        if (_p?.m_nview != null && _p.m_nview.IsValid() && _p.m_nview.IsOwner())
            _p.m_nview.GetZDO().Set("TW_beastFly", false);
    }

    internal void Revert()
    {
        // Revert lands first, which restores the fly speeds, then restores swim speed and the eye.
        Land();
        if (_swimSaved && _p != null) _p.m_swimSpeed = _baseSwim;
        _swimSaved = false;
        if (_p?.m_nview != null && _p.m_nview.IsValid() && _p.m_nview.IsOwner())
            _p.m_nview.GetZDO().Set("TW_beast", "");
        _visual?.Dispose();
        _visual = null;
        // _shown is set to match the cleared ZDO string, so Update sees no change and does not
        // rebuild a visual.
        _shown = "";
        _hp = _maxHp = 0f;
        if (_eyeSaved && _p?.m_eye != null) _p.m_eye.localPosition = _eye;
        _eyeSaved = false;
        WildShapePicker.Close();
    }

    /// <summary>Beast hit points absorb damage first; reaching zero reverts the shape.</summary>
    internal float Absorb(float damage)
    {
        float rest = MountainRules.Absorb(ref _hp, damage);
        // When the pool reaches zero or below, the shape ends. Only the remainder that the pool
        // returns reaches the player.
        if (_hp <= 0f) Revert();
        return rest;
    }

    internal void Attack()
    {
        // Strikes are rate-limited and require player input. Because of this, a held button
        // repeats at the form's interval.
        if (Time.time < _attackAt || _p == null || !_p.TakeInput()) return;
        var form = WildShape.Find(_shown);
        if (form == null || form.Power <= 0f) return;
        _attackAt = Time.time + form.Interval;
        var zdo = _p.m_nview.GetZDO();
        // Bumping the replicated counter lets every client's visual see a new strike.
        zdo.Set("TW_beastAttack", zdo.GetInt("TW_beastAttack") + 1);
        if (form.Ranged) { Spit(form); return; }
        // Melee reach is 3.5 m for heavy forms and 2.7 m otherwise.
        var aim = SpellAim.Compute(_p, form.Heavy ? 3.5f : 2.7f, true);
        var target = aim.Target;
        if (target == null || !SpellAim.IsEnemyOf(_p, target)) return;
        float damage = WildShape.Scale(_p, form, form.Power * WildShape.DamageScale.Value);
        // The wolf gains ×1.2 once if any ally other than the player is within 5 m of the target;
        // 20 damage becomes 24.
        if (form.Id == "wolf")
            foreach (var ally in SpellAim.AlliesInSphere(_p, target.transform.position, 5f))   // "wolves with allies"
                if (ally != _p) { damage *= 1.2f; break; }
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - _p.transform.position).normalized, m_skill = Skills.SkillType.BloodMagic, m_pushForce = form.Heavy ? 12f : 4f, m_dodgeable = true, m_blockable = true };
        hit.SetAttacker(_p);
        hit.m_damage.m_slash = damage;
        target.Damage(hit);
    }

    void Spit(BeastForm f)
    {
        var aim = SpellAim.Compute(_p, WildShape.SpitRange.Value, true);
        // The shot aims from the muzzle at the target's center, otherwise along the aim direction.
        // A near-zero vector falls back to the look direction.
        var dir = aim.Target != null ? aim.Target.GetCenterPoint() - aim.Muzzle : aim.Dir;
        if (dir.sqrMagnitude < 0.0001f) dir = _p.GetLookDir();
        BeastSpit.Launch(_p, aim.Muzzle, dir.normalized, WildShape.Scale(_p, f, f.Power * WildShape.DamageScale.Value), WildShape.SpitRange.Value);
    }

    void OnDestroy() { _visual?.Dispose(); if (_p == Player.m_localPlayer) WildShapePicker.Close(); }
}

[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
static class WildShapeAwake
{
    /// <summary>
    /// Remote players get a driver too, so they can render their beast from the ZDO.
    /// </summary>
    static void Postfix(Player __instance) => __instance.gameObject.AddComponent<WildShapeDriver>();
}

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
static class WildShapeDeath
{
    static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) WildShape.Local?.Revert();
    }
}

/// <summary>While shifted, block/secondary attacks are suppressed, the attack button becomes the
/// beast's strike, jump lifts a flying form, and forms that cannot jump lose the jump.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
static class WildShapeControls
{
    static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
        ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch)
    {
        if (__instance != Player.m_localPlayer || !WildShape.Active(__instance)) return;
        // The strike is triggered before the flags are cleared. Attack itself enforces the
        // interval.
        if (attack || attackHold) WildShape.Local?.Attack();
        // All weapon, secondary and block input is swallowed while shifted.
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        var form = WildShape.Find(__instance.m_nview.GetZDO().GetString("TW_beast"));
        // In a flying form, jump starts takeoff and is then consumed. Crouch is also consumed;
        // Vertical reads crouch input directly for descent.
        if (form?.Fly == true)
        {
            WildShape.Local?.FlightControls(jump);
            jump = false;
            crouch = false;
        }
        else if (form?.Jump != true)
            jump = false;
    }

    static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) WildShape.Local?.ApplyFlightMove();
    }
}

static class BeastSpit
{
    internal const string Prefab = "staff_iceshard_projectile";   // stock projectile: no mod art needed
    internal const float Speed = 32f;

    /// <summary>Fires the stock ice shard as a plain frost projectile owned by the caster: no area,
    /// no gravity, no spawn on hit, and it never hits its owner or friendlies.</summary>
    internal static bool Launch(Player p, Vector3 from, Vector3 dir, float frost, float range)
    {
        var scene = ZNetScene.instance;
        var prefab = scene != null ? scene.GetPrefab(Prefab) : null;
        if (prefab == null) { TWLog.Warn("[WildShape] spit projectile '" + Prefab + "' missing"); return false; }
        var go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
        var proj = go.GetComponent<Projectile>();
        // An instance without a Projectile component is destroyed through the scene, and no shot
        // is fired.
        if (proj == null)
        {
            scene.Destroy(go);
            return false;
        }
        // The stock projectile's area damage, hit spawns and gravity are removed, so only this
        // hit's frost damage applies.
        proj.m_aoe = 0f;
        proj.m_spawnOnHit = null;
        proj.m_randomSpawnOnHit.Clear();
        proj.m_gravity = 0f;
        proj.m_hitOwner = false;
        proj.m_hitFriendly = false;
        // Lifetime is derived from range and speed, so the shard expires around the configured
        // range.
        proj.m_ttl = ProjectileRules.Lifetime(range, Speed);
        var hit = new HitData { m_point = from + dir * range, m_dir = dir, m_skill = Skills.SkillType.BloodMagic, m_ranged = true, m_dodgeable = true, m_blockable = true, m_pushForce = 2f, m_statusEffectHash = 0 };
        hit.SetAttacker(p);
        hit.m_damage.m_frost = frost;
        // Velocity is the normalized direction times 32 m/s.
        proj.Setup(p, dir * Speed, -1f, hit, null, null);
        return true;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
static class WildShapeEquip
{
    static bool Prefix(Humanoid __instance, ref bool __result)
    {
        // Equipping is refused only for a living, shifted player. The original method is skipped
        // and reports failure.
        if (!(__instance is Player p) || !WildShape.Active(p) || p.IsDead()) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
static class WildShapeBuild
{
    /// <summary>
    /// Building is skipped entirely while shifted.
    /// </summary>
    static bool Prefix(Player __instance) => !WildShape.Active(__instance);
}

/// <summary>While shifted, body armor is a formula of character level.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
static class WildShapeArmor
{
    static bool Prefix(Player __instance, ref float __result)
    {
        if (!WildShape.Active(__instance)) return true;
        // Armor is 8 plus 2 per character level; level 5 gives 18.
        __result = 8f + CharacterApi.LevelOf(__instance) * 2f;
        return false;
    }
}
