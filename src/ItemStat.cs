namespace CyriBex.Equipment
{
    /// <summary>
    /// Each name is the native float field "m_" + name. 14-23 are the ten base damages (slash lowest, chop highest),
    /// 28-37 the ten per-level damages (fireDamagePerLevel lowest); nothing else may sit at or above 28 but
    /// slashPerLevel. From damage up, "Damage" and "PerLevel" are stripped from the field name.
    /// </summary>
    public enum ItemStat
    {
        armor, armorPerLevel, attackEitr, attackForce, attackStamina, blockPower, blockPowerPerLevel,
        durabilityPerLevel, eitrRegenModifier, food, foodBurnTime, foodEitr, foodRegen, foodStamina,
        slash = 14, pierce, blunt, fire, frost, lightning, poison, spirit, pickaxe, chop,
        maxDurability = 24, timedBlockBonus, weight, damage,
        fireDamagePerLevel = 28, slashDamagePerLevel, piercePerLevel, bluntPerLevel, frostPerLevel, lightningPerLevel,
        poisonPerLevel, spiritPerLevel, pickaxePerLevel, chopPerLevel,
        slashPerLevel = 38
    }
}
