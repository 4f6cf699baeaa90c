namespace CyriBex.Equipment
{
    /// <summary>A wielded ward's own marked-damage protection status.</summary>
    public sealed class WardShieldEffect : SE_Stats
    {
        /// <summary>The damage type this ward shrugs off.</summary>
        public WardResistance Resistance;

        /// <summary>Reduces the matching marked damage once per incoming hit.</summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            // The base handler runs before the reduction.
            base.OnDamaged(hit, attacker);
            // All six types go through one Reduce call. Only the matching type loses a tenth; the
            // others are written back unchanged.
            var r = WardShieldRules.Reduce(this.Resistance, hit.m_damage.m_poison, hit.m_damage.m_lightning,
                hit.m_damage.m_frost, hit.m_damage.m_pierce, hit.m_damage.m_spirit, hit.m_damage.m_fire);
            hit.m_damage.m_poison = r.Poison;
            hit.m_damage.m_lightning = r.Lightning;
            hit.m_damage.m_frost = r.Frost;
            hit.m_damage.m_pierce = r.Pierce;
            hit.m_damage.m_spirit = r.Spirit;
            hit.m_damage.m_fire = r.Fire;
        }
    }
}
