/*
 * Reads, checks and writes the attack override file. A small recursive JSON reader turns text into
 * maps, lists, strings, numbers and booleans; TryParse walks the root into AttackFile rules
 * through Items and Block, and Serialize writes rules back as compact or indented JSON. Every
 * factor is clamped to per-field ranges, and malformed, unknown, duplicate or excess entries are
 * counted as ignored rather than failing the file. Packed chains the sync path: input size check,
 * parse, summary note, serialize, output size check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CyriBex.Equipment
{
    public static class AttackOverrideRules
    {
        /// <summary>
        /// MaxInput bounds the file in bytes before reading and in characters before parsing;
        /// MaxPacked bounds the serialized text; MaxItems caps stored rules; MaxDepth limits nested
        /// containers; only Version 1 is accepted.
        /// </summary>
        public const int MaxItems = 128, MaxName = 64, MaxDepth = 6, MaxPacked = 16384,
            MaxInput = 262144, Version = 1;

        public const float DamageMin = 0.10f, DamageMax = 5.00f;

        public const string FileName = "attacks.json";

        /// <summary>
        /// Listed in the enum's declaration order, so each index equals (int)field; AttackBlock
        /// sizes its array from this length, and Block and Append walk it, so a field missing here
        /// is never read or written.
        /// </summary>
        public static readonly AttackField[] Fields =
        {
            AttackField.Stamina, AttackField.Eitr, AttackField.Health, AttackField.Force,
            AttackField.Stagger, AttackField.Range, AttackField.Velocity, AttackField.Accuracy,
            AttackField.DrawMin, AttackField.DrawStamina, AttackField.Reload,
        };

        /// <summary>
        /// The aliases share values with their base fields, so BowStamina writes as "drawStamina"
        /// and CrossbowStamina as "stamina"; any value not matched falls to "reload".
        /// </summary>
        public static string Key(AttackField field)
        {
            switch (field)
            {
                case AttackField.Stamina:
                    return "stamina";
                case AttackField.Eitr:
                    return "eitr";
                case AttackField.Health:
                    return "health";
                case AttackField.Force:
                    return "force";
                case AttackField.Stagger:
                    return "stagger";
                case AttackField.Range:
                    return "range";
                case AttackField.Velocity:
                    return "velocity";
                case AttackField.Accuracy:
                    return "accuracy";
                case AttackField.DrawMin:
                    return "drawMin";
                case AttackField.DrawStamina:
                    return "drawStamina";
                default:
                    return "reload";
            }
        }

        /// <summary>
        /// Lower bounds: 0.5 for Range, 0.25 for Velocity, Reload and DrawMin, 0 otherwise.
        /// </summary>
        public static float Min(AttackField field)
        {
            switch (field)
            {
                case AttackField.Range:
                    return 0.5f;
                case AttackField.Velocity:
                case AttackField.Reload:
                case AttackField.DrawMin:
                    return 0.25f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Upper bounds: 5 for Force and Stagger, 2 for Range, 3 for Velocity, Accuracy, Reload and
        /// DrawMin, 4 for the rest.
        /// </summary>
        public static float Max(AttackField field)
        {
            switch (field)
            {
                case AttackField.Force:
                case AttackField.Stagger:
                    return 5f;
                case AttackField.Range:
                    return 2f;
                case AttackField.Velocity:
                case AttackField.Accuracy:
                case AttackField.Reload:
                case AttackField.DrawMin:
                    return 3f;
                default:
                    return 4f;
            }
        }

        /// <summary>
        /// NaN or infinity becomes the neutral 1 rather than a bound; otherwise Range 10 becomes 2
        /// and Velocity 0.1 becomes 0.25.
        /// </summary>
        public static float Clamp(AttackField field, float factor)
        {
            if (float.IsNaN(factor) || float.IsInfinity(factor)) return 1f;
            return Math.Max(Min(field), Math.Min(Max(field), factor));
        }

        public static float ClampDamage(float factor)
        {
            if (float.IsNaN(factor) || float.IsInfinity(factor)) return 1f;
            return Math.Max(DamageMin, Math.Min(DamageMax, factor));
        }

        /// <summary>
        /// A file value wins over the preset; a null block or unset field falls back to the preset,
        /// and either result is clamped.
        /// </summary>
        public static float FieldFactor(AttackField field, AttackBlock block, float preset)
        {
            float? file = block == null ? null : block.Get(field);
            return Clamp(field, file.GetValueOrDefault(preset));
        }

        /// <summary>
        /// Anything within 0.000001 of 1 counts as unchanged; NaN never counts as a change.
        /// </summary>
        public static bool ChangesDamage(float factor)
        {
            return !float.IsNaN(factor) && Math.Abs(factor - 1f) > 0.000001f;
        }

        /// <summary>
        /// File value wins, else preset, then clamped to 0.10–5.00, so 8 gives 5.
        /// </summary>
        public static float DamageFactor(float? file, float preset)
        {
            return ClampDamage(file.HasValue ? file.Value : preset);
        }

        /// <summary>
        /// Non-finite live values pass through, and zero stays zero even with a non-finite factor;
        /// live 20 with factor 1.5 gives 30.
        /// </summary>
        public static float Scale(float live, float factor)
        {
            if (float.IsNaN(live) || float.IsInfinity(live)) return live;
            if (live == 0f) return 0f;
            return live * factor;
        }

        /// <summary>
        /// Ammo never takes overrides; otherwise a file rule always applies, and a preset family
        /// only for craftable items.
        /// </summary>
        public static bool Applies(bool ammo, bool fileRule, bool presetFamily, bool craftable)
        {
            return !ammo && (fileRule || (presetFamily && craftable));
        }

        /// <summary>
        /// True only for a native secondary that was not supplied and is neither charge nor of a
        /// charge family.
        /// </summary>
        public static bool ApplySecondary(bool native, bool supplied, bool charge, bool chargeFamily)
        {
            return native && !supplied && !charge && !chargeFamily;
        }

        /// <summary>
        /// Counts per occurrence, so a repeated unknown name counts each time.
        /// </summary>
        public static int UnknownCount(IEnumerable<string> names, ISet<string> seen)
        {
            int count = 0;
            foreach (string name in names) if (!seen.Contains(name)) count++;
            return count;
        }

        /// <summary>
        /// Accepts 1–64 letters, digits, underscores and hyphens and returns the name unchanged,
        /// else null; char.IsLetterOrDigit also admits non-ASCII letters.
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxName) return null;
            foreach (char c in name)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return null;
            return name;
        }

        /// <summary>
        /// Null when nothing was ignored; with 3 ignored and the first at "items" it reads "3
        /// entries were ignored (first: items)".
        /// </summary>
        public static string Summary(AttackFile file)
        {
            if (file == null || file.Ignored == 0) return null;
            return file.Ignored + (file.Ignored == 1 ? " entry was" : " entries were")
                + " ignored (first: " + file.FirstIgnored + ")";
        }

        public static bool FileTooLarge(long bytes)
        {
            return bytes > MaxInput;
        }

        public static bool PackedFits(int length)
        {
            return length <= MaxPacked;
        }

        public static string Packed(long fileBytes, Func<string> read, out string error)
        {
            string note;
            return Packed(fileBytes, read, out error, out note);
        }

        /// <summary>
        /// Returns an empty string on any failure and when no rules survive; error is set only on
        /// failure, while note may accompany an empty result. The size check runs before read, so
        /// an oversized file is never read, and an over-large packed result drops the note too.
        /// </summary>
        public static string Packed(long fileBytes, Func<string> read, out string error, out string note)
        {
            error = null;
            note = null;
            if (FileTooLarge(fileBytes))
            {
                error = "larger than " + MaxInput + " bytes";
                return "";
            }
            AttackFile file;
            if (!TryParse(read(), out file))
            {
                error = file.Error;
                return "";
            }
            note = Summary(file);
            if (file.Rules.Count == 0) return "";
            string packed = Serialize(file.Rules, false);
            if (!PackedFits(packed.Length))
            {
                error = "too large to sync";
                note = null;
                return "";
            }
            return packed;
        }

        /// <summary>
        /// Empty or null input is a valid file with no rules. Reader syntax errors become Error; a
        /// non-object root or a version that is not exactly the number 1 fails the file, but a
        /// missing version is accepted and unknown top-level keys are only counted.
        /// </summary>
        public static bool TryParse(string json, out AttackFile file)
        {
            file = new AttackFile();
            if (string.IsNullOrEmpty(json)) return true;
            if (json.Length > MaxInput)
            {
                file.Error = "attack overrides are larger than " + MaxInput + " characters";
                return false;
            }
            object root;
            try
            {
                root = new Reader(json).Document();
            }
            catch (FormatException ex)
            {
                file.Error = ex.Message;
                return false;
            }
            Dictionary<string, object> map = root as Dictionary<string, object>;
            if (map == null)
            {
                file.Error = "attack overrides are not a JSON object";
                return false;
            }
            foreach (KeyValuePair<string, object> pair in map)
            {
                if (pair.Key == "version")
                {
                    if (!(pair.Value is double) || (double)pair.Value != Version)
                    {
                        file.Error = "unsupported version";
                        return false;
                    }
                }
                else if (pair.Key == "items")
                    Items(pair.Value, file);
                else
                    file.Ignore(pair.Key);
            }
            return true;
        }

        /// <summary>
        /// Rules is case-insensitive while the reader's maps are ordinal, so "MaceIron" and
        /// "maceiron" both parse but the second is ignored as a duplicate. Entries past MaxItems
        /// are ignored, damage is clamped to 0.10–5.00, and a rule with nothing set is not stored,
        /// so it takes no slot.
        /// </summary>
        private static void Items(object value, AttackFile file)
        {
            Dictionary<string, object> items = value as Dictionary<string, object>;
            if (items == null)
            {
                file.Ignore("items");
                return;
            }
            foreach (KeyValuePair<string, object> pair in items)
            {
                string name = CleanName(pair.Key);
                Dictionary<string, object> body;
                if (name == null || (body = pair.Value as Dictionary<string, object>) == null)
                {
                    file.Ignore(pair.Key);
                    continue;
                }
                if (file.Rules.ContainsKey(name) || file.Rules.Count >= MaxItems)
                {
                    file.Ignore(name);
                    continue;
                }
                AttackRule rule = new AttackRule();
                foreach (KeyValuePair<string, object> entry in body)
                {
                    if (entry.Key == "damage")
                    {
                        double d;
                        if (Number(entry.Value, out d)) rule.Damage = (float)Math.Max(DamageMin, Math.Min(DamageMax, d));
                        else file.Ignore(name + ".damage");
                    }
                    else if (entry.Key == "primary")
                        Block(entry.Value, rule.Primary, name + ".primary", file);
                    else if (entry.Key == "secondary")
                        Block(entry.Value, rule.Secondary, name + ".secondary", file);
                    else
                        file.Ignore(name + "." + entry.Key);
                }
                if (!rule.IsEmpty) file.Rules[name] = rule;
            }
        }

        /// <summary>
        /// Each key is matched against every field's Key; a number is clamped to that field's
        /// range, so "range": 10 is stored as 2. Non-numbers and unknown keys are counted under
        /// their dotted path, such as "MaceIron.primary.speed".
        /// </summary>
        private static void Block(object value, AttackBlock block, string where, AttackFile file)
        {
            Dictionary<string, object> body = value as Dictionary<string, object>;
            if (body == null)
            {
                file.Ignore(where);
                return;
            }
            foreach (KeyValuePair<string, object> entry in body)
            {
                bool known = false;
                foreach (AttackField field in Fields)
                {
                    if (Key(field) != entry.Key) continue;
                    known = true;
                    double v;
                    if (Number(entry.Value, out v))
                        block.Set(field, (float)Math.Max(Min(field), Math.Min(Max(field), v)));
                    else
                        file.Ignore(where + "." + entry.Key);
                }
                if (!known) file.Ignore(where + "." + entry.Key);
            }
        }

        /// <summary>
        /// Accepts only finite numbers; Reader yields NaN for numeric text it could not convert, so
        /// such values end up ignored here.
        /// </summary>
        private static bool Number(object value, out double number)
        {
            number = 0;
            if (!(value is double) || double.IsNaN((double)value) || double.IsInfinity((double)value)) return false;
            number = (double)value;
            return true;
        }

        /// <summary>
        /// Writes version first, then each non-empty rule with damage, primary and secondary in
        /// that order; pretty only breaks and indents the item lines. Key X with Damage 1.5 and
        /// primary stamina 2 packs to
        /// {"version":1,"items":{"X":{"damage":1.5,"primary":{"stamina":2}}}}.
        /// </summary>
        public static string Serialize(Dictionary<string, AttackRule> rules, bool pretty)
        {
            StringBuilder o = new StringBuilder();
            string br = pretty ? "\n" : "";
            string pad = pretty ? "  " : "";
            o.Append('{').Append(br).Append(pad).Append("\"version\":").Append(Version.ToString(CultureInfo.InvariantCulture));
            o.Append(',').Append(br).Append(pad).Append("\"items\":{");
            bool first = true;
            foreach (KeyValuePair<string, AttackRule> pair in rules)
            {
                if (pair.Value == null || pair.Value.IsEmpty) continue;
                o.Append(first ? "" : ",").Append(br).Append(pad).Append(pad).Append(Quote(pair.Key)).Append(':').Append('{');
                first = false;
                AttackRule r = pair.Value;
                bool any = false;
                if (r.Damage.HasValue)
                {
                    o.Append("\"damage\":").Append(Num(r.Damage.Value));
                    any = true;
                }
                any = Append(o, "primary", r.Primary, any);
                Append(o, "secondary", r.Secondary, any);
                o.Append('}');
            }
            o.Append(first ? "" : br + pad).Append('}').Append(br).Append('}');
            return o.ToString();
        }

        /// <summary>
        /// Returns true once anything in this rule has been written, which tells the next block to
        /// lead with a comma; an empty block writes nothing and passes any through.
        /// </summary>
        private static bool Append(StringBuilder b, string name, AttackBlock block, bool any)
        {
            if (block.IsEmpty) return any;
            b.Append(any ? "," : "").Append('"').Append(name).Append("\":{");
            bool first = true;
            foreach (AttackField field in Fields)
            {
                float? v = block.Get(field);
                if (!v.HasValue) continue;
                b.Append(first ? "" : ",").Append('"').Append(Key(field)).Append("\":").Append(Num(v.Value));
                first = false;
            }
            b.Append('}');
            return true;
        }

        /// <summary>
        /// Round-trip format in the invariant culture, so the text parses back to the same float in
        /// any locale.
        /// </summary>
        private static string Num(float v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every factor is 1, so this sample shows the file's shape without changing anything.
        /// </summary>
        public static string Example()
        {
            Dictionary<string, AttackRule> rules =
                new Dictionary<string, AttackRule>(StringComparer.OrdinalIgnoreCase);
            AttackRule mace = new AttackRule { Damage = 1f };
            foreach (AttackField f in new[] { AttackField.Stamina, AttackField.Force, AttackField.Stagger })
                mace.Primary.Set(f, 1f);
            mace.Secondary.Set(AttackField.Stamina, 1f);
            rules["MaceIron"] = mace;
            return Serialize(rules, true);
        }

        /// <summary>
        /// Escapes quotes, backslashes and control characters; names passing CleanName need none of
        /// this, but Serialize quotes whatever key it is given.
        /// </summary>
        private static string Quote(string s)
        {
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Recursive descent over one string: _i is the cursor and _depth the current container
        /// nesting. Each syntax error throws FormatException with a position, which TryParse turns
        /// into the file's Error.
        /// </summary>
        private sealed class Reader
        {
            private readonly string _s;
            private int _i;
            private int _depth;

            public Reader(string s)
            {
                _s = s;
            }

            /// <summary>
            /// Only whitespace may follow the value, so "{} x" fails with trailing text.
            /// </summary>
            public object Document()
            {
                object value = Value();
                Space();
                if (_i < _s.Length) throw new FormatException("trailing text at " + _i);
                return value;
            }

            private void Space()
            {
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r')) _i++;
            }

            private char Take()
            {
                if (_i >= _s.Length) throw new FormatException("unexpected end");
                return _s[_i++];
            }

            /// <summary>
            /// Objects and arrays both count toward the depth limit, so a seventh nested container
            /// throws. Anything not opening with a brace, quote or literal word is tried as a
            /// number.
            /// </summary>
            private object Value()
            {
                Space();
                if (_i >= _s.Length) throw new FormatException("unexpected end");
                char c = _s[_i];
                if (c == '{' || c == '[')
                {
                    if (++_depth > MaxDepth) throw new FormatException("nested deeper than " + MaxDepth);
                    object value = c == '{' ? (object)Map() : List();
                    _depth--;
                    return value;
                }
                if (c == '"') return Text();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                return Number();
            }

            /// <summary>
            /// When fewer characters remain than the word's length the comparison fails, so a
            /// truncated "tru" falls through to Number and throws there.
            /// </summary>
            private bool Word(string w)
            {
                if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) return false;
                _i += w.Length;
                return true;
            }

            /// <summary>
            /// A repeated key fails the whole document rather than one value overriding the other.
            /// </summary>
            private Dictionary<string, object> Map()
            {
                _i++;
                Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.Ordinal);
                Space();
                if (_i < _s.Length && _s[_i] == '}') { _i++; return map; }
                while (true)
                {
                    Space();
                    if (_i >= _s.Length || _s[_i] != '"') throw new FormatException("expected a key at " + _i);
                    string key = Text();
                    if (map.ContainsKey(key)) throw new FormatException("repeated key at " + _i);
                    Space();
                    if (Take() != ':') throw new FormatException("expected ':' at " + _i);
                    map[key] = Value();
                    Space();
                    char n = Take();
                    if (n == '}') return map;
                    if (n != ',') throw new FormatException("expected ',' or '}' at " + _i);
                }
            }

            /// <summary>
            /// Arrays are parsed, but TryParse, Items and Block read only objects, so an array in
            /// their place is counted as ignored.
            /// </summary>
            private List<object> List()
            {
                _i++;
                List<object> list = new List<object>();
                Space();
                if (_i < _s.Length && _s[_i] == ']') { _i++; return list; }
                while (true)
                {
                    list.Add(Value());
                    Space();
                    char n = Take();
                    if (n == ']') return list;
                    if (n != ',') throw new FormatException("expected ',' or ']' at " + _i);
                }
            }

            private string Text()
            {
                _i++;
                StringBuilder b = new StringBuilder();
                while (true)
                {
                    char c = Take();
                    if (c == '"') return b.ToString();
                    if (c < 0x20) throw new FormatException("control character in text at " + (_i - 1));
                    if (c != '\\') { b.Append(c); continue; }
                    char e = Take();
                    switch (e)
                    {
                        case '"': case '\\': case '/': b.Append(e); break;
                        case 'n': b.Append('\n'); break;
                        case 't': b.Append('\t'); break;
                        case 'r': b.Append('\r'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u':
                            int u = 0;
                            for (int k = 0; k < 4; k++)
                            {
                                int d = _i < _s.Length ? Hex(_s[_i]) : -1;
                                if (d < 0) throw new FormatException("bad escape at " + _i);
                                u = u * 16 + d;
                                _i++;
                            }
                            b.Append((char)u);
                            break;
                        default: throw new FormatException("bad escape at " + (_i - 1));
                    }
                }
            }

            private static int Hex(char c)
            {
                if (c >= '0' && c <= '9') return c - '0';
                if (c >= 'a' && c <= 'f') return c - 'a' + 10;
                if (c >= 'A' && c <= 'F') return c - 'A' + 10;
                return -1;
            }

            private bool Digit()
            {
                return _i < _s.Length && _s[_i] >= '0' && _s[_i] <= '9';
            }

            private int Digits()
            {
                int start = _i;
                while (Digit()) _i++;
                return _i - start;
            }

            /// <summary>
            /// Follows the JSON number grammar: optional minus, a lone 0 or digits without a
            /// leading zero, then an optional fraction and exponent each needing a digit. "01" and
            /// "1." throw; "-0.5e+2" reads as -50.
            /// </summary>
            private double Number()
            {
                int start = _i;
                if (_i < _s.Length && _s[_i] == '-') _i++;
                if (_i < _s.Length && _s[_i] == '0')
                {
                    _i++;
                    if (Digit()) throw new FormatException("bad value at " + start);
                }
                else if (Digits() == 0)
                    throw new FormatException("bad value at " + start);
                if (_i < _s.Length && _s[_i] == '.')
                {
                    _i++;
                    if (Digits() == 0) throw new FormatException("bad value at " + start);
                }
                if (_i < _s.Length && (_s[_i] == 'e' || _s[_i] == 'E'))
                {
                    _i++;
                    if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
                    if (Digits() == 0) throw new FormatException("bad value at " + start);
                }
                double number;
                // A failed conversion yields NaN, which Number later rejects.
                return double.TryParse(_s.Substring(start, _i - start),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number) ? number : double.NaN;
            }
        }
    }
}
