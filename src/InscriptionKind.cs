namespace CyriBex.Equipment
{
    /// <summary>The item kinds inscriptions roll for; the order is the book's filter order.</summary>
    public enum InscriptionKind { Armor, Backpack, Bow, Cape, Cultivator, FishingRod, Hammer, Ring, Shield, Tool, Weapon }
}
