/*
 * Publishes inscription definitions as a read-only "enchantments" tab in the compendium host.
 * Register hands the host Build, Entries, Detail and a lambda over Inscriptions.Enabled as
 * callbacks. Entries turns each definition that CanRoll allows on at least one item kind into a
 * reference-only BookEntry. Build and Detail later read those entries back and use the entry's
 * Prefab field to look the definition up again. Kind, tier and category names all come from
 * Lang.T, with English fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Equipment
{
    internal static class EnchantCompendium
    {
        const string Tab = "enchantments";
        /// <summary>
        /// Holds every InscriptionKind in enum declaration order. The kind filter's index i refers
        /// back into this array, so its labels and its predicate must both come from it.
        /// </summary>
        private static readonly InscriptionKind[] Kinds = (InscriptionKind[])Enum.GetValues(typeof(InscriptionKind));

        internal static void Register()
        {
            // The visibility lambda reads Inscriptions.Enabled each time the host calls it, not
            // once at registration.
            CompendiumHost.AddTab(Tab, Lang.T("equipment.enchantments", "Enchantments"),
                Build, null, Entries, () => Inscriptions.Enabled);
            CompendiumHost.AddEntryDetail(BookKind.Enchantment, Detail);
        }

        /// <summary>
        /// Both conditions must hold. A tier that grants zero base inscriptions reports nothing as
        /// rollable, even for a definition that is otherwise eligible at that tier.
        /// </summary>
        internal static bool CanRoll(InscriptionDef def, InscriptionKind kind, Tier tier)
        {
            return InscriptionRules.CountFor(tier) > 0 && InscriptionRules.EligibleAtTier(def, kind, tier);
        }

        internal static List<BookEntry> Entries()
        {
            var entries = new List<BookEntry>();
            foreach (var def in InscriptionRules.All)
            {
                // Uses Ascendant as the probe tier for kind eligibility. A definition that matches
                // no kind at that tier gets no entry.
                string[] kindNames = Kinds.Where(kind => CanRoll(def, kind, Tier.Ascendant)).Select(KindName).ToArray();
                if (kindNames.Length == 0) continue;
                // Prefab stores the definition Id for later lookups. Station is reused to hold the
                // comma-joined kind names. Detail is the Common-tier effect, built by encoding a
                // fill and parsing it back so the text follows the same path as a rolled
                // inscription.
                BookEntry entry = new BookEntry { Id = CompendiumBookRules.IdFor(BookKind.Enchantment, def.Id), Kind = BookKind.Enchantment, Name = def.ShownName,
                    Prefab = def.Id, Group = CategoryName(EnchantRules.CategoryOf(def)),
                    Detail = InscriptionRules.CompactEffect(InscriptionRules.ParseFill(InscriptionRules.Encode(def.Id, Tier.Common)), def, Tier.Common),
                    Station = string.Join(", ", kindNames), Known = true, ReferenceOnly = true };
                entries.Add(entry);
            }
            return entries;
        }

        static void Build(RectTransform parent)
        {
            (string, string)[] categories = EnchantRules.Steers.Where(steer => steer != EnchantRules.Steer.Any)
                .Select(steer => (CategoryName(steer), CategoryHex(steer))).ToArray();
            Tier[] tiers = RarityRules.Defs.Select(def => def.Tier).ToArray();
            // In the first filter, index i selects Kinds[i]. In the second, it selects tiers[i]
            // and tests the definition's own Kind, so the rarity filter ignores any chosen item
            // kind.
            var filters = new[]
            {
                new CompendiumFilter(Lang.T("equipment.enchant_all_kinds", "All item kinds"), Kinds.Select(KindName).ToArray(), (entry, i) =>
                    InscriptionRules.TryGet(entry.Prefab, out InscriptionDef def) && CanRoll(def, Kinds[i], Tier.Ascendant)),
                new CompendiumFilter(Lang.T("equipment.enchant_all_rarities", "All rarities"), tiers.Select(TierName).ToArray(), (entry, i) =>
                    InscriptionRules.TryGet(entry.Prefab, out InscriptionDef def) && CanRoll(def, def.Kind, tiers[i]))
            };
            // Entries are fetched from the host through a lambda each time the reference view
            // asks, rather than captured once here.
            CompendiumHost.BuildReference(parent, Tab, () => CompendiumHost.Entries(Tab), categories, filters,
                Lang.T("equipment.how_enchantments_work", "How enchantments work"), BuildGuide);
        }

        static void Detail(Transform parent, BookEntry entry)
        {
            // An entry whose Prefab no longer names a known definition renders nothing.
            if (!InscriptionRules.TryGet(entry.Prefab, out InscriptionDef def)) return;
            TMPro.TextMeshProUGUI title = Kit.Label(parent, "Enchantment", entry.Name);
            Theme.StyleText(title, TextRole.Section);
            Kit.WrapText(title);
            Paragraph(parent, "Base effect", entry.Detail);
            Kit.Stat(parent, Lang.T("equipment.enchant_category", "Category"), entry.Group);
            Paragraph(parent, "Item kinds", entry.Station);
            if (def.Id == EnchantRules.FistwrightEnchant)
                Paragraph(parent, "Fists", Lang.T("equipment.enchant_fistwright_fit", "Rolls only on fist weapons."));
            // Lists tiers in RarityRules.Defs order, keeping only those where CanRoll passes for
            // the definition's own kind.
            IEnumerable<Tier> tiers = RarityRules.Defs.Select(rarity => rarity.Tier).Where(tier => CanRoll(def, def.Kind, tier));
            Paragraph(parent, "Rarities", string.Join(", ", tiers.Select(TierName).ToArray()));
        }

        static void BuildGuide(Transform parent)
        {
            Kit.Section(parent, Lang.T("equipment.enchant_slots_by_rarity", "Base enchantments by rarity"));
            // Shows one line per rarity with its base inscription count, formatted in the current
            // culture.
            foreach (TierDef rarity in RarityRules.Defs)
                Kit.Stat(parent, TierName(rarity.Tier), InscriptionRules.CountFor(rarity.Tier).ToString(System.Globalization.CultureInfo.CurrentCulture));
            Kit.Section(parent, Lang.T("equipment.enchant_reroll_guide_title", "Reroll"));
            Paragraph(parent, "Reroll", Lang.T("equipment.enchant_reroll_guide", "Replaces one selected enchantment with a random one eligible for the item. The roll excludes every enchantment already on the item. Spend extra non-boss trophies to choose Offense, Defense, or Utility."));
            Kit.Section(parent, Lang.T("equipment.enchant_ascend_guide_title", "Ascend"));
            // Takes the last rarity that still has a next tier and advances it once to get the
            // highest tier reachable by ascending. For example, with Defs running Common through
            // Mythic, Legendary is the last with a successor, so limit is Mythic. Last throws if
            // no rarity has a next tier.
            EnchantRules.NextTier(RarityRules.Defs.Last(def => EnchantRules.NextTier(def.Tier, out _)).Tier, out Tier limit);
            Paragraph(parent, "Ascend", Lang.T("equipment.enchant_ascend_guide", "Raises rarity by one tier, up to {0} and within the world's progression limit. Existing enchantments stay. Eligible empty slots get random enchantments.", TierName(limit)));
        }

        static void Paragraph(Transform parent, string name, string text)
        {
            Kit.WrapText(Kit.Label(parent, name, text));
        }

        /// <summary>
        /// Any tier without a case falls back to the name from RarityStyle.
        /// </summary>
        static string TierName(Tier tier)
        {
            switch (tier)
            {
                case Tier.Ascendant: return Lang.T("equipment.rarity.ascendant", "Ascendant");
                case Tier.Common: return Lang.T("equipment.rarity.common", "Common");
                case Tier.Legendary: return Lang.T("equipment.rarity.legendary", "Legendary");
                case Tier.Mythic: return Lang.T("equipment.rarity.mythic", "Mythic");
                case Tier.Rare: return Lang.T("equipment.rarity.rare", "Rare");
                case Tier.Uncommon: return Lang.T("equipment.rarity.uncommon", "Uncommon");
                default: return RarityStyle.Def(tier).Name;
            }
        }

        /// <summary>
        /// An unlisted kind falls back to its enum name.
        /// </summary>
        static string KindName(InscriptionKind kind)
        {
            switch (kind)
            {
                case InscriptionKind.Armor: return Lang.T("equipment.enchant_kind.armor", "Armor");
                case InscriptionKind.Backpack: return Lang.T("equipment.enchant_kind.backpack", "Backpack");
                case InscriptionKind.Bow: return Lang.T("equipment.enchant_kind.bow", "Bow or crossbow");
                case InscriptionKind.Cape: return Lang.T("equipment.enchant_kind.cape", "Cape");
                case InscriptionKind.Cultivator: return Lang.T("equipment.enchant_kind.cultivator", "Cultivator");
                case InscriptionKind.FishingRod: return Lang.T("equipment.enchant_kind.fishingrod", "Fishing rod");
                case InscriptionKind.Hammer: return Lang.T("equipment.enchant_kind.hammer", "Hammer");
                case InscriptionKind.Ring: return Lang.T("equipment.enchant_kind.ring", "Trinket");
                case InscriptionKind.Shield: return Lang.T("equipment.enchant_kind.shield", "Shield");
                case InscriptionKind.Tool: return Lang.T("equipment.enchant_kind.tool", "Other tool");
                case InscriptionKind.Weapon: return Lang.T("equipment.enchant_kind.weapon", "Weapon");
                default: return kind.ToString();
            }
        }

        /// <summary>
        /// Steer.Any, and any other unlisted value, is shown as its raw enum name.
        /// </summary>
        internal static string CategoryName(EnchantRules.Steer category)
        {
            switch (category)
            {
                case EnchantRules.Steer.Defense: return Lang.T("equipment.enchant_category.defense", "Defense");
                case EnchantRules.Steer.Offense: return Lang.T("equipment.enchant_category.offense", "Offense");
                case EnchantRules.Steer.Utility: return Lang.T("equipment.enchant_category.utility", "Utility");
                default: return category.ToString();
            }
        }

        /// <summary>
        /// Returns a six-digit hex string without a leading '#', or an empty string for Any.
        /// </summary>
        internal static string CategoryHex(EnchantRules.Steer category)
        {
            switch (category)
            {
                case EnchantRules.Steer.Offense: return "E0584A";
                case EnchantRules.Steer.Defense: return "A0B0C4";
                case EnchantRules.Steer.Utility: return "4FD0C0";
                default: return "";
            }
        }
    }
}
