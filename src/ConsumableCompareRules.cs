/*
 * Picks which equipped or active item a hovered consumable is compared against, and builds the
 * stat rows for food and meads. Ammo, food and meads each have their own counterpart rule.
 * MeadKind reduces a mead's flags to one kind string. MeadCounterpart matches that string against
 * cell kinds and active-effect kinds, and MeadStats reads the same string to drop the amount row
 * for resistances. Heading turns the source tag that MeadCounterpart returns into a caption.
 * Minutes turns all shown times into minutes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CyriBex.Equipment
{
    public struct EatenFood
    {
        public string Name;
        public float TimeLeft;
        public bool CanEatAgain;
    }

    /// <summary>
    /// The comparison rules read by the consumable inspector.
    /// </summary>
    public static class ConsumableCompareRules
    {
        public const int FoodSlots = 3;
        public const string Cells = "cell";
        public const string Active = "active";

        /// <summary>
        /// A match needs a non-empty type shared by a different item, so two untyped items are
        /// never paired.
        /// </summary>
        public static bool AmmoCounterpart(string hoveredType, string selectedType, bool sameItem)
        {
            return !sameItem && !string.IsNullOrEmpty(hoveredType) && hoveredType == selectedType;
        }

        /// <summary>The same food when it can be eaten again, none while a slot is free, else the
        /// edible one closest to running out.</summary>
        public static int FoodCounterpart(IList<EatenFood> eaten, string hovered)
        {
            // -1 means there is nothing to compare against.
            if (eaten == null || string.IsNullOrEmpty(hovered)) return -1;
            for (int i = 0; i < eaten.Count; i++)
                if (eaten[i].Name == hovered) return eaten[i].CanEatAgain ? i : -1;
            // Fewer entries than FoodSlots means a slot is free, so eating displaces nothing.
            if (eaten.Count < FoodSlots) return -1;

            // Example: TimeLeft 300, 120 and 500, all edible, picks index 1. The strict less-than
            // keeps the earlier index on a tie. With no edible entry the result stays -1.
            int pick = -1;
            for (int i = 0; i < eaten.Count; i++)
                if (eaten[i].CanEatAgain && (pick < 0 || eaten[i].TimeLeft < eaten[pick].TimeLeft)) pick = i;
            return pick;
        }

        public static string MeadKind(bool health, bool stamina, bool eitr, string resistance, string effect)
        {
            // Resistances first, then the restoring kinds, then any other effect.
            if (!string.IsNullOrEmpty(resistance)) return "resist:" + resistance;
            if (health)  return "health";
            if (stamina) return "stamina";
            if (eitr)    return "eitr";
            if (!string.IsNullOrEmpty(effect)) return "effect:" + effect;
            // Null when none of the flags or names is set, which MeadCounterpart treats as no
            // counterpart.
            return null;
        }

        /// <summary>
        /// The key is Cells or Active and the value is the index in that list; (null, -1) means
        /// none. A non-null cellNames is indexed alongside cellKinds, so it must be at least as
        /// long.
        /// </summary>
        public static KeyValuePair<string, int> MeadCounterpart(
            string kind, string name,
            IList<string> cellKinds, IList<string> cellNames, IList<string> activeKinds)
        {
            KeyValuePair<string, int> found = new KeyValuePair<string, int>(null, -1);
            if (string.IsNullOrEmpty(kind)) return found;
            // Cells before active effects, and a cell only when it holds a different item.
            if (cellKinds != null)
                for (int i = 0; i < cellKinds.Count; i++)
                    if (cellKinds[i] == kind && (cellNames == null || cellNames[i] != name))
                        return new KeyValuePair<string, int>(Cells, i);
            // Reached only when no cell matched.
            if (activeKinds != null)
                for (int i = 0; i < activeKinds.Count; i++)
                    if (activeKinds[i] == kind) return new KeyValuePair<string, int>(Active, i);
            return found;
        }

        /// <summary>
        /// labels needs at least five entries, read in this fixed order. Only the duration is
        /// converted to minutes.
        /// </summary>
        public static List<TipStat> FoodStats(string[] labels, float health, float stamina, float eitr, float seconds, float regen)
        {
            return new List<TipStat>
            {
                new TipStat("food.health",   labels[0], health,   true),
                new TipStat("food.stamina",  labels[1], stamina,  true),
                new TipStat("food.eitr",     labels[2], eitr,     true),
                new TipStat("food.duration", labels[3], Minutes(seconds), true),
                new TipStat("food.regen",    labels[4], regen,    true),
            };
        }

        public static List<TipStat> MeadStats(
            string kind, string amountLabel, float amount,
            string durationLabel, float seconds,
            string cooldownLabel, float cooldown)
        {
            List<TipStat> stats = new List<TipStat>();
            // A resistance kind, or a missing kind, drops the amount row.
            if (amount > 0f && !string.IsNullOrEmpty(kind) && !kind.StartsWith("resist:", StringComparison.Ordinal))
                stats.Add(new TipStat("mead.amount", amountLabel, amount, true));
            if (seconds > 0f)
                stats.Add(new TipStat("mead.duration", durationLabel, Minutes(seconds), true));
            if (cooldown > 0f)
                stats.Add(new TipStat("mead.cooldown", cooldownLabel, Minutes(cooldown), false));
            return stats;
        }

        public static float Minutes(float seconds)
        {
            // Rounded to one decimal, for example 95 seconds gives 1.583, shown as 1.6.
            return (float)Math.Round(seconds / 60f, 1);
        }

        public static string Heading(string source, string cells, string active, string eaten)
        {
            // Any other source, null included, gets the eaten heading.
            return source == Cells ? cells : source == Active ? active : eaten;
        }
    }
}
