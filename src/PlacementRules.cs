/*
 * Computes what placed pieces cost and refund: discounts, seed-price rolls, fuel reduction and
 * doubled costs for mirrored pairs. Paid amounts live in a versioned text ledger that EncodePaid
 * writes and TryDecodePaid reads. PaidAmount and LegacyPaidAmount match pieces to ledger entries
 * through a shared used array, so no entry is claimed twice. LineHold counts placements made with
 * one tool against a limit.
 */
using System.Globalization;
using System.Text;

namespace CyriBex.Equipment;

public static class PlacementRules
{
	public const string PaidRecordName = "cyribex.steadyHand.paid.v1";

	public static bool MirrorAllowed(bool owned, bool primaryValid, bool twinValid, bool bothCosts)
		=> owned && primaryValid && twinValid && bothCosts;

	/// <summary>
	/// Recoverable pieces, amounts of 1 or less, and discounts outside (0, 1), NaN included, keep
	/// the full amount. Otherwise at least one unit comes off: 5 at 0.1 floors to 0, is raised to
	/// 1, and costs 4.
	/// </summary>
	public static int DiscountedCost(int amount, float discount, bool recoverable)
	{
		if (recoverable || amount <= 1 || !(discount > 0f) || discount >= 1f) return amount;
		var removed = System.Math.Max(1, (int)System.Math.Floor(amount * discount));
		return amount - removed;
	}

	/// <summary>
	/// A negative paid value means no record, so the full amount is refunded.
	/// </summary>
	public static int RefundCost(int amount, int paid)
		=> paid < 0 ? amount : paid;

	// The one key the pre-identity scheme wrote.
	public static string LegacyPaidKey(int index, string prefabName)
		=> "cyribex.steadyHand.paid." + index + "." + prefabName;

	public readonly struct PaidLine
	{
		public readonly string Id;
		public readonly string Prefab;
		public readonly int Amount;
		public PaidLine(string id, string prefab, int amount)
		{
			Id = id ?? "";
			Prefab = prefab ?? "";
			Amount = amount;
		}
	}

	/// <summary>
	/// After a v1 header, each row is id, tab, prefab, tab, invariant amount. Lines with a negative
	/// amount, or with neither id nor prefab, are dropped, and a null array yields the header
	/// alone.
	/// </summary>
	public static string EncodePaid(PaidLine[] lines)
	{
		var text = new System.Text.StringBuilder("v1");
		if (lines == null) return text.ToString();
		for (int i = 0; i < lines.Length; i++)
		{
			var line = lines[i];
			if (line.Amount < 0) continue;
			if (line.Id.Length == 0 && line.Prefab.Length == 0) continue;
			text.Append('\n').Append(line.Id).Append('\t').Append(line.Prefab)
				.Append('\t').Append(line.Amount.ToString(CultureInfo.InvariantCulture));
		}
		return text.ToString();
	}

