/*
 * Drives the plug-in's tooltips through the game's UI in the shared test game. An item tooltip
 * attached to a bare button is hovered, and the children it builds are searched by name. Hotbar
 * slots are checked for the item each one shows. A bow's tooltip and a socketed chest's
 * gear-effect rows are read, and each compendium tab is listed and opened. Each test adds its
 * items with TestGame.Add, then removes them and undoes any setting or player data it changed in
 * finally.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    [Collection("game")]
    public class TooltipTests
    {
        private readonly GameFixture _game;
        public TooltipTests(GameFixture game) { _game = game; }

        private Player P => _game.Player;

        /// <summary>
        /// Inactive children are included, so text in hidden rows is returned too.
        /// </summary>
        private static string[] Texts(Transform root) => root.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToArray();

        /// <summary>An inventory slot's button with the item's tooltip, hovered.</summary>
        private static Transform Hover(ItemDrop.ItemData item, GameObject slot)
        {
            // The item's tooltip is attached to the slot's button and the hover is started. The
            // assert makes sure this tooltip, not a leftover one, is the current one. The
            // plug-in's parts are then looked up under the first child of the shown tooltip.
            CyriBex.UI.Kit.ItemTooltip(slot.GetComponent<Button>(), item, 0);
            slot.GetComponent<UITooltip>().OnHoverStart(slot);
            Assert.Same(slot.GetComponent<UITooltip>(), UITooltip.m_current);
            return UITooltip.m_tooltip.transform.GetChild(0);
        }

        [Fact]
        public void HoveringASwordBesideAWornOneShowsTheFrameAndACompareCardWithTheDamageDeltaAndNoCardWithCompareOff()
        {
            var worn = TestGame.Add(P, "SwordBronze");
            var hovered = TestGame.Add(P, "SwordIron");
            var slot = new GameObject("slot", typeof(RectTransform), typeof(Button));
            var compare = (Setting<bool>)Settings.Find("equipment.compare_tooltip");
            try
            {
                P.EquipItem(worn);
                Transform bkg = Hover(hovered, slot);
                Assert.NotNull(bkg.Find("CyriBex.Tip"));
                Assert.Contains(Texts(bkg.Find("CyriBex.Tip")), t => t.Contains(Localization.instance.Localize(hovered.m_shared.m_name)));
                Transform card = bkg.Find("CyriBex.Tip.Compare");
                Assert.NotNull(card);
                // The expected slash delta is the hovered sword's minus the worn one's, formatted
                // by TooltipRules.Signed as the card formats it.
                float delta = hovered.GetDamage().m_slash - worn.GetDamage().m_slash;
                // A Delta row's first text is the slash label key and its second holds the signed
                // number.
                Assert.Contains(card.GetComponentsInChildren<Transform>(true).Where(t => t.name == "Delta"),
                    row => Texts(row)[0] == "$inventory_slash" && Texts(row)[1].Contains(TooltipRules.Signed(delta)));
                // Ending the hover lets the next Hover build the tooltip again under the changed
                // setting.
                slot.GetComponent<UITooltip>().OnHoverEnd(slot);

                Assert.True(compare.TrySetLocal(false, out _));
                bkg = Hover(hovered, slot);
                Assert.NotNull(bkg.Find("CyriBex.Tip"));
                Assert.Null(bkg.Find("CyriBex.Tip.Compare"));
            }
            finally
            {
                // The compare setting is put back on even when an assert failed, so later tests
                // see the default.
                compare.TrySetLocal(true, out _);
                slot.GetComponent<UITooltip>()?.OnHoverEnd(slot);
                Object.Destroy(slot);
                TestGame.Remove(P, worn, hovered);
            }
        }

        [Fact]
        public void AHotbarSlotHoldingAnItemGetsItsTooltip()
        {
            var bar = new GameObject("HotKeyBar", typeof(RectTransform)).AddComponent<HotkeyBar>();
            bar.transform.SetParent(Hud.instance.transform, false);
            var knife = TestGame.Add(P, "KnifeFlint");
            try
            {
                // Two frames let the bar build its elements from the inventory.
                GameStart.RunFrames(2);
                var inventory = P.GetInventory();
                Assert.NotEmpty(bar.m_elements);
                for (int i = 0; i < bar.m_elements.Count; i++)
                {
                    // Element i shows the item at column i of the first inventory row, or nothing.
                    ItemDrop.ItemData held = inventory.GetItemAt(i, 0);
                    UITooltip tip = bar.m_elements[i].m_go.GetComponent<UITooltip>();
                    Assert.NotNull(tip);
                    // TryGet must find an item exactly when the slot holds one, and it must be the
                    // same instance.
                    Assert.Equal(held != null, ItemTips.TryGet(tip, out ItemDrop.ItemData shown) && shown != null);
                    Assert.Same(held, shown);
                }
                // The knife's slot must carry the game's own tooltip text for that item.
                Assert.Contains(bar.m_elements, e => ItemTips.TryGet(e.m_go.GetComponent<UITooltip>(), out var shown) && shown == knife
                    && e.m_go.GetComponent<UITooltip>().m_text == knife.GetTooltip());
            }
            finally { Object.Destroy(bar.gameObject); TestGame.Remove(P, knife); }
        }

        [Fact]
        public void ABowsTooltipShowsThePaidStamina()
        {
            var bow = TestGame.Add(P, "BowFineWood");
            Attack attack = bow.m_shared.m_attack;
            float stamina = attack.m_attackStamina;
            try
            {
                // The base cost is set to 10 so the paid cost is a known number, and the original
                // is restored in finally.
                attack.m_attackStamina = 10f;
                // One inscription entry is written straight into the custom data. Once the bow is
                // equipped, the tooltip must show 9 rather than 10.
                bow.m_customData["cyribex.inscriptions.count"] = "1";
                bow.m_customData["cyribex.inscriptions.0"] = "I109:Uncommon:1";
                P.EquipItem(bow);
                Assert.Contains("\n$item_staminause: <color=orange>9</color>", bow.GetTooltip());
            }
            finally { attack.m_attackStamina = stamina; TestGame.Remove(P, bow); }
        }

        [Fact]
        public void AWornGemSocketedItemGivesItsGearEffectRow()
        {
            var chest = TestGame.Add(P, "ArmorMageChest");
            try
            {
                P.EquipItem(chest);
                // Rows are counted before the gem is set, so the test checks only the one row the
                // gem adds.
                int before = GearEffects.Read(P).Length;
                SocketRules.Write(chest.m_customData, new SocketState { Count = 1, Fills = new[] { SocketRules.ParseFill("G1:Rare") } });
                // This is called after the custom data is written directly, before the rows are
                // read again.
                Rarity.NoteDataChanged();
                var rows = GearEffects.Read(P);
                Assert.Equal(before + 1, rows.Length);
                Assert.Contains(rows, row => (row.Key + row.Value).Contains("30"));
            }
            finally { TestGame.Remove(P, chest); }
            // This check runs only if the try block passed: with the chest removed, no row may
            // mention 30.
            Assert.DoesNotContain(GearEffects.Read(P), row => (row.Key + row.Value).Contains("30"));
        }

        [Theory]
        [InlineData("equipment-presets")]
        [InlineData("enchantments")]
        [InlineData("equipment-spells")]
        public void EachCompendiumTabListsItsEntriesAndAnEntrysDetailOpens(string tab)
        {
            // The player's custom data is copied here and restored exactly in finally, because
            // reading a scroll or meeting a bow changes it.
            var saved = new Dictionary<string, string>(P.m_customData);
            if (tab == "equipment-spells")
            {
                // The spellbook lists the spells learned, from a scroll read.
                var scroll = TestGame.Add(P, "MW_ScrollEmberBolt");
                P.UseItem(P.GetInventory(), scroll, true);
                Assert.False(P.GetInventory().ContainsItem(scroll));
            }
            // The presets list the bows, crossbows and bombs the player has come across.
            if (tab == "equipment-presets") TestGame.Remove(P, TestGame.Add(P, "Bow"));
            // The cache is invalidated before listing, so the entries reflect the scroll read or
            // the bow met.
            CompendiumHost.Invalidate();
            GameObject window = null;
            try
            {
                List<BookEntry> entries = CompendiumHost.Entries(tab);
                // For enchantments, each totals field except NoLightningStagger needs a def
                // eligible at Ascendant on its own kind. That def must be listed (Prefab equals
                // its Id) and hold a non-default value in the same-named field, e.g. not 0 for a
                // float.
                Assert.NotEmpty(entries);
                // Every effect the hooks read is carried by a def that rolls on its own kind and is listed
                // (but the lightning-stagger one, whose only def, I82, never rolls).
                if (tab == "enchantments")
                    foreach (var field in typeof(InscriptionTotals).GetFields().Where(f => f.Name != "NoLightningStagger"))
                        Assert.True(InscriptionRules.All.Any(def => InscriptionRules.EligibleAtTier(def, def.Kind, Tier.Ascendant)
                            && entries.Any(e => e.Prefab == def.Id)
                            && !Equals(typeof(InscriptionDef).GetField(field.Name).GetValue(def), System.Activator.CreateInstance(field.FieldType))), field.Name);
                // Four frames let the window build, and it is then found by its object name.
                CompendiumHost.Open(tab);
                GameStart.RunFrames(4);
                window = GameObject.Find("CyriBex.Compendium");
                Assert.NotNull(window);
                Transform list = window.GetComponentsInChildren<Transform>(true).First(t => t.name == "Entries");
                Transform detail = window.GetComponentsInChildren<Transform>(true).First(t => t.name == "Detail");
                Button first = list.GetComponentsInChildren<Button>(true).First();
                // Clicking the first entry must fill Detail, with no Unknown placeholder.
                first.onClick.Invoke();
                Assert.True(detail.childCount > 0);
                Assert.Null(detail.Find("Unknown"));
                // The tab's own detail, not the plain name-and-text one kept for kinds with none.
                Assert.Null(detail.Find("Detail"));
            }
            finally
            {
                // The window is hidden rather than destroyed. The player data is restored and the
                // entries invalidated again, so later tests see the saved state.
                if (window != null) window.SetActive(false);
                P.m_customData.Clear();
                foreach (var pair in saved) P.m_customData[pair.Key] = pair.Value;
                CompendiumHost.Invalidate();
            }
        }
    }
}
