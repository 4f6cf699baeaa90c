namespace CyriBex.Equipment
{
    /// <summary>An item's rarity tier and its rolled stat multipliers (1 is unchanged).</summary>
    public struct RarityData
    {
        public Tier Tier;
        public float Damage, Armor, Block, Durability;
    }
}
