using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;

namespace CyriBex.Core
{
    /// <summary>The maker's log: every line goes to the core plug-in's BepInEx log source.</summary>
    public static class MwLog
    {
        private static readonly HashSet<string> _warned = new HashSet<string>();
        private static ManualLogSource _source;

        internal static ManualLogSource Source
        {
            get { return _source ??= Logger.CreateLogSource("CyriBex"); }
            set { _source = value; }
        }

        public static void Debug(string message) { Source.LogDebug(message); }
        public static void Info(string message) { Source.LogInfo(message); }
        public static void Warn(string message) { Source.LogWarning(message); }
        public static void Error(string message) { Source.LogError(message); }

        /// <summary>The keys warned of so far end with the plug-in; a new start warns again.</summary>
        internal static void Forget() { lock (_warned) _warned.Clear(); }

        /// <summary>Warns once per key.</summary>
        public static void WarnOnce(string key, string message)
        {
            lock (_warned)
                if (!_warned.Add(key ?? "")) return;
            Warn(message);
        }
    }

    /// <summary>
    /// Texts by key in the active language, else the English fallback. No language table ships
    /// with the plug-ins, so English is the active language.
    /// </summary>
    public static class Lang
    {
        /// <summary>Raised when the language changes, so built rows can be rebuilt.</summary>
        public static event Action Changed;

        public static string T(string key, string fallback, params object[] args)
        {
            string text = fallback;
            if (text == null || args == null || args.Length == 0) return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>Keys built from data ids; the data's own English text is the fallback.</summary>
        public static string Derived(string key, string fallback) { return T(key, fallback); }
    }

    /// <summary>Registration into the game's databases that never lets an exception escape.</summary>
    public static class SafeRegister
    {
        /// <summary>Shared warning sink.</summary>
        public static Action<string> Warning = message => MwLog.WarnOnce("register:" + message, message);

        public static void Run(string context, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                try { Warning?.Invoke(context + ": " + LedgerRules.Reason(e)); } catch (Exception) { }
            }
        }

        /// <summary>Adds once: an item already in the list is not added again.</summary>
        public static void Add<T>(List<T> list, T item)
        {
            if (list == null || item == null || list.Contains(item)) return;
            list.Add(item);
        }

        /// <summary>Rebuilds the database's lookups after its lists changed.</summary>
        public static void UpdateRegisters(ObjectDB db, string label)
        {
            if (db == null) return;
            Run(label + ".UpdateRegisters", () => AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null));
        }
    }
}
