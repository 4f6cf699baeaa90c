using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Worn-set freshness for the cached sums: the items a sum was built from and a data stamp each
    /// (TooltipSteps.DataStamp).
    /// </summary>
    internal static class WornInputs
    {
        internal static void Keep(List<ItemDrop.ItemData> equipped, out ItemDrop.ItemData[] items, out long[] stamps)
        {
            items = equipped.ToArray();
            stamps = new long[items.Length];
            for (int i = 0; i < items.Length; i++) stamps[i] = items[i] == null ? 0 : TooltipSteps.DataStamp(items[i].m_customData);
        }

        /// <summary>False before the first Keep (nulls), once a recorded item is unequipped, or once its data changed.</summary>
        internal static bool Same(ItemDrop.ItemData[] items, long[] stamps)
        {
            if (items == null || stamps == null || items.Length != stamps.Length) return false;
            for (int i = 0; i < items.Length; i++)
                if (items[i] == null || !items[i].m_equipped || TooltipSteps.DataStamp(items[i].m_customData) != stamps[i]) return false;
            return true;
        }

        /// <summary>The grid's item fingerprint: which items, where, and their data.</summary>
        internal static long Grid(List<ItemDrop.ItemData> items)
        {
            unchecked
            {
                long print = items.Count;
                foreach (var item in items)
                {
                    if (item == null) { print *= 31; continue; }
                    print = print * 31 + RuntimeHelpers.GetHashCode(item);
                    print = print * 31 + item.m_gridPos.x * 1024 + item.m_gridPos.y;
                    print = print * 31 + TooltipSteps.DataStamp(item.m_customData);
                }
                return print;
            }
        }
    }
}
