// Stand-in for the game's storage objects: Container (an inventory saved on its ZDO), DropTable, CookingStation,
// and the item stand, armor stand and tombstone component types.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

/// <summary>
/// Container builds its inventory in Awake. When the network view is valid, it registers the open
/// RPCs, lets the owner add its default items once (a ZDO flag stops a second time), and loads. The
/// change callback saves on the owner except while loading, and Load skips an unchanged revision,
/// so a save does not trigger a reload. Opening asks the owner, who grants it when the container is
/// not in use there and access passes. DropTable makes a random number of weighted picks.
/// CookingStation advances each filled slot's cook time on the owner, then swaps in the cooked
/// item's name. The stand types only cache components.
/// </summary>
public class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 4, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public DropTable m_defaultItems = new DropTable();
    public Vagon m_wagon;
    public GameObject m_rootObjectOverride;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Inventory m_inventory;
    /// <summary>The ZDO data revision last loaded or saved; uint.MaxValue: never loaded.</summary>
    [NonSerialized] public uint m_lastRevision = uint.MaxValue;
    [NonSerialized] public bool m_loading, m_inUse;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenResponse", RPC_OpenResponse);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
        Load();
    }

    /// <summary>Picks up inventory data that changed on the ZDO.</summary>
    public void Update() { if (m_nview != null && m_nview.IsValid()) Load(); }

    public Inventory GetInventory() => m_inventory;

    public void AddDefaultItems()
    {
        foreach (ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner()) return;
        Save();
    }

    /// <summary>Writes the inventory as a byte array under ZDOVars.s_items.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the inventory from the ZDO when its data changed since the last load or save, unless the container is open here.</summary>
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision || m_inUse) return false;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        m_loading = true;
        try { if (data != null) m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        m_lastRevision = zdo.DataRevision;
        return true;
    }

    /// <summary>Asks the owner to open the container for this player.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || !(character is Player player)) return false;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = GetComponentInParent<Piece>();
        return piece == null || piece.GetCreator() == playerID;
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "OpenResponse", !m_inUse && CheckAccess(playerID));
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (!granted) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return; }
        m_inUse = true;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }

    /// <summary>Closing the container ends its use here.</summary>
    public void SetInUse(bool inUse) => m_inUse = inUse;
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<ItemData> GetDropListItems()
    {
        var result = new List<ItemData>();
        foreach ((GameObject prefab, int stack) in Roll())
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            result.Add(item);
        }
        return result;
    }

    private List<(GameObject, int)> Roll()
    {
        var result = new List<(GameObject, int)>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int n = 0; n < count && pool.Count > 0; n++)
        {
            float total = 0f;
            foreach (DropData d in pool) total += d.m_weight;
            float pick = UnityEngine.Random.value * total;
            DropData chosen = pool[pool.Count - 1];
            foreach (DropData d in pool) { if (pick <= d.m_weight) { chosen = d; break; } pick -= d.m_weight; }
            result.Add((chosen.m_item, Math.Max(1, UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1))));
            if (m_oneOfEach) pool.Remove(chosen);
        }
        return result;
    }
}

/// <summary>Cooks items in slots kept on its ZDO: slot name and cooked seconds, and the adding peer under ZDOVars.s_playerID + slot.</summary>
public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_slotCount = 2;
    public Transform m_spawnPoint;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
    }

    private static int SlotKey(int slot) => ("slot" + slot).GetStableHashCode();
    private static int TimeKey(int slot) => ("slot" + slot + "_time").GetStableHashCode();
    private ItemConversion From(string name) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == name);
    private ItemConversion To(string name) => m_conversion.Find(c => c.m_to != null && c.m_to.gameObject.name == name);
    public string GetSlot(int slot) => m_nview.GetZDO().GetString(SlotKey(slot), "");

    public void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        for (int slot = 0; slot < m_slotCount; slot++)
        {
            ItemConversion conversion = From(GetSlot(slot));
            if (conversion == null) continue;
            float time = zdo.GetFloat(TimeKey(slot)) + Time.deltaTime;
            // A finished item stays cooked here; in the game an item left on the station keeps
            // cooking and turns into its overcooked item.
            if (time < conversion.m_cookTime) { zdo.Set(TimeKey(slot), time); continue; }
            zdo.Set(SlotKey(slot), conversion.m_to.gameObject.name);
            zdo.Set(TimeKey(slot), 0f);
        }
    }

    /// <summary>Puts one raw item of the user's inventory on the station.</summary>
    public bool UseItem(Humanoid user, ItemData item)
    {
        if (item?.m_dropPrefab == null || From(item.m_dropPrefab.name) == null || !m_nview.IsValid()) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    /// <summary>Takes a cooked item off the station.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position);
        return true;
    }

    public void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || From(itemName) == null) return;
        ZDO zdo = m_nview.GetZDO();
        for (int slot = 0; slot < m_slotCount; slot++)
        {
            if (GetSlot(slot).Length != 0) continue;
            zdo.Set(SlotKey(slot), itemName);
            zdo.Set(TimeKey(slot), 0f);
            zdo.Set(ZDOVars.s_playerID + slot, sender);
            return;
        }
    }

    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner()) return;
        for (int slot = 0; slot < m_slotCount; slot++)
        {
            string name = GetSlot(slot);
            if (name.Length == 0 || To(name) == null) continue;
            SpawnItem(name, slot, userPoint);
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(SlotKey(slot), "");
            zdo.Set(ZDOVars.s_playerID + slot, 0L);
            return;
        }
    }

    /// <summary>Spawns the cooked item as a new drop at the station.</summary>
    public void SpawnItem(string name, int slot, Vector3 userPoint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return;
        Vector3 position = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        GameObject spawned = Instantiate(prefab, position, Quaternion.identity);
        ItemDrop.OnCreateNew(spawned.GetComponent<ItemDrop>());
    }
}

public class ItemStand : MonoBehaviour
{
    [NonSerialized] public ZNetView m_nview;
    public void Awake() => m_nview = GetComponent<ZNetView>();
}

public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot { public string m_name = ""; }
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    [NonSerialized] public ZNetView m_nview;
    public void Awake() => m_nview = GetComponent<ZNetView>();
}

public class TombStone : MonoBehaviour
{
    [NonSerialized] public Container m_container;
    public void Awake() => m_container = GetComponent<Container>();
}
