namespace CyriBex.Equipment
{
    /// <summary>
    /// The value indexes RarityRules.Defs and is the socket count; the names are stored and must equal the Defs names.
    /// </summary>
    public enum Tier { Common, Uncommon, Rare, Legendary, Mythic, Ascendant }

    public sealed class TierDef
    {
        public readonly Tier Tier;
        public readonly string Name;
        /// <summary>
        /// Parsed with ColorUtility; an unparsable value draws white.
        /// </summary>
        public readonly string Hex;
        /// <summary>
        /// False means no frame for this tier, even when enabled.
        /// </summary>
        public readonly bool Frame;
        public readonly float Stat;
        public readonly float Durability;

        public TierDef(Tier tier, string name, string hex, bool frame, float stat, float durability)
        {
            Tier = tier;
            Name = name;
            Hex = hex;
            Frame = frame;
            Stat = stat;
            Durability = durability;
        }
    }
}
