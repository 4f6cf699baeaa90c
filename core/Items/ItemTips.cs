using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// <summary>
    /// Item tooltips: which item a tooltip shows, the tooltip model that modules extend, and the
    /// compact card Core draws for items that are not gear (food, meads, materials).
    /// </summary>
    public static class ItemTips
    {
        internal const string CardRoot = "CyriBex.Card";

        private sealed class Shown { public ItemDrop.ItemData Item; public int Quality; public bool Passive; }
        private static readonly ConditionalWeakTable<UITooltip, Shown> Tips = new ConditionalWeakTable<UITooltip, Shown>();
        private static ItemDrop.ItemData _reading;
        private static UITooltip _cardTip;
        private static Transform _cardFrame;
        private static ItemDrop.ItemData _cardItem;
        private static long _cardStamp;

        /// <summary>Raised while Core builds an item's tooltip model; handlers add rarity, bonuses, gems and enchantments.</summary>
        public static event Action<ItemDrop.ItemData, ItemTooltip> Building;

        /// <summary>The item's name colour; null for none.</summary>
        public static Func<ItemDrop.ItemData, Color?> NameColorProvider { get; set; }
        /// <summary>The worn counterpart of an item, for views that compare against it.</summary>
        public static Func<ItemDrop.ItemData, ItemDrop.ItemData> WornProvider { get; set; }
        /// <summary>The counterpart a compact card compares with; the default tuple means none.</summary>
        public static Func<ItemDrop.ItemData, (ItemDrop.ItemData Item, string Heading, Player.Food Food, StatusEffect Effect)> ComparisonTarget { get; set; }
        /// <summary>A stamp of everything a compact card shows; a new value rebuilds the card.</summary>
        public static Func<ItemDrop.ItemData, long> Revision { get; set; }
        /// <summary>The item kept for hotbar slot i while the inventory cell is empty.</summary>
        public static Func<int, ItemDrop.ItemData> ReservedHotbarItem { get; set; }

        internal static void Register(UITooltip tip, ItemDrop.ItemData item, int quality, bool passive)
        {
            Shown shown = Tips.GetOrCreateValue(tip);
            shown.Item = item; shown.Quality = quality; shown.Passive = passive;
        }

        public static bool TryGet(UITooltip tip, out ItemDrop.ItemData item)
        {
            item = tip != null && Tips.TryGetValue(tip, out Shown shown) ? shown.Item : null;
            return item != null;
        }

        /// <summary>The quality the tooltip shows; 0 means the item's own.</summary>
        public static int Quality(UITooltip tip) => tip != null && Tips.TryGetValue(tip, out Shown shown) ? shown.Quality : 0;

        /// <summary>True for tooltips whose item cannot be acted on from there, so no action hints.</summary>
        public static bool Passive(UITooltip tip) => tip == null || !Tips.TryGetValue(tip, out Shown shown) || shown.Passive;

        /// <summary>Items that are not gear are drawn by Core as a compact card.</summary>
        public static bool UsesCompactCard(ItemDrop.ItemData item) => item != null && item.m_shared != null && !item.IsEquipable();

        public static bool IsShowingCompactCard(UITooltip tip) =>
            tip != null && tip == _cardTip && _cardFrame != null && _cardFrame.Find(CardRoot) != null;

        /// <summary>True while Core reads the game's own tooltip text of item.</summary>
        public static bool ReadingNativeDetails(ItemDrop.ItemData item) => item != null && ReferenceEquals(_reading, item);

        internal static string Localize(string text) =>
            Localization.instance != null && !string.IsNullOrEmpty(text) ? Localization.instance.Localize(text) : text ?? "";

        /// <summary>The model of an item at a quality (0 = its own), built from its unscaled values.</summary>
        public static ItemTooltip CompactModel(ItemDrop.ItemData item, int quality)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            int q = quality > 0 ? quality : item.m_quality;
            var model = new ItemTooltip
            {
                Name = Localize(s.m_name), Description = Localize(s.m_description), TypeLine = TypeOf(s),
                UnitWeight = item.GetWeight(1), Quality = q
            };
            Func<ItemDrop.ItemData, Color?> color = NameColorProvider;
            if (color != null) model.NameColor = color(item);
            if (IsFood(s)) Food(model.Stats, s.m_food, s.m_foodStamina, s.m_foodEitr, s.m_foodBurnTime, s.m_foodRegen);
            else if (MeadCountdown.IsMead(s)) Effect(model.Stats, s.m_consumeStatusEffect, s.m_consumeStatusEffect.m_ttl);
            else Gear(model.Stats, item, q);
            // The game's text is read while the tooltip postfixes stand aside: their lines come in
            // through Building. Token lines are stat rows and the description is shown as lore.
            ItemDrop.ItemData reading = _reading;
            _reading = item;
            string native;
            try { native = ItemDrop.ItemData.GetTooltip(item, q, false, item.m_worldLevel, -1, false); }
            finally { _reading = reading; }
            foreach (string line in (native ?? "").Split('\n'))
                if (line.Trim().Length > 0 && line != s.m_description && !line.StartsWith("$item_", StringComparison.Ordinal)
                    && !line.StartsWith("$inventory_", StringComparison.Ordinal))
                    model.Extras.Add(Localize(line));
            Action<ItemDrop.ItemData, ItemTooltip> handlers = Building;
            if (handlers != null)
                foreach (Action<ItemDrop.ItemData, ItemTooltip> handler in handlers.GetInvocationList())
                {
                    try { handler(item, model); }
                    catch (Exception e) { MwLog.WarnOnce("core.tips." + handler.Method.Name, "item tooltip handler: " + e.Message); }
                }
            return model;
        }

        /// <summary>The model of an active mead, with its remaining time.</summary>
        public static ItemTooltip ActiveMead(StatusEffect effect)
        {
            var model = new ItemTooltip { Name = Localize(effect.m_name), TypeLine = Lang.T("core.tip.mead", "Mead") };
            Effect(model.Stats, effect, effect.GetRemaningTime());
            return model;
        }

        /// <summary>Rows of an eaten food as it stands now; null without a food.</summary>
        public static List<TooltipStat> EatenFoodRows(Player.Food food)
        {
            if (food == null) return null;
            var rows = new List<TooltipStat>();
            Food(rows, food.m_health, food.m_stamina, food.m_eitr, food.m_time,
                food.m_item != null && food.m_item.m_shared != null ? food.m_item.m_shared.m_foodRegen : 0f);
            return rows;
        }

        /// <summary>
        /// The hovered model's rows against the counterpart (its rows, or the eaten food's when given):
        /// each row carries the difference. Outside consumables a row only the counterpart has is
        /// kept as a loss of all of it.
        /// </summary>
        public static ItemTooltip CompareModels(ItemTooltip hovered, ItemTooltip worn, string heading, List<TooltipStat> rows, bool notConsumable)
        {
            var view = new ItemTooltip { Context = heading ?? "", Name = worn != null ? worn.Name : "", UnitWeight = hovered.UnitWeight };
            List<TooltipStat> other = rows ?? (worn != null ? worn.Stats : new List<TooltipStat>());
            foreach (TooltipStat stat in hovered.Stats)
            {
                TooltipStat match = other.Find(o => o.Key == stat.Key);
                view.Stats.Add(stat.Against(match != null ? match.Value : 0f));
            }
            if (notConsumable)
                foreach (TooltipStat stat in other)
                    if (hovered.Stats.Find(h => h.Key == stat.Key) == null)
                        view.Stats.Add(new TooltipStat(stat.Key, stat.Label, 0f, stat.Unit, stat.HigherIsBetter) { Comparison = -stat.Value });
            return view;
        }

        private static bool IsFood(ItemDrop.ItemData.SharedData s) =>
            s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);

        private static string TypeOf(ItemDrop.ItemData.SharedData s) =>
            IsFood(s) ? Lang.T("core.tip.food", "Food") : MeadCountdown.IsMead(s) ? Lang.T("core.tip.mead", "Mead") : s.m_itemType.ToString();

        private static void Add(List<TooltipStat> stats, string key, float value, string unit = "", bool higher = true, string label = null)
        {
            if (value != 0f) stats.Add(new TooltipStat(key, label ?? Localize(key), value, unit, higher));
        }

        private static void Food(List<TooltipStat> stats, float health, float stamina, float eitr, float seconds, float regen)
        {
            Add(stats, "$item_food_health", health);
            Add(stats, "$item_food_stamina", stamina);
            Add(stats, "$item_food_eitr", eitr);
            Add(stats, "$item_food_duration", seconds, " s");
            Add(stats, "$item_food_regen", regen);
        }

        private static void Effect(List<TooltipStat> stats, StatusEffect effect, float seconds)
        {
            if (effect is SE_Stats se)
            {
                Add(stats, "$item_food_health", se.m_healthUpFront + se.m_healthOverTime);
                Add(stats, "$item_food_stamina", se.m_staminaUpFront + se.m_staminaOverTime);
                Add(stats, "$item_food_eitr", se.m_eitrUpFront + se.m_eitrOverTime);
            }
            Add(stats, "$item_food_duration", seconds, " s");
            Add(stats, "cooldown", effect.m_cooldown, " s", false, Lang.T("core.tip.cooldown", "Cooldown"));
        }

        // Base values: a level above the first adds the per-level values once.
        private static void Gear(List<TooltipStat> stats, ItemDrop.ItemData item, int quality)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            int levels = Mathf.Max(0, quality - 1);
            HitData.DamageTypes d = s.m_damages, per = s.m_damagesPerLevel;
            per.Modify(levels);
            d.Add(per);
            Add(stats, "$inventory_damage", d.m_damage);
            Add(stats, "$inventory_blunt", d.m_blunt);
            Add(stats, "$inventory_slash", d.m_slash);
            Add(stats, "$inventory_pierce", d.m_pierce);
            Add(stats, "$inventory_fire", d.m_fire);
            Add(stats, "$inventory_frost", d.m_frost);
            Add(stats, "$inventory_lightning", d.m_lightning);
            Add(stats, "$inventory_poison", d.m_poison);
            Add(stats, "$inventory_spirit", d.m_spirit);
            Add(stats, "$item_armor", s.m_armor + levels * s.m_armorPerLevel);
            Add(stats, "$item_blockarmor", s.m_blockPower + levels * s.m_blockPowerPerLevel);
            if (s.m_useDurability) Add(stats, "$item_durability", s.m_maxDurability + levels * s.m_durabilityPerLevel);
        }

        internal static long Stamp(ItemDrop.ItemData item, int quality)
        {
            Func<ItemDrop.ItemData, long> revision = Revision;
            return ((revision != null ? revision(item) : 0L) * 397 + item.m_stack) * 397 + quality;
        }

        /// <summary>A tooltip started showing: a compact card replaces the frame for items that use one.</summary>
        internal static void Hovered(UITooltip tip)
        {
            GameObject go = UITooltip.m_tooltip;
            if (go == null || UITooltip.m_current != tip || go.transform.childCount == 0) return;
            Transform bkg = go.transform.GetChild(0);
            bool compact = TryGet(tip, out ItemDrop.ItemData item) && UsesCompactCard(item);
            // The last card is taken down, and any redrawn frame before a card is drawn on it.
            if (ItemTipFrame.IsPrepared(bkg) && (compact || bkg.Find(CardRoot) != null)) ItemTipFrame.Restore(bkg);
            _cardTip = null;
            if (compact) DrawCard(bkg, tip, item);
        }

        /// <summary>Before canvases render: rebuilds a card whose item changed and places it by its slot.</summary>
        internal static void Tick()
        {
            if (_cardTip == null) return;
            try
            {
                GameObject go = UITooltip.m_tooltip;
                if (go == null || !go.activeInHierarchy || UITooltip.m_current != _cardTip || _cardFrame == null)
                { _cardTip = null; return; }
                if (!TryGet(_cardTip, out ItemDrop.ItemData item) || !UsesCompactCard(item))
                { ItemTipFrame.Restore(_cardFrame); _cardTip = null; return; }
                if (!ReferenceEquals(item, _cardItem) || Stamp(item, Quality(_cardTip)) != _cardStamp)
                {
                    ItemTipFrame.Restore(_cardFrame);
                    DrawCard(_cardFrame, _cardTip, item);
                    if (_cardTip == null) return;
                }
                ItemTipFrame.Place(_cardFrame as RectTransform, _cardTip.transform as RectTransform);
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("core.tips.tick", "compact card: " + e.Message);
                _cardTip = null;
            }
        }

        /// <summary>Gives a frame still showing a card back to the game.</summary>
        internal static void Forget()
        {
            if (_cardFrame != null && _cardFrame.Find(CardRoot) != null) ItemTipFrame.Restore(_cardFrame);
            _cardTip = null; _cardFrame = null; _cardItem = null;
        }

        private static void DrawCard(Transform bkg, UITooltip tip, ItemDrop.ItemData item)
        {
            try
            {
                int quality = Quality(tip);
                ItemTooltip model = CompactModel(item, quality);
                Color fill = Theme.Tip;
                fill.a = 1f;
                ItemTipFrame.Prepare(bkg, fill);
                RectTransform stack = TipParts.Stack(bkg, CardRoot, false, 2, null);
                TipParts.Size(stack, 0f, 280f, 0f);
                string name = model.NameColor.HasValue ? Paint(model.Name, model.NameColor.Value) : model.Name;
                TipParts.Header(stack, ItemIcons.Get(item), name, model.TypeLine,
                    item.GetWeight(-1).ToString("0.#", CultureInfo.CurrentCulture) + " kg",
                    SlotMath.ShownQuality(model.Quality, item.m_shared.m_maxQuality), 40f, item);
                if (!string.IsNullOrEmpty(model.Rarity))
                    TipParts.Label(stack, "Tier", model.Rarity, Theme.TextSize(TextRole.Meta), model.RarityColor, true);
                if (model.Description.Length > 0) TipParts.Lore(stack, model.Description);
                else TipParts.Gap(stack, 8);
                foreach (TooltipStat stat in model.Stats)
                    TipParts.Stat(stack, stat.Label, stat.Text, "", StatMath.Tone.Neutral, null);
                List<string> lines = Lines(model);
                if (lines.Count > 0)
                {
                    TipParts.Gap(stack, 8);
                    TipParts.Label(stack, "Details", string.Join("\n", lines), Theme.TextSize(TextRole.Readout), Theme.TextDim, false, false, true);
                }
                Compare(bkg, item, quality);
                foreach (Graphic graphic in bkg.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)bkg);
                ItemTipFrame.PlaceCompare(bkg);
                _cardTip = tip; _cardFrame = bkg; _cardItem = item; _cardStamp = Stamp(item, quality);
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("core.tips.card", "compact card: " + e.Message);
                ItemTipFrame.Restore(bkg);
                _cardTip = null;
            }
        }

        // The published comparison, on a card beside the frame with the counterpart's icon.
        private static void Compare(Transform bkg, ItemDrop.ItemData item, int quality)
        {
            Func<ItemDrop.ItemData, int, ItemComparison> provider = ItemComparisons.Provider;
            ItemComparison comparison = provider != null ? provider(item, quality) : null;
            if (comparison == null) return;
            var target = ComparisonTarget != null ? ComparisonTarget(item) : default;
            Sprite icon = target.Item != null ? ItemIcons.Get(target.Item) : target.Effect != null ? target.Effect.m_icon : null;
            RectTransform card = TipParts.CompareCard(bkg, ItemTipFrame.CompareName, comparison.Heading, icon, comparison.Name, "", 260f, target.Item);
            card.GetComponent<LayoutElement>().ignoreLayout = true;
            ContentSizeFitter fitter = card.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            if (comparison.Lines.Count > 0)
            {
                RectTransform block = TipParts.DeltaBlock(card);
                foreach (ComparisonLine line in comparison.Lines)
                    TipParts.DeltaRow(block, line.Label, line.Text, line.Better ? StatMath.Tone.Gain : StatMath.Tone.Loss);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(card);
        }

        private static List<string> Lines(ItemTooltip model)
        {
            var lines = new List<string>(model.Extras);
            foreach ((string name, string value) in model.Bonuses)
                lines.Add(string.IsNullOrEmpty(value) ? name : name + ": " + value);
            foreach (var enchantment in model.Enchantments)
                lines.Add("<color=#" + (enchantment.hex ?? "").TrimStart('#') + ">" + enchantment.name + "</color> " + enchantment.compact);
            if (model.Gems.Count > 0 || model.EmptySockets > 0)
                lines.Add(Lang.T("core.tip.sockets", "Sockets: {0} ({1} empty)", string.Join(", ", model.Gems), model.EmptySockets));
            return lines;
        }

        private static string Paint(string text, Color color) => "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
    }
}
