namespace CyriBex.Equipment
{
    /// <summary>What killed creature a rarity drop comes from.</summary>
    public enum DropSource { None, Elite, Boss, EndGameBoss }
}
