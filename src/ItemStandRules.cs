namespace CyriBex.Equipment
{
    public static class ItemStandRules
    {
        public const string StashPrefix = "cyribex.equipment.stand.v1.";

        /// <summary>
        /// A negative slot maps to the fixed "item" suffix.
        /// </summary>
        public static string StashName(int slot) => StashPrefix + (slot < 0 ? "item" : slot.ToString());

        /// <summary>
        /// Restore only when the current hash is zero and the stash is CyriBex.
        /// </summary>
        public static bool CanRestore(int currentItemHash, bool stashedIsCyriBex) =>
            currentItemHash == 0 && stashedIsCyriBex;
    }
}
