using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    /// <summary>The backpack table: storage rows and carry weight of each pack.</summary>
    public static class PackRules
    {
        public sealed class Pack
        {
            internal Pack(string prefab, string title, int rows, float carry) { Prefab = prefab; Title = title; Rows = rows; Carry = carry; }

            public string Prefab { get; }
            public string Title { get; }
            public int Rows { get; }
            public float Carry { get; }
        }

        private static readonly Pack[] _all =
        {
            new Pack("MW_BackpackHide", "Hide Backpack", 1, 50f),
            new Pack("MW_BackpackTroll", "Troll Hide Backpack", 2, 100f),
            new Pack("MW_BackpackLox", "Lox Pelt Backpack", 3, 150f),
        };

        public static IEnumerable<Pack> All => _all;

        public static bool TryGet(string prefab, out Pack pack)
        {
            pack = _all.FirstOrDefault(row => row.Prefab == prefab);
            return pack != null;
        }

        public static bool Is(string prefab) { return TryGet(prefab, out _); }

        public static string Description(Pack pack)
        {
            return Lang.T("core.pack.description", "A pack worn on the back: {0} more storage rows and {1} more carry weight.",
                pack.Rows, pack.Carry);
        }
    }

    /// <summary>Whether packs are offered; another plug-in may withdraw them.</summary>
    public static class PackAvailability
    {
        private static bool _enabled = true;

        public static event Action Changed;

        public static bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Changed?.Invoke();
            }
        }
    }

    public static class PackToggleRules
    {
        /// <summary>A pack recipe is on only while packs are allowed and recipes are on.</summary>
        public static bool Recipe(bool packAllowed, bool recipesOn) { return packAllowed && recipesOn; }
    }

    public static class PackWorn
    {
        /// <summary>The prefab name of the pack in the player's utility slot, or null.</summary>
        public static string Current(Player player)
        {
            var item = player != null ? player.m_utilityItem : null;
            string name = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return PackRules.Is(name) ? name : null;
        }
    }
}
