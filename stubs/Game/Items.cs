// Stand-in for the game's items (global namespace, as the game has it): ItemDrop with its item
// data, the object database and the network scene with their lookups by name hash, recipes,
// crafting stations, the visible equipment that puts a worn cape on the player, and the cape's
// wind shelter. The game itself cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MagicaCloth2;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material = 1, Shoulder = 17 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public float m_armor, m_armorPerLevel, m_movementModifier, m_weight = 1f;
            public int m_maxQuality = 1, m_value, m_setSize;
            public string m_setName = "";
            public StatusEffect m_equipStatusEffect, m_setStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }
}

public class StatusEffect : ScriptableObject { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs)
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

/// <summary>Puts the visual of the worn shoulder item on the character.</summary>
public class VisEquipment : MonoBehaviour
{
    /// <summary>The character's skinned body; a worn item's bones are pointed at its bones of the same names.</summary>
    public SkinnedMeshRenderer m_bodyModel;
    List<GameObject> m_shoulderItemInstances = new List<GameObject>();
    int m_currentShoulderItemHash, m_currentShoulderItemVariant, m_currentShoulderItemQuality;

    public void SetShoulderItem(string name) => SetShoulderEquipped(string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode(), 0, 1);

    /// <summary>
    /// Removes the old instances and, for a nonzero hash, copies each child of the item's
    /// "attach_skin" under the character. False when nothing changed.
    /// </summary>
    private bool SetShoulderEquipped(int hash, int variant, int quality)
    {
        if (m_currentShoulderItemHash == hash && m_currentShoulderItemVariant == variant && m_currentShoulderItemQuality == quality) return false;
        foreach (var go in m_shoulderItemInstances) Destroy(go);
        m_shoulderItemInstances.Clear();
        m_currentShoulderItemHash = hash;
        m_currentShoulderItemVariant = variant;
        m_currentShoulderItemQuality = quality;
        var prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var skin = prefab != null ? Utils.FindChild(prefab.transform, "attach_skin") : null;
        if (skin == null) return true;
        var body = m_bodyModel != null ? m_bodyModel.bones.Where(b => b != null).ToDictionary(b => b.name) : new Dictionary<string, Transform>();
        for (int i = 0; i < skin.childCount; i++)
        {
            var go = Instantiate(skin.GetChild(i).gameObject, transform, false);
            foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                sk.bones = sk.bones.Select(b => b != null && body.TryGetValue(b.name, out var own) ? own : b).ToArray();
                if (sk.rootBone != null && body.TryGetValue(sk.rootBone.name, out var root)) sk.rootBone = root;
            }
            m_shoulderItemInstances.Add(go);
        }
        return true;
    }
}

/// <summary>On the cape: the wind reaches the cloth fully in the open and not under a roof.</summary>
public class PlayerClothWindShelter : MonoBehaviour
{
    Player m_player;
    MagicaCloth m_cloth;

    private void Awake()
    {
        m_player = GetComponentInParent<Player>();
        m_cloth = GetComponent<MagicaCloth>();
    }

    private void Update()
    {
        if (m_cloth == null) return;
        bool roof = Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, out _, 50f,
            LayerMask.GetMask("Default", "piece", "static_solid"), QueryTriggerInteraction.Ignore);
        m_cloth.SerializeData.wind.influence = roof ? 0f : 1f;
        m_cloth.SetParameterChange();
    }
}
