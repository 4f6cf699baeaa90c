/*
 * Runs a compendium window whose tabs are registered by modules and show lists of book entries.
 * AddTab registers tabs and AddEntryDetail registers a detail builder per entry kind. Open creates
 * the window once; Show rebuilds the tab strip and calls the tab's builder into the content area,
 * and that builder typically calls BuildCatalog or BuildReference. Entry lists are cached per tab
 * until Invalidate. A tab with a steps sequence is read either all at once by Entries or a few
 * entries a frame by the window's Update, which rebuilds the tab when the scan ends. Module
 * callbacks are wrapped, and failures are logged once per key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    public enum BookKind { Enchantment, Equipment, Materials, Spell }

    /// <summary>One entry of a compendium tab; Prefab carries the id the detail builder reads back.</summary>
    public sealed class BookEntry
    {
        public string Id, Name, Prefab, Group, Detail, Station;
        public BookKind Kind;
        /// <summary>
        /// An entry that isn't Known is listed as "???", and its detail shows only a not-discovered
        /// note.
        /// </summary>
        public bool Known, ReferenceOnly;
    }

    /// <summary>A row of options over a reference list: option i keeps an entry when matches(entry, i).</summary>
    public sealed class CompendiumFilter
    {
        private readonly Func<BookEntry, int, bool> _matches;
        internal readonly string AllLabel;
        internal readonly string[] Options;
        /// <summary>
        /// -1 selects the All option; any index outside Options also keeps every entry.
        /// </summary>
        internal int Selected = -1;

        public CompendiumFilter(string allLabel, string[] options, Func<BookEntry, int, bool> matches)
        {
            AllLabel = allLabel; Options = options ?? new string[0]; _matches = matches;
        }

        internal bool Keeps(BookEntry entry) => Selected < 0 || Selected >= Options.Length || _matches == null || _matches(entry, Selected);
    }

    public static class CompendiumBookRules
    {
        /// <summary>
        /// IdFor(BookKind.Spell, "fire") gives "spell:fire"; a null key gives "spell:".
        /// </summary>
        public static string IdFor(BookKind kind, string key) => kind.ToString().ToLowerInvariant() + ":" + (key ?? "");
    }

    /// <summary>
    /// The compendium window: tabs registered by modules, each building its page; entry lists with
    /// a detail built by the builder registered for the entry's kind.
    /// </summary>
    public static class CompendiumHost
    {
        private sealed class Tab
        {
            /// <summary>
            /// Focus is the id of the last selected entry and is selected again when the tab is
            /// built anew.
            /// </summary>
            public string Id, Title, Focus;
            public Action<RectTransform> Build;
            public Func<List<BookEntry>> Entries;
            public Func<IEnumerable<BookEntry>> Steps;
            public Func<bool> Visible;
            public bool NeedsPlayer;
            /// <summary>
            /// Cache holds the finished list; Found collects entries while Scan is still running.
            /// </summary>
            public List<BookEntry> Cache, Found;
            public IEnumerator<BookEntry> Scan;
        }

        /// <summary>Steps a tab's scan a few entries a frame while the window shows it.</summary>
        private sealed class Window : MonoBehaviour
        {
            internal RectTransform Panel, Tabs, Content;
            internal Tab Current;

            private void Update()
            {
                Tab tab = Current;
                // Acts only while the shown tab has steps and no cache yet; Step starts the scan
                // on the first call.
                if (tab == null || tab.Cache != null || tab.Steps == null) return;
                // Once the scan ends the tab is rebuilt, so its page now reads the cached entries.
                if (Step(tab, StepsPerFrame)) Show(tab);
            }
        }

        private const int StepsPerFrame = 24;
        private static readonly List<Tab> TabList = new List<Tab>();
        private static readonly Dictionary<BookKind, Action<Transform, BookEntry>> Details = new Dictionary<BookKind, Action<Transform, BookEntry>>();
        /// <summary>
        /// Created on the first Open, kept across scene loads, and only deactivated by Close.
        /// </summary>
        private static Window _window;

        /// <summary>
        /// Registers a tab (again under the same id replaces it). visible gates it; needsPlayer shows
        /// it only with a local player; steps, when given, is read across frames, a null per step.
        /// </summary>
        public static void AddTab(string id, string title, Action<RectTransform> build, Sprite icon, Func<List<BookEntry>> entries,
            Func<bool> visible = null, bool needsPlayer = false, Func<IEnumerable<BookEntry>> steps = null)
        {
            // Registering an id again replaces the tab, and its cache goes with it.
            TabList.RemoveAll(t => t.Id == id);
            TabList.Add(new Tab { Id = id, Title = title, Build = build, Entries = entries, Visible = visible, NeedsPlayer = needsPlayer, Steps = steps });
        }

        /// <summary>
        /// One builder per kind; a later registration replaces an earlier one.
        /// </summary>
        public static void AddEntryDetail(BookKind kind, Action<Transform, BookEntry> build) => Details[kind] = build;

        /// <summary>The tab's entries, read once until Invalidate.</summary>
        public static List<BookEntry> Entries(string tab)
        {
            Tab found = Find(tab);
            if (found == null) return new List<BookEntry>();
            if (found.Cache == null)
            {
                try
                {
                    // A tab with steps, or with neither steps nor an entries function, is read to
                    // the end here in one call. A scan the window already started continues,
                    // keeping the entries it found.
                    if (found.Scan != null || found.Entries == null) Step(found, int.MaxValue);
                    else found.Cache = found.Entries() ?? new List<BookEntry>();
                }
                catch (Exception e)
                {
                    MwLog.WarnOnce("core.compendium.entries." + tab, "compendium " + tab + ": " + e.Message);
                    // After a failure an empty list is cached, so the tab is not read again until
                    // Invalidate.
                    found.Cache = new List<BookEntry>();
                }
            }
            return found.Cache;
        }

        /// <summary>Drops every cached entry list; an open window reads its tab again.</summary>
        public static void Invalidate()
        {
            foreach (Tab tab in TabList)
            {
                // Unfinished scans are disposed so their enumerators can release what they hold.
                tab.Scan?.Dispose();
                tab.Cache = tab.Found = null; tab.Scan = null;
            }
            // Rebuilds the open window's tab; a stepped tab then starts a new scan through Update.
            if (_window != null && _window.gameObject.activeSelf && _window.Current != null) Show(_window.Current);
        }

        public static void Open(string tab)
        {
            Tab found = Find(tab);
            // Unknown or hidden tabs don't open the window.
            if (found == null || !Shown(found)) return;
            if (_window == null) _window = Create();
            _window.gameObject.SetActive(true);
            // WindowNotice.Host points at the panel while the window is open; Close clears it.
            WindowNotice.Host = _window.Panel;
            Show(found);
        }

        /// <summary>The tab's entries as a list beside the detail of the focused one (an entry id, or none).</summary>
        public static void BuildCatalog(RectTransform host, string tab, string focusId)
        {
            Tab found = Find(tab);
            if (found == null) return;
            // A stepped tab shown in the window is read over the next frames, then built again.
            if (found.Cache == null && found.Steps != null && _window != null && _window.Current == found)
            {
                Kit.Label(host, "Reading", Lang.T("core.compendium.reading", "Reading…")).color = Theme.TextDim;
                return;
            }
            List<BookEntry> entries = Entries(tab);
            // An explicit focus id wins over the one remembered from the last selection.
            string focus = focusId ?? found.Focus;
            List(host, entries, entries.FirstOrDefault(e => e.Id == focus), null, found);
        }

        /// <summary>A reference page: category colours, filter rows over the entries, and a guide.</summary>
        public static void BuildReference(RectTransform host, string tab, Func<List<BookEntry>> entries, (string name, string hex)[] categories,
            CompendiumFilter[] filters, string guideTitle, Action<Transform> guide)
        {
            Tab found = Find(tab);
            categories = categories ?? new (string, string)[0];
            filters = filters ?? new CompendiumFilter[0];
            if (categories.Length > 0)
                Kit.WrapText(Kit.Label(host, "Categories", string.Join("   ", categories.Select(c => "<color=#" + c.hex + ">■</color> " + c.name))));
            RectTransform list = null;
            // Calls entries() again on every fill and keeps only entries that every filter keeps.
            void Fill()
            {
                Kit.Clear(list);
                List<BookEntry> all = entries != null ? entries() ?? new List<BookEntry>() : new List<BookEntry>();
                List(list, all.Where(e => filters.All(f => f.Keeps(e))).ToList(), null, categories, found);
            }
            foreach (CompendiumFilter filter in filters)
            {
                RectTransform row = Kit.Row(host, "Filter", Theme.Spacing);
                var options = new List<KitTab>();
                // options[0] is the All option at -1, so button j stands for option j - 1.
                void Mark() { for (int j = 0; j < options.Count; j++) options[j].Open = j - 1 == filter.Selected; }
                for (int i = -1; i < filter.Options.Length; i++)
                {
                    // Copied so that each button's handler keeps its own index.
                    int option = i;
                    options.Add(Kit.Tab(row, i < 0 ? filter.AllLabel : filter.Options[i], () =>
                    {
                        filter.Selected = option;
                        Mark();
                        Fill();
                    }));
                }
                Mark();
            }
            // Created after the filter rows so the list appears below them; Fill reads list when
            // it runs, and buttons only call it later.
            list = Kit.Column(host, "List", 0f);
            Fill();
            if (guide == null) return;
            Kit.Section(host, guideTitle ?? "");
            // A guide that throws is logged, and the page keeps what was built so far.
            try { guide(Kit.Column(host, "Guide", Theme.Spacing)); }
            catch (Exception e) { MwLog.WarnOnce("core.compendium.guide." + tab, "compendium guide: " + e.Message); }
        }

        private static Tab Find(string id) => TabList.FirstOrDefault(t => t.Id == id);

        private static bool Shown(Tab tab)
        {
            // The player check comes before Visible, and a Visible callback that throws hides the
            // tab.
            if (tab.NeedsPlayer && Player.m_localPlayer == null) return false;
            try { return tab.Visible == null || tab.Visible(); }
            catch (Exception e) { MwLog.WarnOnce("core.compendium.visible." + tab.Id, "compendium tab " + tab.Id + ": " + e.Message); return false; }
        }

        /// <summary>Advances the tab's scan by up to budget steps; true when it finished and the entries are cached.</summary>
        private static bool Step(Tab tab, int budget)
        {
            try
            {
                // The first call starts the scan with a new Found list, using an empty sequence
                // when the tab has no steps.
                if (tab.Scan == null)
                {
                    tab.Found = new List<BookEntry>();
                    tab.Scan = tab.Steps != null ? tab.Steps().GetEnumerator() : Enumerable.Empty<BookEntry>().GetEnumerator();
                }
                // Each pass takes one item, and a null item uses up a step without adding an
                // entry. After exactly budget items it returns false even if the sequence is
                // spent: with 30 entries and a budget of 24, the first call stops at 24 and the
                // second adds 6 and finishes.
                for (int i = 0; i < budget; i++)
                {
                    if (!tab.Scan.MoveNext()) break;
                    if (tab.Scan.Current != null) tab.Found.Add(tab.Scan.Current);
                    if (i == budget - 1) return false;
                }
            }
            catch (Exception e) { MwLog.WarnOnce("core.compendium.steps." + tab.Id, "compendium " + tab.Id + ": " + e.Message); }
            tab.Scan?.Dispose();
            tab.Cache = tab.Found ?? new List<BookEntry>();
            tab.Scan = null; tab.Found = null;
            return true;
        }

        private static Window Create()
        {
            var root = new GameObject("CyriBex.Compendium", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 100 draws this canvas above overlay canvases with a lower order.
            canvas.sortingOrder = 100;
            root.AddComponent<GraphicRaycaster>();
            Window window = root.AddComponent<Window>();
            GameObject panel = Kit.Child(root.transform, "Panel");
            window.Panel = (RectTransform)panel.transform;
            window.Panel.anchorMin = window.Panel.anchorMax = new Vector2(0.5f, 0.5f);
            // An 820 by 580 panel centred on the screen; the inner column below is inset by 16
            // pixels on each side.
            window.Panel.sizeDelta = new Vector2(820f, 580f);
            Kit.Plate(panel, Theme.Radius, Theme.PanelSolid);
            RectTransform inner = Kit.Column(window.Panel, "Inner", Theme.Spacing * 2);
            Kit.Stretch(inner, new Vector2(16f, 16f), new Vector2(-16f, -16f));
            window.Tabs = Kit.Row(inner, "Tabs", Theme.Spacing);
            window.Content = Kit.Column(inner, "Content", Theme.Spacing);
            return window;
        }

        private static void Close()
        {
            if (_window == null) return;
            _window.gameObject.SetActive(false);
            WindowNotice.Host = null;
        }

        private static void Show(Tab tab)
        {
            if (_window == null) return;
            _window.Current = tab;
            Kit.Clear(_window.Tabs);
            foreach (Tab other in TabList)
                if (Shown(other))
                {
                    Tab target = other;
                    // Each button shows its own tab, and only the current tab is marked open.
                    Kit.Tab(_window.Tabs, other.Title, () => Show(target)).Open = other == tab;
                }
            Kit.Tab(_window.Tabs, Lang.T("core.compendium.close", "Close"), Close);
            Kit.Clear(_window.Content);
            // A builder that throws is logged and leaves the content partly built.
            try { tab.Build?.Invoke(_window.Content); }
            catch (Exception e) { MwLog.WarnOnce("core.compendium.build." + tab.Id, "compendium tab " + tab.Id + ": " + e.Message); }
        }

        // Entries by group, each a tab that shows its detail beside the list.
        private static void List(RectTransform host, List<BookEntry> entries, BookEntry focus, (string name, string hex)[] categories, Tab tab)
        {
            RectTransform columns = Kit.Row(host, "Catalog", Theme.Spacing * 3);
            RectTransform list = Kit.Column(columns, "Entries", Theme.Spacing);
            RectTransform detail = Kit.Column(columns, "Detail", Theme.Spacing);
            // The detail column takes the width the entry list leaves.
            detail.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var shown = new List<(BookEntry Entry, KitTab Tab)>();
            void Select(BookEntry entry)
            {
                foreach (var item in shown) item.Tab.Open = item.Entry == entry;
                if (tab != null) tab.Focus = entry.Id;
                Kit.Clear(detail);
                Detail(detail, entry);
            }
            // GroupBy keeps the order in which groups and entries first appear; a null group
            // becomes "" and gets no section header.
            foreach (IGrouping<string, BookEntry> group in entries.GroupBy(e => e.Group ?? ""))
            {
                if (group.Key.Length > 0) Kit.Section(list, group.Key);
                // The colour comes from the category whose name equals the group. With no match,
                // the default tuple gives a null hex and the names stay uncoloured.
                string hex = categories?.FirstOrDefault(c => c.name == group.Key).hex;
                foreach (BookEntry entry in group)
                {
                    // Unknown entries hide only their name; they are still coloured and can still
                    // be selected.
                    string name = entry.Known ? entry.Name ?? "" : "???";
                    if (!string.IsNullOrEmpty(hex)) name = "<color=#" + hex + ">" + name + "</color>";
                    BookEntry chosen = entry;
                    shown.Add((entry, Kit.Tab(list, name, () => Select(chosen))));
                }
            }
            // A focus id that is not in the list leaves the detail empty.
            if (focus != null) Select(focus);
        }

        private static void Detail(Transform host, BookEntry entry)
        {
            if (!entry.Known)
            {
                Kit.Label(host, "Unknown", Lang.T("core.compendium.unknown", "Not discovered yet.")).color = Theme.TextDim;
                return;
            }
            // Without a builder for the kind, the entry's name and its Detail text are shown
            // instead.
            if (!Details.TryGetValue(entry.Kind, out Action<Transform, BookEntry> build))
            {
                Kit.Section(host, entry.Name ?? "");
                Kit.WrapText(Kit.Label(host, "Detail", entry.Detail ?? ""));
                return;
            }
            try { build(host, entry); }
            catch (Exception e) { MwLog.WarnOnce("core.compendium.detail." + entry.Kind, "compendium detail: " + e.Message); }
        }
    }
}
