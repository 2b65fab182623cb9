// Stand-in for the game's placed things: Piece (a buildable piece and its resource Requirements), Plant (a sapling:
// its health by biome and free space, and Grow, which replaces it by its grown prefab) and Pickable (a bush or plant
// whose picked state lives in its ZDO and is set through RPC_SetPicked; picking drops its item). Also the components
// the plug-in only tests for or strips from effect copies.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>Quality 1 (crafting) costs m_amount; each upgrade to a higher quality costs m_amountPerLevel per
        /// level above the first.</summary>
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
}

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotCultivated,
        WrongBiome,
        NoSpace,
        TooHot,
        TooCold,
        NoAttachPiece
    }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 1f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    [NonSerialized] public Status m_status;
    [NonSerialized] public ZNetView m_nview;

    private static readonly int SpaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Healthy unless the biome is wrong or something solid stands within the grow radius.</summary>
    public void UpdateHealth(double timeSincePlanted)
    {
        if ((Heightmap.FindBiome(transform.position) & m_biome) == 0)
        {
            m_status = Status.WrongBiome;
            return;
        }
        foreach (Collider c in Physics.OverlapSphere(transform.position + Vector3.up * m_growRadius, m_growRadius, SpaceMask))
        {
            if (c.GetComponentInParent<Plant>() == this) continue;
            m_status = Status.NoSpace;
            return;
        }
        m_status = Status.Healthy;
    }

    /// <summary>Replaces the sapling by one of its grown prefabs (null when it has none, or is not healthy).</summary>
    public GameObject Grow()
    {
        if (m_status != Status.Healthy || m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return grown;
    }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;
    public string m_overrideName = "";

    [NonSerialized] public ZNetView m_nview;

    private static readonly int PickedKey = "picked".GetStableHashCode();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_nview.Register("RPC_Pick", RPC_Pick);
        SetPicked(GetPicked());
    }

    public bool GetPicked()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(PickedKey);
    }

    public void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
    }

    public void SetPicked(bool picked)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(PickedKey, picked);
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || GetPicked() || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_Pick");
        return true;
    }

    /// <summary>On the owner: drops the item beside the pickable and marks it picked everywhere.</summary>
    public void RPC_Pick(long sender)
    {
        if (!m_nview.IsOwner() || GetPicked()) return;
        if (m_itemPrefab != null)
        {
            var drops = new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(m_itemPrefab, m_amount) };
            CharacterDrop.DropItems(drops, transform.position + Vector3.up * 0.5f, 0.5f);
        }
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return GetPicked() ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick");
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop item = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.m_shared.m_name : name;
    }
}

// Components the plug-in only tests for (or strips from the effect copies it spawns); they hold no behaviour here
// (TimedDestruction, which removes effects, excepted).
public class Aoe : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
}

public class SpawnAbility : MonoBehaviour
{
}

/// <summary>Removes its object m_timeout seconds after it wakes.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;
    private float _age;

    public void Update()
    {
        if (!m_triggerOnAwake) return;
        _age += Time.deltaTime;
        if (_age < m_timeout) return;
        m_triggerOnAwake = false;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class ZSyncTransform : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class Procreation : MonoBehaviour
{
}

public class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
}
