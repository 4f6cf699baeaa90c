using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Core
{
    public enum HandRole
    {
        Main,
        Off,
    }

    public enum HandFitUse
    {
        Selection,
        Equip,
    }

    /// <summary>Decides what a hand may hold; asked by the equip panel.</summary>
    public interface IHandEquipmentProvider
    {
        bool Enabled { get; }
        bool OffhandKind(ItemDrop.ItemData item);
        bool Fits(HandRole role, ItemDrop.ItemData main, ItemDrop.ItemData item, HandFitUse use, bool nativeFits);
        /// <summary>Equips into that hand until disposed.</summary>
        IDisposable Request(Player player, HandRole role);
        /// <summary>Saved hands are being restored until disposed.</summary>
        IDisposable Restoring(Player player);
    }

    /// <summary>The registry of hand providers.</summary>
    public sealed class HandEquipment
    {
        private readonly List<IHandEquipmentProvider> _providers = new List<IHandEquipmentProvider>();

        public static HandEquipment Current { get; } = new HandEquipment();

        public IDisposable Register(IHandEquipmentProvider provider)
        {
            _providers.Add(provider);
            return new Undo(() => _providers.Remove(provider));
        }

        /// <summary>An enabled provider counts the item as an off-hand kind.</summary>
        public bool OffhandKind(ItemDrop.ItemData item) => _providers.Any(provider => provider.Enabled && provider.OffhandKind(item));

        /// <summary>The native answer, passed through each enabled provider in turn.</summary>
        public bool Fits(HandRole role, ItemDrop.ItemData main, ItemDrop.ItemData item, HandFitUse use, bool nativeFits) =>
            _providers.Where(provider => provider.Enabled).Aggregate(nativeFits, (fits, provider) => provider.Fits(role, main, item, use, fits));

        /// <summary>Equips into that hand until disposed.</summary>
        public IDisposable Request(Player player, HandRole role) => Scope(provider => provider.Request(player, role));

        /// <summary>Saved hands are being restored until disposed.</summary>
        public IDisposable Restoring(Player player) => Scope(provider => provider.Restoring(player));

        /// <summary>Opens every provider's scope; disposing closes them in reverse order.</summary>
        private IDisposable Scope(Func<IHandEquipmentProvider, IDisposable> open)
        {
            var scopes = _providers.Select(open).Reverse().ToList();
            return new Undo(() => scopes.ForEach(scope => scope.Dispose()));
        }
    }

    /// <summary>Rows (label, value) of a player's equipped gear effects.</summary>
    public static class GearEffects
    {
        public static Func<Player, KeyValuePair<string, string>[]> Read { get; set; }
    }

    public enum HudGroup
    {
        Mead,
    }

    /// <summary>What the HUD's carried slots hold.</summary>
    public static class HudCarried
    {
        private static readonly List<Func<string, bool>> _meadExclusions = new List<Func<string, bool>>();

        public static class Counts
        {
            public const int Mead = 4;
        }

        /// <summary>Items in a group's slots (may hold nulls); filled by the HUD.</summary>
        public static Func<HudGroup, int, ItemDrop.ItemData[]> SlotItems;

        /// <summary>Names the predicate accepts stay out of the mead HUD until disposed.</summary>
        public static IDisposable ExcludeFromMead(Func<string, bool> excluded)
        {
            _meadExclusions.Add(excluded);
            return new Undo(() => _meadExclusions.Remove(excluded));
        }

        internal static bool ExcludedFromMead(string name) { return name != null && _meadExclusions.Any(excluded => excluded(name)); }
    }

    public static class HudShell
    {
        public sealed class SecondaryAttackInfo
        {
            public string Name;
            public Sprite Icon;
            public string Key;
            public float RemainingSeconds;
            public float TotalSeconds;
        }

        /// <summary>The held weapon's secondary attack for the HUD; null = none.</summary>
        public static Func<ItemDrop.ItemData, SecondaryAttackInfo> SecondaryProvider { get; set; }
    }

    /// <summary>Named sprites loaded by any asset bundle.</summary>
    public static class AssetSprites
    {
        private static readonly Dictionary<string, Sprite> _found = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        public static Sprite Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_found.TryGetValue(name, out var sprite) && sprite != null) return sprite;
            sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(candidate => candidate != null && candidate.name == name);
            if (sprite != null) _found[name] = sprite;
            return sprite;
        }
    }

    internal sealed class Undo : IDisposable
    {
        private Action _undo;

        internal Undo(Action undo) { _undo = undo; }

        public void Dispose()
        {
            var undo = _undo;
            _undo = null;
            undo?.Invoke();
        }
    }
}
