using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace CyriBex.Core
{
    /// <summary>
    /// Registry of undo actions. Every module registers its teardown here; entries belong to the
    /// module that was starting (or last started) when they were added.
    /// </summary>
    public static class Ledger
    {
        // Read by reflection (TranspileGuard): appended in order, a start owns Skip(mark).
        private static readonly List<KeyValuePair<string, Action>> Entries = new List<KeyValuePair<string, Action>>();
        // Owner module of each entry, index-aligned with Entries.
        private static readonly List<string> _owners = new List<string>();

        internal static string Owner;

        public static void Add(string label, Action undo)
        {
            if (undo == null) return;
            Entries.Add(new KeyValuePair<string, Action>(label, undo));
            _owners.Add(Owner);
        }

        /// <summary>Registrations into the running game's databases; undone like every other entry.</summary>
        public static void AddRuntime(string label, Action undo) { Add("runtime " + label, undo); }

        public static int Mark() { return Entries.Count; }

        /// <summary>Runs and drops the entries added after mark, newest first.</summary>
        public static void UndoSince(int mark, Action<string> warn)
        {
            for (int i = Entries.Count - 1; i >= Math.Max(0, mark); i--)
                if (i < Entries.Count) RunAt(i, warn);
        }

        /// <summary>True only if the entry was still there; it is dropped without running.</summary>
        public static bool Remove(Action undo)
        {
            for (int i = Entries.Count - 1; i >= 0; i--)
                if (ReferenceEquals(Entries[i].Value, undo))
                {
                    Entries.RemoveAt(i);
                    _owners.RemoveAt(i);
                    return true;
                }
            return false;
        }

        /// <summary>Teardown of one module: its entries run newest first.</summary>
        internal static void UndoOwned(string owner, Action<string> warn)
        {
            for (int i = Entries.Count - 1; i >= 0; i--)
                if (i < Entries.Count && _owners[i] == owner) RunAt(i, warn);
        }

        private static void RunAt(int i, Action<string> warn)
        {
            var entry = Entries[i];
            // Dropped before it runs, so an undo that throws or re-enters cannot run twice.
            Entries.RemoveAt(i);
            _owners.RemoveAt(i);
            try { entry.Value(); }
            catch (Exception e)
            {
                try { warn?.Invoke(entry.Key + " teardown: " + LedgerRules.Reason(e)); } catch (Exception) { }
            }
        }
    }

    public static class LedgerTrack
    {
        /// <summary>The object is destroyed at its module's teardown.</summary>
        public static T Object<T>(T obj, string label) where T : UnityEngine.Object
        {
            if (!ReferenceEquals(obj, null))
                Ledger.Add(label, () => { if (obj != null) UnityEngine.Object.Destroy(obj); });
            return obj;
        }

        /// <summary>Every patch of this Harmony instance is removed at its module's teardown.</summary>
        public static void Patch(Harmony harmony, string label)
        {
            if (harmony != null) Ledger.Add(label, harmony.UnpatchSelf);
        }
    }

    public static class LedgerRules
    {
        public static string Reason(Exception e)
        {
            while ((e is TargetInvocationException || e is TypeInitializationException) && e.InnerException != null)
                e = e.InnerException;
            return e.GetType().Name + ": " + e.Message;
        }

        /// <summary>Runs every step in order; a throwing step is reported and the next one still runs.</summary>
        public static void Steps(string label, Action<string> warn, params Action[] steps)
        {
            for (int i = 0; i < steps.Length; i++)
            {
                try { steps[i]?.Invoke(); }
                catch (Exception e)
                {
                    try { warn?.Invoke(label + " step " + (i + 1) + ": " + Reason(e)); } catch (Exception) { }
                }
            }
        }
    }

    /// <summary>Start and end of a plug-in's modules; the server's set is compared by ModuleSetParity.</summary>
    public static class ModuleLife
    {
        private static readonly List<string> _running = new List<string>();
        private static readonly HashSet<string> _leaving = new HashSet<string>();

        internal static IReadOnlyList<string> Running => _running;

        public static void Start(string moduleId, Action init)
        {
            if (_running.Contains(moduleId)) End(moduleId);
            string previous = Ledger.Owner;
            Ledger.Owner = moduleId;
            _leaving.Remove(moduleId);
            _running.Add(moduleId);
            try
            {
                init();
                MwLog.Debug(moduleId + " started");
            }
            catch (Exception e)
            {
                MwLog.Error(moduleId + " failed to start: " + LedgerRules.Reason(e));
                _running.Remove(moduleId);
                Ledger.UndoOwned(moduleId, MwLog.Warn);
                Ledger.Owner = previous;
            }
            SettingsSync.Publish();
        }

        /// <summary>The module's behaviour is going away; End follows.</summary>
        public static void Leaving(string moduleId)
        {
            if (_running.Contains(moduleId) && _leaving.Add(moduleId)) MwLog.Debug(moduleId + " leaving");
        }

        /// <summary>Runs the module's ledger entries, newest first.</summary>
        public static void End(string moduleId)
        {
            _leaving.Remove(moduleId);
            bool was = _running.Remove(moduleId);
            Ledger.UndoOwned(moduleId, message => MwLog.WarnOnce("teardown:" + message, message));
            if (Ledger.Owner == moduleId) Ledger.Owner = _running.Count > 0 ? _running[_running.Count - 1] : null;
            if (was) { MwLog.Debug(moduleId + " ended"); SettingsSync.Publish(); }
        }
    }
}
