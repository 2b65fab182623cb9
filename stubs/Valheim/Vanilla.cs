// Stand-in for the game's built-in content: reads vanilla.json (embedded in this assembly) and builds each listed prefab
// as a plain GameObject with the components the plug-in looks for, kept under an inactive holder (so prefabs never wake)
// and registered in ZNetScene, and items also in ObjectDB; a creature's "spawn" joins the game's natural spawn list.
// The file's "words" are the English texts of $tokens.
// Prefab kinds: "effect" (particles, a light when asked; removed after its time), "projectile", "status" (a status
// effect in ObjectDB), "item", "player", "tombstone", "creature", "piece" (a wall, a chest with its loot, a sapling, a
// pickable bush), "ragdoll", "trader"; an entry gives its name, kind and the few values read. Models are blank: a "Visual" child with the
// named bones, renderers and an animator with the named parameters; equipable items get an "attach" child (hands,
// helmet) or "attach_skin" (body) with a blank mesh. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

/// <summary>
/// Load builds all content in one pass. It registers the "words", then sorts prefabs by kind rank:
/// effect 0, projectile 1, status 2, item 3, ragdoll 4, and any other kind 5. OrderBy is stable, so
/// file order holds within a rank. The sort matters because Prefab, Prefabs and Effects look names
/// up in ZNetScene and throw InvalidDataException for any not yet added, and an item's
/// consumeStatus is read back from ObjectDB. Statuses join only ObjectDB.m_StatusEffects. Other
/// prefabs join ZNetScene's list and its stable-hash table, and items also join ObjectDB.m_items.
/// One UpdateRegisters call comes last.
/// </summary>
internal static class VanillaContent
{
    private static GameObject _holder;
    private static SpawnSystemList _spawns;

