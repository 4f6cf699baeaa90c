/*
 * Stateless predicates that let callers skip repeated work. Revision counters are compared against
 * the values last seen, a periodic check runs on a one-second clock, and ownership changes are
 * detected as transitions. Callers hold every seen value.
 */
namespace CyriBex.Equipment;

public static class PerfHotRules
{
	public const float VouchInterval = 1f;
	/// <summary>
	/// Fires at the scheduled instant itself: with next 5 and now 5 the check is due, and NextVouch
	/// then returns 6.
	/// </summary>
	public static bool VouchDue(float now, float next) => now >= next;
	public static float NextVouch(float now) => now + VouchInterval;

	public static bool FrameUnchanged(int inventory, int data, int elements,
		bool rarityOn,
		int seenInventory, int seenData, int seenElements, bool seenRarity)
		=> inventory == seenInventory
			&& data == seenData
			&& elements == seenElements
			&& rarityOn == seenRarity;

	public static bool WornFresh(int inventory, int equipment, int data,
		int seenInventory, int seenEquipment, int seenData)
		=> inventory == seenInventory
			&& equipment == seenEquipment
			&& data == seenData;

	// Whether an impact's effect tier read any stamp.
	public static bool EffectStamp(long sunderUntil, long bleedStart, long pushStart)
		=> sunderUntil != 0L || bleedStart != 0L || pushStart != 0L;

	public static bool KeepWatch(bool destroyed, bool dead, bool owned)
		=> !destroyed && !dead && owned;

	public static bool Gained(bool wasOwner, bool isOwner) => !wasOwner && isOwner;
	public static bool Lost(bool wasOwner, bool isOwner) => wasOwner && !isOwner;
}
