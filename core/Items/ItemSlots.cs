using System;
using System.Collections.Generic;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>The item slots Core draws: the kit's slots and the game's inventory grids.</summary>
    public static class ItemSlots
    {
        private static ItemDrop.ItemData[] _grid = new ItemDrop.ItemData[0];

        /// <summary>Raised when a kit slot is redrawn, with the slot component and the item it now shows.</summary>
        public static event Action<Component, ItemDrop.ItemData> Refreshed;

        /// <summary>Socket dots of an item; default means none.</summary>
        public static Func<ItemDrop.ItemData, SocketDotRow> SocketProvider { get; set; }

        /// <summary>Redraws the socket dots of the slots showing item, or of every slot when item is null.</summary>
        public static void SocketsChanged(ItemDrop.ItemData item = null)
        {
            foreach (SocketDots dots in new List<SocketDots>(SocketDots.Live))
                if (dots != null && (item == null || ReferenceEquals(dots.Item, item)))
                    dots.Draw();
        }

        internal static SocketDotRow DotsOf(ItemDrop.ItemData item)
        {
            Func<ItemDrop.ItemData, SocketDotRow> provider = SocketProvider;
            if (item == null || provider == null) return default;
            try { return provider(item); }
            catch (Exception e)
            {
                MwLog.WarnOnce("core.slots.sockets", "socket dots: " + e.Message);
                return default;
            }
        }

        /// <summary>A kit slot changed item: its dots are redrawn and the handlers are told, each on its own.</summary>
        internal static void Shown(Component slot, ItemDrop.ItemData item)
        {
            SocketDots dots = slot.GetComponent<SocketDots>();
            if (dots == null) dots = slot.gameObject.AddComponent<SocketDots>();
            dots.Show(item);
            Action<Component, ItemDrop.ItemData> handlers = Refreshed;
            if (handlers == null) return;
            foreach (Action<Component, ItemDrop.ItemData> handler in handlers.GetInvocationList())
            {
                try { handler(slot, item); }
                catch (Exception e) { MwLog.WarnOnce("core.slots." + handler.Method.Name, "item slot handler: " + e.Message); }
            }
        }

        /// <summary>
        /// After the game redraws a grid: each element's tooltip is told the item it shows and its
        /// socket dots follow. Elements are row-major, so (x, y) is element y * width + x.
        /// </summary>
        internal static void GridDrawn(InventoryGrid grid)
        {
            var elements = grid.m_elements;
            Inventory inventory = grid.m_inventory;
            if (elements == null || inventory == null) return;
            int count = elements.Count, width = inventory.GetWidth();
            if (_grid.Length < count) _grid = new ItemDrop.ItemData[count];
            Array.Clear(_grid, 0, count);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                int index = item.m_gridPos.y * width + item.m_gridPos.x;
                if (index >= 0 && index < count) _grid[index] = item;
            }
            for (int i = 0; i < count; i++)
            {
                Component element = elements[i];
                if (element == null) continue;
                UITooltip tip = element.GetComponent<UITooltip>();
                if (tip == null) tip = element.gameObject.GetComponentInChildren<UITooltip>();
                if (tip != null) ItemTips.Register(tip, _grid[i], 0, false);
                SocketDots dots = element.GetComponent<SocketDots>();
                if (dots == null && _grid[i] != null && SocketProvider != null) dots = element.gameObject.AddComponent<SocketDots>();
                if (dots != null) dots.Show(_grid[i]);
            }
        }
    }

    /// <summary>Gem hooks a gem-socket module publishes for Core's item views.</summary>
    public static class ItemGems
    {
        /// <summary>Number of gems an item holds.</summary>
        public static Func<ItemDrop.ItemData, int> Held { get; set; }
        /// <summary>Gives an item's gems back to the player; true when done.</summary>
        public static Func<Player, ItemDrop.ItemData, bool> Return { get; set; }
    }

    public static class ItemIcons
    {
        /// <summary>The icon of the item's variant, or null when its prefab has none.</summary>
        public static Sprite Get(ItemDrop.ItemData item)
        {
            Sprite[] icons = item != null && item.m_shared != null ? item.m_shared.m_icons : null;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)];
        }

        public static Sprite Default(ItemDrop drop) =>
            drop != null && drop.m_itemData != null ? Default(drop.m_itemData.m_shared) : null;

        public static Sprite Default(ItemDrop.ItemData.SharedData shared) =>
            shared != null && shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
    }

    public static class ItemOutputStats
    {
        public static string ArmorLabel => ItemTips.Localize("$item_armor");
    }

    /// <summary>Meads: consumables whose whole use is the status effect they start.</summary>
    public static class MeadCountdown
    {
        private static readonly HashSet<int> Effects = new HashSet<int>();
        private static ObjectDB _db;
        private static int _items = -1;

        public static bool IsMead(ItemDrop.ItemData.SharedData shared) =>
            shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_consumeStatusEffect != null
            && shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f;

        /// <summary>Whether the status effect with this name hash is started by a mead of the item database that the HUD counts.</summary>
        public static bool IsEffect(int nameHash)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) return false;
            // Read again when the database or its item count changes.
            if (db != _db || db.m_items.Count != _items)
            {
                _db = db;
                _items = db.m_items.Count;
                Effects.Clear();
                foreach (GameObject prefab in db.m_items)
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                    if (IsMead(shared) && !HudCarried.ExcludedFromMead(prefab.name)) Effects.Add(shared.m_consumeStatusEffect.NameHash());
                }
            }
            return Effects.Contains(nameHash);
        }
    }
}
