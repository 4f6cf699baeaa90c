/*
 * Defines the fixed preset matrix for bows, crossbows and bombs, and the rules that pick a row and
 * fold its factors into an override block. Get looks a row up by family and name. It falls back
 * first to that family's Vanilla row and then to a family-less Vanilla. Apply walks every override
 * field and hands each field's combined factor to a setter the caller supplies. Category decides
 * which family an item belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Equipment {
	/// <summary>The name is part of the book entry ids; None has no preset rows.</summary>
	public enum PresetFamily { None, Bow, Crossbow, Bomb }

	/// <summary>One preset row with its damage, blast and per-field factors.</summary>
	public sealed class AttackPreset {
		public readonly PresetFamily Family;
		public readonly string Name;
		public readonly float Damage, Blast;
		public readonly AttackBlock Fields = new AttackBlock();
		public AttackPreset(PresetFamily family, string name, float damage = 1f, float blast = 1f) {
			Family = family; Name = name; Damage = damage; Blast = blast;
		}
		/// <summary>
		/// Vanilla rows set no fields. Any field a row never set reads as 1, so those rows are
		/// neutral.
		/// </summary>
		public float Factor(AttackField field) => Fields.Get(field) ?? 1f;
	}

	/// <summary>Bow, crossbow, and bomb matrices. Bomb rows omit reload.</summary>
	public static class AttackPresetRules {
		/// <summary>
		/// Each family in Rows has exactly one row for each of these names.
		/// </summary>
		public static readonly string[] Names = { "Vanilla", "Balanced", "Hardcore" };
		static readonly AttackPreset Vanilla = new AttackPreset(PresetFamily.None, "Vanilla");
		static IReadOnlyList<AttackPreset> Build() => new List<AttackPreset> {
			new AttackPreset(PresetFamily.Bow, "Vanilla"), Row(PresetFamily.Bow, "Balanced", 1f, .85f, .9f, 1.15f, .85f, 1f), Row(PresetFamily.Bow, "Hardcore", .9f, 1.25f, 1.15f, .9f, 1.25f, 1f),
			new AttackPreset(PresetFamily.Crossbow, "Vanilla"), Row(PresetFamily.Crossbow, "Balanced", 1f, .85f, .85f, 1.1f, .85f, 1f), Row(PresetFamily.Crossbow, "Hardcore", .9f, 1.2f, 1.25f, .9f, 1.25f, 1f),
			new AttackPreset(PresetFamily.Bomb, "Vanilla"), Row(PresetFamily.Bomb, "Balanced", 1f, .85f, 1f, 1.1f, .85f, 1.15f), Row(PresetFamily.Bomb, "Hardcore", 1f, 1.25f, 1f, .9f, 1.25f, .85f)
		}.AsReadOnly();
		public static readonly IReadOnlyList<AttackPreset> Rows = Build();
		/// <summary>
		/// Argument order is damage, stamina, time (reload), velocity, spread (accuracy), blast.
		/// For example, Bow Balanced gives stamina .85, reload .9, velocity 1.15 and accuracy .85,
		/// with damage and blast left at 1.
		/// </summary>
		static AttackPreset Row(PresetFamily family, string name, float damage, float stamina, float time, float velocity, float spread, float blast) {
			var row = new AttackPreset(family, name, damage, blast);
			// Every family other than Bow, bombs included, writes CrossbowStamina.
			row.Fields.Set(family == PresetFamily.Bow ? AttackField.BowStamina : AttackField.CrossbowStamina, stamina);
			// Bomb rows get no reload field, so their time argument (1 in both bomb rows) has no
			// effect.
			if (family != PresetFamily.Bomb) row.Fields.Set(family == PresetFamily.Bow ? AttackField.BowReload : AttackField.CrossbowReload, time);
			row.Fields.Set(AttackField.Velocity, velocity); row.Fields.Set(AttackField.Accuracy, spread);
			return row;
		}
		/// <summary>
		/// Names are compared ordinally. An unknown name for a known family yields that family's
		/// Vanilla row. PresetFamily.None has no rows, so it yields the shared family-less Vanilla
		/// instance.
		/// </summary>
		public static AttackPreset Get(PresetFamily family, string name) =>
			Rows.FirstOrDefault(p => p.Family == family && p.Name == name) ?? Rows.FirstOrDefault(p => p.Family == family && p.Name == "Vanilla") ?? Vanilla;
		/// <summary>Preset selection for one family; a disabled or unknown preset is Vanilla.</summary>
		public static AttackPreset Effective(bool enabled, PresetFamily family, string name) =>
			Get(family, enabled ? name : "Vanilla");
		public static void Apply(AttackPreset preset, AttackBlock block, Action<AttackField, float> set) {
			foreach (var field in AttackOverrideRules.Fields) {
				// A field is skipped only when neither the block nor the preset sets it, and a
				// null block counts as setting nothing.
				if ((block?.Get(field) == null) && preset.Fields.Get(field) == null) continue;
				set(field, AttackOverrideRules.FieldFactor(field, block, preset.Factor(field)));
			}
		}
		/// <summary>Bit 4 of the projectile flags marks a bomb.</summary>
		public static bool BombProjectile(int flags) => (flags & 4) != 0;
		/// <summary>Uncraftable items, ammo, magic, fishing and the grappling hook have no preset family.</summary>
		public static PresetFamily Category(WeaponFamily family, bool craftable, bool ammo, bool bomb, string skill = null, string prefab = null) {
			// The grappling hook is tested before anything else, so it has no family whatever its
			// other flags are.
			if (prefab == "GrapplingHook") return PresetFamily.None;
			if (!craftable || ammo || skill == "ElementalMagic" || skill == "BloodMagic" || skill == "Fishing") return PresetFamily.None;
			// Bomb is tested before the weapon family, so a craftable bow-family item flagged as a
			// bomb becomes Bomb.
			if (bomb) return PresetFamily.Bomb;
			if (family == WeaponFamily.Bow) return PresetFamily.Bow;
			if (family == WeaponFamily.Crossbow) return PresetFamily.Crossbow;
			return PresetFamily.None;
		}
	}
}
