// Stand-in for the game's built-in content: reads vanilla.json (embedded in this assembly) and builds each listed prefab
// as a plain GameObject with the components the plug-in looks for, kept under an inactive holder (so prefabs never wake)
// and registered in ZNetScene, and items also in ObjectDB. The file's "words" are the English texts of $tokens.
// Prefab kinds: "player", "tombstone", "item", "creature"; an entry gives its name, kind and the few values read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

internal static class VanillaContent
{
    private static GameObject _holder;

    public static void Load(ZNetScene scene, ObjectDB db)
    {
        _holder = new GameObject("_VanillaPrefabs");
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        _holder.SetActive(false);
        using (Stream stream = typeof(VanillaContent).Assembly.GetManifestResourceStream("vanilla.json"))
        using (JsonDocument doc = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }))
        {
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("words", out JsonElement words))
            {
                foreach (JsonProperty w in words.EnumerateObject()) Localization.instance.AddWord(w.Name, w.Value.GetString());
            }
            var entries = new List<JsonElement>(root.GetProperty("prefabs").EnumerateArray());
            // Items first: creatures and the player refer to them.
            entries.Sort((a, b) => (Str(a, "kind", "") == "item" ? 0 : 1).CompareTo(Str(b, "kind", "") == "item" ? 0 : 1));
            foreach (JsonElement e in entries)
            {
                string name = e.GetProperty("name").GetString();
                string kind = Str(e, "kind", "");
                GameObject prefab = kind switch
                {
                    "item" => MakeItem(name, e),
                    "player" => MakePlayer(name, e, scene),
                    "tombstone" => MakeTombstone(name, e),
                    "creature" => MakeCreature(name, e, scene),
                    _ => throw new InvalidDataException("vanilla.json: unknown kind '" + kind + "' of " + name)
                };
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[name.GetStableHashCode()] = prefab;
                if (kind == "item") db.m_items.Add(prefab);
            }
        }
        db.UpdateRegisters();
    }

    private static GameObject NewPrefab(string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>();
        return go;
    }

    // ---- JSON helpers

    private static string Str(JsonElement e, string key, string fallback)
    {
        return e.TryGetProperty(key, out JsonElement v) ? v.GetString() : fallback;
    }

    private static float Num(JsonElement e, string key, float fallback)
    {
        return e.TryGetProperty(key, out JsonElement v) ? v.GetSingle() : fallback;
    }

    private static bool Flag(JsonElement e, string key, bool fallback)
    {
        return e.TryGetProperty(key, out JsonElement v) ? v.GetBoolean() : fallback;
    }

    private static T Parse<T>(JsonElement e, string key, T fallback) where T : struct
    {
        return e.TryGetProperty(key, out JsonElement v) ? System.Enum.Parse<T>(v.GetString(), true) : fallback;
    }

    /// <summary>Registers the display text under the token and gives back the token.</summary>
    private static string Word(string token, string text)
    {
        Localization.instance.AddWord(token, text);
        return "$" + token;
    }

    private static HitData.DamageTypes Damage(JsonElement e, string key)
    {
        var d = new HitData.DamageTypes();
        if (!e.TryGetProperty(key, out JsonElement v)) return d;
        d.m_damage = Num(v, "damage", 0f);
        d.m_blunt = Num(v, "blunt", 0f);
        d.m_slash = Num(v, "slash", 0f);
        d.m_pierce = Num(v, "pierce", 0f);
        d.m_chop = Num(v, "chop", 0f);
        d.m_pickaxe = Num(v, "pickaxe", 0f);
        d.m_fire = Num(v, "fire", 0f);
        d.m_frost = Num(v, "frost", 0f);
        d.m_lightning = Num(v, "lightning", 0f);
        d.m_poison = Num(v, "poison", 0f);
        d.m_spirit = Num(v, "spirit", 0f);
        return d;
    }

    private static List<HitData.DamageModPair> ModPairs(JsonElement e)
    {
        var list = new List<HitData.DamageModPair>();
        if (!e.TryGetProperty("damageModifiers", out JsonElement v)) return list;
        foreach (JsonElement m in v.EnumerateArray())
        {
            list.Add(new HitData.DamageModPair
            {
                m_type = Parse(m, "type", HitData.DamageType.Blunt),
                m_modifier = Parse(m, "modifier", HitData.DamageModifier.Normal)
            });
        }
        return list;
    }

    private static Attack MakeAttack(JsonElement e, string key)
    {
        var attack = new Attack();
        if (!e.TryGetProperty(key, out JsonElement a)) return attack;
        attack.m_attackAnimation = Str(a, "animation", "attack");
        attack.m_attackStamina = Num(a, "stamina", attack.m_attackStamina);
        attack.m_attackRange = Num(a, "range", attack.m_attackRange);
        attack.m_attackAngle = Num(a, "angle", attack.m_attackAngle);
        attack.m_damageMultiplier = Num(a, "multiplier", attack.m_damageMultiplier);
        attack.m_duration = Num(a, "duration", attack.m_duration);
        return attack;
    }

    // ---- kinds

    private static GameObject MakeItem(string name, JsonElement e)
    {
        GameObject go = NewPrefab(name, "item");
        go.AddComponent<SphereCollider>().radius = 0.3f;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        string token = "item_" + name.ToLowerInvariant();
        s.m_name = Word(token, Str(e, "displayName", name));
        s.m_description = Word(token + "_description", Str(e, "description", ""));
        s.m_itemType = Parse(e, "type", ItemDrop.ItemData.ItemType.Misc);
        var texture = new Texture2D(1, 1);
        Sprite icon = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        s.m_icons = new[] { icon };
        s.m_weight = Num(e, "weight", 1f);
        s.m_maxStackSize = (int)Num(e, "maxStack", 1f);
        s.m_maxQuality = (int)Num(e, "maxQuality", 1f);
        s.m_value = (int)Num(e, "value", 0f);
        s.m_armor = Num(e, "armor", 0f);
        s.m_armorPerLevel = Num(e, "armorPerLevel", s.m_armorPerLevel);
        s.m_movementModifier = Num(e, "movement", 0f);
        s.m_eitrRegenModifier = Num(e, "eitrRegen", 0f);
        s.m_attackStaminaModifier = Num(e, "attackStaminaModifier", 0f);
        s.m_blockStaminaModifier = Num(e, "blockStaminaModifier", 0f);
        s.m_dodgeStaminaModifier = Num(e, "dodgeStaminaModifier", 0f);
        s.m_runStaminaModifier = Num(e, "runStaminaModifier", 0f);
        s.m_jumpStaminaModifier = Num(e, "jumpStaminaModifier", 0f);
        s.m_blockPower = Num(e, "blockPower", 0f);
        s.m_blockPowerPerLevel = Num(e, "blockPowerPerLevel", 0f);
        s.m_skillType = Parse(e, "skill", Skills.SkillType.Swords);
        s.m_toolTier = (int)Num(e, "toolTier", 0f);
        s.m_damages = Damage(e, "damage");
        s.m_damagesPerLevel = Damage(e, "damagePerLevel");
        s.m_attackForce = Num(e, "attackForce", s.m_attackForce);
        s.m_attack = MakeAttack(e, "attack");
        s.m_secondaryAttack = MakeAttack(e, "secondaryAttack");
        s.m_food = Num(e, "food", 0f);
        s.m_foodStamina = Num(e, "foodStamina", 0f);
        s.m_foodEitr = Num(e, "foodEitr", 0f);
        s.m_foodBurnTime = Num(e, "foodBurnTime", 0f);
        s.m_foodRegen = Num(e, "foodRegen", 0f);
        s.m_setName = Str(e, "setName", "");
        s.m_setSize = (int)Num(e, "setSize", 0f);
        s.m_useDurability = e.TryGetProperty("durability", out _);
        s.m_maxDurability = Num(e, "durability", s.m_maxDurability);
        s.m_damageModifiers = ModPairs(e);
        drop.m_itemData.m_durability = s.m_maxDurability;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    private static CapsuleCollider AddBody(GameObject go, float radius, float height, float mass)
    {
        go.AddComponent<Rigidbody>().mass = mass;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = new Vector3(0f, height * 0.5f, 0f);
        go.AddComponent<ZSyncAnimation>();
        return capsule;
    }

    private static GameObject MakePlayer(string name, JsonElement e, ZNetScene scene)
    {
        GameObject go = NewPrefab(name, "character");
        AddBody(go, 0.4f, Num(e, "height", 1.85f), 50f);
        go.AddComponent<Skills>();
        Player player = go.AddComponent<Player>();
        player.m_name = Word("player_human", Str(e, "displayName", "Human"));
        player.m_faction = Character.Faction.Players;
        player.m_health = Num(e, "baseHP", player.m_baseHP);
        player.m_baseHP = player.m_health;
        player.m_baseStamina = Num(e, "baseStamina", player.m_baseStamina);
        player.m_maxCarryWeight = Num(e, "maxCarryWeight", player.m_maxCarryWeight);
        GameObject unarmed = scene.GetPrefab(Str(e, "unarmed", "PlayerUnarmed"));
        player.m_unarmedWeapon = unarmed != null ? unarmed.GetComponent<ItemDrop>() : null;
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, Num(e, "eyeHeight", 1.6f), 0f);
        player.m_eye = eye.transform;
        go.AddComponent<PlayerController>();
        return go;
    }

    private static GameObject MakeTombstone(string name, JsonElement e)
    {
        GameObject go = NewPrefab(name, "piece");
        go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1f, 0.3f);
        Container container = go.AddComponent<Container>();
        container.m_name = Word("piece_tombstone", Str(e, "displayName", "Tombstone"));
        container.m_width = (int)Num(e, "width", 8f);
        container.m_height = (int)Num(e, "height", 4f);
        go.AddComponent<TombStone>();
        return go;
    }

    private static GameObject MakeCreature(string name, JsonElement e, ZNetScene scene)
    {
        GameObject go = NewPrefab(name, "character");
        AddBody(go, Num(e, "radius", 0.5f), Num(e, "height", 1.2f), Num(e, "mass", 30f));
        Character c = Flag(e, "humanoid", false) ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        c.m_name = Word("enemy_" + name.ToLowerInvariant(), Str(e, "displayName", name));
        c.m_faction = Parse(e, "faction", Character.Faction.ForestMonsters);
        c.m_boss = Flag(e, "boss", false);
        c.m_health = Num(e, "health", 10f);
        c.m_walkSpeed = Num(e, "walkSpeed", c.m_walkSpeed);
        c.m_speed = Num(e, "speed", c.m_speed);
        c.m_runSpeed = Num(e, "runSpeed", c.m_runSpeed);
        c.m_damageModifiers.Apply(ModPairs(e));
        go.AddComponent<BaseAI>();
        if (e.TryGetProperty("drops", out JsonElement drops))
        {
            CharacterDrop drop = go.AddComponent<CharacterDrop>();
            foreach (JsonElement d in drops.EnumerateArray())
            {
                GameObject prefab = scene.GetPrefab(d.GetProperty("prefab").GetString());
                if (prefab == null) throw new InvalidDataException("vanilla.json: " + name + " drops an unknown prefab");
                drop.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab,
                    m_amountMin = (int)Num(d, "min", 1f),
                    m_amountMax = (int)Num(d, "max", 1f),
                    m_chance = Num(d, "chance", 1f),
                    m_levelMultiplier = Flag(d, "levelMultiplier", true)
                });
            }
        }
        return go;
    }
}
