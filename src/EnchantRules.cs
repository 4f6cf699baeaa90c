/*
 * Holds the shared rules for enchanting actions on an item whose state is a string-to-string
 * dictionary. Action requests are encoded as plain text, with an optional category suffix on
 * Reroll. CategoryOf sorts definitions into Offense, Defense or Utility, which is what a steered
 * reroll filters on. Cost, StationAllows and the Outcome methods price and describe an action
 * without changing anything. UpgradeData, TryCutSocket, RollBonuses and Reroll change the
 * dictionary in place: each reads state through the Rarity, Socket or Inscription rules, edits it,
 * and writes it back. RetireEtch and RetiredItem strip rune keys and identify rune items.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    public static class EnchantRules
    {
        public const string CutSocket = "Cut socket";
        private const string SteerSeparator = ":";
        public const string SteerTrophyKey = "MW.SteerTrophy";
        public const string Crystal = "Crystal";
        public const string Silver = "Silver";
        public const string BlackMetal = "BlackMetal";
        internal const string FistwrightEnchant = "I114";
        public static readonly string[] Actions = { CutSocket, "Fuse gems", "Reroll", "Upgrade" };
        /// <summary>
        /// Any means no category restriction; it is never written into a request.
        /// </summary>
        public enum Steer { Any, Offense, Defense, Utility }
        public static readonly Steer[] Steers = { Steer.Any, Steer.Offense, Steer.Defense, Steer.Utility };

        /// <summary>
        /// Only Reroll carries a suffix. For example, Reroll with Offense gives "Reroll:Offense",
        /// while Upgrade with Defense gives just "Upgrade".
        /// </summary>
        public static string Request(string action, Steer steer)
        {
            return action == "Reroll" && steer != Steer.Any ? action + SteerSeparator + steer : action;
        }

        /// <summary>
        /// Strict inverse of Request. On any failure it returns false with action set to "" and
        /// steer set to Any.
        /// </summary>
        public static bool ParseRequest(string text, out string action, out Steer steer)
        {
            action = "";
            steer = Steer.Any;
            if (string.IsNullOrEmpty(text)) return false;
            int split = text.IndexOf(SteerSeparator, StringComparison.Ordinal);
            if (split < 0)
            {
                if (text != "Upgrade" && text != "Reroll" && text != "Fuse gems" &&
                    text != CutSocket) return false;
                action = text;
                return true;
            }
            string name = text.Substring(split + 1);
            Steer parsed;
            // Accepts only "Reroll:" followed by the exact name of a non-Any Steer. Enum.TryParse
            // also accepts numbers, so "Reroll:1" would parse as Offense, but the name comparison
            // rejects it. IsDefined rejects numbers that match no member.
            if (text.Substring(0, split) != "Reroll" ||
                !Enum.TryParse(name, out parsed) ||
                parsed == Steer.Any ||
                !Enum.IsDefined(typeof(Steer), parsed) ||
                name != parsed.ToString()) return false;
            action = "Reroll";
            steer = parsed;
            return true;
        }

        /// <summary>
        /// The first matching group wins. A definition with both offense and defense stats counts
        /// as Offense. A null definition, or one with none of these stats positive, counts as
        /// Utility.
        /// </summary>
        public static Steer CategoryOf(InscriptionDef def)
        {
            if (def == null) return Steer.Utility;
            if (def.AfflictionChance > 0f || def.LowHpDamagePercent > 0f ||
                def.RangedDamagePercent > 0f || def.UnarmedDamagePercent > 0f ||
                def.StaggerPowerPercent > 0f || def.ParryDamageBuffPercent > 0f ||
                def.AuraDamagePercent > 0f || def.TamedCreatureDamagePercent > 0f ||
                def.AttackStaminaReduction > 0f) return Steer.Offense;
            if (def.FireResist > 0f || def.FrostResist > 0f || def.PoisonResist > 0f ||
                def.LightningResist > 0f || def.NoLightningStagger || def.BurnTimeReduction > 0f ||
                def.FrostDamageReduction > 0f || def.PoisonTicksReduction > 0f ||
                def.WetColdBuildUpReduction > 0f || def.ArmorAdd > 0f ||
                def.FallDamageReduction > 0f || def.BlockStaminaReduction > 0f ||
                def.StaggerDurationReduction > 0f || def.MaxHealth > 0f ||
                def.HealthRegen > 0f || def.AbsorbShield > 0f ||
                def.KillHealMaxHpPercent > 0f || def.PotionHealPercent > 0f ||
                def.EatRestoreHp > 0f || def.PanicMoveSpeedPercent > 0f) return Steer.Defense;
            return Steer.Utility;
        }

        /// <summary>
        /// Boss materials never count toward the trophies spent on a steered reroll.
        /// </summary>
        public static bool SteerTrophy(bool trophy, string prefab)
        {
            return trophy && !string.IsNullOrEmpty(prefab) && !ChestLootRules.BossMaterial(prefab);
        }

        /// <summary>
        /// For example, a tier whose enum value is 2 needs 3 trophies.
        /// </summary>
        public static int SteerTrophies(Tier tier) { return 1 + (int)tier; }

        /// <summary>
        /// Empty unless a category is chosen and fewer trophies are held than the tier needs.
        /// </summary>
        public static string SteerShort(Steer steer, Tier tier, int held)
        {
            return steer != Steer.Any && held < SteerTrophies(tier) ? Lang.T("equipment.requires_trophies", "Requires: {0} trophies", SteerTrophies(tier)) : "";
        }

        /// <summary>
        /// Returns a reason code, with an empty string meaning a socket may be cut. "Rarity" means
        /// the item has no tier. "HasSocket" covers an existing cut, a stored count that doesn't
        /// parse or falls outside 0 to CountFor(tier), and any filled slot at or beyond the stored
        /// count.
        /// </summary>
        public static string CutBlock(IDictionary<string, string> data)
        {
            Tier tier;
            if (!RarityRules.TryReadTier(data, out tier)) return "Rarity";
            if (SocketRules.HasCut(data, tier)) return "HasSocket";
            int count;
            bool marked = SocketRules.StoredCount(data, out count);
            if (data.ContainsKey("cyribex.sockets.count") &&
                (!marked || count < 0 || count > SocketRules.CountFor(tier))) return "HasSocket";
            for (int i = count; i < SocketRules.MaxSockets; i++)
            {
                string id;
                if (data.TryGetValue(SocketRules.SlotKey(i), out id) && !string.IsNullOrEmpty(id)) return "HasSocket";
            }
            return "";
        }

        public static bool TryCutSocket(IDictionary<string, string> data)
        {
            Tier tier;
            if (CutBlock(data).Length != 0 || !RarityRules.TryReadTier(data, out tier)) return false;
            // The cut marker is written before Ensure so the socket layout for the tier takes the
            // new cut into account.
            data["cyribex.sockets.cut"] = "1";
            SocketRules.Ensure(data, tier);
            return true;
        }

        /// <summary>
        /// Steps Common through the tier below Mythic up by one enum value, which relies on
        /// consecutive values. On false, next equals the input.
        /// </summary>
        public static bool NextTier(Tier tier, out Tier next)
        {
            next = tier;
            if ((int)tier < (int)Tier.Common || (int)tier >= (int)Tier.Mythic) return false;
            next = tier + 1;
            return true;
        }

        /// <summary>
        /// Only Uncommon and Rare gems can be fused upward.
        /// </summary>
        public static bool NextGemTier(Tier tier, out Tier next)
        {
            next = tier;
            if (tier != Tier.Uncommon && tier != Tier.Rare) return false;
            next = tier + 1;
            return true;
        }

        /// <summary>
        /// bosses is a bitmask in which bit i stands for names[i]. Tiers from Common up to Rare
        /// check the first 2, 4 or 6 bits, and higher tiers check all 7. Bits are checked in pairs,
        /// and the loop stops after the first pair with a gap, so only that pair's missing names
        /// are listed. For example, at Uncommon with bosses equal to 1, bit 1 is missing, the loop
        /// breaks at i = 1, and the message names only names[1].
        /// </summary>
        public static string UpgradeRequirement(Tier tier, int bosses)
        {
            if ((int)tier >= (int)Tier.Mythic) return Lang.T("equipment.maximum_reached", "Maximum reached");
            if ((int)tier < (int)RarityRules.CraftCap(bosses)) return "";
            string[] names = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" };
            int total = tier == Tier.Common ? 2 : tier == Tier.Uncommon ? 4 : tier == Tier.Rare ? 6 : 7;
            var missing = new List<string>();
            for (int i = 0; i < total; i++)
            {
                if ((bosses & (1 << i)) == 0) missing.Add(names[i]);
                if (i % 2 == 1 && missing.Count > 0) break;
            }
            return Lang.T("equipment.requires", "Requires: {0}", string.Join(" + ", missing));
        }

        /// <summary>
        /// No metal up to Uncommon, Silver at Rare, and BlackMetal above Rare.
        /// </summary>
        public static string MetalFor(Tier tier)
        {
            return (int)tier <= (int)Tier.Uncommon ? "" : tier == Tier.Rare ? Silver : BlackMetal;
        }

        /// <summary>
        /// Reroll, steered or not, costs 3 + 2 × (tier + 1) Crystal plus 2 of the tier's metal. Cut
        /// socket costs 8 + 4 × CountFor(tier) Crystal with no metal, so 2 base sockets means 16
        /// Crystal. Upgrade is priced by the next tier: 6 × next Crystal, plus metal at 4 × next
        /// when next is Rare and 3 × next otherwise. Any other case returns an empty cost.
        /// </summary>
        public static ActionCost Cost(string action, Tier tier)
        {
            string verb;
            Tier next;
            Steer steer;
            if (ParseRequest(action, out verb, out steer) && verb == "Reroll") return WithMetal(3 + 2 * ((int)tier + 1), MetalFor(tier), 2);
            if (action == CutSocket) return WithMetal(8 + 4 * SocketRules.CountFor(tier), "", 0);
            if (action == "Upgrade" && NextTier(tier, out next)) return WithMetal(6 * (int)next, MetalFor(next), (next == Tier.Rare ? 4 : 3) * (int)next);
            return new ActionCost();
        }

        /// <summary>
        /// When there is no metal, the secondary amount is dropped so no empty metal line appears.
        /// </summary>
        private static ActionCost WithMetal(int crystal, string metal, int amount)
        {
            return metal.Length == 0 ? new ActionCost(Crystal, crystal, "", 0) : new ActionCost(Crystal, crystal, metal, amount);
        }

        public static List<ItemRequirement> Lines(ActionCost cost)
        {
            var lines = new List<ItemRequirement>();
            // Lines with an empty resource name or a non-positive amount are skipped.
            if (!string.IsNullOrEmpty(cost.PrimaryRes) && cost.PrimaryAmount > 0) lines.Add(new ItemRequirement(cost.PrimaryRes, cost.PrimaryAmount));
            if (!string.IsNullOrEmpty(cost.SecondaryRes) && cost.SecondaryAmount > 0) lines.Add(new ItemRequirement(cost.SecondaryRes, cost.SecondaryAmount));
            return lines;
        }

        public static string CostText(ActionCost cost, Func<string, string> nameOf)
        {
            var parts = new List<string>();
            // Produces text such as "5 Crystal, 2 Silver", with each name passed through nameOf
            // when one is given.
            foreach (ItemRequirement line in Lines(cost)) parts.Add(line.Amount + " " + (nameOf != null ? nameOf(line.Name) : line.Name));
            return string.Join(", ", parts.ToArray());
        }

        internal static void UpgradeData(IDictionary<string, string> data, Tier next, bool inscriptions, InscriptionKind kind, bool sockets, Func<float> random, bool fists = false)
        {
            RarityData upgraded;
            // An item without rarity data starts from neutral multipliers of 1.
            if (!RarityRules.TryRead(data, out upgraded)) upgraded = new RarityData { Damage = 1f, Armor = 1f, Block = 1f, Durability = 1f };
            // Must run while upgraded.Tier still holds the old tier, before the next line
            // overwrites it.
            if (sockets) SocketRules.RememberLegacyCut(data, upgraded.Tier);
            upgraded.Tier = next;
            RarityRules.Write(data, upgraded);
            // Rolling happens after the new tier is written, so slot counts and eligibility use
            // the new tier. Existing fills are kept.
            if (inscriptions) RollBonuses(data, kind, next, random, fists);
            if (sockets) SocketRules.Ensure(data, next);
        }

        internal static string UpgradeOutcome(IDictionary<string, string> data, IDictionary<string, string> upgraded, Tier current, Tier next, Func<string, string> nameOf, bool includeCost = true)
        {
            InscriptionState before; InscriptionRules.TryRead(data, out before);
            InscriptionState after; InscriptionRules.TryRead(upgraded, out after);
            SocketState beforeSockets; SocketRules.TryRead(data, out beforeSockets);
            SocketState afterSockets; SocketRules.TryRead(upgraded, out afterSockets);
            int newRolls = 0;
            // Counts slots that hold a known inscription after the upgrade but were beyond the old
            // count or empty before.
            for (int i = 0; i < after.Count; i++) if (after.Fills[i].Known && (i >= before.Count || before.Fills[i].Empty)) newRolls++;
            string from; Tier parsed;
            // Shows "No rarity" when the original data holds no tier, even though a current tier
            // is passed in.
            from = RarityRules.TryReadTier(data, out parsed) ? RarityStyle.Def(current).Name : Lang.T("equipment.no_rarity", "No rarity");
            string rollText = newRolls == 1 ? Lang.T("equipment.upgrade_one_roll", "1 new random bonus") : newRolls > 1 ? Lang.T("equipment.upgrade_new_rolls", "{0} new random bonuses", newRolls) : "";
            return Lang.T("equipment.upgrade_outcome", "{0} → {1} · 100% success", from, RarityStyle.Def(next).Name) + "\n" +
                Lang.T("equipment.upgrade_slots", "Inscriptions {0} → {1} · Sockets {2} → {3}", before.Count, after.Count, beforeSockets.Count, afterSockets.Count) +
                (rollText.Length > 0 ? "\n" + rollText : "") +
                (includeCost ? "\n" + Lang.T("equipment.enchant_cost", "Cost: {0}", CostText(Cost("Upgrade", current), nameOf)) : "");
        }

        internal static void AddModifierChange(List<string> lines, string label, float before, float after)
        {
            if (Math.Abs(after - before) < 0.00001f) return;
            // Multipliers are shown as signed percent bonuses in invariant culture. For example,
            // 1.15 becomes +15, 0.9 becomes -10, and 1 becomes 0. Changes under 0.00001 are
            // skipped.
            lines.Add(Lang.T("equipment.upgrade_modifier", "{0} bonus {1}% → {2}%", label, ((before - 1f) * 100f).ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture), ((after - 1f) * 100f).ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture)));
        }

        internal static string RerollOutcome(IDictionary<string, string> data, Tier tier, int slot, Steer steer, string group, int choices, Func<string, string> nameOf, bool includeCost = true)
        {
            InscriptionState state;
            InscriptionDef old;
            if (!InscriptionRules.TryRead(data, out state) || slot < 0 || slot >= state.Count || !state.Fills[slot].Known ||
                !InscriptionRules.TryGet(state.Fills[slot].Id, out old)) return Lang.T("equipment.reroll_select_bonus", "Select a filled bonus slot");
            // choices comes from the caller, normally the length of the Choices result for the
            // same slot and steer.
            if (choices == 0) return steer == Steer.Any ? Lang.T("equipment.reroll_no_replacement", "No replacement bonus available") : Lang.T("equipment.steer_none", "No bonus of that kind");
            // Every option is equally likely, so with 3 choices the text shows 33.33%.
            string odds = (100f / choices).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string result = steer == Steer.Any ? Lang.T("equipment.reroll_outcome", "Replace bonus {0}, {1}, with a random bonus ({2} choices, {3}% each)", slot + 1, old.ShownName, choices, odds) : Lang.T("equipment.reroll_steer_outcome", "Replace bonus {0}, {1}, with a random {2} bonus ({3} choices, {4}% each)", slot + 1, old.ShownName, group, choices, odds);
            result += "\n" + Lang.T("equipment.reroll_preserved", "Keeps rarity, other bonuses, sockets and gems");
            if (!includeCost) return result;
            string cost = CostText(Cost("Reroll", tier), nameOf);
            // The trophy charge is added only for a steered reroll.
            if (steer != Steer.Any) cost += ", " + Lang.T("equipment.steer_trophies", "{0} trophies (not boss trophies)", SteerTrophies(tier));
            return result + "\n" + Lang.T("equipment.enchant_cost", "Cost: {0}", cost);
        }

        public static bool StationAllows(string action, string station, int level, Tier tier)
        {
            Tier next;
            // An upgrade is checked against the tier it produces, while a socket cut always needs
            // only the lowest station level.
            if (action == "Upgrade" && NextTier(tier, out next)) tier = next;
            if (action == CutSocket) tier = Tier.Common;
            // Up to Uncommon needs level 1, Rare needs 2, Legendary needs 3, and every other tier
            // needs 4. For example, upgrading Rare to Legendary needs 3.
            int requirement = (int)tier <= (int)Tier.Uncommon ? 1 : tier == Tier.Legendary ? 3 : tier == Tier.Rare ? 2 : 4;
            return RuneRules.CanEtchTier(station, level, requirement);
        }

        public static InscriptionDef[] Choices(IDictionary<string, string> data, InscriptionKind kind, Tier tier, int slot, Steer steer = Steer.Any, bool fists = false)
        {
            InscriptionState state; InscriptionRules.TryRead(data, out state);
            var options = new List<InscriptionDef>();
            foreach (var def in InscriptionRules.Choices(kind, tier))
            {
                // Leaves out definitions outside the steered category, the fist-only definition
                // unless fists is set, and any definition already on the item. The slot being
                // rerolled is included in that check, so a reroll never returns its current
                // enchantment.
                if (steer != Steer.Any && CategoryOf(def) != steer) continue;
                if (!fists && def.Id == FistwrightEnchant) continue;
                bool alreadyOn = false;
                if (state.Fills != null) foreach (var fill in state.Fills) if (fill.Known && fill.Id == def.Id) { alreadyOn = true; break; }
                if (!alreadyOn) options.Add(def);
            }
            return options.ToArray();
        }

        private static InscriptionFill Pick(InscriptionDef[] choices, Tier tier, Func<float> random)
        {
            float unit = random();
            // Maps the random value to an index and clamps it. With 4 choices, 0.5 gives index 2,
            // 1.0 clamps to 3, and a non-finite value gives 0. Callers must pass a non-empty
            // array.
            int index = !InscriptionRules.IsFinite(unit)
                ? 0 : Math.Max(0, Math.Min(choices.Length - 1, (int)(unit * choices.Length)));
            InscriptionFill result = InscriptionRules.ParseFill(
                InscriptionRules.Encode(choices[index].Id, tier));
            result.Roll = 1f;
            return result;
        }

        public static void RollBonuses(IDictionary<string, string> data, InscriptionKind kind, Tier tier, Func<float> random, bool fists = false)
        {
            InscriptionState preserved; InscriptionRules.TryRead(data, out preserved);
            // The count is never lowered below the existing number of slots. Otherwise it is the
            // tier's base count plus extras, capped at RolledCap.
            int count = Math.Max(preserved.Count, Math.Min(InscriptionRules.RolledCap, InscriptionRules.CountFor(tier) + InscriptionRules.ExtraOf(data)));
            InscriptionState state = InscriptionRules.EnsureCount(data, count);
            for (int i = 0; i < state.Count; i++)
            {
                if (!state.Fills[i].Empty) continue;
                InscriptionDef[] choices = Choices(data, kind, tier, i, Steer.Any, fists);
                if (choices.Length == 0) continue;
                state.Fills[i] = Pick(choices, tier, random);
                // Writing after each fill matters because Choices reads the dictionary. Without
                // it, later slots in the same pass could roll a duplicate. A slot with no eligible
                // choice stays empty.
                InscriptionRules.Write(data, state);
            }
        }

        public static bool Reroll(IDictionary<string, string> data, InscriptionKind kind, Tier tier,
            int slot, Func<float> random, Steer steer = Steer.Any, bool fists = false)
        {
            InscriptionState state;
            // Only a slot holding a known inscription can be rerolled. On false, the data is left
            // unchanged.
            if (!InscriptionRules.TryRead(data, out state) || slot < 0 || slot >= state.Count || !state.Fills[slot].Known) return false;
            InscriptionDef[] choices = Choices(data, kind, tier, slot, steer, fists);
            if (choices.Length == 0) return false;
            state.Fills[slot] = Pick(choices, tier, random);
            InscriptionRules.Write(data, state);
            return true;
        }

        public static bool RetireEtch(IDictionary<string, string> data)
        {
			if (data == null) return false;
            // Keys are collected first and removed afterwards, because removing from a dictionary
            // while enumerating its Keys throws. The prefix match ignores case.
            var remove = new List<string>();
            foreach (string key in data.Keys)
                if (key.StartsWith("cyribex.runes.", StringComparison.OrdinalIgnoreCase)) remove.Add(key);
            foreach (string key in remove) data.Remove(key);
            return remove.Count > 0;
        }
        public static bool RetiredItem(string prefab)
        {
            // Matches the exact dust prefab or any prefab with the ordinal "MW_Rune_" prefix.
            return prefab == "MW_RuneDust" || !string.IsNullOrEmpty(prefab) && prefab.StartsWith("MW_Rune_", StringComparison.Ordinal);
        }
    }
}
