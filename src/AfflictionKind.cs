namespace CyriBex.Equipment
{
    /// <summary>The affliction a weapon inscription applies on hit (I103, I104, I105).</summary>
    public enum AfflictionKind { Burning, Frost, Spirit }
}
