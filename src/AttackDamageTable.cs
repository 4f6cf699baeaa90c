/*
 * Holds damage factor overrides under two keys at once, shared item data and prefab, so a lookup
 * can succeed through either one.
 */
using System.Collections.Generic;

namespace CyriBex.Equipment {
	/// <summary>Damage factor overrides keyed by shared item data or by prefab.</summary>
	public sealed class AttackDamageTable<TShared, TPrefab> where TShared : class where TPrefab : class {
		readonly Dictionary<TShared, float> _shared = new Dictionary<TShared, float>();
		readonly Dictionary<TPrefab, float> _prefabs = new Dictionary<TPrefab, float>();
		public int Count => _prefabs.Count;
		public void Clear() { _shared.Clear(); _prefabs.Clear(); }
		public void Set(TShared shared, TPrefab prefab, float factor) { _shared[shared] = factor; _prefabs[prefab] = factor; }
		public bool TryGet(TShared shared, TPrefab prefab, out float factor) {
			factor = 1f;
			// The shared-data entry wins over the prefab entry. Null keys are skipped instead of
			// being passed to the dictionary, which throws on a null key.
			return (shared != null && _shared.TryGetValue(shared, out factor)) || (prefab != null && _prefabs.TryGetValue(prefab, out factor));
		}
	}
}
