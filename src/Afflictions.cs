namespace CyriBex.Equipment
{
    /// <summary>
    /// The weapon inscription afflictions (I103, I104, I105). A chance is a ceiling, one roll per
    /// hit; on success the hit also carries a share of its damage in the affliction's element.
    /// </summary>
    internal static class Afflictions
    {
        /// <summary>The share of the hit's damage added in the element.</summary>
        internal const float Share = 0.25f;

        internal static void OnHit(HitData hit, AfflictionKind kind, float chance, Player attacker)
        {
            if (hit == null || attacker == null || !(chance > 0f) || UnityEngine.Random.value >= chance) return;
            float amount = hit.GetTotalDamage() * Share;
            if (!(amount > 0f)) return;
            switch (kind)
            {
                case AfflictionKind.Burning: hit.m_damage.m_fire += amount; break;
                case AfflictionKind.Frost: hit.m_damage.m_frost += amount; break;
                case AfflictionKind.Spirit: hit.m_damage.m_spirit += amount; break;
            }
        }
    }
}