    public static void Load(ZNetScene scene, ObjectDB db)
    {
        _holder = new GameObject("_VanillaPrefabs");
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        _holder.SetActive(false);
        var spawns = new GameObject("_VanillaSpawns");
        UnityEngine.Object.DontDestroyOnLoad(spawns);
        _spawns = spawns.AddComponent<SpawnSystemList>();
        using (Stream stream = typeof(VanillaContent).Assembly.GetManifestResourceStream("vanilla.json"))
        using (JsonDocument doc = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }))
        {
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("words", out JsonElement words))
            {
                foreach (JsonProperty w in words.EnumerateObject()) Localization.instance.AddWord(w.Name, w.Value.GetString());
            }
            var entries = new List<JsonElement>(root.GetProperty("prefabs").EnumerateArray());
            // Effects, projectiles and status effects first, then items: the rest refer to them.
            var order = new List<string> { "effect", "projectile", "status", "item", "ragdoll" };
            int Rank(JsonElement e) { int i = order.IndexOf(Str(e, "kind", "")); return i < 0 ? order.Count : i; }
            entries = entries.OrderBy(Rank).ToList();
            foreach (JsonElement e in entries)
            {
                string name = e.GetProperty("name").GetString();
                string kind = Str(e, "kind", "");
                if (kind == "status")
                {
                    db.m_StatusEffects.Add(MakeStatus(name, e, scene));
                    continue;
                }
                GameObject prefab = kind switch
                {
                    "effect" => MakeEffect(name, e),
                    "projectile" => MakeProjectile(name, e, scene),
                    "piece" => MakePiece(name, e, scene),
                    "ragdoll" => MakeRagdoll(name, e),
                    "trader" => MakeTrader(name, e, scene),
                    "item" => MakeItem(name, e, scene, db),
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

    private static Attack MakeAttack(JsonElement e, string key, ZNetScene scene)
    {
        var attack = new Attack();
        if (!e.TryGetProperty(key, out JsonElement a)) return attack;
        attack.m_attackAnimation = Str(a, "animation", "attack");
        attack.m_attackStamina = Num(a, "stamina", attack.m_attackStamina);
        attack.m_attackRange = Num(a, "range", attack.m_attackRange);
        attack.m_attackAngle = Num(a, "angle", attack.m_attackAngle);
        attack.m_damageMultiplier = Num(a, "multiplier", attack.m_damageMultiplier);
        attack.m_duration = Num(a, "duration", attack.m_duration);
        attack.m_attackProjectile = Prefab(scene, a, "projectile");
        attack.m_projectileVel = Num(a, "velocity", attack.m_projectileVel);
        attack.m_attackEitr = Num(a, "eitr", 0f);
        return attack;
    }

    private static GameObject Prefab(ZNetScene scene, JsonElement e, string key)
    {
        string name = Str(e, key, null);
        if (name == null) return null;
        return scene.GetPrefab(name) ?? throw new InvalidDataException("vanilla.json: unknown prefab " + name);
    }

    private static EffectList Effects(ZNetScene scene, JsonElement e, string key)
    {
        GameObject prefab = Prefab(scene, e, key);
        var list = new EffectList();
        if (prefab != null) list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } };
        return list;
    }

    private static Sprite Icon(string name)
    {
        Sprite icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        return icon;
    }

    private static Material NewMaterial(string name, params string[] textures)
    {
        var material = new Material(Shader.Find("Standard")) { name = name };
        foreach (string t in textures) material.SetTexture(t, new Texture2D(1, 1) { name = name + t });
        return material;
    }

    private static Mesh _blankMesh;

    private static Mesh BlankMesh()
    {
        if (_blankMesh != null) return _blankMesh;
        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _blankMesh = cube.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.DestroyImmediate(cube);
        return _blankMesh;
    }

    /// <summary>A child with a blank mesh: a MeshFilter and MeshRenderer, or a SkinnedMeshRenderer.</summary>
    private static GameObject MeshChild(Transform parent, string name, bool skinned)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        Mesh mesh = BlankMesh();
        if (skinned)
        {
            go.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        }
        else
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial(name, "_MainTex");
        }
        return go;
    }

    /// <summary>The model: a "Visual" child holding the bone chain (each bone under the previous), the renderers
    /// named (skinned to the chain), and an Animator whose controller declares the parameters ("name:Type").</summary>
    private static GameObject MakeVisual(GameObject go, JsonElement e)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        Transform parent = visual.transform;
        var skeleton = new List<Transform>();
        if (e.TryGetProperty("bones", out JsonElement bones))
        {
            foreach (JsonElement b in bones.EnumerateArray())
            {
                var bone = new GameObject(b.GetString());
                bone.transform.SetParent(parent, false);
                bone.transform.localPosition = new Vector3(0f, parent == visual.transform ? 0.9f : 0.2f, 0f);
                parent = bone.transform;
                skeleton.Add(parent);
            }
        }
        if (e.TryGetProperty("renderers", out JsonElement renderers))
        {
            foreach (JsonElement r in renderers.EnumerateArray())
            {
                GameObject body = MeshChild(visual.transform, r.GetString(), true);
                SkinnedMeshRenderer skin = body.GetComponent<SkinnedMeshRenderer>();
                skin.sharedMaterial = NewMaterial(r.GetString(), "_MainTex");
                skin.rootBone = skeleton.Count > 0 ? skeleton[0] : visual.transform;
                skin.bones = skeleton.ToArray();
            }
        }
        var controller = new RuntimeAnimatorController { name = go.name + "_controller" };
        if (e.TryGetProperty("animator", out JsonElement parameters))
        {
            controller.parameters = parameters.EnumerateArray().Select(p =>
            {
                string[] parts = p.GetString().Split(':');
                return new AnimatorControllerParameter
                {
                    name = parts[0],
                    type = System.Enum.Parse<AnimatorControllerParameterType>(parts[1], true)
                };
            }).ToArray();
        }
        visual.AddComponent<Animator>().runtimeAnimatorController = controller;
        return visual;
    }

    private static GameObject[] Prefabs(ZNetScene scene, JsonElement e, string key)
    {
        if (!e.TryGetProperty(key, out JsonElement names)) return new GameObject[0];
        return names.EnumerateArray().Select(i => scene.GetPrefab(i.GetString())
            ?? throw new InvalidDataException("vanilla.json: unknown prefab " + i.GetString())).ToArray();
    }

    private static Transform FindBone(GameObject go, string name)
    {
        return name == null ? null : Utils.FindChild(go.transform, name);
    }

    // ---- kinds

    private static GameObject MakeEffect(string name, JsonElement e)
    {
        GameObject go = NewPrefab(name, "effect");
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = ps.main;
        main.duration = Num(e, "duration", 1f);
        main.startLifetime = Num(e, "lifetime", 1f);
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = NewMaterial(name + "_mat", "_MainTex");
        if (Flag(e, "light", false)) go.AddComponent<Light>().color = Color.white;
        go.AddComponent<TimedDestruction>().m_timeout = Num(e, "ttl", 2f);
        return go;
    }

    private static GameObject MakeProjectile(string name, JsonElement e, ZNetScene scene)
    {
        GameObject go = NewPrefab(name, "effect");
        Projectile p = go.AddComponent<Projectile>();
        p.m_ttl = Num(e, "ttl", p.m_ttl);
        p.m_aoe = Num(e, "aoe", 0f);
        p.m_gravity = Num(e, "gravity", 0f);
        p.m_rayRadius = Num(e, "radius", 0f);
        p.m_spawnOnHit = Prefab(scene, e, "spawnOnHit");
        p.m_hitEffects = Effects(scene, e, "hitEffect");
        go.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = NewMaterial(name + "_mat");
        if (Flag(e, "light", false)) go.AddComponent<Light>().color = new Color(1f, 0.6f, 0.2f);
        return go;
    }

    private static StatusEffect MakeStatus(string name, JsonElement e, ZNetScene scene)
    {
        string type = Str(e, "class", "StatusEffect");
        StatusEffect se = type switch
        {
            "SE_Stats" => ScriptableObject.CreateInstance<SE_Stats>(),
            "SE_Shield" => ScriptableObject.CreateInstance<SE_Shield>(),
            _ => ScriptableObject.CreateInstance<StatusEffect>()
        };
        se.name = name;
        se.m_name = Word("se_" + name.ToLowerInvariant(), Str(e, "displayName", name));
        se.m_ttl = Num(e, "ttl", 0f);
        se.m_icon = Icon(name);
        se.m_startEffects = Effects(scene, e, "startEffect");
        if (e.TryGetProperty("startEffect", out _)) se.m_startEffects.m_effectPrefabs[0].m_attach = true;
        if (se is SE_Stats stats)
        {
            stats.m_healthOverTime = Num(e, "healthOverTime", 0f);
            stats.m_healthOverTimeDuration = Num(e, "healthOverTimeDuration", se.m_ttl);
            stats.m_healthOverTimeInterval = Num(e, "healthOverTimeInterval", stats.m_healthOverTimeInterval);
        }
        if (se is SE_Shield shield)
        {
            shield.m_absorbDamage = Num(e, "absorb", shield.m_absorbDamage);
            shield.m_hitEffects = Effects(scene, e, "hitEffect");
            shield.m_breakEffects = Effects(scene, e, "breakEffect");
        }
        return se;
    }

    private static GameObject MakeTrader(string name, JsonElement e, ZNetScene scene)
    {
        GameObject go = NewPrefab(name, "Default");
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.height = 2f;
        capsule.center = new Vector3(0f, 1f, 0f);
        Trader trader = go.AddComponent<Trader>();
        trader.m_name = Word("npc_" + name.ToLowerInvariant(), Str(e, "displayName", name));
        foreach (JsonElement i in e.GetProperty("items").EnumerateArray())
        {
            trader.m_items.Add(new Trader.TradeItem
            {
                m_prefab = Prefab(scene, i, "prefab").GetComponent<ItemDrop>(),
                m_stack = (int)Num(i, "stack", 1f),
                m_price = (int)Num(i, "price", 100f),
                m_requiredGlobalKey = Str(i, "key", "")
            });
        }
        return go;
    }

    private static GameObject MakeRagdoll(string name, JsonElement e)
    {
        GameObject go = NewPrefab(name, "Default");
        MakeVisual(go, e);
        go.AddComponent<Ragdoll>().m_ttl = Num(e, "ttl", 8f);
        return go;
    }

    private static GameObject MakePiece(string name, JsonElement e, ZNetScene scene)
    {
        GameObject go = NewPrefab(name, Str(e, "layer", "piece"));
        go.AddComponent<Piece>().m_name = Word("piece_" + name.ToLowerInvariant(), Str(e, "displayName", name));
        if (Flag(e, "solid", true))
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(Num(e, "width", 1f), Num(e, "height", 1f), Num(e, "depth", 1f));
            box.center = new Vector3(0f, box.size.y * 0.5f, 0f);
        }
        MeshChild(go.transform, "model", false).GetComponent<MeshRenderer>().sharedMaterial = NewMaterial(name + "_mat", "_MainTex");
        if (e.TryGetProperty("loot", out JsonElement loot))
        {
            Container container = go.AddComponent<Container>();
            container.m_name = go.GetComponent<Piece>().m_name;
            container.m_width = (int)Num(e, "slots", 4f);
            container.m_defaultItems.m_dropMin = (int)Num(loot, "min", 1f);
            container.m_defaultItems.m_dropMax = (int)Num(loot, "max", 1f);
            foreach (JsonElement d in loot.GetProperty("items").EnumerateArray())
            {
                container.m_defaultItems.m_drops.Add(new DropTable.DropData
                {
                    m_item = Prefab(scene, d, "prefab"),
                    m_stackMin = (int)Num(d, "min", 1f),
                    m_stackMax = (int)Num(d, "max", 1f),
                    m_weight = Num(d, "weight", 1f)
                });
            }
        }
        if (e.TryGetProperty("grown", out _))
        {
            Plant plant = go.AddComponent<Plant>();
            plant.m_grownPrefabs = new[] { Prefab(scene, e, "grown") };
            plant.m_biome = Parse(e, "biome", Heightmap.Biome.Meadows);
        }
        if (e.TryGetProperty("pick", out _))
        {
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = Prefab(scene, e, "pick");
            pickable.m_amount = (int)Num(e, "amount", 1f);
            pickable.m_respawnTimeMinutes = Num(e, "respawnMinutes", 0f);
            pickable.m_hideWhenPicked = go.transform.Find("model").gameObject;
        }
        return go;
    }

    private static GameObject MakeItem(string name, JsonElement e, ZNetScene scene, ObjectDB db)
    {
        GameObject go = NewPrefab(name, "item");
        go.AddComponent<SphereCollider>().radius = 0.3f;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        string token = "item_" + name.ToLowerInvariant();
        s.m_name = Word(token, Str(e, "displayName", name));
        s.m_description = Word(token + "_description", Str(e, "description", ""));
        s.m_itemType = Parse(e, "type", ItemDrop.ItemData.ItemType.Misc);
        s.m_icons = new[] { Icon(name) };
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
        s.m_attack = MakeAttack(e, "attack", scene);
        s.m_secondaryAttack = MakeAttack(e, "secondaryAttack", scene);
        s.m_aiAttackRange = Num(e, "aiRange", Mathf.Max(s.m_attack.m_attackRange, s.m_aiAttackRange));
        string consume = Str(e, "consumeStatus", null);
        if (consume != null) s.m_consumeStatusEffect = db.GetStatusEffect(consume.GetStableHashCode());
        if (e.TryGetProperty("armorTextures", out JsonElement textures))
        {
            s.m_armorMaterial = NewMaterial(name + "_armor", textures.EnumerateArray().Select(t => t.GetString()).ToArray());
        }
        switch (s.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
                MeshChild(go.transform, "attach_skin", true);
                break;
            case ItemDrop.ItemData.ItemType.Material:
            case ItemDrop.ItemData.ItemType.Consumable:
            case ItemDrop.ItemData.ItemType.Misc:
            case ItemDrop.ItemData.ItemType.Trophy:
                break;
            default:
                MeshChild(go.transform, "attach", false);
                break;
        }
        if (e.TryGetProperty("children", out JsonElement children))
        {
            foreach (JsonElement c in children.EnumerateArray()) new GameObject(c.GetString()).transform.SetParent(go.transform, false);
        }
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
        AddVisEquipment(go, e);
        return go;
    }

    /// <summary>The model with its equipment sockets: the hands and the helmet attach points are bones (made under the
    /// named bones), the body is the first renderer; a LODGroup takes the renderers.</summary>
    private static void AddVisEquipment(GameObject go, JsonElement e)
    {
        GameObject visual = MakeVisual(go, e);
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_visual = visual;
        vis.m_bodyModel = visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
        vis.m_rightHand = Socket(go, Str(e, "rightHand", null), "RightHand_Attach");
        vis.m_leftHand = Socket(go, Str(e, "leftHand", null), "LeftHand_Attach");
        vis.m_helmet = Socket(go, Str(e, "helmet", null), "Helmet_attach");
        LODGroup lod = visual.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(0.1f, visual.GetComponentsInChildren<Renderer>(true)) });
    }

    private static Transform Socket(GameObject go, string boneName, string name)
    {
        Transform bone = FindBone(go, boneName);
        if (bone == null) return null;
        var socket = new GameObject(name);
        socket.transform.SetParent(bone, false);
        return socket.transform;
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
        c.m_defeatSetGlobalKey = Str(e, "defeatKey", "");
        c.m_health = Num(e, "health", 10f);
        c.m_walkSpeed = Num(e, "walkSpeed", c.m_walkSpeed);
        c.m_speed = Num(e, "speed", c.m_speed);
        c.m_runSpeed = Num(e, "runSpeed", c.m_runSpeed);
        c.m_damageModifiers.Apply(ModPairs(e));
        c.m_group = Str(e, "group", "");
        if (Str(e, "ai", "base") == "monster")
        {
            MonsterAI ai = go.AddComponent<MonsterAI>();
            ai.m_sleeping = Flag(e, "sleeping", false);
            ai.m_alertRange = Num(e, "alertRange", 0f);
        }
        else
        {
            go.AddComponent<BaseAI>();
        }
        if (e.TryGetProperty("bones", out _) || e.TryGetProperty("renderers", out _) || e.TryGetProperty("animator", out _))
        {
            if (c is Humanoid) AddVisEquipment(go, e);
            else MakeVisual(go, e);
        }
        if (c is Humanoid h)
        {
            h.m_defaultItems = Prefabs(scene, e, "items");
            h.m_randomWeapon = Prefabs(scene, e, "randomWeapons");
        }
        if (e.TryGetProperty("spawn", out JsonElement spawn))
        {
            _spawns.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = name,
                m_prefab = go,
                m_biome = Parse(spawn, "biome", Heightmap.Biome.Meadows),
                m_maxSpawned = (int)Num(spawn, "max", 1f),
                m_spawnInterval = Num(spawn, "interval", 90f),
                m_spawnChance = Num(spawn, "chance", 50f),
                m_groupSizeMin = (int)Num(spawn, "groupMin", 1f),
                m_groupSizeMax = (int)Num(spawn, "groupMax", 1f),
                m_spawnAtDay = Flag(spawn, "day", true),
                m_spawnAtNight = Flag(spawn, "night", true)
            });
        }
        if (Flag(e, "tameable", false)) go.AddComponent<Tameable>().m_startsTamed = Flag(e, "startsTamed", false);
        if (Flag(e, "procreation", false)) go.AddComponent<Procreation>();
        if (Flag(e, "bird", false))
        {
            RandomFlyingBird bird = go.AddComponent<RandomFlyingBird>();
            bird.m_flyingModel = MeshChild(go.transform, "flying", true);
            bird.m_landedModel = MeshChild(go.transform, "landed", true);
        }
        c.m_deathEffects = Effects(scene, e, "ragdoll");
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
