namespace CyriBex.Equipment
{
    /// <summary>
    /// None is "no family". Hit tags decode only from Knife to Fist, so those two stay the lowest and the highest
    /// taggable values; the names are parsed and build the "secondary-&lt;name&gt;" sprite keys.
    /// </summary>
    public enum WeaponFamily
    {
        None, Knife, Sword, Mace, Unarmed, Greatsword, Battleaxe, Atgeir, Sledge, Axe, Pickaxe, Spear, Bow, Crossbow,
        Staff, Fist
    }
}
