// Stand-in for the game's VisEquipment: the sockets of a character's model (right hand, left hand, helmet; the body
// model under the visual) and what is worn there. Each frame it follows its Humanoid's equipped items: the hash of each
// worn item's prefab name, and for each a copy of the item's "attach" (hands, helmet) or "attach_skin" (body) child
// hung on the socket. The look (model, hair, beard, skin and hair colour) is kept in the ZDO so every peer sees it.
// Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_helmet;
    public SkinnedMeshRenderer m_bodyModel;
    public GameObject m_visual;
    public int m_modelIndex;
    public string m_hairItem = "";
    public string m_beardItem = "";
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;

    public int m_currentRightItemHash;
    public int m_currentLeftItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentUtilityItemHash;

    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public GameObject m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;
    public List<GameObject> m_shoulderItemInstances;
    public List<GameObject> m_utilityItemInstances;

    private Humanoid _humanoid;
    private ZNetView _nview;

    private static readonly int ModelKey = "ModelIndex".GetStableHashCode();
    private static readonly int HairKey = "HairItem".GetStableHashCode();
    private static readonly int BeardKey = "BeardItem".GetStableHashCode();
    private static readonly int SkinKey = "SkinColor".GetStableHashCode();
    private static readonly int HairColorKey = "HairColor".GetStableHashCode();

    public void Awake()
    {
        _humanoid = GetComponent<Humanoid>();
        _nview = GetComponent<ZNetView>();
    }

    private ZDO OwnZdo()
    {
        return _nview != null && _nview.IsValid() && _nview.IsOwner() ? _nview.GetZDO() : null;
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
        OwnZdo()?.Set(ModelKey, index);
    }

    public void SetHairItem(string name)
    {
        m_hairItem = name ?? "";
        OwnZdo()?.Set(HairKey, m_hairItem);
    }

    public void SetBeardItem(string name)
    {
        m_beardItem = name ?? "";
        OwnZdo()?.Set(BeardKey, m_beardItem);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        OwnZdo()?.Set(SkinKey, color);
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
        OwnZdo()?.Set(HairColorKey, color);
    }

    public void LateUpdate()
    {
        UpdateEquipmentVisuals();
    }

    /// <summary>
    /// Reads the equipped items straight off the Humanoid and keeps their hashes only in these
    /// fields, so only the local copy of a character shows its gear. The game's VisEquipment
    /// instead has the owner write each item hash into the ZDO and builds every peer's visuals from
    /// those values.
    /// </summary>
    public void UpdateEquipmentVisuals()
    {
        if (_humanoid == null) return;
        m_rightItemInstance = Hand(_humanoid.m_rightItem, ref m_currentRightItemHash, m_rightItemInstance, m_rightHand);
        m_leftItemInstance = Hand(_humanoid.m_leftItem, ref m_currentLeftItemHash, m_leftItemInstance, m_leftHand);
        m_helmetItemInstance = Hand(_humanoid.m_helmetItem, ref m_currentHelmetItemHash, m_helmetItemInstance, m_helmet);
        m_chestItemInstances = Body(_humanoid.m_chestItem, ref m_currentChestItemHash, m_chestItemInstances);
        m_legItemInstances = Body(_humanoid.m_legItem, ref m_currentLegItemHash, m_legItemInstances);
        m_shoulderItemInstances = Body(_humanoid.m_shoulderItem, ref m_currentShoulderItemHash, m_shoulderItemInstances);
        m_utilityItemInstances = Body(_humanoid.m_utilityItem, ref m_currentUtilityItemHash, m_utilityItemInstances);
    }

    private static int HashOf(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    }

    private static GameObject Hand(ItemDrop.ItemData item, ref int current, GameObject instance, Transform socket)
    {
        int hash = HashOf(item);
        if (hash == current) return instance;
        current = hash;
        if (instance != null) Destroy(instance);
        Transform attach = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        if (attach == null || socket == null) return null;
        GameObject copy = Instantiate(attach.gameObject, socket);
        copy.transform.localPosition = attach.localPosition;
        copy.transform.localRotation = attach.localRotation;
        return copy;
    }

    private List<GameObject> Body(ItemDrop.ItemData item, ref int current, List<GameObject> instances)
    {
        int hash = HashOf(item);
        if (hash == current) return instances;
        current = hash;
        if (instances != null) foreach (GameObject go in instances) if (go != null) Destroy(go);
        if (hash == 0) return null;
        var made = new List<GameObject>();
        Transform parent = m_bodyModel != null ? m_bodyModel.transform.parent : transform;
        foreach (Transform child in item.m_dropPrefab.transform)
        {
            if (child.name.StartsWith("attach_skin")) made.Add(Instantiate(child.gameObject, parent));
        }
        return made;
    }
}
