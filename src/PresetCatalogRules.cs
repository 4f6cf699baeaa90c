/*
 * Builds the rows of the attack-preset comparison tables and their Markdown export. Build gives
 * one row per stat a preset family touches, with one multiplier cell per preset and, when base
 * values are supplied, before→after text. Overrides lists one rule's set factors, and Summons
 * lists summon preset values. Entry turns a discovered material into a compendium book entry.
 */
using System.Linq;

namespace CyriBex.Equipment;

/// <summary>
/// InEffectIndex marks the highlighted column: the selected preset's index, or -1 for single-column
/// override rows.
/// </summary>
public sealed class PresetCatalogRow
{
	public string Label;
	public string[] Cells;
	public string[] Changes;
	public int InEffectIndex;
}

public static class PresetCatalogRules
{
	public static bool Discovered(bool knownMaterial, bool ammo) => knownMaterial && !ammo;

	/// <summary>
	/// Returns null for undiscovered items. The id is derived from family/prefab, not from the
	/// prefab alone.
	/// </summary>
	public static CyriBex.Core.BookEntry Entry(string family, string prefab, string name,
		string group, bool knownMaterial, bool ammo)
		=> Discovered(knownMaterial, ammo)
			? new CyriBex.Core.BookEntry
			{
				Id = CyriBex.Core.CompendiumBookRules.IdFor(
					CyriBex.Core.BookKind.Materials, family + "/" + prefab),
				Kind = CyriBex.Core.BookKind.Materials,
				Name = name,
				Prefab = prefab,
				Group = group,
				Known = true
			}
			: null;

	/// <summary>
	/// Up to three decimals in invariant culture: 1.5 prints 1.5, and 2 prints 2.
	/// </summary>
	static string Number(float value)
		=> value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
	static string Multiplier(float value)
		=> "×" + Number(value);

	/// <summary>
	/// Unknown stat keys throw, so a key added to AttackOverrideRules without a label here fails as
	/// soon as a table is built.
	/// </summary>
	static string StatLabel(string stat) => stat switch
	{
		"damage" => CyriBex.Core.Lang.T("equipment.preset_damage", "Damage"),
		"velocity" => CyriBex.Core.Lang.T("equipment.preset_velocity", "Velocity"),
		"accuracy" => CyriBex.Core.Lang.T("equipment.preset_accuracy", "Accuracy"),
		"drawMin" => CyriBex.Core.Lang.T("equipment.preset_draw_time", "Draw time"),
		"drawStamina" => CyriBex.Core.Lang.T("equipment.preset_draw_stamina", "Draw stamina"),
		"blast" => CyriBex.Core.Lang.T("equipment.preset_blast", "Blast"),
		"stamina" => CyriBex.Core.Lang.T("equipment.preset_stamina", "Stamina"),
		"reload" => CyriBex.Core.Lang.T("equipment.preset_reload_time", "Reload time"),
		"eitr" => CyriBex.Core.Lang.T("equipment.preset_eitr", "Eitr"),
		"health" => CyriBex.Core.Lang.T("equipment.preset_health", "Health"),
		"force" => CyriBex.Core.Lang.T("equipment.preset_force", "Force"),
		"stagger" => CyriBex.Core.Lang.T("equipment.preset_stagger", "Stagger"),
		"range" => CyriBex.Core.Lang.T("equipment.preset_range", "Range"),
		_ => throw new System.ArgumentOutOfRangeException(nameof(stat))
	};
	/// <summary>
	/// Draw time and reload are shown as durations; other stats print as plain numbers.
	/// </summary>
	static string ItemValue(string stat, float value)
		=> stat == "drawMin" || stat == "reload"
			? CyriBex.UI.DurationText.Format(value)
			: Number(value);

	/// <summary>
	/// Damage and blast are always listed; an override field appears only if some preset of this
	/// family sets it.
	/// </summary>
	public static System.Collections.Generic.IEnumerable<string> Stats(PresetFamily family)
	{
		yield return "damage";
		foreach (var field in AttackOverrideRules.Fields)
			if (AttackPresetRules.Rows.Any(p => p.Family == family && p.Fields.Get(field).HasValue))
				yield return AttackOverrideRules.Key(field);
		yield return "blast";
	}
	/// <summary>
	/// A stat that maps to no preset field falls back to factor 1.
	/// </summary>
	static float Factor(AttackPreset preset, string stat)
	{
		if (stat == "damage") return preset.Damage;
		if (stat == "blast") return preset.Blast;
		foreach (var field in AttackOverrideRules.Fields)
			if (AttackOverrideRules.Key(field) == stat) return preset.Factor(field);
		return 1;
	}
	/// <summary>
	/// Sum of the column widths plus one gap between each pair: columns 100, 50, 50 with gap 8 give
	/// 216. An empty list gives 0.
	/// </summary>
	public static float TableWidth(System.Collections.Generic.IReadOnlyList<float> columns, float gap)
		=> columns.Sum() + gap * System.Math.Max(0, columns.Count - 1);

