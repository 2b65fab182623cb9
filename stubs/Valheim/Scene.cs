// Stand-in for the game's registries: ZNetScene (the named prefabs and the live networked objects by ZDO) and ObjectDB
// (item prefabs, recipes and status effects).
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>A prefab by name: the named table first, then the prefab lists (a prefab added only to a list is
    /// entered into the table on its first lookup).</summary>
    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        int hash = name.GetStableHashCode();
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // The game's ZNetScene looks a prefab up only in its named table and gives null for a name
        // not entered there; this stub also searches m_prefabs, then m_nonNetViewPrefabs, and
        // caches a match (the hash overload below searches m_prefabs only).
        prefab = m_prefabs.Find(p => p != null && p.name == name) ?? m_nonNetViewPrefabs.Find(p => p != null && p.name == name);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        prefab = m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    /// <summary>The live object whose ZDO has the id.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }

    /// <summary>Removes a networked object: its ZDO at once, the object at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public bool HaveInstance(ZDO zdo)
    {
        return zdo != null && m_instances.ContainsKey(zdo);
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view) m_instances.Remove(zdo);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> _itemByHash = new Dictionary<int, GameObject>();
    private int _registeredCount = -1;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Rebuilds the item table by name hash; each item's data learns its prefab.</summary>
    public void UpdateRegisters()
    {
        _itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null) continue;
            _itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_dropPrefab == null) drop.m_itemData.m_dropPrefab = item;
        }
        _registeredCount = m_items.Count;
    }

    public GameObject GetItemPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        // The game's ObjectDB reads its item table as built and gives null on a miss; this stub
        // rebuilds the table whenever m_items has changed in count, and once more on a miss,
        // before giving null.
        if (_registeredCount != m_items.Count) UpdateRegisters();
        if (_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        UpdateRegisters();
        return _itemByHash.TryGetValue(hash, out item) ? item : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash) return se;
        }
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        }
        return null;
    }
}
