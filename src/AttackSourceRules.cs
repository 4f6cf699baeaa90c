using System.Runtime.CompilerServices;

namespace CyriBex.Equipment {
	/// <summary>
	/// Weak association from a HitData to the weapon that caused it.
	/// </summary>
	public sealed class AttackSourceRules {
		sealed class Source { public ItemDrop.ItemData Weapon; }
		/// <summary>
		/// Keys are weak, so an entry goes away with its HitData and needs no cleanup.
		/// </summary>
		readonly ConditionalWeakTable<HitData, Source> _hits = new ConditionalWeakTable<HitData, Source>();
		public void Record(HitData hit, ItemDrop.ItemData weapon) {
			// A null hit or weapon records nothing. Recording again on the same hit replaces the
			// weapon.
			if (hit != null && weapon != null) _hits.GetOrCreateValue(hit).Weapon = weapon;
		}
		public ItemDrop.ItemData Find(HitData hit) =>
			hit != null && _hits.TryGetValue(hit, out var source) ? source.Weapon : null;
	}
}