	public static System.Collections.Generic.List<PresetCatalogRow> Build(
		PresetFamily family, string selected,
		System.Collections.Generic.IReadOnlyDictionary<string, float> values = null)
	{
		var rows = new System.Collections.Generic.List<PresetCatalogRow>();
		// An unknown or null selection falls back to the first preset.
		int active = System.Math.Max(0, System.Array.IndexOf(AttackPresetRules.Names, selected));
		foreach (var stat in Stats(family))
		{
			// Factors follow AttackPresetRules.Names order, so cell i belongs to preset i and
			// InEffectIndex lines up with it.
			var factors = AttackPresetRules.Names
				.Select(name => Factor(AttackPresetRules.Get(family, name), stat)).ToArray();
			var row = new PresetCatalogRow
			{
				Label = StatLabel(stat),
				InEffectIndex = active,
				Cells = factors.Select(Multiplier).ToArray()
			};
			// Changes stays null for stats without a supplied base value.
			if (values != null && values.TryGetValue(stat, out float value))
				row.Changes = factors.Select(factor =>
					$"{ItemValue(stat, value)} → {ItemValue(stat, AttackOverrideRules.Scale(value, factor))}").ToArray();
			rows.Add(row);
		}
		return rows;
	}

	public static System.Collections.Generic.List<PresetCatalogRow> Overrides(AttackRule rule)
	{
		var rows = new System.Collections.Generic.List<PresetCatalogRow>();
		if (rule == null) return rows;
		// Override rows carry one cell and InEffectIndex -1, because no preset column is selected.
		void row(string label, float factor)
			=> rows.Add(new PresetCatalogRow { Label = label, Cells = new[] { Multiplier(factor) }, InEffectIndex = -1 });
		if (rule.Damage.HasValue) row(StatLabel("damage"), rule.Damage.Value);
		foreach (var field in AttackOverrideRules.Fields)
		{
			var primary = rule.Primary.Get(field);
			var secondary = rule.Secondary.Get(field);
			var stat = StatLabel(AttackOverrideRules.Key(field));
			if (primary.HasValue) row(CyriBex.Core.Lang.T("equipment.preset_primary", "Primary {0}", new object[] { stat }), primary.Value);
			if (secondary.HasValue) row(CyriBex.Core.Lang.T("equipment.preset_secondary", "Secondary {0}", new object[] { stat }), secondary.Value);
		}
		return rows;
	}

	public static System.Collections.Generic.List<PresetCatalogRow> Summons(string selected)
	{
		// The highlight index is looked up in AttackPresetRules.Names, while the cells follow
		// SummonRules.Rows order.
		int index = System.Math.Max(0, System.Array.IndexOf(AttackPresetRules.Names, selected));
		var rows = new System.Collections.Generic.List<PresetCatalogRow>();
		void row(string label, System.Func<SummonPreset, string> value)
			=> rows.Add(new PresetCatalogRow
			{
				Label = label,
				InEffectIndex = index,
				Cells = SummonRules.Rows.Select(value).ToArray()
			});
		row("Stars added", p => Number(p.Stars));
		row("Lifetime factor", p => Multiplier(p.Lifetime));
		// A ceiling of 0 prints none instead of a duration.
		row("Lifetime ceiling", p => p.Ceiling == 0 ? "none" : CyriBex.UI.DurationText.Format(p.Ceiling));
		row("Limit factor", p => Multiplier(p.Limit));
		row("Damage bonus at skill 100", p => Number(p.Damage) + "%");
		row("Shield share of max health", p => Number(p.Shield) + "%");
		row("Shield duration", p => CyriBex.UI.DurationText.Format(p.ShieldSeconds));
		return rows;
	}

	public static string Markdown()
	{
		var text = new System.Text.StringBuilder();
		foreach (var family in new[] { PresetFamily.Bow, PresetFamily.Crossbow, PresetFamily.Bomb })
		{
			// The newline added before each later family follows the previous table's final
			// newline, leaving a blank line between them. The trailing newline is trimmed at the
			// end.
			if (text.Length > 0) text.Append('\n');
			text.Append("### ").Append(family)
				.Append("\n\n| Stat | Vanilla | Balanced | Hardcore |\n| --- | --- | --- | --- |\n");
			foreach (var row in Build(family, "Vanilla"))
				text.Append("| ").Append(row.Label).Append(" | ")
					.Append(string.Join(" | ", row.Cells)).Append(" |\n");
		}
		text.Append("\n### Summons\n\n| Stat | Vanilla | Balanced | Hardcore |\n| --- | --- | --- | --- |\n");
		foreach (var row in Summons("Vanilla"))
			text.Append("| ").Append(row.Label).Append(" | ")
				.Append(string.Join(" | ", row.Cells)).Append(" |\n");
		return text.ToString().TrimEnd();
	}
}
