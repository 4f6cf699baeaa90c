/*
 * Maps ids to actions fired by key combos. Register creates or updates an entry by id. The combo
 * in effect comes from a KeySetting row with the same key id when a settings page made one, else
 * from the registered default. Tick, once a frame, compares each combo with the held keys and
 * fires the action only on the frame the combo goes from up to down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>Hotkeys: a registered action fires when its combo goes down.</summary>
    public static class Keys
    {
        /// <summary>
        /// Stored as the default when none is given; it parses to an unbound combo.
        /// </summary>
        private const string None = "None";
        // Native bindings that a combo must not shadow.
        private static readonly string[] NativeActions = { "Attack", "SecondaryAttack", "Jump" };
        private static readonly List<KeyEntry> _entries = new List<KeyEntry>();

        public static IEnumerable<KeyEntry> Entries => _entries;

        /// <summary>
        /// Registering an id again keeps its entry and Down state and replaces only the default and
        /// the action.
        /// </summary>
        public static void Register(string id, string defaultCombo, Action pressed)
        {
            var entry = Find(id);
            if (entry == null) _entries.Add(entry = new KeyEntry(id));
            entry.Default = string.IsNullOrEmpty(defaultCombo) ? None : defaultCombo;
            entry.Pressed = pressed;
        }

        /// <summary>Back to the registered default.</summary>
        public static void Reset(string id)
        {
            var entry = Find(id);
            var row = entry?.Row;
            // Without a binding row there is no stored combo, so nothing is written.
            if (row != null) row.Combo = entry.Default;
        }

        /// <summary>The native action bound to that combo, or null.</summary>
        public static string NativeUser(string key, bool ctrl, bool alt, bool shift)
        {
            // Only a bare key can clash with a native action: any modifier, or no ZInput instance,
            // gives null.
            if (string.IsNullOrEmpty(key) || ctrl || alt || shift || ZInput.instance == null) return null;
            return NativeActions.FirstOrDefault(action =>
                string.Equals(ZInput.instance.GetBoundKeyString(action, true), key, StringComparison.OrdinalIgnoreCase));
        }

        internal static string DefaultOf(string id) { return Find(id)?.Default ?? None; }

        private static KeyEntry Find(string id) { return _entries.FirstOrDefault(entry => entry.Id == id); }

        /// <summary>Runs once a frame.</summary>
        internal static void Tick()
        {
            // Iterates a snapshot, so a pressed action that registers a key does not break the
            // loop.
            foreach (var entry in _entries.ToList())
            {
                var combo = entry.Combo;
                // Modifiers must match exactly: "Shift+F" does not fire while Ctrl is also held,
                // and "F" does not fire while Shift is held.
                bool down = !combo.IsNone && Held(combo.Key) && combo.Ctrl == Modifier("LeftControl", "RightControl")
                    && combo.Alt == Modifier("LeftAlt", "RightAlt") && combo.Shift == Modifier("LeftShift", "RightShift");
                // Edge-triggered: holding the combo fires once, and it fires again only after a
                // release.
                if (down && !entry.Down)
                    SafeRegister.Run("key " + entry.Id, () => entry.Pressed?.Invoke());
                entry.Down = down;
            }
        }

        private static bool Modifier(string left, string right) { return Held(left) || Held(right); }

        private static bool Held(string name)
        {
            // Key names that don't parse count as never held. IsDefined rejects numeric text such
            // as "999", which Enum.TryParse accepts.
            return Enum.TryParse(name, true, out KeyCode code) && Enum.IsDefined(typeof(KeyCode), code) && ZInput.GetKey(code, true);
        }
    }

    public sealed class KeyEntry
    {
        internal KeyEntry(string id) { Id = id; }

        public string Id { get; }
        internal string Default;
        internal Action Pressed;
        internal bool Down;

        /// <summary>The row that binds this key, when a page made one.</summary>
        internal KeySetting Row => Settings.All.OfType<KeySetting>().FirstOrDefault(row => row.KeyId == Id);

        /// <summary>
        /// Parsed again on every read, so a changed row takes effect on the next Tick.
        /// </summary>
        public KeyCombo Combo => KeyCombo.Parse(Row?.Combo ?? Default);
    }

    /// <summary>A combo such as "Ctrl+Shift+F"; "None" is unbound.</summary>
    public readonly struct KeyCombo
    {
        private KeyCombo(string key, bool ctrl, bool alt, bool shift) { Key = key; Ctrl = ctrl; Alt = alt; Shift = shift; }

        public string Key { get; }
        public bool Ctrl { get; }
        public bool Alt { get; }
        public bool Shift { get; }
        public bool IsNone => string.IsNullOrEmpty(Key);

        internal static KeyCombo Parse(string text)
        {
            // "Ctrl+Shift+F" becomes ["Ctrl", "Shift", "F"]. The last part is the key and earlier
            // parts are modifiers; empty parts, as in "Ctrl++F", are dropped.
            var parts = (text ?? "").Split('+').Select(part => part.Trim()).Where(part => part.Length > 0).ToList();
            if (parts.Count == 0 || string.Equals(parts[parts.Count - 1], "None", StringComparison.OrdinalIgnoreCase))
                return default;
            // Modifier names are matched case-insensitively, and unknown prefix words are ignored.
            bool Has(params string[] names) => parts.Take(parts.Count - 1).Any(part => names.Contains(part, StringComparer.OrdinalIgnoreCase));
            return new KeyCombo(parts[parts.Count - 1], Has("Ctrl", "Control"), Has("Alt"), Has("Shift"));
        }
    }
}
