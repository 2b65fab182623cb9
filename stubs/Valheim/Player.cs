// Stand-in for the game's Player (the local player per peer; skills, food -> max health and stamina, stamina costs
// through the equipment stamina modifiers, carry weight, custom data saved in the profile, hover and interaction,
// controls, sleeping, guardian power, death with a tombstone) and PlayerController (reads ZInput into SetControls);
// also the Hoverable and Interactable interfaces.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> AllPlayers = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_dodgeStaminaUsage = 15f;
    public float m_blockStaminaDrain = 10f;
    public float m_maxCarryWeight = 300f;
    public float m_maxInteractDistance = 5f;
    public float m_dodgeDuration = 0.6f;
    public float m_healthRegenInterval = 10f;
    public int m_maxFoods = 3;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    [NonSerialized] public Skills m_skills;
    [NonSerialized] public List<Food> m_foods = new List<Food>();
    [NonSerialized] public float m_stamina;
    [NonSerialized] public float m_maxStamina;
    [NonSerialized] public float m_eitr;
    [NonSerialized] public float m_maxEitr;
    [NonSerialized] public bool m_sleeping;
    [NonSerialized] public bool m_inDodge;
    [NonSerialized] public bool m_autoRun;
    [NonSerialized] public bool m_crouchToggled;
    [NonSerialized] public GameObject m_hovering;
    [NonSerialized] public string m_guardianPower = "";
    [NonSerialized] public StatusEffect m_guardianSE;
    [NonSerialized] public float m_guardianPowerCooldown;
    [NonSerialized] public bool m_intro;
    [NonSerialized] public bool m_teleporting;
    [NonSerialized] public Vector3 m_skinColor = Vector3.one;
    private Vector3 _teleportPos;
    private Quaternion _teleportRot;
    private float _teleportTimer;
    private float _dodgeTimer;
    private Vector3 _dodgeDir;
    private float _staminaRegenTimer;
    private float _healthRegenTimer;
    private float _useHoldTimer;

    public override void Awake()
    {
        base.Awake();
        AllPlayers.Add(this);
        m_skills = GetComponent<Skills>();
        m_foods = new List<Food>();
        m_customData = new Dictionary<string, string>();
        m_uniques = new HashSet<string>();
        m_stamina = m_maxStamina = m_baseStamina;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int, string, int>("Message", RPC_Message);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        AllPlayers.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers()
    {
        return AllPlayers;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    // ---- identity

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    }

    public string GetPlayerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";
    }

    /// <summary>After the player is placed in the world (a fresh spawn or a respawn).</summary>
    public void OnSpawned(bool spawnValid)
    {
        m_isDead = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, false);
        if (!spawnValid) Message(MessageHud.MessageType.Center, "$msg_spawnpointblocked");
        Message(MessageHud.MessageType.TopLeft, "Spawned " + GetPlayerName());
    }

    // ---- frames

    public override void Update()
    {
        base.Update();
        if (m_nview == null || !m_nview.IsValid()) return;
        using (ZNet.OwnerScope(m_nview))
        {
            if (!m_nview.IsOwner()) return;
            float dt = Time.deltaTime;
            UpdateFood(dt, false);
            UpdateStats(dt);
            UpdateTeleport(dt);
            m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
            if (this == m_localPlayer && !IsDead()) UpdateInput(dt);
        }
    }

    public override void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            using (ZNet.OwnerScope(m_nview))
            {
                if (m_nview.IsOwner()) UpdateMovementCosts(Time.fixedDeltaTime);
            }
        }
        base.FixedUpdate();
    }

    private void UpdateMovementCosts(float dt)
    {
        if (m_inDodge)
        {
            _dodgeTimer -= dt;
            if (_dodgeTimer <= 0f) m_inDodge = false;
            else
            {
                m_moveDir = _dodgeDir;
                m_run = true;
            }
        }
        if (m_run && !m_inDodge && m_moveDir.sqrMagnitude > 0.01f)
        {
            float drain = m_runStaminaDrain * dt * (1f + GetEquipmentRunStaminaModifier());
            if (HaveStamina(drain)) UseStamina(drain);
            else m_run = false;
        }
    }

    private void UpdateInput(float dt)
    {
        if (!TakeInput()) return;
        UpdateHover();
        bool alt = ZInput.GetButton("AltPlace");
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
        {
            _useHoldTimer = 0f;
            if (m_hovering != null) Interact(m_hovering, false, alt);
        }
        else if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"))
        {
            _useHoldTimer += dt;
            if (_useHoldTimer >= 0.2f)
            {
                _useHoldTimer = 0f;
                if (m_hovering != null) Interact(m_hovering, true, alt);
            }
        }
        for (int i = 1; i <= 8; i++)
        {
            if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
        }
        if (ZInput.GetButtonDown("GP") || ZInput.GetButtonDown("JoyGP")) StartGuardianPower();
        if (ZInput.GetButtonDown("Sit"))
        {
            if (IsSitting()) StopEmote();
            else StartEmote("sit", false);
        }
    }

    /// <summary>Whether the player may act on input: no console, chat, menu, map or other window has it.</summary>
    public bool TakeInput()
    {
        bool blocked = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
            || StoreGui.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
            || (TextViewer.instance != null && TextViewer.instance.IsVisible()) || PlayerCustomizaton.IsBarberGuiVisible()
            || GameCamera.InFreeFly() || UnifiedPopup.IsVisible();
        return !blocked && !m_sleeping;
    }

    /// <summary>Sets the movement and actions of this frame; the game calls it each fixed step for the local player.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead())
        {
            ClearControls();
            return;
        }
        if (autoRun) m_autoRun = !m_autoRun;
        if (m_autoRun && movedir.sqrMagnitude < 0.01f) movedir = new Vector3(GetLookDir().x, 0f, GetLookDir().z).normalized;
        if (movedir.sqrMagnitude > 0.01f || attack || jump || dodge) StopEmote();
        if (!m_inDodge)
        {
            m_moveDir = movedir;
            m_run = run && !IsEncumbered() && HaveStamina();
            m_walk = m_crouchToggled;
        }
        m_blocking = blockHold || block;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (dodge) Dodge(movedir);
        else if (jump) Jump();
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }

    /// <summary>Stand-in only: stops the player (its peer is no longer the one the host plays).</summary>
    public void ClearControls()
    {
        m_moveDir = Vector3.zero;
        m_run = false;
        m_blocking = false;
        m_autoRun = false;
    }

    public void Jump()
    {
        if (!IsOnGround() || InAttack() || IsEncumbered()) return;
        float cost = m_jumpStaminaUsage * (1f + GetEquipmentJumpStaminaModifier());
        if (!HaveStamina(cost)) return;
        UseStamina(cost);
        if (m_body != null) m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, m_jumpForce, m_body.linearVelocity.z);
        RaiseSkill(Skills.SkillType.Jump, 1f);
    }

    public void Dodge(Vector3 dodgeDir)
    {
        if (m_inDodge || InAttack() || !IsOnGround()) return;
        float cost = m_dodgeStaminaUsage * (1f + GetEquipmentDodgeStaminaModifier());
        m_seman.ModifyDodgeStaminaUsage(m_dodgeStaminaUsage, ref cost);
        if (!HaveStamina(cost))
        {
            Message(MessageHud.MessageType.Center, "$msg_nostamina");
            return;
        }
        UseStamina(cost);
        _dodgeDir = dodgeDir.sqrMagnitude > 0.01f ? dodgeDir.normalized : -transform.forward;
        _dodgeTimer = m_dodgeDuration;
        m_inDodge = true;
        RaiseSkill(Skills.SkillType.Dodge, 1f);
    }

    public bool InDodge()
    {
        return m_inDodge;
    }

    public override bool IsDodgeInvincible()
    {
        return m_inDodge;
    }

    /// <summary>Blocking takes the shield's (or weapon's) block power off a hit from the front, for stamina.</summary>
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!hit.m_blockable || !IsBlocking()) return false;
        if (attacker != null)
        {
            Vector3 to = attacker.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(transform.forward, to) > 90f) return false;
        }
        ItemDrop.ItemData blocker = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
            ? m_leftItem : GetCurrentWeapon();
        if (blocker == null) return false;
        float cost = m_blockStaminaDrain * (1f + GetEquipmentBlockStaminaModifier());
        if (!HaveStamina(cost)) return false;
        UseStamina(cost);
        float power = blocker.GetBlockPower(blocker.m_quality) * (1f + GetSkillLevel(Skills.SkillType.Blocking) / 100f);
        hit.BlockDamage(power);
        RaiseSkill(Skills.SkillType.Blocking, 1f);
        return true;
    }

    // ---- hover and interaction

    /// <summary>The nearest hoverable thing within reach in front of the eyes.</summary>
    public void UpdateHover()
    {
        m_hovering = null;
        Vector3 eye = GetEyePoint();
        Vector3 look = GetLookDir();
        float best = m_maxInteractDistance;
        foreach (Collider c in Physics.OverlapSphere(eye, m_maxInteractDistance))
        {
            if (c == null || c.transform.IsChildOf(transform)) continue;
            Component target = (Component)c.GetComponentInParent<Hoverable>() ?? (Component)c.GetComponentInParent<Interactable>();
            if (target == null) continue;
            Vector3 to = c.ClosestPoint(eye) - eye;
            float distance = to.magnitude;
            if (distance > 0.01f && Vector3.Angle(look, to) > 60f) continue;
            if (distance >= best) continue;
            best = distance;
            m_hovering = target.gameObject;
        }
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge() || IsDead()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public override string GetHoverText()
    {
        return GetPlayerName();
    }

    public override string GetHoverName()
    {
        return GetPlayerName();
    }

    // ---- messages

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (this == m_localPlayer)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
        else
        {
            m_nview.InvokeRPC("Message", (int)type, msg, amount);
        }
    }

    private void RPC_Message(long sender, int type, string msg, int amount)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage((MessageHud.MessageType)type, msg, amount);
    }

    // ---- skills

    public Skills GetSkills()
    {
        return m_skills;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None || m_skills == null) return;
        m_skills.RaiseSkill(skill, value);
    }

    public override float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    }

    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "Skill improved: " + Skills.GetSkillName(skill) + " " + level.ToString("0"));
    }

    // ---- food, health and stamina

    public override void SetupMaxHealth()
    {
        GetTotalFoodValue(out float hp, out _, out _);
        SetMaxHealth(hp);
    }

    /// <summary>Base values plus every food eaten.</summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        Food food = m_foods.Find(f => f.m_name == s.m_name);
        if (food != null && food.m_time > s.m_foodBurnTime * 0.5f)
        {
            Message(MessageHud.MessageType.Center, "$msg_nomore " + s.m_name);
            return false;
        }
        if (food == null)
        {
            if (m_foods.Count >= m_maxFoods)
            {
                Message(MessageHud.MessageType.Center, "$msg_full");
                return false;
            }
            food = new Food { m_name = s.m_name };
            m_foods.Add(food);
        }
        food.m_item = item;
        food.m_time = s.m_foodBurnTime;
        food.m_health = s.m_food;
        food.m_stamina = s.m_foodStamina;
        food.m_eitr = s.m_foodEitr;
        UpdateFood(0f, true);
        Message(MessageHud.MessageType.TopLeft, "$msg_ate " + s.m_name);
        return true;
    }

    /// <summary>Eats a food (when there is room for it) and takes its consume effect (unless that is already on).</summary>
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        bool food = s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f;
        StatusEffect effect = s.m_consumeStatusEffect;
        if (!food && effect == null) return false;
        if (effect != null && m_seman.HaveStatusEffect(effect.NameHash()))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume");
            return false;
        }
        if (food && !EatFood(item)) return false;
        inventory.RemoveOneItem(item);
        if (effect != null) m_seman.AddStatusEffect(effect, true);
        return true;
    }

    /// <summary>Foods burn down; the totals set the max health, stamina and eitr.</summary>
    private float _foodUpdateTimer;

    public void UpdateFood(float dt, bool forceUpdate)
    {
        _foodUpdateTimer += dt;
        bool changed = forceUpdate || _foodUpdateTimer >= 1f;
        if (_foodUpdateTimer >= 1f) _foodUpdateTimer = 0f;
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time > 0f) continue;
            m_foods.Remove(food);
            changed = true;
        }
        if (!changed) return;
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    private void UpdateStats(float dt)
    {
        if (IsDead()) return;
        if (_staminaRegenTimer > 0f) _staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina)
        {
            float staminaRegen = m_staminaRegen;
            m_seman.ModifyStaminaRegen(ref staminaRegen);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + staminaRegen * dt);
        }
        _healthRegenTimer += dt;
        if (_healthRegenTimer < m_healthRegenInterval) return;
        _healthRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item != null ? food.m_item.m_shared.m_foodRegen : 0f;
        if (regen > 0f && GetHealth() < GetMaxHealth()) Heal(regen, false);
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        _staminaRegenTimer = m_staminaRegenDelay;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    // ---- equipment values

    private float SumEquipment(Func<ItemDrop.ItemData.SharedData, float> value)
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in GetEquipped()) sum += value(item.m_shared);
        return sum;
    }

    public float GetEquipmentMovementModifier()
    {
        return SumEquipment(s => s.m_movementModifier);
    }

    public float GetEquipmentAttackStaminaModifier()
    {
        return SumEquipment(s => s.m_attackStaminaModifier);
    }

    public float GetEquipmentBlockStaminaModifier()
    {
        return SumEquipment(s => s.m_blockStaminaModifier);
    }

    public float GetEquipmentDodgeStaminaModifier()
    {
        return SumEquipment(s => s.m_dodgeStaminaModifier);
    }

    public float GetEquipmentRunStaminaModifier()
    {
        return SumEquipment(s => s.m_runStaminaModifier);
    }

    public float GetEquipmentJumpStaminaModifier()
    {
        return SumEquipment(s => s.m_jumpStaminaModifier);
    }

    /// <summary>The armour of the worn pieces (weapons and shields add none).</summary>
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null) armor += item.GetArmor();
        }
        m_seman.ModifyArmorMods(ref armor);
        return armor;
    }

    public float GetMaxCarryWeight()
    {
        // Fixed in this stub, unlike the game's GetMaxCarryWeight, which lets active status
        // effects such as a carry-weight belt raise the limit.
        return m_maxCarryWeight;
    }

    public bool IsEncumbered()
    {
        return m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // ---- emotes and unique keys

    /// <summary>Plays an emote; a lasting one (not oneshot) holds until the player moves or stops it.</summary>
    public void StartEmote(string emote, bool oneshot = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (oneshot)
        {
            m_zanim?.SetTrigger("emote_" + emote);
            return;
        }
        m_nview.GetZDO().Set("emote", emote);
    }

    public void StopEmote()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString("emote") != "") m_nview.GetZDO().Set("emote", "");
    }

    public bool IsSitting()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString("emote") == "sit";
    }

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public bool HaveUniqueKey(string name)
    {
        return m_uniques.Contains(name);
    }

    public void RemoveUniqueKey(string name)
    {
        m_uniques.Remove(name);
    }

    // ---- sleeping and powers

    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, sleep);
        if (sleep)
        {
            ClearControls();
            return;
        }
        Message(MessageHud.MessageType.Center, "$msg_goodmorning");
        int rested = "Rested".GetStableHashCode();
        if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(rested) != null) m_seman.AddStatusEffect(rested, true);
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public bool InBed()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inBed);
    }

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        // In this stub the effect is added at once. In the game, starting the power plays an
        // animation, and the effect is applied only when that animation fires.
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- teleport and death

    /// <summary>Builds the piece at the point: its resources are taken from the inventory (nothing is built when any
    /// is short).</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null) return false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            int left = req.m_resItem != null ? req.m_amount : 0;
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            {
                if (left <= 0) break;
                if (item.m_shared.m_name != req.m_resItem.m_itemData.m_shared.m_name) continue;
                int take = Mathf.Min(left, item.m_stack);
                m_inventory.RemoveItem(item, take);
                left -= take;
            }
        }
        Instantiate(piece.gameObject, pos, rot);
        return true;
    }

    /// <summary>Moves the player; a distant teleport takes two seconds (the world loading there), during which the
    /// player is teleporting. False while a teleport is under way.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        _teleportPos = pos;
        _teleportRot = rot;
        if (distantTeleport)
        {
            m_teleporting = true;
            _teleportTimer = 2f;
            return true;
        }
        FinishTeleport();
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        _teleportTimer -= dt;
        if (_teleportTimer <= 0f) FinishTeleport();
    }

    private void FinishTeleport()
    {
        transform.position = _teleportPos;
        transform.rotation = _teleportRot;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = _teleportPos.y;
        m_teleporting = false;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public bool InIntro()
    {
        return m_intro;
    }

    public bool InCutscene()
    {
        return InIntro();
    }

    public bool IsCrouching()
    {
        return m_crouchToggled && !IsSwimming() && !m_flying;
    }

    /// <summary>The skin colour, on the model and in the ZDO.</summary>
    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        if (m_visEquipment != null) m_visEquipment.SetSkinColor(color);
    }

    /// <summary>The model's level-of-detail group takes every renderer now under the visual (worn items included).</summary>
    public void UpdateLodgroup()
    {
        LODGroup lodGroup = m_visual != null ? m_visual.GetComponentInChildren<LODGroup>() : null;
        if (lodGroup == null) return;
        LOD[] lods = lodGroup.GetLODs();
        if (lods.Length == 0) return;
        lods[0].renderers = m_visual.GetComponentsInChildren<Renderer>();
        lodGroup.SetLODs(lods);
    }

    /// <summary>A player's death: skills drop, the inventory goes into a tombstone, the profile keeps the rest, and the
    /// player respawns after a while.</summary>
    public override void OnDeath()
    {
        m_isDead = true;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_skills.OnDeath();
        CreateTombStone();
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects(true);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        if (Game.instance != null)
        {
            Game.instance.GetPlayerProfile()?.SavePlayerData(this);
            Game.instance.RequestRespawn(10f, true);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (prefab == null) return;
        UnequipAllItems();
        GameObject go = Instantiate(prefab, GetCenterPoint(), transform.rotation);
        Container container = go.GetComponent<Container>();
        if (container != null)
        {
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray()) container.GetInventory().AddItem(item);
            m_inventory.RemoveAll();
        }
        TombStone stone = go.GetComponent<TombStone>();
        if (stone != null) stone.Setup(GetPlayerName(), GetPlayerID());
    }

    // ---- save data (kept in the profile)

    public void Save(ZPackage pkg)
    {
        // This stub writes version 1 and a short layout: health, stamina, custom data, foods,
        // power, unique keys, skills and inventory. The game's Player save also holds known
        // recipes, appearance and more, so the two layouts are not interchangeable.
        pkg.Write(1);
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        var foods = m_foods.FindAll(f => f.m_item?.m_dropPrefab != null);
        pkg.Write(foods.Count);
        foreach (Food food in foods)
        {
            pkg.Write(food.m_item.m_dropPrefab.name);
            pkg.Write(food.m_time);
        }
        pkg.Write(m_guardianPower ?? "");
        pkg.Write(m_uniques.Count);
        foreach (string key in m_uniques) pkg.Write(key);
        m_skills.Save(pkg);
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        float health = pkg.ReadSingle();
        float stamina = pkg.ReadSingle();
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_foods.Clear();
        int foods = pkg.ReadInt();
        for (int i = 0; i < foods; i++)
        {
            string prefabName = pkg.ReadString();
            float time = pkg.ReadSingle();
            ItemDrop drop = ObjectDB.instance?.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();
            if (drop == null || time <= 0f) continue;
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            m_foods.Add(new Food { m_name = s.m_name, m_item = item, m_time = time, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        }
        string power = pkg.ReadString();
        if (!string.IsNullOrEmpty(power)) SetGuardianPower(power);
        m_uniques.Clear();
        int uniques = pkg.ReadInt();
        for (int i = 0; i < uniques; i++) m_uniques.Add(pkg.ReadString());
        m_skills.Load(pkg);
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
        UpdateFood(0f, true);
        if (health > 0f) SetHealth(Mathf.Min(health, GetMaxHealth()));
        m_stamina = Mathf.Clamp(stamina, 0f, m_maxStamina);
    }
}

/// <summary>Feeds each peer's input into its player's SetControls each fixed step.</summary>
public class PlayerController : MonoBehaviour
{
    [NonSerialized] public Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void FixedUpdate()
    {
        if (m_character == null) return;
        using (ZNet.OwnerScope(m_character.m_nview)) Control();
    }

    // Each player is its own peer's local player and reads that peer's keys.
    private void Control()
    {
        if (m_character != Player.m_localPlayer || m_character.IsDead()) return;
        if (!TakeInput(false))
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 look = m_character.GetLookDir();
        Vector3 forward = new Vector3(look.x, 0f, look.z).normalized;
        Vector3 right = new Vector3(forward.z, 0f, -forward.x);
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += forward;
        if (ZInput.GetButton("Backward")) move -= forward;
        if (ZInput.GetButton("Right")) move += right;
        if (ZInput.GetButton("Left")) move -= right;
        if (move.sqrMagnitude > 1f) move.Normalize();
        bool blockHold = ZInput.GetButton("Block");
        bool jump = ZInput.GetButtonDown("Jump");
        m_character.SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"),
            blockHold, jump && !blockHold, ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"),
            ZInput.GetButtonDown("AutoRun"), jump && blockHold);
    }

    /// <summary>Whether input reaches the player: not while a text field or window has it (looking is blocked only by
    /// text fields and menus).</summary>
    public bool TakeInput(bool look)
    {
        bool typing = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
            || Menu.IsVisible() || GameCamera.InFreeFly();
        if (look) return !typing;
        return !typing && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen()
            && !(TextViewer.instance != null && TextViewer.instance.IsVisible()) && !PlayerCustomizaton.IsBarberGuiVisible();
    }
}
