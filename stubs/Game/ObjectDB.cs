// Stand-in for the game's item database (ObjectDB), recipes (Recipe) and crafting stations (CraftingStation).
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Takes over the items, recipes and status effects of another database.</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    /// <summary>Rebuilds the lookup of items by name hash after the lists changed.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => Find(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => Find(hash);
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) => TryGetItemPrefab(shared, out GameObject prefab) ? prefab : null;

    /// <summary>Items added since the last UpdateRegisters are found by a scan of the list.</summary>
    private GameObject Find(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        foreach (GameObject item in m_items) if (item != null && item.name.GetStableHashCode() == hash) return m_itemByHash[hash] = item;
        return null;
    }

    public bool TryGetItemPrefab(ItemDrop.ItemData.SharedData shared, out GameObject prefab)
    {
        prefab = null;
        if (shared == null) return false;
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            if (drop.m_itemData.m_shared == shared) { prefab = item; return true; }
            if (prefab == null && drop.m_itemData.m_shared.m_name == shared.m_name) prefab = item;
        }
        return prefab != null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects) if (effect != null && effect.NameHash() == nameHash) return effect;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_noCraftOnlyUpgrade;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public float m_useDistance = 2f;
    /// <summary>The station's level; the stand-in has no extensions that raise it.</summary>
    public int m_level = 1;

    /// <summary>
    /// The checkExtensions argument is ignored and the level is only m_level as set, while the
    /// game's station, when asked, also counts the extensions connected to it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    /// <summary>The stand-in asks for nothing but reach.</summary>
    public bool CheckUsable(Player player, bool showMessage) => InUseDistance(player);
}
