/*
 * Lets the local player learn spells by consuming scrolls, browse learned spells in a compendium
 * tab, pick the active spell there or cycle it with a hotkey, and open that tab by using the
 * spellbook item. Learned and active spells are stored as strings in the player's custom data
 * under two keys; cycling, selecting and learning write them. Harmony prefixes on item use and
 * consumption intercept scrolls: use goes through UseScroll, CanConsumeItem refuses unshipped or
 * known spells, and a ConsumeItem postfix records the spell once consumption succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;

namespace CyriBex.Equipment
{
    internal static class Spellbook
    {
        private const string Tab = "equipment-spells";
        private const string LearnedKey = "MW_LearnedSpells";
        private const string ActiveKey = "MW_ActiveSpell";
        internal const string NextKey = "equipment.next_spell";
        internal const float HandSeconds = 1f;
        /// <summary>
        /// False when TranspileGuard reports the patches of Spellbook or WandPrototype off; it
        /// hides the tab and blocks cycling and selection.
        /// </summary>
        internal static bool Available =>
            !TranspileGuard.Off(typeof(Spellbook)) && !TranspileGuard.Off(typeof(WandPrototype));

        internal static void Init(SettingsPage page)
        {
            Keys.Register(NextKey, SpellKeyRules.Unbound, NextSpell);
            page.Key("next_spell_key", NextKey, "Next spell", true);
            CompendiumHost.AddTab(Tab, "Spellbook", Build, null, ReadEntries, () => Available, true, null);
            CompendiumHost.AddEntryDetail(BookKind.Spell, BuildEntryDetail);
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.spellbook"), typeof(Patches), "spellbook use and learning");
        }

        /// <summary>
        /// Null when there is no player or the key is absent.
        /// </summary>
        private static string Data(Player player, string key) => player != null && player.m_customData.TryGetValue(key, out var value) ? value : null;
        private static string Prefab(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        private static KeyEntry NextEntry()
        {
            foreach (var key in Keys.Entries) if (key.Id == NextKey) return key;
            return null;
        }

        private static void NextSpell()
        {
            var key = NextEntry();
            if (key == null) return;
            var combo = key.Combo;
            // A binding that collides with a native game binding is reset and the press ignored;
            // an unbound key just does nothing.
            if (!SpellKeyRules.Acts(!combo.IsNone, combo.Key, combo.Ctrl, combo.Alt, combo.Shift))
            {
                if (!combo.IsNone) Keys.Reset(NextKey);
                return;
            }
            var player = Player.m_localPlayer;
            if (player == null || !Available) return;
            var learned = Data(player, LearnedKey);
            // With no castable spells the active spell is left unchanged; otherwise a null result
            // from Next is stored as an empty string.
            if (SpellRules.Castable(learned).Count == 0) return;
            var spell = SpellRules.Next(learned, Data(player, ActiveKey));
            player.m_customData[ActiveKey] = spell ?? "";
            player.Message(MessageHud.MessageType.TopLeft, spell == null ? Lang.T("equipment.no_spell", "No spell") : SpellRules.Find(spell).Name);
        }

        private static void Build(RectTransform host)
        {
            var player = Player.m_localPlayer;
            // The catalog opens on the entry of the spell a wand would cast, or on none.
            var spell = WandRules.CastSelection(Data(player, LearnedKey), Data(player, ActiveKey));
            CompendiumHost.BuildCatalog(host, Tab, spell == null ? null : CompendiumBookRules.IdFor(BookKind.Spell, spell));
        }

        internal static List<BookEntry> ReadEntries() => ReadEntries(Data(Player.m_localPlayer, LearnedKey));
        /// <summary>
        /// Lists only selectable spells, each marked known, with the spell summary as detail text.
        /// </summary>
        internal static List<BookEntry> ReadEntries(string learned) => SpellRules.Spells
            .Where(spell => SpellRules.CanSelect(learned, spell.Id))
            .Select(spell => new BookEntry { Id = CompendiumBookRules.IdFor(BookKind.Spell, spell.Id), Kind = BookKind.Spell, Name = spell.Name,
                Prefab = spell.Id, Group = "Spellbook", Detail = SpellRules.Summary(spell), Known = true })
            .ToList();

        internal static bool Learn(IDictionary<string, string> data, string id)
        {
            // Returns false for missing data or when SpellRules.Learn refuses the id. On success
            // the active spell is recomputed from the new list, and the compendium is invalidated
            // so its tab rebuilds.
            if (data == null || !SpellRules.Learn(data.TryGetValue(LearnedKey, out var learned) ? learned : null, id, out var result)) return false;
            data[LearnedKey] = result;
            data[ActiveKey] = SpellRules.Active(result, data.TryGetValue(ActiveKey, out var active) ? active : null);
            CompendiumHost.Invalidate(); return true;
        }

        private static void BuildEntryDetail(Transform host, BookEntry entry)
        {
            var player = Player.m_localPlayer;
            var spell = SpellRules.Find(entry.Prefab);
            if (spell == null || !SpellRules.CanSelect(Data(player, LearnedKey), spell.Id)) return;
            Kit.Section(host, spell.Name);
            Kit.WrapText(Kit.Label(host, "Summary", entry.Detail));
            // select is declared first so the click handler can update the same tab's Open state.
            KitTab select = null;
            select = Kit.Tab(host, Lang.T("equipment.select", "Select"), () =>
            {
                // The handler runs later, so it rechecks availability, that the player is still
                // the local one, and that the spell is still selectable.
                if (!Available || player == null || player != Player.m_localPlayer || !SpellRules.CanSelect(Data(player, LearnedKey), spell.Id)) return;
                player.m_customData[ActiveKey] = SpellRules.Toggle(Data(player, LearnedKey), Data(player, ActiveKey), spell.Id);
                select.Open = WandRules.CastSelection(Data(player, LearnedKey), Data(player, ActiveKey)) == spell.Id;
            });
            select.Open = WandRules.CastSelection(Data(player, LearnedKey), Data(player, ActiveKey)) == spell.Id;
        }

        /// <summary>
        /// Returns Harmony's run-original flag: true for non-scrolls and for unknown shipped
        /// spells, false with result set false for unshipped or already known ones, after showing a
        /// message.
        /// </summary>
        internal static bool CanConsume(SpellDef spell, string learned, System.Action<string> message, ref bool result)
        {
            if (spell == null) return true;
            if (!SpellRules.Shipped(spell.Id)) { message(Lang.T("equipment.cannot_learn", "Cannot learn {0}", spell.Name)); result = false; return false; }
            if (!SpellRules.Known(learned, spell.Id)) return true;
            message(Lang.T("equipment.already_known", "{0} already known", spell.Name));
            result = false; return false;
        }

        /// <summary>
        /// Returns whether the caller's original should run, which is true only when spell is null.
        /// The given bag wins over the user's own. A bag lacking the item, or an item taken by a
        /// hovered interactable, stops with nothing consumed, and effect runs only after a
        /// successful consume.
        /// </summary>
        internal static bool UseScroll<TBag>(SpellDef spell, TBag given, TBag own, System.Func<TBag, bool> holds,
            System.Func<bool> offered, System.Func<TBag, bool> consume, System.Action effect) where TBag : class
        {
            if (spell == null) return true;
            var bag = given ?? own;
            if (bag == null || !holds(bag)) return false;
            if (offered()) return false;
            if (consume(bag)) effect();
            return false;
        }

        internal static bool OffersToHovered(bool fromInventoryGui, bool hoverable, bool interactable) =>
            !fromInventoryGui && hoverable && interactable;

        /// <summary>
        /// With a free hand, durations strictly between 0 and 1 are kept and others become 1, e.g.
        /// 0.4 stays 0.4 while 0 or 2 give 1; a busy hand gives 0.
        /// </summary>
        internal static float HandTime(bool handFree, float useSeconds) => handFree
            ? useSeconds > 0f && useSeconds < HandSeconds ? useSeconds : HandSeconds : 0f;

        private static bool Offered(Humanoid user, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Use from the inventory screen never offers to the world. Otherwise the hovered
            // object needs both a Hoverable and an Interactable in its parents, and that
            // Interactable must accept the item.
            var hover = fromInventoryGui ? null : user.GetHoverObject();
            var interactable = hover ? hover.GetComponentInParent<Interactable>() : null;
            if (!OffersToHovered(fromInventoryGui, hover && hover.GetComponentInParent<Hoverable>() != null, interactable != null) || !interactable.UseItem(user, item)) return false;
            user.DoInteractAnimation(hover);
            return true;
        }

        private static void ShowInHand(Humanoid user, ItemDrop.ItemData item)
        {
            // Shows the item only when both the right hand and its hidden slot are empty, and only
            // with a valid network view, visual equipment and an item prefab for this shared data.
            var seconds = HandTime(user.m_rightItem == null && user.m_hiddenRightItem == null, item.m_shared.m_foodEatAnimTime);
            if (seconds <= 0f || !user.m_nview || !user.m_nview.IsValid() || !user.m_visEquipment || !ObjectDB.instance.TryGetItemPrefab(item.m_shared, out var prefab)) return;
            user.m_hidHandsOnEat = false;
            user.m_useItemVisual = item.m_shared;
            user.m_useItemTime = seconds;
            user.m_visEquipment.SetRightItemVisual(prefab.name.GetStableHashCode(), item.m_quality);
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), "UseItem")]
            [HarmonyPrefix]
            private static bool Use(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui,
                bool __runOriginal = true)
            {
                // An earlier prefix already skipped the original, so this one stays out and keeps
                // it skipped.
                if (!__runOriginal) return false;
                if (__instance != Player.m_localPlayer) return true;
                var spell = SpellRules.Scroll(Prefab(item));
                // For scrolls UseScroll returns false, so the original use is skipped.
                if (!UseScroll(spell, inventory, __instance.GetInventory(), bag => bag.ContainsItem(item), () => Offered(__instance, item, fromInventoryGui),
                        bag => __instance.ConsumeItem(bag, item, true), () => ShowInHand(__instance, item))) return false;
                if (Prefab(item) != "MW_Spellbook") return true;
                // The spellbook item opens the tab only if the inventory holds it, and it never
                // runs the original use.
                if ((inventory ?? __instance.GetInventory()).ContainsItem(item)) CompendiumHost.Open(Tab);
                return false;
            }

            [HarmonyPatch(typeof(Player), "CanConsumeItem")]
            [HarmonyPrefix]
            private static bool CanConsume(Player __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                return Spellbook.CanConsume(SpellRules.Scroll(Prefab(item)), Data(__instance, LearnedKey),
                    text => __instance.Message(MessageHud.MessageType.Center, text), ref __result);
            }

            [HarmonyPatch(typeof(Player), "ConsumeItem")]
            [HarmonyPrefix]
            private static bool Consume(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // Non-scrolls go to the original. Scrolls are consumed only by the local player
                // from an inventory that holds them, and every other case reports failure.
                if (SpellRules.Scroll(Prefab(item)) == null) return true;
                if (__instance == Player.m_localPlayer && inventory != null && inventory.ContainsItem(item)) return true;
                __result = false; return false;
            }

            [HarmonyPatch(typeof(Player), "ConsumeItem")]
            [HarmonyPostfix]
            private static void Consumed(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                var spell = SpellRules.Scroll(Prefab(item));
                // Learning happens only after the original reports success, and the message
                // appears only when the spell was newly recorded.
                if (!__result || spell == null || __instance != Player.m_localPlayer) return;
                if (Spellbook.Learn(__instance.m_customData, spell.Id))
                    __instance.Message(MessageHud.MessageType.Center, Lang.T("equipment.learned", "Learned {0}", spell.Name));
            }
        }
    }
}
