/*
 * Gives each Augur caster set one shared SE_Stats effect, created when the first robe row of that
 * set is configured. Every robe piece's shared data then points at that effect as a three-piece
 * set. The ledger action registered in Init empties the cache.
 */
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment {
	public static class AugurItems {
		static readonly Dictionary<string, SE_Stats> Sets = new Dictionary<string, SE_Stats>();
		public static void Init() { Ledger.Add("Augur set effects", Sets.Clear); AugurTextures.Init(); }
		public static void Configure(ItemDef row, ItemDrop.ItemData.SharedData shared) {
			// The effect name drops the last word of the first configured title, so "Meadow Augur
			// Hood" becomes "Meadow Augur".
			if (row.Family != "robe") return; if (!Sets.TryGetValue(row.CasterSet, out var set)) { set = LedgerTrack.Object(ScriptableObject.CreateInstance<SE_Stats>(), "Augur set effect"); set.name = row.CasterSet; FocusItems.ConfigureEffect(row, set); set.m_name = row.Title.Substring(0, row.Title.LastIndexOf(' ')); Sets.Add(row.CasterSet, set); } ConfigureSet(row, shared, set);
		}
		public static void ConfigureSet(ItemDef row, ItemDrop.ItemData.SharedData shared, SE_Stats effect) {
			shared.m_setName = row.CasterSet; shared.m_setSize = 3; shared.m_setStatusEffect = effect;
		}
	}
}
