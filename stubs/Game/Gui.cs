// Stand-in for the game's interface: the HUD, on-screen messages, the inventory window (crafting included),
// inventory grids and their slots, the hotbar and tooltips.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool s_userHidden, s_inRadial;
    public GameObject m_rootObject;
    [NonSerialized] public int m_eitrFlashCount;

    public void Awake()
    {
        instance = this;
        if (m_rootObject != null) return;
        m_rootObject = new GameObject("HudRoot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        new GameObject("HotKeyBar", typeof(RectTransform), typeof(HotkeyBar)).transform.SetParent(m_rootObject.transform, false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The root is shown unless the user hid the HUD.</summary>
    public void Update() => m_rootObject.SetActive(!s_userHidden);

    public bool IsVisible() => m_rootObject != null && m_rootObject.activeSelf;
    public static bool IsUserHidden() => s_userHidden;
    public static bool InRadial() => s_inRadial;
    /// <summary>
    /// Only counts the calls here, where the game's Hud makes the eitr bar flash.
    /// </summary>
    public void EitrBarEmptyFlash() => m_eitrFlashCount++;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, localized, oldest first.</summary>
    [NonSerialized] public List<string> m_messages = new List<string>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Only appends the localized text, ignoring type, amount and icon, whereas the game's
    /// MessageHud shows the message on screen, in the centre or top-left.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_messages.Add(Localization.instance.Localize(text));
}

/// <summary>The inventory window: the player's grid, an open container's grid, and crafting of the chosen recipe.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    [NonSerialized] public Recipe m_craftRecipe;
    [NonSerialized] public ItemData m_craftUpgradeItem;
    [NonSerialized] public int m_craftVariant;
    [NonSerialized] public Container m_currentContainer;
    private bool m_visible;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void Show(Container container) { m_currentContainer = container; m_visible = true; }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        if (m_playerGrid != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        if (m_containerGrid != null && m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, null);
    }

    /// <summary>Crafts m_craftRecipe (or upgrades m_craftUpgradeItem by one quality) when it is enabled, the player is at its
    /// station of its level or above, and has the resources.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null || !recipe.m_enabled) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (recipe.m_craftingStation != null && (station == null || station.m_name != recipe.m_craftingStation.m_name
            || station.GetLevel() < recipe.m_minStationLevel)) return;
        Inventory inventory = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement?.m_resItem != null && inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(quality)) return;
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement?.m_resItem != null) inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality));
        long crafterID = player.GetPlayerID();
        string crafterName = player.GetPlayerName();
        var position = new Vector2i(-1, -1);
        if (m_craftUpgradeItem != null)
        {
            crafterID = m_craftUpgradeItem.m_crafterID;
            crafterName = m_craftUpgradeItem.m_crafterName;
            position = m_craftUpgradeItem.m_gridPos;
            inventory.RemoveItem(m_craftUpgradeItem);
        }
        inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, quality, m_craftVariant, crafterID, crafterName, position, false, false, false);
    }
}

/// <summary>One element per grid cell, row by row, showing the item's icon and whether it is equipped.</summary>
public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public List<InventoryElement> m_elements = new List<InventoryElement>();

    public void UpdateInventory(Inventory inventory, Player player, ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>
    /// Each element shows only an icon and an equipped mark, whereas the game's grid elements also
    /// show stack amount, durability and quality.
    /// </summary>
    public void UpdateGui(Player player, ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), count = width * m_inventory.GetHeight();
        while (m_elements.Count > count)
        {
            Destroy(m_elements[m_elements.Count - 1].gameObject);
            m_elements.RemoveAt(m_elements.Count - 1);
        }
        while (m_elements.Count < count)
        {
            GameObject go = m_elementPrefab != null ? Instantiate(m_elementPrefab, transform) : new GameObject("Element", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            InventoryElement element = go.GetComponent<InventoryElement>() ?? go.AddComponent<InventoryElement>();
            m_elements.Add(element);
        }
        for (int i = 0; i < count; i++)
        {
            InventoryElement element = m_elements[i];
            element.m_pos = new Vector2i(i % width, i / width);
            ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_used = item != null;
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[Mathf.Clamp(item.m_variant, 0, item.m_shared.m_icons.Length - 1)] : null;
            element.m_equiped.enabled = item != null && item.m_equipped;
        }
    }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped;
    [NonSerialized] public Vector2i m_pos;
    [NonSerialized] public bool m_used;

    public void Awake()
    {
        if (m_icon == null) m_icon = Child("Icon");
        if (m_equiped == null) m_equiped = Child("Equiped");
    }

    private Image Child(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go.AddComponent<Image>();
    }
}

/// <summary>The hotbar: one element per column of the inventory's top row.</summary>
public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    [NonSerialized] public List<ElementData> m_elements = new List<ElementData>();

    public void Update() { if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer); }

    public void UpdateIcons(Player player)
    {
        if (player == null) return;
        Inventory inventory = player.GetInventory();
        while (m_elements.Count < inventory.GetWidth())
        {
            GameObject go = m_elementPrefab != null ? Instantiate(m_elementPrefab, transform) : new GameObject("HotkeyElement", typeof(RectTransform), typeof(Button));
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(m_elements.Count * m_elementSpace, 0f, 0f);
            m_elements.Add(new ElementData { m_go = go });
        }
        for (int i = 0; i < m_elements.Count; i++) m_elements[i].m_used = inventory.GetItemAt(i, 0) != null;
    }
}

/// <summary>A hover tooltip: the shared tooltip object shows the topic and text of the element last hovered.</summary>
public class UITooltip : MonoBehaviour
{
    public static GameObject m_tooltip;
    public static UITooltip m_current;
    public GameObject m_tooltipPrefab;
    [NonSerialized] public string m_topic = "", m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    /// <summary>
    /// Creates the tooltip object but writes neither topic nor text into it, while the game's
    /// UITooltip fills the tooltip's text fields and places it beside the hovered element.
    /// </summary>
    public void OnHoverStart(GameObject go)
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = m_tooltipPrefab != null ? Instantiate(m_tooltipPrefab) : new GameObject("Tooltip", typeof(RectTransform));
        if (m_tooltip.transform.childCount == 0) new GameObject("Bkg", typeof(RectTransform)).transform.SetParent(m_tooltip.transform, false);
        m_current = this;
    }

    public void OnHoverEnd(GameObject go)
    {
        if (m_current != this) return;
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}
