/*
 * Guards Harmony transpilers and module start-up so that a failed rewrite or start turns its
 * module off. A guarded rewrite works on the IL, and if it throws it hands back an untouched copy
 * and reports the message. When that happens inside Install, the report goes into a per-thread
 * Step and is rethrown once patching returns. Start keeps a Scope open while a module's start
 * action runs, recording the ledger entries and settings rows added meanwhile; on failure it hides
 * those rows, undoes the ledger since its mark and turns off every module started inside it.
 * Failures reported outside any Install are queued in Pending for DrainFailures, which runs owned
 * undo actions in reverse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment;

public static class TranspileGuard
{
    /// <summary>
    /// One Install call in progress: the module it patches for, the managed thread it runs on, and
    /// the rewrite failure messages reported during it.
    /// </summary>
    private sealed class Step
    {
        internal Type Module;
        internal int Thread;
        internal readonly List<string> Missed = [];
    }

    /// <summary>
    /// One module start in progress; Started collects every module started while it is open,
    /// including deeper nested ones, and Undo the ledger actions registered during it.
    /// </summary>
    private sealed class Scope
    {
        internal Type Module;
        internal bool Failed;
        internal readonly List<Type> Started = [];
        internal readonly List<Action> Undo = [];
    }

    private static readonly List<Step> Steps = [];
    /// <summary>
    /// Set of modules turned off; used as a concurrent set, so the byte value is ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, byte> OffModules = new();
    private static readonly List<Scope> Scopes = [];
    /// <summary>
    /// Undo actions of each module whose start succeeded, kept so a later failure can tear them
    /// down in DrainFailures.
    /// </summary>
    private static readonly Dictionary<Type, List<Action>> Owned = [];
    private static readonly Dictionary<Type, List<Type>> Children = [];
    /// <summary>
    /// Modules whose failure was reported outside Start and still wait for DrainFailures.
    /// </summary>
    private static readonly ConcurrentQueue<Type> Pending = new();
    /// <summary>
    /// Read by reflection in Start; if it is not a list of key/action pairs, no module can start.
    /// </summary>
    private static readonly FieldInfo LedgerEntries = AccessTools.Field(typeof(Ledger), "Entries");
    /// <summary>
    /// Settings rows added to the page during each module's start, used by HideRows.
    /// </summary>
    private static readonly Dictionary<Type, List<Setting>> Rows = [];
    private static SettingsPage _page;

    public static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
        Func<List<CodeInstruction>, List<CodeInstruction>> rewrite, Action<string> warn)
    {
        // The rewrite receives this list and may change it or its instructions in place before
        // throwing, so the fallback must be a separate copy made first.
        var original = instructions.ToList();
        var backup = new List<CodeInstruction>(original.Count);
        try
        {
            // Each instruction is copied, so edits the rewrite makes to the shared instances do
            // not reach the backup.
            foreach (var item in original)
                backup.Add(new CodeInstruction(item));
            return rewrite(original);
        }
        catch (Exception e)
        {
            // A throwing warn callback is swallowed so the unchanged IL is still returned.
            try { warn?.Invoke(e.Message); } catch (Exception) { }
            return backup;
        }
    }

    public static void RequireSites(List<CodeInstruction> instructions,
        Func<CodeInstruction, bool> matches, int expected, string label)
    {
        // Meant to be called inside a rewrite: a mismatched count throws, which makes Rewrite fall
        // back to the copied IL. For example, expected 2 and found 3 gives "label sites changed:
        // expected 2, found 3".
        var found = instructions.Count(matches);
        if (found != expected)
            throw new InvalidOperationException(label + " sites changed: expected " + expected
                + ", found " + found);
    }

    public static List<CodeInstruction> Required(Type module,
        IEnumerable<CodeInstruction> instructions,
        Func<List<CodeInstruction>, List<CodeInstruction>> rewrite,
        Action<string> warn = null) =>
        Rewrite(instructions, rewrite, message =>
        {
            // Reports against the module first, so the failure reaches an enclosing Install or the
            // pending queue even when the caller passes its own warn.
            RewriteFailed(module, message);
            if (warn != null) warn(message);
            else MwLog.WarnOnce("transpile:" + message, message + "; its module is off");
        });

    /// <summary>
    /// Unlike Required, a failure here only warns and turns no module off.
    /// </summary>
    public static List<CodeInstruction> Optional(IEnumerable<CodeInstruction> instructions,
        Func<List<CodeInstruction>, List<CodeInstruction>> rewrite, Action<string> warn = null) =>
        Rewrite(instructions, rewrite, warn ?? (message =>
            MwLog.WarnOnce("transpile:" + message, message + "; that patch is left off")));

    private static void RewriteFailed(Type module, string message)
    {
        // Searches newest first, so the innermost Install on this thread takes the message; a null
        // module on either side matches any step.
        lock (Steps)
            for (var i = Steps.Count - 1; i >= 0; i--)
                if (Steps[i].Thread == Thread.CurrentThread.ManagedThreadId
                    && (Steps[i].Module == null || module == null || Steps[i].Module == module))
                {
                    // Install rethrows this after patching, so the module boundary sees it as an
                    // exception.
                    Steps[i].Missed.Add(message);
                    return;
                }
        if (module == null)
            return;
        // TryAdd succeeds only the first time, so each module is queued once until ForgetFailures.
        if (OffModules.TryAdd(module, 0))
            Pending.Enqueue(module);
    }

    private static void Install(Type module, Action patch)
    {
        // Registered before patch runs because Harmony runs transpilers during the patch call on
        // this thread, which is where RewriteFailed looks for the step.
        var step = new Step { Module = module, Thread = Thread.CurrentThread.ManagedThreadId };
        lock (Steps)
            Steps.Add(step);
        try
        {
            patch();
        }
        finally
        {
            // Removed in finally so that a throwing patch does not leave a step behind to capture
            // later reports.
            lock (Steps)
                Steps.Remove(step);
        }
        // Messages are joined, so two misses become "a; b" in a single exception for the caller.
        if (step.Missed.Count > 0)
            throw new InvalidOperationException(string.Join("; ", step.Missed));
    }

    /// <summary>
    /// The module of the innermost open start, or null outside any Start.
    /// </summary>
    private static Type Starting =>
        Scopes.Count == 0 ? null : Scopes[Scopes.Count - 1].Module;

    /// <summary>
    /// With an owner, that module is turned off and its rows hidden; the current scope is marked
    /// failed only when there is no owner or the owner is that scope's module.
    /// </summary>
    private static void MarkFailed(Type owner = null)
    {
        if (owner != null)
        {
            OffModules.TryAdd(owner, 0);
            HideRows(owner);
        }
        if (Scopes.Count == 0)
            return;
        var scope = Scopes[Scopes.Count - 1];
        if (owner != null && scope.Module != owner)
            return;
        scope.Failed = true;
        OffModules.TryAdd(scope.Module, 0);
    }

    // Rows that appear on the visible page while a module starts belong to
    // that module, so a failure can hide exactly those rows.
    public static bool Start(Type module, Action start, Action<string> warn)
    {
        // Without the ledger list the module's registrations cannot be captured, so it is turned
        // off before its start action runs and false is returned.
        if (!(LedgerEntries?.GetValue(null) is List<KeyValuePair<string, Action>> entries))
        {
            OffModules.TryAdd(module, 0);
            try
            {
                if (warn != null)
                    warn(module.Name + " cannot capture owned registrations; the module is off");
            }
            catch (Exception) { }
            return false;
        }
        // The ledger mark and the page's row count mark where this start's additions begin;
        // everything past them is attributed to this module.
        var mark = Ledger.Mark();
        var page = _page;
        var rowMark = page?.Settings.Count ?? 0;
        var scope = new Scope { Module = module };
        // Adding to every open scope, not just the nearest, lets an outer failure switch off all
        // modules started beneath it.
        foreach (var parent in Scopes)
            parent.Started.Add(module);
        Scopes.Add(scope);
        try
        {
            start();
        }
        catch (Exception e)
        {
            scope.Failed = true;
            OffModules.TryAdd(module, 0);
            try { warn(module.Name + " failed to start: " + LedgerRules.Reason(e) + "; the module is off"); }
            catch (Exception) { }
        }
        finally
        {
            // The scope is popped before its additions are collected, so a failure recorded after
            // this no longer targets it.
            Scopes.Remove(scope);
            // Ledger entries from position mark onward were added during start; their actions
            // become this module's undo list.
            scope.Undo.AddRange(entries.Skip(mark).Select(entry => entry.Value));
            if (page != null)
                (Rows.TryGetValue(module, out var list) ? list : Rows[module] = []).AddRange(
                    page.Settings.Skip(rowMark));
        }
        // A scope fails either when the start action throws or when MarkFailed reaches it during a
        // patch call inside it.
        if (scope.Failed)
        {
            foreach (var child in scope.Started)
                OffModules.TryAdd(child, 0);
            HideRows(module);
            // Undoes this start's ledger additions at once; exceptions from the undo are swallowed
            // so false is still returned.
            try { Ledger.UndoSince(mark, warn); } catch (Exception) { }
            // A module that started earlier still has older owned actions, so queuing it lets
            // DrainFailures tear those down too.
            if (Owned.ContainsKey(module))
                Pending.Enqueue(module);
            return false;
        }
        (Owned.TryGetValue(module, out var undo) ? undo : Owned[module] = []).AddRange(scope.Undo);
        (Children.TryGetValue(module, out var kids) ? kids : Children[module] = []).AddRange(scope.Started);
        return true;
    }

    public static bool Start(Type module, Action start) =>
        Start(module, start, message => MwLog.WarnOnce("module:" + message, message));

    public static bool Off(Type module) =>
        module != null && OffModules.ContainsKey(module);

    public static void ForgetFailures()
    {
        // Clears every record of failures, scopes, steps, owned actions and rows, and detaches the
        // page, leaving no module off.
        OffModules.Clear();
        Scopes.Clear();
        lock (Steps)
            Steps.Clear();
        Rows.Clear();
        Owned.Clear();
        Children.Clear();
        while (Pending.TryDequeue(out _))
        {
        }
        _page = null;
    }

    /// <summary>
    /// Must be called before Start for that start's rows to be recorded; rows added while no page
    /// is set are never hidden.
    /// </summary>
    public static void ShowsOn(SettingsPage page) => _page = page;

    private static void HideRows(Type module)
    {
        if (_page == null || !Rows.TryGetValue(module, out var list))
            return;
        foreach (var setting in list)
            _page.Hide(setting);
    }

    // Runs outside patches. A failed module's owned side effects are undone
    // in reverse order, and the modules it started are turned off as well.
    public static void DrainFailures(Action refresh, Action<string> warn)
    {
        // Returns early without calling refresh when nothing is queued.
        if (Pending.IsEmpty)
            return;
        while (Pending.TryDequeue(out var module))
        {
            HideRows(module);
            if (Children.TryGetValue(module, out var kids))
                foreach (var child in kids)
                {
                    // Children holds every module started within this one, so all of them are
                    // switched off along with their rows.
                    OffModules.TryAdd(child, 0);
                    HideRows(child);
                }
            if (Owned.TryGetValue(module, out var owned))
            {
                // Removed before running, so a module queued twice tears down only once.
                Owned.Remove(module);
                // Runs newest first. An action runs only if Ledger.Remove reports it was still
                // registered, so entries already undone elsewhere are skipped; a throwing action
                // is reported and the rest still run.
                for (var i = owned.Count - 1; i >= 0; i--)
                    if (Ledger.Remove(owned[i]))
                        try { owned[i](); }
                        catch (Exception e)
                        {
                            try { warn?.Invoke(module.Name + " teardown: " + LedgerRules.Reason(e)); }
                            catch (Exception) { }
                        }
            }
        }
        refresh?.Invoke();
    }

    public static bool PatchAll(Harmony harmony, Type patches, string label)
    {
        return PatchAll(harmony, patches, label, message => MwLog.WarnOnce("patch:" + message, message));
    }

    // Guarded transpilers report failures by returning the original IL rather
    // than throwing. This wrapper promotes that report to the calling module
    // boundary.
    public static bool PatchAll(Harmony harmony, Type patches, string label, Action<string> warn)
    {
        // Registers the Harmony instance with the ledger under label before patching.
        LedgerTrack.Patch(harmony, label);
        try
        {
            // Patches under the innermost starting module, so a rewrite failure inside becomes an
            // exception here.
            Install(Starting, () => harmony.PatchAll(patches));
            return true;
        }
        catch (Exception e)
        {
            // With no owner this fails the innermost open scope, which makes the surrounding Start
            // return false.
            MarkFailed();
            try { warn?.Invoke(label + " patches failed: " + e.Message); } catch (Exception) { }
            // Unpatches everything this Harmony instance applied, including patches from this call
            // that succeeded.
            Undo(harmony);
            return false;
        }
    }

    private static void Undo(params Harmony[] owners)
    {
        foreach (var owner in owners)
            try { owner?.UnpatchSelf(); } catch (Exception) { }
    }

    public static Transaction Begin(string label, Action<string> warn, params Harmony[] owners) =>
        new(label, warn, owners);

    public static Transaction Begin(string label, params Harmony[] owners) =>
        new(label, message => MwLog.WarnOnce("patch:" + message, message), owners);

    /// <summary>
    /// Groups several patch calls under one label and module: the first failure unpatches all
    /// owners, and later Apply calls do nothing.
    /// </summary>
    public sealed class Transaction
    {
        private readonly Harmony[] _owners;
        private readonly string _label;
        private readonly Action<string> _warn;
        private readonly Type _module;
        public bool Failed { get; private set; }
        public bool Ok => !Failed;

        internal Transaction(string label, Action<string> warn, Harmony[] owners)
        {
            _label = label;
            _warn = warn;
            _owners = owners;
            // The module is fixed at creation, so Apply calls made after the start ends still
            // report against it.
            _module = Starting;
            foreach (var owner in owners)
                LedgerTrack.Patch(owner, label);
        }

        public bool PatchAll(Harmony owner, Type patches) =>
            Apply(() => owner.PatchAll(patches));

        public bool Apply(Action patch)
        {
            // After a failure the patch is not run and false is returned.
            if (Failed)
                return false;
            try { Install(_module, patch); return true; }
            catch (Exception e) { Fail(e); return false; }
        }

        public void Fail(Exception error)
        {
            if (Failed)
                return;
            Failed = true;
            MarkFailed(_module);
            try { _warn(_label + " patches failed: " + error.Message + "; the module is off"); }
            catch (Exception) { }
            // Unpatches every owner passed to Begin, not only the one whose patch failed.
            Undo(_owners);
        }
    }

    private static class KeyAvailability
    {
        [HarmonyPatch(typeof(SettingsWindow), "KeyRows")]
        [HarmonyPostfix]
        private static void Available(ref List<Setting> __result)
        {
            // Without the spellbook the next-spell binding would do nothing.
            if (!Spellbook.Available)
                __result.RemoveAll(row => row is KeySetting key && key.KeyId == "equipment.next_spell");
        }
    }

    public static void InstallAvailability()
    {
        // Applied through PatchAll, so a failure here turns off the module currently starting, if
        // any.
        PatchAll(new Harmony("miteren.cyribex.equipment.availability"), typeof(KeyAvailability),
            "equipment key availability");
    }
}
