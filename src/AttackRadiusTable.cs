using System.Runtime.CompilerServices;

namespace CyriBex.Equipment {
	/// <summary>
	/// Radius factors applied to each instance's original radius, held with weak ownership.
	/// </summary>
	public sealed class AttackRadiusTable<T> where T : class {
		sealed class Entry { public float Original; }
		readonly ConditionalWeakTable<T, Entry> _entries = new ConditionalWeakTable<T, Entry>();
		public float Apply(T instance, float liveRadius, float factor) {
			if (!_entries.TryGetValue(instance, out Entry entry)) {
				// Instances never scaled away from 1 are not recorded.
				if (factor == 1f) return liveRadius;
				entry = new Entry { Original = liveRadius };
				_entries.Add(instance, entry);
			}
			// The result depends only on the first radius seen and the factor, so repeated calls
			// do not compound.
			return AttackOverrideRules.Scale(entry.Original, factor);
		}
	}
}
