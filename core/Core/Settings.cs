/*
 * Keeps pages of setting rows backed by BepInEx ConfigFile entries in one section, and works out
 * which value is in effect for each row: the local stored value, the server's received value, or
 * the default. Page creates or returns a page per id, and the page's builder methods create each
 * row once per key. Tick, every frame, calls Refresh on every row; Refresh compares the value in
 * effect with the last one seen, raises Changed, and on a server publishes served rows again.
 * Receive brings server values in, and DropRetired edits the config file on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace CyriBex.Core
{
    /// <summary>Whose value is in effect.</summary>
    public enum SettingPolicy
    {
        // This machine's own value.
        Local,
        /// <summary>
        /// Members are compared by declared order: every member from SessionShared onward counts as
        /// served, so inserting a member moves that boundary.
        /// </summary>
        Client,
        Immediate,
        DependentPlayer,
        // From here on the server's value is in effect once a client has received it.
        SessionShared,
        HostPresent,
        ServerOnly,
        ServerShared,
        ServerSynced,
        Synced,
        // As Synced, but a client in a session never uses its own value: the default until the
        // server's arrives.
        Enforced,
    }

    /// <summary>Settings pages. Rows live in the plug-in's ConfigFile, section "Settings", by key.</summary>
    public static class Settings
    {
        /// <summary>
        /// Rows of every page on one ConfigFile share this section, so equal keys on two such pages
        /// address the same config key.
        /// </summary>
        internal const string Section = "Settings";
        private static readonly Dictionary<string, SettingsPage> _pages = new Dictionary<string, SettingsPage>(StringComparer.Ordinal);

        internal static IEnumerable<Setting> All => _pages.Values.SelectMany(page => page.Settings);

        public static SettingsPage Page(ConfigFile config, string id, string title)
        {
            // A page id requested with a different ConfigFile gets a fresh, empty page, and the
            // old page's rows leave All.
            if (!_pages.TryGetValue(id, out var page) || page.Config != config)
                _pages[id] = page = new SettingsPage(config, id);
            return page;
        }

        /// <summary>A row by "page.key", or null.</summary>
        public static Setting Find(string id)
        {
            // Splits at the first dot: "combat.speed.max" gives page "combat" and key "speed.max".
            // No dot, a leading dot or a null id gives null.
            int dot = id == null ? -1 : id.IndexOf('.');
            return dot > 0 && _pages.TryGetValue(id.Substring(0, dot), out var page) ? page.Row(id.Substring(dot + 1)) : null;
        }

        /// <summary>Removes keys that are no longer read from the file's settings section; "*" matches any run.</summary>
        public static void DropRetired(ConfigFile config, params string[] keys)
        {
            string path = config.ConfigFilePath;
            if (keys.Length == 0 || !File.Exists(path)) return;
            // Each key is escaped and "*" is then turned back into ".*"; the alternation is
            // anchored, so "old*" matches "oldSpeed" but not "myoldSpeed".
            var retired = new Regex("^(" + string.Join("|", keys.Select(key => Regex.Escape(key).Replace("\\*", ".*"))) + ")$");
            var lines = File.ReadAllLines(path).ToList();
            string section = null;
            bool dropped = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                // Tracks section headers so that only keys inside the Settings section can match.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                // Skips comment lines and lines where "=" is missing or comes first.
                if (section != Section || eq <= 0 || line.StartsWith("#") || !retired.IsMatch(line.Substring(0, eq).Trim())) continue;
                // The key's comment lines above it go with it.
                int first = i;
                while (first > 0 && lines[first - 1].TrimStart().StartsWith("#")) first--;
                // Removes the key line with its comment block, then steps i back so the loop
                // resumes at the line that moved up into place.
                lines.RemoveRange(first, i - first + 1);
                i = first - 1;
                dropped = true;
            }
            if (!dropped) return;
            // The file is rewritten only when something was dropped, and Reload brings the
            // ConfigFile's entries in line with the trimmed file.
            File.WriteAllLines(path, lines);
            config.Reload();
            MwLog.Debug("retired settings dropped from " + Path.GetFileName(path));
        }

        /// <summary>Fires Changed for every row whose value in effect changed.</summary>
        internal static void Tick()
        {
            // Iterates a snapshot because a Changed handler may create rows.
            foreach (var row in All.ToList()) row.Refresh();
        }
    }

    public sealed class SettingsPage
    {
        private readonly List<Setting> _rows = new List<Setting>();

        internal SettingsPage(ConfigFile config, string id) { Config = config; Id = id; }

        internal ConfigFile Config { get; }
        internal string Id { get; }

        /// <summary>All rows in creation order.</summary>
        public IReadOnlyList<Setting> Settings => _rows;

        /// <summary>
        /// The fit function is identity here, so every bool is accepted.
        /// </summary>
        public Setting<bool> Toggle(string key, string label, bool def, SettingPolicy policy = SettingPolicy.Synced, bool advanced = false)
        {
            return Add(key, () => new Setting<bool>(this, key, label, def, policy, value => value));
        }

        public Setting<float> Slider(string key, string label, float def, float min, float max, float step,
            SettingPolicy policy = SettingPolicy.Synced, bool advanced = false)
        {
            // Clamp fit: with min 0, max 2 and a stored 5, Value reads 2, and TrySetLocal(5) is
            // refused.
            return Add(key, () => new Setting<float>(this, key, label, def, policy, value => Math.Clamp(value, min, max)) { Min = min, Max = max });
        }

        public Setting<string> Choice(string key, string label, string def, string[] choices,
            SettingPolicy policy = SettingPolicy.Synced, bool advanced = false)
        {
            // Any value outside choices (ordinal comparison) reads as def.
            return Add(key, () => new Setting<string>(this, key, label, def, policy, value => Array.IndexOf(choices, value) >= 0 ? value : def));
        }

        public Setting<string> Text(string key, string label, string def, SettingPolicy policy, bool advanced = false)
        {
            // A null value reads as an empty string.
            return Add(key, () => new Setting<string>(this, key, label, def, policy, value => value ?? ""));
        }

        /// <summary>The binding row of a key registered with Keys.Register(keyId, ...).</summary>
        public KeySetting Key(string key, string keyId, string label, bool advanced = false)
        {
            // Key rows always use the Local policy and ignore server values.
            return Add(key, () => new KeySetting(this, key, keyId, label));
        }

        public void Hide(Setting row)
        {
            if (row != null) row.Hidden = true;
        }

        internal Setting Row(string key) { return _rows.FirstOrDefault(row => row.Key == key); }

        /// <summary>A key made again (a module started again) gets its existing row back.</summary>
        private T Add<T>(string key, Func<T> make) where T : Setting
        {
            // Making a key again unhides the existing row and ignores the new label, default,
            // policy and limits.
            if (Row(key) is T existing) { existing.Hidden = false; return existing; }
            var row = make();
            _rows.Add(row);
            return row;
        }
    }

    public abstract class Setting
    {
        internal Setting(SettingsPage page, string key, SettingPolicy policy)
        {
            Page = page; Key = key; Policy = policy;
        }

        internal SettingsPage Page { get; }
        internal string Key { get; }
        internal SettingPolicy Policy { get; }
        internal string Id => Page.Id + "." + Key;
        internal bool Hidden { get; set; }
        /// <summary>
        /// True for every policy declared from SessionShared onward.
        /// </summary>
        internal bool Served => Policy >= SettingPolicy.SessionShared;

        /// <summary>Raised when the value in effect changes.</summary>
        public event Action Changed;

        internal abstract void Refresh();
        /// <summary>This machine's value as sent by the server.</summary>
        internal virtual string SyncText => null;
        /// <summary>The server's value; null forgets it.</summary>
        internal virtual void Receive(string text) { }

        /// <summary>
        /// Each handler runs separately, so one that throws does not stop the rest; the warning is
        /// logged once per row and message.
        /// </summary>
        protected void RaiseChanged()
        {
            var handlers = Changed;
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { MwLog.WarnOnce("setting:" + Id + e.Message, Id + " change handler: " + LedgerRules.Reason(e)); }
            }
        }
    }

    public class Setting<T> : Setting
    {
        private readonly ConfigEntry<T> _entry;
        private readonly T _default;
        private readonly Func<T, T> _fit;
        /// <summary>
        /// _server is the last value received from the server; _seen is the value in effect at the
        /// last Refresh and is used to detect changes.
        /// </summary>
        private T _server, _seen;
        private bool _hasServer;

        internal Setting(SettingsPage page, string key, string label, T def, SettingPolicy policy, Func<T, T> fit)
            : base(page, key, policy)
        {
            _entry = page.Config.Bind(Settings.Section, key, def, label);
            _default = def;
            _fit = fit;
            // Seeded with the current value, so creating a row does not raise Changed.
            _seen = Value;
        }

        public float Min { get; internal set; }
        public float Max { get; internal set; }

        /// <summary>The value in effect.</summary>
        public T Value => _fit(ServerInEffect ? _server : Policy == SettingPolicy.Enforced && SettingsSync.IsClient ? _default : _entry.Value);

        public bool ServerHasValue => _hasServer;
        /// <summary>
        /// Only on a client; a server uses its own entry.
        /// </summary>
        public bool ServerInEffect => Served && _hasServer && SettingsSync.IsClient;
        /// <summary>This machine's own stored value.</summary>
        public string LocalText => Convert.ToString(_entry.Value, CultureInfo.InvariantCulture);

        /// <summary>Writes this machine's own value; a value the row does not accept is refused.</summary>
        public bool TrySetLocal(T value, out string error)
        {
            // Only values that fit leaves unchanged are accepted: a 0–2 slider refuses 3 because
            // the clamp gives 2, and a choice refuses names outside its list.
            if (!EqualityComparer<T>.Default.Equals(_fit(value), value))
            {
                error = Id + " does not accept " + value;
                return false;
            }
            error = null;
            _entry.Value = value;
            // Refreshes at once, so Changed fires within this call rather than on the next Tick.
            Refresh();
            return true;
        }

        internal override void Refresh()
        {
            T now = Value;
            if (EqualityComparer<T>.Default.Equals(now, _seen)) return;
            _seen = now;
            // On the server, a change to a served row sends the settings out again.
            if (Served && SettingsSync.IsServer) SettingsSync.Publish();
            RaiseChanged();
        }

        internal override string SyncText => LocalText;

        internal override void Receive(string text)
        {
            try
            {
                // Null clears the server value, so the row falls back to its local or default
                // value.
                _hasServer = text != null;
                // Parsed with the invariant culture, so a float arrives as "0.5" whatever this
                // machine's locale.
                _server = text != null ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : default;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                // An unreadable value counts as no server value and is warned about once per row.
                _hasServer = false;
                MwLog.WarnOnce("setting.receive:" + Id, Id + ": the server's value is unreadable");
            }
            // Refreshes in both cases, so dropping or changing the server value raises Changed
            // when the value in effect moves.
            Refresh();
        }
    }

    /// <summary>A key-binding row: the combo of the key registered under KeyId.</summary>
    public sealed class KeySetting : Setting
    {
        private readonly ConfigEntry<string> _entry;
        private string _seen;

        internal KeySetting(SettingsPage page, string key, string keyId, string label) : base(page, key, SettingPolicy.Local)
        {
            KeyId = keyId;
            // Defaults to the key's registered default, so a key registered after its row is made
            // gets "None" as the stored default.
            _entry = page.Config.Bind(Settings.Section, key, Keys.DefaultOf(keyId), label);
            _seen = _entry.Value;
        }

        public string KeyId { get; }

        internal string Combo
        {
            get { return _entry.Value; }
            // Setting refreshes immediately; Keys reads the new combo on its next Tick.
            set { _entry.Value = value; Refresh(); }
        }

        internal override void Refresh()
        {
            // Ordinal string comparison, so a change of case alone also raises Changed.
            if (_entry.Value == _seen) return;
            _seen = _entry.Value;
            RaiseChanged();
        }
    }

    /// <summary>The settings window's rows.</summary>
    public static class SettingsWindow
    {
        /// <summary>The key-binding rows shown; plug-ins filter them with a postfix.</summary>
        internal static List<Setting> KeyRows()
        {
            // Hidden rows are left out of the window.
            return Settings.All.Where(row => row is KeySetting && !row.Hidden).ToList();
        }
    }
}
