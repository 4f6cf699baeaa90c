/*
 * Moves a piece's repair-relevant inscription data between peers as a compact string and decides
 * when a repair counts. Pack writes "prefab,tier" and then one "id,tier,roll" entry for each
 * relevant filled inscription, joined by semicolons. Read checks the whole string against the
 * visible prefab and the item tier before summing totals through InscriptionRules. The other
 * helpers gate the stamp: a real rise in health, the same sender inside the time window, the ward
 * results, and keeping an existing stamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Equipment {
    // Packs and reads repair inscription stamps with invariant culture.
    internal static class RepairStampRules {
        private static readonly CultureInfo Format = CultureInfo.InvariantCulture;

        /// <summary>
        /// request runs only after repair reports success.
        /// </summary>
        internal static bool RepairThenRequest(Func<bool> repair, Action request) {
            if (!repair()) return false;
            request();
            return true;
        }

        internal static bool CanStamp(InscriptionTotals totals, bool supports, bool fireplace) {
            // && binds tighter than ||, so each flag is paired with its own stat.
            return supports && totals.StructuralSupportPercent > 0f ||
                fireplace && totals.FuelBurnRateReduction > 0f;
        }

        internal static bool Repaired(float before, float after, float maxHealth) {
            // Health must start above 0 and below max, then rise.
            return before > 0f && before < maxHealth && after > before;
        }

        // The same peer that repaired, within two seconds.
        internal static bool MatchesRepair(long sender, long repairedBy, float elapsed) {
            return sender != 0 && sender == repairedBy && elapsed >= 0f && elapsed <= 2f;
        }

        // Only the three repair-relevant inscriptions travel.
        private static bool Relevant(string id) {
            return id == "I59" || id == "I65" || id == "I12";
        }

        internal static string Pack(int prefab, Tier itemTier, InscriptionState state) {
            if (prefab == 0 || state.Fills == null) return "";
            List<string> parts = new List<string> {
                prefab.ToString(Format) + "," + ((int)itemTier).ToString(Format),
            };
            foreach (var fill in state.Fills) {
                if (!fill.Known || fill.Empty || !Relevant(fill.Id)) continue;
                // A Common fill takes the item's tier.
                Tier tier = fill.Tier == Tier.Common ? itemTier : fill.Tier;
                parts.Add(fill.Id + "," + ((int)tier).ToString(Format) + "," +
                    InscriptionRules.ClampRoll(fill.Roll).ToString("R", Format));
            }
            // An empty string means no relevant fill, so only the header would have been written.
            return parts.Count <= 1 ? "" : string.Join(";", parts);
        }

        internal static InscriptionTotals Read(string value, int visiblePrefab) {
            // A bad value never stamps a partial set.
            if (visiblePrefab == 0 || string.IsNullOrEmpty(value) || value.Length > 128) return default(InscriptionTotals);
            string[] parts = value.Split(';');
            // A valid string has one header and one to three entries.
            if (parts.Length < 2 || parts.Length > 4) return default(InscriptionTotals);
            string[] head = parts[0].Split(',');
            int prefab;
            Tier itemTier;
            if (head.Length != 2 || !int.TryParse(head[0], System.Globalization.NumberStyles.Integer, Format, out prefab) ||
                prefab != visiblePrefab || !ReadTier(head[1], out itemTier) || parts.Length - 1 > InscriptionRules.CapFor(itemTier)) {
                return default(InscriptionTotals);
            }
            InscriptionFill[] fills = new InscriptionFill[parts.Length - 1];
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < fills.Length; i++) {
                string[] bits = parts[i + 1].Split(',');
                InscriptionDef definition;
                Tier rowTier;
                float roll;
                // Every row needs three fields, a relevant id not seen before, a known definition,
                // a tier between that definition's lowest tier and the item tier, and a finite
                // positive roll. Any failure discards all rows.
                if (bits.Length != 3 || !Relevant(bits[0]) || !seen.Add(bits[0]) ||
                    !InscriptionRules.TryGet(bits[0], out definition) || !ReadTier(bits[1], out rowTier) ||
                    rowTier < definition.LowestTier || rowTier > itemTier ||
                    !float.TryParse(bits[2], System.Globalization.NumberStyles.Float, Format, out roll) ||
                    !InscriptionRules.IsFinite(roll) || roll <= 0f) {
                    return default(InscriptionTotals);
                }
                fills[i] = new InscriptionFill {
                    Known = true,
                    Id = definition.Id,
                    Tier = rowTier,
                    Roll = InscriptionRules.ClampRoll(roll),
                };
            }
            return InscriptionRules.TotalsFor(new InscriptionState {
                Count = fills.Length,
                Fills = fills,
            }, InscriptionKind.Hammer, itemTier);
        }

        private static bool ReadTier(string text, out Tier tier) {
            int value;
            // NumberStyles.None rejects signs and whitespace. Values outside Common..Ascendant
            // fail even when they parse.
            bool ok = int.TryParse(text, System.Globalization.NumberStyles.None, Format, out value);
            tier = (Tier)value;
            return ok && tier >= Tier.Common && tier <= Tier.Ascendant;
        }

        internal static bool WardAllows(IEnumerable<bool> coveringWards) {
            bool ruled = false;
            // Returns true when no ward covers the spot, or as soon as any covering ward yields
            // true. It returns false only when every covering ward yields false.
            foreach (bool denies in coveringWards) {
                if (denies) return true;
                ruled = true;
            }
            return !ruled;
        }

        // A piece's later repairs keep its first stamp.
        internal static float NewStamp(float saved, float rolled) {
            // Gives 0, leaving the saved value alone, when the saved value is already a stamp or
            // the new roll is not one. Otherwise it gives the roll.
            return PlacementRules.HasStamp(saved) || !PlacementRules.HasStamp(rolled) ? 0f : rolled;
        }
    }
}
