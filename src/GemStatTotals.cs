namespace CyriBex.Equipment
{
    /// <summary>
    /// The summed gem effects of one slot kind, one field per GemDef bonus. The *Mult fields start at 1 in
    /// SocketRules.NoTotals.
    /// </summary>
    public struct GemStatTotals
    {
        public float DamageMult, AttackSpeedMult, SneakMult, EliteMult, Fire, Frost, Lightning, AllElements,
            PoisonPerSec, PoisonSeconds, HealOnHitPercent, StaminaOnHit, LifestealPercent;
        public float MaxHealth, MaxStamina, MaxEitr, ArmorAdd, FireResist, FrostResist, LightningResist, PoisonResist,
            AllResist, HealthRegen, StaminaRegen, FoodHealPercent;
        public float BlockForceMult, ShieldArmorMult, BlockStaminaMult, ParryWindowMult, ArmorWhileBlockingMult,
            BurnPerSec, BurnSeconds, SlowFraction, SlowSeconds, ParryCleanse, ParryHeal, AuraBlockPercent, AuraRadius,
            ParrySparkDamage, ParrySparkRadius, AllyHealPerSec, AllyHealRadius;
    }
}