	/// <summary>
	/// Malformed rows are skipped rather than failing the decode, so a partly damaged ledger still
	/// loads. Only null, empty or unheaded text returns false.
	/// </summary>
	public static bool TryDecodePaid(string text, out PaidLine[] lines)
	{
		lines = null;
		if (string.IsNullOrEmpty(text) || !text.StartsWith("v1", System.StringComparison.Ordinal))
			return false;
		var fields = text.Split('\n');
		var rows = new System.Collections.Generic.List<PaidLine>(fields.Length);
		for (int i = 1; i < fields.Length; i++)
		{
			var row = fields[i];
			if (row.Length == 0) continue;
			var parts = row.Split('\t');
			if (parts.Length != 3) continue;
			if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount < 0)
				continue;
			rows.Add(new PaidLine(parts[0], parts[1], amount));
		}
		lines = rows.ToArray();
		return true;
	}

	/// <summary>
	/// An identity match wins, and the prefab name is tried only when no unused line has the id. A
	/// result of -1 means nothing matched.
	/// </summary>
	public static int PaidAmount(PaidLine[] lines, bool[] used, string id, string prefab)
	{
		if (lines == null) return -1;
		int value = TakePaid(lines, used, id ?? "", byId: true);
		return value >= 0 ? value : TakePaid(lines, used, prefab ?? "", byId: false);
	}

	/// <summary>
	/// Tries the piece's own index first, then claims the first open index whose read value is
	/// non-negative; -1 means none.
	/// </summary>
	public static int LegacyPaidAmount(int index, int count, System.Func<int, int> read, bool[] used)
	{
		if (read == null || count <= 0) return -1;
		if (index >= 0 && index < count && Open(used, index))
		{
			int own = read(index);
			if (own >= 0) { Close(used, index); return own; }
		}
		for (int i = 0; i < count; i++)
		{
			if (!Open(used, i)) continue;
			int value = read(i);
			if (value < 0) continue;
			Close(used, i);
			return value;
		}
		return -1;
	}

	static int TakePaid(PaidLine[] lines, bool[] used, string token, bool byId)
	{
		if (token.Length == 0) return -1;
		for (int i = 0; i < lines.Length; i++)
		{
			if (used != null && i < used.Length && used[i]) continue;
			var line = lines[i];
			if (!System.String.Equals(byId ? line.Id : line.Prefab, token, System.StringComparison.Ordinal))
				continue;
			if (used != null && i < used.Length) used[i] = true;
			return line.Amount;
		}
		return -1;
	}

	static bool Open(bool[] used, int index)
		=> used == null || index >= used.Length || !used[index];

	// Marks a ledger slot spent, so a second line of the same prefab
	// cannot take the slot the first already filled.
	static void Close(bool[] used, int index)
	{
		if (used != null && index >= 0 && index < used.Length)
			used[index] = true;
	}

	public static int SeedPrice(int amount, float chance, float roll)
	{
		if (amount <= 0 || !(roll >= 0f) || !(roll < chance)) return amount;
		return amount - 1;
	}

	public static float FuelConsumed(float consumed, float reduction)
	{
		if (!(reduction > 0f) || !(reduction < 1f)) return consumed;
		return consumed * (1f - reduction);
	}

	// What a pair consumes once, indexed as the units are.
	internal static int[] PairCharges((string Prefab, int Count)[] units)
	{
		// Each prefab's doubled costs are summed into the slot of its first occurrence:
		// (wood,3),(stone,1),(wood,2) give [10,2,0]. Any overflow returns null.
		var charges = new int[units.Length];
		var slot = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
		for (int i = 0; i < units.Length; i++)
		{
			var unit = units[i];
			if (unit.Prefab == null || unit.Count <= 0) continue;
			int cost = PairCost(unit.Count);
			if (cost < 0) return null;
			if (!slot.TryGetValue(unit.Prefab, out int at))
			{
				slot.Add(unit.Prefab, i);
				at = i;
			}
			if (cost > int.MaxValue - charges[at]) return null;
			charges[at] += cost;
		}
		return charges;
	}

	public static int PairCost(int amount)
		=> amount <= 0 ? 0 : amount > int.MaxValue / 2 ? -1 : amount * 2;

	public static bool IsNewPlacement(
		bool placing, long userId, long sessionId, uint id, uint firstId)
		=> placing && userId == sessionId && id >= firstId;

	internal static bool HasStamp(float value) => value > 0f && InscriptionRules.IsFinite(value);

	/// <summary>
	/// A saved bonus of 0.2 gives 1.2; zero, negative, or values IsFinite rejects give 1.
	/// </summary>
	public static float SupportMultiplier(float savedBonus)
		=> HasStamp(savedBonus) ? 1f + savedBonus : 1f;

	/// <summary>
	/// Observe restarts the count when the tool or the limit changes. Releasing the tool, or a
	/// non-positive limit, deactivates the hold, so CanPlace refuses everything.
	/// </summary>
	internal sealed class LineHold
	{
		object tool;
		int count;
		int max;

		internal bool Active => max > 0;

		internal void Observe(object currentTool, bool held, int limit)
		{
			if (!held || currentTool == null || limit <= 0)
			{
				tool = null;
				count = max = 0;
				return;
			}
			if (tool != currentTool || max != limit) count = 0;
			tool = currentTool;
			max = limit;
		}

		internal bool CanPlace(int pieces) => Active && pieces <= max - count;

		internal void Placed()
		{
			if (CanPlace(1)) count++;
		}
	}
}
