// Stand-in for the game's Inventory: items on a width x height grid (ItemData.m_gridPos), stacked up to
// SharedData.m_maxStackSize, with total weight and a change callback. Saved in the record format that
// ItemContainerRules.Read reads: Int32 version 110, UInt16 count, per item Int32 durability x 100, byte x,
// byte y, byte world level, a flags byte (1 picked up, 2 equipped, 4 UInt16 quality, 8 UInt16 stack,
// 16 Int32 variant, 32 Int64 crafter id + string name, 64 Int32 prefab hash, 128 a 1-2 byte count of
// custom-data string pairs), then one byte (bit 1 = cheated).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

/// <summary>
/// Adding an item first tops up existing stacks that share its shared name, quality and world
/// level, then splits any rest into clones of at most m_maxStackSize and gives each a free cell
/// from FindEmptySlot, with equipable items placed from the top row. CanAddItem checks the free
/// cells times the stack size plus the stack space before anything moves, so AddItem either places
/// the whole amount or changes nothing. Adds, removals and moves refresh m_totalWeight and invoke
/// m_onChanged through Changed. Load throws on versions outside 108 to 110 and rebuilds each item
/// from a clone of the ItemDrop that ObjectDB finds for the saved prefab hash. It skips items with
/// no hash or with an unresolved prefab.
/// </summary>
public class Inventory
{
    public const int c_version = 110;
    public string m_name;
    public Sprite m_bkg;
    public List<ItemData> m_inventory = new List<ItemData>();
    public int m_width, m_height;
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public List<ItemData> GetAllItems() => m_inventory;
    public List<ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);
    public bool ContainsItem(ItemData item) => m_inventory.Contains(item);
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public float GetTotalWeight() => m_totalWeight;
    public ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    /// <summary>Counts the stack of items with this shared name (and quality, unless -1); world-level based counts only items of the current world level or above.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemData item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    private static bool Matches(ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    /// <summary>The first free cell, searched from the top row or from the bottom row; x &lt; 0 when the grid is full.</summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Equipable items fill the grid from the top row (the hotbar), others from the bottom.</summary>
    public bool TopFirst(ItemData item) => item.IsEquipable();

    private int StackSpace(ItemData item)
    {
        int space = 0;
        foreach (ItemData other in m_inventory)
            if (CanStack(other, item)) space += other.m_shared.m_maxStackSize - other.m_stack;
        return space;
    }

    private static bool CanStack(ItemData slot, ItemData item) =>
        slot != item && slot.m_shared.m_name == item.m_shared.m_name && slot.m_quality == item.m_quality &&
        slot.m_worldLevel == item.m_worldLevel && slot.m_stack < slot.m_shared.m_maxStackSize;

    public bool CanAddItem(ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        return GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize) + StackSpace(item) >= amount;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Tops up existing stacks first, then puts the rest in an empty cell.</summary>
    public bool AddItem(ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        foreach (ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!CanStack(other, item)) continue;
            int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > 0)
        {
            ItemData part = item;
            if (item.m_stack > Math.Max(1, item.m_shared.m_maxStackSize))
            {
                part = item.Clone();
                part.m_stack = item.m_shared.m_maxStackSize;
                item.m_stack -= part.m_stack;
            }
            part.m_gridPos = FindEmptySlot(TopFirst(part));
            m_inventory.Add(part);
            if (part == item) break;
        }
        Changed();
        return true;
    }

    /// <summary>Adds amount items of the prefab (as several stacks when needed); returns the last one added.</summary>
    public ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !CanAddItem(drop.m_itemData, amount)) return null;
        ItemData last = null;
        while (amount > 0)
        {
            ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            amount -= item.m_stack;
            if (!AddItem(item)) break;
            last = item;
        }
        return last;
    }

    /// <summary>Makes a new item of the named prefab; it goes to position when that cell is free, else anywhere.</summary>
    public ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool equipped, bool cheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_worldLevel = Game.m_worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_equipped = equipped;
        item.m_cheated = cheated;
        if (InGrid(position) && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            Changed();
            return item;
        }
        return AddItem(item) ? item : null;
    }

    private bool InGrid(Vector2i pos) => pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height;

    public bool RemoveItem(ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes amount items by shared name, taking from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemData> matching = m_inventory.FindAll(item => Matches(item, name, itemQuality, worldLevelBased));
        matching.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemData item in matching)
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemData item) => RemoveItem(item, 1);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void RemoveUnequipped()
    {
        m_inventory.RemoveAll(item => !item.m_equipped);
        Changed();
    }

    /// <summary>Moves every item that fits from the other inventory into this one.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemData item in fromInventory.m_inventory.ToArray())
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
    }

    /// <summary>Moves items of the other inventory onto stacks this one already has; returns how many moved.</summary>
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemData item in fromInventory.m_inventory.ToArray())
        {
            if (item.m_equipped) continue;
            int amount = Math.Min(item.m_stack, StackSpace(item));
            if (amount <= 0) continue;
            ItemData part = item.Clone();
            part.m_stack = amount;
            if (!AddItem(part)) continue;
            moved += amount;
            fromInventory.RemoveItem(item, amount);
        }
        return moved;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !AddItem(item)) return false;
        fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        return true;
    }

    /// <summary>Moves amount of the item to cell (x, y): onto a matching stack there, or into the free cell.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemData item, int amount, int x, int y)
    {
        var pos = new Vector2i(x, y);
        if (!fromInventory.ContainsItem(item) || !InGrid(pos)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        if (there != null)
        {
            if (!CanStack(there, item)) return false;
            amount = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            there.m_stack += amount;
        }
        else if (amount == item.m_stack && fromInventory == this) { item.m_gridPos = pos; amount = 0; }
        else
        {
            ItemData moved = amount == item.m_stack ? item : item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = pos;
            m_inventory.Add(moved);
            if (moved == item) { fromInventory.m_inventory.Remove(item); amount = 0; }
        }
        if (amount > 0) fromInventory.RemoveItem(item, amount);
        else fromInventory.Changed();
        if (fromInventory != this) Changed();
        return true;
    }

    /// <summary>A grave takes the whole inventory, grid size and positions included.</summary>
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        m_inventory.AddRange(original.m_inventory);
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    /// <summary>True when an item used as one of these resources was marked cheated.</summary>
    public bool ItemCheated(Piece.Requirement[] resources, int qualityLevel)
    {
        if (resources == null) return false;
        foreach (Piece.Requirement requirement in resources)
        {
            if (requirement?.m_resItem == null) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (m_inventory.Exists(item => item.m_cheated && item.m_shared.m_name == name)) return true;
        }
        return false;
    }

    public void UpdateTotalWeight()
    {
        float weight = 0f;
        foreach (ItemData item in m_inventory) weight += item.m_shared.m_weight * item.m_stack;
        m_totalWeight = weight;
    }

    /// <summary>Refreshes the weight and tells the owner (container, player) that the items changed.</summary>
    public void Changed(bool stacksChanged = true, bool equipmentChanged = false)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(c_version);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemData item in m_inventory)
        {
            pkg.Write(Mathf.RoundToInt(item.m_durability * 100f));
            pkg.Write((byte)item.m_gridPos.x);
            pkg.Write((byte)item.m_gridPos.y);
            pkg.Write((byte)item.m_worldLevel);
            int pairs = item.m_customData?.Count ?? 0;
            bool crafter = item.m_crafterID != 0L || !string.IsNullOrEmpty(item.m_crafterName);
            int flags = (item.m_pickedUp ? 1 : 0) | (item.m_equipped ? 2 : 0) | (item.m_quality != 1 ? 4 : 0) |
                (item.m_stack != 1 ? 8 : 0) | (item.m_variant != 0 ? 16 : 0) | (crafter ? 32 : 0) |
                (item.m_dropPrefab != null ? 64 : 0) | (pairs > 0 ? 128 : 0);
            pkg.Write((byte)flags);
            if ((flags & 4) != 0) pkg.Write((ushort)item.m_quality);
            if ((flags & 8) != 0) pkg.Write((ushort)item.m_stack);
            if ((flags & 16) != 0) pkg.Write(item.m_variant);
            if (crafter) { pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName ?? ""); }
            if ((flags & 64) != 0) pkg.Write(Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode());
            if (pairs > 0)
            {
                if (pairs < 128) pkg.Write((byte)pairs);
                else { pkg.Write((byte)(0x80 | (pairs >> 8))); pkg.Write((byte)(pairs & 0xFF)); }
                foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value ?? ""); }
            }
            pkg.Write((byte)(item.m_cheated ? 1 : 0));
        }
    }

    /// <summary>Reads what Save writes (versions 108-110); items of unknown prefabs are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version < 108 || version > c_version) throw new InvalidDataException("Unsupported inventory version " + version);
        m_inventory.Clear();
        for (int count = pkg.ReadUShort(); count > 0; count--)
        {
            float durability = pkg.ReadInt() * 0.01f;
            var pos = new Vector2i(pkg.ReadByte(), pkg.ReadByte());
            int worldLevel = pkg.ReadByte(), flags = pkg.ReadByte();
            int quality = (flags & 4) != 0 ? pkg.ReadUShort() : 1;
            int stack = (flags & 8) != 0 ? pkg.ReadUShort() : 1;
            int variant = (flags & 16) != 0 ? pkg.ReadInt() : 0;
            long crafterID = 0L; string crafterName = "";
            if ((flags & 32) != 0) { crafterID = pkg.ReadLong(); crafterName = pkg.ReadString(); }
            int prefabHash = (flags & 64) != 0 ? pkg.ReadInt() : 0;
            int pairs = 0;
            if ((flags & 128) != 0) { int high = pkg.ReadByte(); pairs = (high & 0x80) != 0 ? ((high & 0x7F) << 8) | pkg.ReadByte() : high; }
            var custom = new Dictionary<string, string>();
            for (int i = 0; i < pairs; i++) custom[pkg.ReadString()] = pkg.ReadString();
            int extra = version >= 109 ? pkg.ReadByte() : 0;
            bool cheated = version >= 110 && (extra & 1) != 0;
            GameObject prefab = prefabHash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_durability = durability; item.m_gridPos = pos; item.m_worldLevel = worldLevel;
            item.m_pickedUp = (flags & 1) != 0; item.m_equipped = (flags & 2) != 0;
            item.m_quality = quality; item.m_stack = stack; item.m_variant = variant;
            item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_customData = custom; item.m_cheated = cheated;
            m_inventory.Add(item);
        }
        Changed();
    }
}
