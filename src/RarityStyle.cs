/*
 * Builds rich-text display strings from RarityRules.Defs: a colored tier line, a colored item
 * name, and percent bonuses on tooltip lines. It also finds a tier again in text that contains a
 * tier line. Lines, Starts and Names are built once at type initialization from the same table,
 * and any tier value outside it falls back to Common. ColorName keeps a bounded cache for each
 * tier, while TierFromText remembers only the last string instance it saw.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace CyriBex.Equipment {
    // Display names only, never a save value.
    public static class RarityStyle {
        /// <summary>
        /// Lines holds full "&lt;color=hex&gt;Name&lt;/color&gt;" spans. Starts holds only the
        /// opening "&lt;color=hex" without "&gt;", so ColorName can spot names that already carry a
        /// color.
        /// </summary>
        private static readonly string[] Lines = BuildLines();
        private static readonly string[] Starts = BuildStarts();
        // Styled names per tier, each dictionary cleared once it reaches NameLimit.
        private readonly static Dictionary<string, string>[] Names = BuildNames();
        private const int NameLimit = 512;
        private static string _lastText;
        private static Tier? _lastTier;
        /// <summary>
        /// Uses the same Common fallback as RarityRules.Of.
        /// </summary>
        public static TierDef Def(Tier tier) {
            int i = (int)tier;
            return RarityRules.Defs[i < 0 || i >= RarityRules.Defs.Length ? (int)Tier.Common : i];
        }
        public static string Hex(Tier tier) { return Def(tier).Hex; }
        public static bool HasFrame(Tier tier) { return Def(tier).Frame; }
        // Counted only on an actual build, never on a cached name.
        public static int NameBuilds { get; private set; }
        private static string[] BuildLines() {
            TierDef[] defs = RarityRules.Defs;
            string[] lines = new string[defs.Length];
            for (int i = 0; i < lines.Length; i++) lines[i] = "<color=" + defs[i].Hex + ">" + defs[i].Name + "</color>";
            return lines;
        }
        private static string[] BuildStarts() {
            TierDef[] defs = RarityRules.Defs;
            string[] starts = new string[defs.Length];
            for (int i = 0; i < starts.Length; i++) starts[i] = "<color=" + defs[i].Hex;
            return starts;
        }
        private static Dictionary<string, string>[] BuildNames() {
            Dictionary<string, string>[] names = new Dictionary<string, string>[RarityRules.Defs.Length];
            for (int i = 0; i < names.Length; i++) names[i] = new Dictionary<string, string>(StringComparer.Ordinal);
            return names;
        }
        private static int Index(Tier tier) {
            int i = (int)tier;
            return i < 0 || i >= RarityRules.Defs.Length ? (int)Tier.Common : i;
        }
        public static string TierLine(Tier tier) { return Lines[Index(tier)]; }
        public static string ColorName(Tier tier, string name) {
            int index = Index(tier);
            // A null name yields an empty colored span.
            if (name == null) return Starts[index] + "></color>";
            // A name that already opens with this tier's color is returned as it is, so styling it
            // again does not nest tags.
            if (name.StartsWith(Starts[index], StringComparison.OrdinalIgnoreCase)) return name;
            var names = Names[index];
            if (names.TryGetValue(name, out string styled)) return styled;
            // The whole cache is dropped once full, which keeps each tier under NameLimit entries.
            if (names.Count >= NameLimit) names.Clear();
            styled = Starts[index] + ">" + name + "</color>";
            names[name] = styled;
            NameBuilds++;
            return styled;
        }
        /// <summary>
        /// A multiplier of 1 or less gives 0, so no negative bonus is shown. For example, 1.10
        /// gives 10.
        /// </summary>
        public static int Percent(float multiplier) { return multiplier <= 1f ? 0 : (int)Math.Round((multiplier - 1f) * 100f, MidpointRounding.AwayFromZero); }
        public static string Bonus(Tier tier, float multiplier) {
            int percent = Percent(multiplier);
            // Returns an empty string when there is no bonus, so Format appends nothing.
            return percent > 0 ? " <color=" + Hex(tier) + ">+" + percent + "%</color>" : "";
        }
        public static string BonusText(float multiplier) {
            int percent = Percent(multiplier);
            return percent > 0 ? "+" + percent + "%" : "";
        }
        public static Tier? TierFromText(string text) {
            if (string.IsNullOrEmpty(text)) return null;
            // Matches by reference only: an equal string held in another instance is looked up
            // again. A null result is remembered as well.
            if (ReferenceEquals(text, _lastText)) return _lastTier;
            Tier? result = FindTier(text);
            _lastText = text;
            _lastTier = result;
            return result;
        }
        private static Tier? FindTier(string text) {
            // Checks first for a tier line at the start of the text. Otherwise it searches
            // anywhere, but only in text containing "</color>", and the first tier in Defs order
            // wins.
            for (int i = 0; i < Lines.Length; i++)
                if (string.CompareOrdinal(text, 0, Lines[i], 0, Lines[i].Length) == 0) return RarityRules.Defs[i].Tier;
            if (text.IndexOf("</color>", StringComparison.Ordinal) < 0) return null;
            for (int i = 0; i < Lines.Length; i++) if (text.IndexOf(Lines[i], StringComparison.Ordinal) >= 0) return RarityRules.Defs[i].Tier;
            return null;
        }
        public static string Format(string text, Tier tier, float damage, float armor, float block, float durability) {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            // The tier line always comes first. Null text is treated as empty, giving the tier
            // line and a newline.
            result.Append(TierLine(tier)).Append('\n');
            string[] lines = (text ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                if (i > 0) result.Append('\n');
                result.Append(lines[i]).Append(BonusFor(lines[i], tier, damage, armor, block, durability));
            }
            return result.ToString();
        }
        private static string BonusFor(string line, Tier tier, float damage, float armor, float block, float durability) {
            // A damage line is recognized by its prefix together with the orange color tag. The
            // other stats need only their prefix.
            if (line.StartsWith("$inventory_", StringComparison.Ordinal) && line.Contains("<color=orange>")) return Bonus(tier, damage);
            if (line.StartsWith("$item_armor:", StringComparison.Ordinal)) return Bonus(tier, armor);
            if (line.StartsWith("$item_blockarmor:", StringComparison.Ordinal)) return Bonus(tier, block);
            if (line.StartsWith("$item_durability:", StringComparison.Ordinal)) return Bonus(tier, durability);
            return "";
        }
    }
}
