/*
 * Stateless helpers that turn item data into tooltip text and layout choices. Stat lists for the
 * hovered and the worn item go through Compare into TipDelta lines, which WornRows turns into the
 * worn column. Number is the shared formatter behind Signed, Durability and the stamina rewrite.
 * Extras filters the game's own tooltip lines down to those the panel doesn't draw, and
 * WithSetState slots the set count under the set effect line. TipState is a comparable snapshot of
 * the inputs a tooltip depends on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Equipment;

/// <summary>
/// Key pairs stats across the hovered and worn lists; Label is what gets shown.
/// </summary>
public struct TipStat
{
    public string Key;
    public string Label;
    public float Value;
    public bool HigherIsBetter;

    public TipStat(string key, string label, float value, bool higherIsBetter)
    {
        Key = key;
        Label = label;
        Value = value;
        HigherIsBetter = higherIsBetter;
    }
}

/// <summary>
/// Better is true when the change goes in the stat's favoured direction; Baseline is the worn
/// value, formatted.
/// </summary>
public struct TipDelta
{
    public string Label;
    public float Delta;
    public bool Better;
    public string Text;
    public string Baseline;
}

/// <summary>
/// Equality covers all eight fields; the hash leaves out Equipped and RarityOn, which can only add
/// collisions, never break equality.
/// </summary>
public struct TipState : IEquatable<TipState>
{
    public bool Equipped;
    public int WornId;
    public int Quality;
    public int Durability;
    public bool RarityOn;
    public int Settings;
    public int EquipmentGeneration;
    public int Stack;

    public bool Equals(TipState o)
    {
        return Equipped == o.Equipped && WornId == o.WornId && Quality == o.Quality && Durability == o.Durability &&
            RarityOn == o.RarityOn && Settings == o.Settings && EquipmentGeneration == o.EquipmentGeneration && Stack == o.Stack;
    }

    public override bool Equals(object obj) { return obj is TipState && Equals((TipState)obj); }

    public override int GetHashCode()
    {
        unchecked
        {
            // Overflow wraps instead of throwing.
            return ((((WornId * 31 + Quality) * 31 + Durability) * 31 + Settings) * 31 + EquipmentGeneration) * 31 + Stack;
        }
    }

    public override string ToString()
    {
        return (Equipped ? "E" : "-") + WornId + ":" + Quality + ":" + Durability + ":" + (RarityOn ? "R" : "-") + Settings;
    }
}

public static class TooltipRules
{
    public const string Minus = "−";           // U+2212
    public const float Width = 352f;
    public const float CompareWidth = 300f;
    private const string SetEffect = "$item_seteffect";

    /// <summary>
    /// True only for our own tooltip while the shown one isn't active.
    /// </summary>
    public static bool Retain(bool shownActive, bool ours) { return ours && !shownActive; }

    public static string WornHeading(string slot)
    {
        // Weapon and shield slots read as held in hand; every other slot reads as worn.
        return slot == "weapon" || slot == "shield" ? Lang.T("equipment.in_hand", "In hand") : Lang.T("equipment.worn", "Worn");
    }
    public static string CompareHeading(string slot, bool equipped) { return equipped ? WornHeading(slot) : Lang.T("equipment.in_bag", "In bag"); }
    /// <summary>
    /// With the default texts, a OneHandedWeapon using Swords at quality 3 gives "Sword ·
    /// One-handed · Quality 3"; types without a handedness skip that part.
    /// </summary>
    public static string TypeLine(string itemType, string skillType, int quality, HarvestToolKind harvestTool = HarvestToolKind.None)
    {
        var line = KindName(itemType, skillType, harvestTool);
        var handed = Handed(itemType);
        if (handed != null) line += " · " + handed;
        return line + " · " + Lang.T("equipment.quality", "Quality {0}", quality.ToString(CultureInfo.InvariantCulture));
    }
    public static string Weight(float weight) { return weight.ToString("0.0", CultureInfo.InvariantCulture) + " kg"; }
    public static string KindName(string itemType, string skillType, HarvestToolKind harvestTool = HarvestToolKind.None)
    {
        // A harvest-tool label wins when there is one. Non-weapon slots use TypeName, and weapons
        // are named by skill. Magic skills give Wand for one-handed items and Staff otherwise.
        return GearEligibilityRules.HarvestToolLabel(harvestTool) ?? (SlotOf(itemType) != "weapon" ? TypeName(itemType) : skillType switch
        {
            "Swords" => Lang.T("equipment.sword", "Sword"),
            "Knives" => Lang.T("equipment.knife", "Knife"),
            "Clubs" => Lang.T("equipment.club", "Club"),
            "Polearms" => Lang.T("equipment.polearm", "Polearm"),
            "Spears" => Lang.T("equipment.spear", "Spear"),
            "Axes" => Lang.T("equipment.axe", "Axe"),
            "Bows" => Lang.T("equipment.bow", "Bow"),
            "Crossbows" => Lang.T("equipment.crossbow", "Crossbow"),
            "Pickaxes" => Lang.T("equipment.pickaxe", "Pickaxe"),
            "Unarmed" => Lang.T("equipment.fist_weapon", "Fist weapon"),
            "ElementalMagic" or "BloodMagic" => itemType == "OneHandedWeapon" ? Lang.T("equipment.wand", "Wand") : Lang.T("equipment.staff", "Staff"),
            _ => itemType == "Bow" ? Lang.T("equipment.bow", "Bow") : Lang.T("equipment.weapon", "Weapon"),
        });
    }
    /// <summary>
    /// Fixed strings, not passed through Lang.T; null means TypeLine leaves out the handedness
    /// part.
    /// </summary>
    public static string Handed(string itemType)
    {
        switch (itemType)
        {
            case "OneHandedWeapon":
                return "One-handed";
            case "TwoHandedWeapon":
            case "TwoHandedWeaponLeft":
            case "Tool":
            case "Bow":
                return "Two-handed";
            case "Shield":
            case "Torch":
                return "One-handed";
        }
        return null;
    }
    public readonly struct TipPlacement
    {
        public readonly float Left;
        public readonly float Top;
        public readonly float CardGap;
        public readonly bool CardRight;

        public TipPlacement(float left, float top, bool cardRight, float cardGap)
        {
            Left = left;
            Top = top;
            CardRight = cardRight;
            CardGap = cardGap;
        }
    }

    /// <summary>
    /// Forwards to UI.ItemTipPosition.Place and copies its result into this struct.
    /// </summary>
    public static TipPlacement Place(float slotLeft, float slotBottom, float slotRight, float slotTop, float tipWidth, float tipHeight,
                                     float cardWidth, float cardHeight, float gap, float screenWidth, float screenHeight)
    {
        var place = UI.ItemTipPosition.Place(slotLeft, slotBottom, slotRight, slotTop, tipWidth, tipHeight,
            cardWidth, cardHeight, gap, screenWidth, screenHeight);
        return new TipPlacement(place.Left, place.Top, place.CardRight, place.CardGap);
    }
    /// <summary>
    /// All two-handed variants and bows share the weapon slot. Torch, Tool and AmmoNonEquipable map
    /// to null, so IsGear is false for them.
    /// </summary>
    public static string SlotOf(string itemType)
    {
        switch (itemType)
        {
            case "OneHandedWeapon":
            case "TwoHandedWeapon":
            case "TwoHandedWeaponLeft":
            case "Bow":
                return "weapon";
            case "Shield": return "shield";
            case "Helmet": return "helmet";
            case "Chest": return "chest";
            case "Legs": return "legs";
            case "Shoulder": return "shoulder";
            case "Utility": return "utility";
            case "Trinket": return "trinket";
            case "Ammo": return "ammo";
            default: return null;
        }
    }

    public static bool IsGear(string itemType) { return SlotOf(itemType) != null; }
    public static bool HasAttack(string itemType)
    {
        // Torch counts as attacking even though SlotOf gives it no slot.
        return itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" || itemType == "TwoHandedWeaponLeft" || itemType == "Bow" || itemType == "Torch";
    }

    public static bool ShowsDamage(string itemType) { return HasAttack(itemType) || itemType == "Ammo" || itemType == "AmmoNonEquipable"; }
    public static bool ShowsBlock(string itemType) { return HasAttack(itemType) || itemType == "Shield"; }
    public static string TypeName(string itemType)
    {
        switch (itemType)
        {
            case "OneHandedWeapon": return Lang.T("equipment.one_handed_weapon", "One-handed weapon");
            case "TwoHandedWeapon":
            case "TwoHandedWeaponLeft": return Lang.T("equipment.two_handed_weapon", "Two-handed weapon");
            case "Bow": return Lang.T("equipment.bow", "Bow");
            case "Shield": return Lang.T("equipment.shield", "Shield");
            case "Helmet": return Lang.T("equipment.helmet", "Helmet");
            case "Chest": return Lang.T("equipment.chest_armor", "Chest armor");
            case "Legs": return Lang.T("equipment.leg_armor", "Leg armor");
            case "Shoulder": return Lang.T("equipment.cape", "Cape");
            case "Utility": return Lang.T("equipment.utility", "Utility");
            case "Trinket": return Lang.T("equipment.trinket", "Trinket");
            case "Ammo":
            case "AmmoNonEquipable": return Lang.T("equipment.ammo", "Ammo");
            default: return itemType ?? ""; // no invented wording for a type that has none
        }
    }

    /// <summary>
    /// Compare only when something is worn in the slot and the hovered item isn't that item.
    /// </summary>
    public static bool ShouldCompare(bool hoveredIsEquipped, bool hasEquippedInSlot) { return hasEquippedInSlot && !hoveredIsEquipped; }

    // Values within 0.05 of a whole number print as an integer, all others with one decimal
    public static string Number(float value)
    {
        // E.g. 2.96 gives "3", 2.94 gives "2.9" and −0.02 gives "0".
        var rounded = (float)Math.Round(value);
        return Math.Abs(value - rounded) < 0.05f ? ((int)rounded).ToString(CultureInfo.InvariantCulture) : value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    // The stamina an attack costs after the modifier; an invalid or negligible modifier leaves the cost as it is.
    public static float PaidAttackStamina(float cost, float modifier)
    {
        // E.g. cost 10 with modifier −0.2 gives 10 × 0.8 = 8.
        if (float.IsNaN(modifier) || float.IsInfinity(modifier) || Math.Abs(modifier) <= 0.0001f) return cost;
        return cost * (1f + modifier);
    }

    // Replaces the number in the game's stamina-use line with the paid cost. Anything not matched exactly is left alone.
    public static string WithPaidAttackStamina(string tooltip, float cost, float modifier)
    {
        // The tooltip is returned as is when there is none, the cost isn't positive, or the
        // modifier doesn't change the cost.
        if (tooltip == null || cost <= 0f || Math.Abs(PaidAttackStamina(cost, modifier) - cost) <= 0.0001f) return tooltip;
        var key = tooltip.IndexOf("\n$item_staminause: <color=orange>", StringComparison.Ordinal);
        if (key < 0) return tooltip;
        // Only the text between the marker and the next </color> is replaced, e.g. "10" becomes
        // "8" for modifier −0.2; without a closing tag nothing changes.
        var start = key + "\n$item_staminause: <color=orange>".Length;
        var end = tooltip.IndexOf("</color>", start, StringComparison.Ordinal);
        return end < 0 ? tooltip : tooltip.Substring(0, start) + Number(PaidAttackStamina(cost, modifier)) + tooltip.Substring(end);
    }

    // A signed delta, empty when it rounds to zero
    public static string Signed(float delta)
    {
        // E.g. 1.26 gives "+1.3", −2 gives "−2", and −0.03 formats as "0" and so gives "".
        var text = Number(Math.Abs(delta));
        return text == "0" ? "" : (delta > 0f ? "+" : Minus) + text;
    }

    // Lines only where something differs
    public static List<TipDelta> Compare(IList<TipStat> hovered, IList<TipStat> equipped)
    {
        // Hovered stats come first, with a stat missing from the worn list counted as 0. Worn-only
        // keys follow, with the hovered side as 0. E.g. hovered armour 10 against worn 14 gives
        // −4. A key repeated in the hovered list makes one line per copy, each checked against the
        // first worn match.
        var result = new List<TipDelta>();
        var from = new HashSet<string>();
        foreach (var stat in hovered)
        {
            from.Add(stat.Key);
            float other = Find(equipped, stat.Key);
            Add(result, stat.Label, stat.Value - other, stat.HigherIsBetter, other);
        }
        foreach (var stat in equipped)
        {
            if (!from.Contains(stat.Key)) Add(result, stat.Label, Find(hovered, stat.Key) - stat.Value, stat.HigherIsBetter, stat.Value);
        }
        return result;
    }

    // One row per comparison line with the worn value. Without any deltas, the worn item's non-zero stats.
    public static List<string[]> WornRows(IList<TipDelta> deltas, IList<TipStat> worn)
    {
        // With deltas, the rows follow them one to one, so both columns line up.
        var rows = new List<string[]>();
        if (deltas.Count > 0)
        {
            foreach (var delta in deltas) rows.Add(new[] { delta.Label, delta.Baseline });
            return rows;
        }
        foreach (var stat in worn)
        {
            var value = Number(stat.Value);
            if (value != "0") rows.Add(new[] { stat.Label, value });
        }
        return rows;
    }

    private static void Add(List<TipDelta> result, string label, float delta, bool higherIsBetter, float worn)
    {
        // Deltas that round to zero add no line.
        var text = Signed(delta);
        if (text.Length == 0) return;
        // E.g. for a stat where lower is better, a delta of −1 gives Better true.
        result.Add(new TipDelta { Label = label, Delta = delta, Better = higherIsBetter == delta > 0f, Text = text, Baseline = Number(worn) });
    }

    /// <summary>
    /// The first entry with the key wins; a missing key counts as 0.
    /// </summary>
    private static float Find(IList<TipStat> stats, string key)
    {
        foreach (var stat in stats)
        {
            if (stat.Key == key) return stat.Value;
        }
        return 0f;
    }

    public static float Fraction(float value, float max)
    {
        // E.g. 30 of 40 gives 0.75. The result is clamped to 0–1, and a max of zero or less gives
        // 0 rather than dividing.
        return max <= 0f ? 0f : Math.Min(Math.Max(value / max, 0f), 1f);
    }

    public static string Durability(float value, float max)
    {
        // Both sides are rounded to whole numbers, so Number prints them without decimals.
        return Number((float)Math.Round(RarityRules.ClampDurability(value, max))) + " / " + Number((float)Math.Round(max));
    }

    /// <summary>
    /// Durability is stored rounded to a whole number, so changes of less than half a unit leave
    /// the key unchanged.
    /// </summary>
    public static TipState StateKey(bool equipped, int wornId, int quality, float durability, float max, bool rarityOn, int settings,
                                    int equipmentGeneration = 0, int stack = 1)
    {
        return new TipState
        {
            Equipped = equipped,
            WornId = wornId,
            Quality = quality,
            Stack = stack,
            Durability = (int)Math.Round(RarityRules.ClampDurability(durability, max)),
            RarityOn = rarityOn,
            Settings = settings,
            EquipmentGeneration = equipmentGeneration
        };
    }

    // Actions are one row of key and label pairs.
    public static string[][] Actions(bool equipable, bool equipped, string moveKey = "LMB", string useKey = "RMB",
        string consumableAction = null)
    {
        // Move always comes first; an empty use key leaves it as the only pair.
        var result = new List<string[]> { new[] { moveKey, Lang.T("equipment.move", "Move") } };
        if (string.IsNullOrEmpty(useKey)) return result.ToArray();
        // Equipable items get Equip or Unequip; anything else gets the consumable action, or no
        // second pair when that is null.
        if (equipable) result.Add(new[] { useKey, equipped ? Lang.T("equipment.unequip", "Unequip") : Lang.T("equipment.equip", "Equip") });
        else if (consumableAction != null) result.Add(new[] { useKey, consumableAction });
        return result.ToArray();
    }

    /// <summary>
    /// Prefixes of the stat lines that the panel draws itself.
    /// </summary>
    private static readonly string[] DrawnPrefixes =
    {
        "$item_crafter", "$item_weight", "$item_quality", "$item_durability",
        "$item_onehanded", "$item_twohanded", "$item_blockarmor", "$item_blockforce",
        "$item_parrybonus", "$item_knockback", "$item_backstab", "$item_staminause", "$item_armor"
    };

    // The tooltip lines beyond what the panel draws itself. Leading tier lines and the description are skipped, and
    // drawn stat lines are dropped until a blank line follows them or the set effect starts.
    public static List<string> Extras(string text, string description, Func<string, bool> isTierLine)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(text)) return result;
        var lines = text.Split('\n');
        // Leading blank lines and tier lines are skipped before the description is matched.
        var start = 0;
        while (start < lines.Length && (lines[start].Trim().Length == 0 || IsTier(lines[start].Trim(), isTierLine))) start++;
        var body = string.Join("\n", lines, start, lines.Length - start);
        // The description is removed only when the body starts with it exactly.
        if (!string.IsNullOrEmpty(description) && body.StartsWith(description, StringComparison.Ordinal)) body = body.Substring(description.Length);
        // The drawn zone starts open. The first blank line after a drawn line closes it, and so
        // does the set effect line; blank lines before any drawn line leave it open.
        var drawn = true;
        var sawDrawn = false;
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                if (sawDrawn) drawn = false;
                continue;
            }
            if (line.StartsWith(SetEffect, StringComparison.Ordinal)) drawn = false;
            // Once the zone is closed, lines with drawn prefixes are kept too. Tier lines are
            // always dropped, e.g. "$item_weight…", "", "Extra" keeps only "Extra".
            if (drawn && IsDrawn(line)) sawDrawn = true;
            else if (!IsTier(line, isTierLine)) result.Add(line);
        }
        return result;
    }

    // The set count, in the active colour once the whole set is worn
    public static string SetLine(int worn, int needed, string activeColour, string dimColour)
    {
        // A set needs more than one piece to become active. The count is clamped to 0..needed,
        // e.g. 4 worn of 3 shows "Set 3/3 · active".
        var active = needed > 1 && worn >= needed;
        var count = Math.Max(0, Math.Min(worn, needed));
        var text = active ? Lang.T("equipment.set_active", "Set {0}/{1} · active", count, needed)
            : Lang.T("equipment.set_count", "Set {0}/{1}", count, needed);
        return "<color=#" + (active ? activeColour : dimColour) + ">" + text + "</color>";
    }

    // Under the set effect line, with nothing added when there is no such line
    public static List<string> WithSetState(List<string> extras, string line)
    {
        // The same list comes back when there is nothing to insert; otherwise a copy with the line
        // placed after the first set effect line.
        if (extras == null || string.IsNullOrEmpty(line)) return extras;
        var at = extras.FindIndex(l => l.StartsWith(SetEffect, StringComparison.Ordinal));
        if (at < 0) return extras;
        var result = new List<string>(extras);
        result.Insert(at + 1, line);
        return result;
    }

    /// <summary>
    /// A null predicate means no line counts as a tier line.
    /// </summary>
    private static bool IsTier(string line, Func<string, bool> isTierLine) { return isTierLine != null && isTierLine(line); }

    private static bool IsDrawn(string line)
    {
        foreach (var prefix in DrawnPrefixes)
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        // Inventory lines count as drawn only when they also contain this coloured bracket.
        return line.StartsWith("$inventory_", StringComparison.Ordinal) && line.Contains("<color=yellow>(");
    }
}
