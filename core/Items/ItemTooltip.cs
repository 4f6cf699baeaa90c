using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>The model of an item's tooltip, filled by Core and extended by the ItemTips.Building handlers.</summary>
    public sealed class ItemTooltip
    {
        public string Name = "", Context = "", Rarity;
        public Color RarityColor = Color.white;
        public float UnitWeight;
        public List<TooltipStat> Stats { get; } = new List<TooltipStat>();
        public List<(string, string)> Bonuses { get; } = new List<(string, string)>();
        public List<(string name, string compact, string hex)> Enchantments { get; } = new List<(string name, string compact, string hex)>();
        public List<string> Gems { get; } = new List<string>();
        public int EmptySockets;
        internal string TypeLine = "", Description = "";
        internal Color? NameColor;
        internal int Quality;
        /// <summary>Lines of the game's own text that no stat row shows (set bonuses, effects).</summary>
        internal readonly List<string> Extras = new List<string>();
    }

    /// <summary>One stat row: the game's token as Key, the shown value and, in a comparison view, the delta.</summary>
    public sealed class TooltipStat
    {
        public string Key, Label, Unit;
        public float Comparison;
        public bool HigherIsBetter;
        internal float Base, Value;

        internal TooltipStat(string key, string label, float value, string unit, bool higherIsBetter)
        {
            Key = key; Label = label; Base = Value = value; Unit = unit ?? ""; HigherIsBetter = higherIsBetter;
        }

        /// <summary>Shows the base value times the multiplier; calling it again replaces the earlier scale.</summary>
        public void ScaleUpgrade(float multiplier) => Value = Base * multiplier;

        internal string Text => Value.ToString("0.#", CultureInfo.CurrentCulture) + Unit;

        internal TooltipStat Against(float other) =>
            new TooltipStat(Key, Label, Value, Unit, HigherIsBetter) { Base = Base, Comparison = Value - other };
    }

    /// <summary>Where Core asks for the comparison shown beside an item's tooltip.</summary>
    public static class ItemComparisons
    {
        /// <summary>The item and the tooltip's quality; null means no comparison.</summary>
        public static Func<ItemDrop.ItemData, int, ItemComparison> Provider { get; set; }
    }

    public sealed class ItemComparison
    {
        public string Heading, Name;
        public List<ComparisonLine> Lines { get; } = new List<ComparisonLine>();
    }

    public sealed class ComparisonLine
    {
        public string Label, Text;
        public bool Better;
    }
}
