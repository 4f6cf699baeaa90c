using System;

namespace CyriBex.Equipment
{
    [Flags]
    public enum LiveAttackPlan { None = 0, OverridePrimary = 1, Primary = OverridePrimary, CopySecondary = 2, OverrideSecondary = 4 }

    /// How a live item's attack structs take their overrides. Ammo, non-weapons
    /// and shared structs take no apply; a given secondary is copied, otherwise a
    /// secondary rule overrides it unless it is to be skipped.
    public static class AttackLiveRules
    {
        public static LiveAttackPlan Plan(bool work, bool sharedSame, bool ammo, bool weapon,
                                          bool primaryRule, Func<bool> presetFields,
                                          bool givenSecondary, bool secondaryRule,
                                          bool skipSecondary)
        {
            // Any disqualifier returns before presetFields is called.
            if (!work || sharedSame || ammo || !weapon) return LiveAttackPlan.None;
            // presetFields runs only when there is no primary rule.
            var plan = (primaryRule || presetFields() ? LiveAttackPlan.OverridePrimary : 0);
            // A given secondary is copied, and then a secondary rule is ignored.
            if (givenSecondary) plan |= LiveAttackPlan.CopySecondary;
            else if (secondaryRule && !skipSecondary) plan |= LiveAttackPlan.OverrideSecondary;
            return plan;
        }
    }
}
