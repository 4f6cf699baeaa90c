/*
 * Generates the Augur robe item definitions: four sets, each made of a hood, robe and trousers
 * cloned from the matching Vanilla mage piece. Each set carries its own tint, fixed armor, eitr
 * regen ratio against the donor, elemental magic value and crafting station. Set yields the three
 * pieces lazily, and Definitions materializes all twelve rows once into a read-only list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Equipment {
	/// <summary>Augur robe sets of three pieces, each derived from its Vanilla mage piece.</summary>
	public static class AugurRules {
		static IEnumerable<ItemDef> Set(string id, string title, string station, float armor, float regenRatio, int magic, uint tint, params string[] materials) {
			var donors = new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" };
			var names = new[] { "MW_HelmetAugur" + id, "MW_ArmorAugur" + id + "Chest", "MW_ArmorAugur" + id + "Legs" };
			// amounts lines up with materials by slot. The hood and trousers use the first three
			// materials and the robe uses all four. For example, the Meadow hood needs 16
			// LeatherScraps, 15 DeerHide and 2 Feathers.
			var parts = new[] { " Hood", " Robe", " Trousers" }; var amounts = new[] { new[] { 16, 15, 2 }, new[] { 20, 20, 10, 5 }, new[] { 20, 20, 10 } };
			for (var i = 0; i < donors.Length; i++) {
				// Each amount is paired with the material at the same index, so materials must
				// hold at least four entries.
				var recipe = new EquipmentRecipeRules.Recipe(1, amounts[i].Select((n, slot) => new EquipmentRecipeRules.Material(materials[slot], n)).ToArray());
				yield return new ItemDef(names[i], donors[i], "robe", title + parts[i], tint, 1f, recipe, station, 0, new[] { PeerRatio.Fixed(ItemStat.armor, armor), new PeerRatio(ItemStat.armorPerLevel, donors[i], 1f), new PeerRatio(ItemStat.eitrRegenModifier, donors[i], regenRatio) }) { NativeUpgrades = true, DonorMainMaterial = "LinenThread", PrimaryMaterials = Array.AsReadOnly(recipe.Materials.Select(m => m.Prefab).ToArray()), CasterSet = "MW_Augur" + id, EitrRegen = 1f, ElementalMagic = magic };
			}
		}
		public static readonly IReadOnlyList<ItemDef> Definitions = Array.AsReadOnly(
			Set("Meadow", "Meadow Augur", "ShieldWood", 8.8f, .55f, 3, 0xbaa666ff, "LeatherScraps", "DeerHide", "Feathers", "Resin")
			.Concat(Set("Bark", "Barkweaver", "ShieldBronzeBuckler", 10.4f, .65f, 5, 0x518742ff, "FineWood", "Bronze", "Thistle", "LeatherScraps"))
			.Concat(Set("Hoar", "Hoarfrost Augur", "ShieldSilver", 14.4f, .8f, 8, 0x91d1feff, "WolfPelt", "Silver", "FreezeGland", "Crystal"))
			.Concat(Set("Dusk", "Duskfield Augur", "ShieldBlackmetal", 16f, .9f, 10, 0x9165b7ff, "LoxPelt", "BlackMetal", "LinenThread", "Tar")).ToArray());
	}
}
