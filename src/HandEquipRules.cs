/*
 * Decides which hand a weapon or torch goes to. Item types are compared as enum-name strings, and
 * DualWieldRules decides weapon eligibility. A chosen hand is saved in the item's custom data
 * under HandKey, the legacy off-hand key still reads as Off, and Choose can restore the saved
 * hand.
 */
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Equipment;

/// <summary>Native (also None) leaves the item to the game's own hand choice.</summary>
public enum EquipHand { Native, None = Native, Main, Off }

public static class HandEquipRules
{
    public const string HandKey = "mw.equipment.hand";
    public const string LegacyOffHandKey = "mw.equipment.offhand";

    public static EquipHand SavedHand(ItemDrop.ItemData? item)
    {
        if (item == null) return EquipHand.Native;
        // "main" and "off" map to their hands and any other saved value maps to Native; without
        // HandKey, the legacy key alone means Off.
        if (item.m_customData.TryGetValue(HandKey, out string? saved))
            return saved == "main" ? EquipHand.Main : saved == "off" ? EquipHand.Off : EquipHand.Native;
        return item.m_customData.ContainsKey(LegacyOffHandKey) ? EquipHand.Off : EquipHand.Native;
    }

    private static string? Type(ItemDrop.ItemData? item) => item?.m_shared.m_itemType.ToString();

    private static bool Weapon(ItemDrop.ItemData? item) =>
        item != null && DualWieldRules.Eligible(Type(item), item.m_shared.m_skillType.ToString());

    public static bool OffhandKind(ItemDrop.ItemData? item) => Weapon(item) || Type(item) == "Torch";

    /// <summary>
    /// A shield matches only the OFF HAND slot and a bow or tool only MAIN HAND, while off-hand
    /// kinds match both slots.
    /// </summary>
    public static bool PanelEquip(string? slot, ItemDrop.ItemData? item) =>
        slot == "MAIN HAND" && (OffhandKind(item) || Type(item) == "Tool" || Type(item) == "Bow" ||
            Type(item) == "TwoHandedWeapon" || Type(item) == "TwoHandedWeaponLeft") ||
        slot == "OFF HAND" && (OffhandKind(item) || Type(item) == "Shield");

    public static bool OffhandFits(ItemDrop.ItemData? main, ItemDrop.ItemData? item, bool enabled,
        bool dualAnimation) =>
        Type(item) == "Shield" ||
        Type(item) == "Torch" && (main == null || Type(main) == "OneHandedWeapon") ||
        enabled && Weapon(item) && (main == null || Compatible(main, item, dualAnimation));

    public static bool Fits(HandRole role, ItemDrop.ItemData? main, ItemDrop.ItemData? item, HandFitUse use,
        bool nativeFits, bool enabled, bool dualAnimation) =>
        role != HandRole.Off ? nativeFits :
        use == HandFitUse.Selection ? OffhandFits(main, item, enabled, dualAnimation) :
        nativeFits || enabled && Type(item) == "OneHandedWeapon" && Compatible(main, item, dualAnimation);

    /// <summary>
    /// An item never pairs with itself. For example, a one-handed main weapon with a torch in the
    /// off hand is compatible even when dualAnimation is false.
    /// </summary>
    public static bool Compatible(ItemDrop.ItemData? main, ItemDrop.ItemData? off, bool dualAnimation) =>
        main != null && off != null && !ReferenceEquals(main, off) &&
        (dualAnimation && Weapon(main) && Weapon(off) ||
         Type(main) == "OneHandedWeapon" && Type(off) == "Torch" ||
         Type(main) == "Torch" && Weapon(off));

    public static EquipHand Choose(bool enabled, bool dualAnimation, ItemDrop.ItemData? main,
        ItemDrop.ItemData? off, ItemDrop.ItemData? item, EquipHand requested = EquipHand.Native,
        bool restoring = false)
    {
        if (!enabled || item == null || !Weapon(item) && Type(item) != "Torch") return EquipHand.Native;
        EquipHand hand = restoring ? SavedHand(item) : requested;
        // Off is granted against an empty main hand. Main needs the current off item to pair with
        // it, so asking for Main with an empty off hand returns Native.
        if (hand == EquipHand.Off && (main == null || Compatible(main, item, dualAnimation))) return EquipHand.Off;
        return hand == EquipHand.Main && Compatible(item, off, dualAnimation) ? EquipHand.Main : EquipHand.Native;
    }

    public static void Remember(ItemDrop.ItemData? main, ItemDrop.ItemData? off)
    {
        Mark(main, "main");
        Mark(off, "off");
    }

    /// <summary>
    /// Writing the new key also drops the legacy one, so SavedHand reads a single source.
    /// </summary>
    private static void Mark(ItemDrop.ItemData? item, string hand)
    {
        if (item == null) return;
        item.m_customData[HandKey] = hand;
        item.m_customData.Remove(LegacyOffHandKey);
    }

    /// <summary>
    /// With preserve set, the saved hand is kept for a later restoring Choose.
    /// </summary>
    public static void Forget(ItemDrop.ItemData? item, bool preserve)
    {
        if (item == null || preserve) return;
        item.m_customData.Remove(HandKey);
        item.m_customData.Remove(LegacyOffHandKey);
    }
}
