using System.Collections.Generic;

namespace CyriBex.Equipment
{
    /// <summary>
    /// The order follows AttackOverrideRules.Fields and the rows of AttackFieldMap. The bow and crossbow names that
    /// presets set are other names of these fields: a bow's stamina is its draw stamina and its time the draw time.
    /// </summary>
    public enum AttackField
    {
        Stamina, Eitr, Health, Force, Stagger, Range, Velocity, Accuracy, DrawMin, DrawStamina, Reload,
        BowStamina = DrawStamina, CrossbowStamina = Stamina, BowReload = DrawMin, CrossbowReload = Reload
    }

    /// <summary>One Attack field each; AttackStamina is the default.</summary>
    public enum AttackMember
    {
        AttackStamina, AttackEitr, AttackHealth, ForceMultiplier, StaggerMultiplier, AttackRange, ProjectileVel,
        ProjectileVelMin, ProjectileAccuracy, ProjectileAccuracyMin, DrawDurationMin, DrawStaminaDrain, ReloadTime
    }

    public static class AttackFieldMap
    {
        /// <summary>
        /// Indexed by the field's int value, so the row order below must follow AttackField.
        /// </summary>
        public static IReadOnlyList<AttackMember> Members(AttackField field) =>
            Members_[(int)field];

        /// <summary>
        /// An eitr value that is zero, negative or NaN is returned unchanged rather than scaled.
        /// </summary>
        public static float Scale(AttackMember member, float live, float factor) =>
            member == AttackMember.AttackEitr && !(live > 0f) ? live : AttackOverrideRules.Scale(live, factor);
        /// <summary>
        /// The first row holds one element with the enum's default value. Velocity and accuracy
        /// rows scale both the value and its minimum.
        /// </summary>
        private static readonly AttackMember[][] Members_ =
        {
            new AttackMember[1],
            new[] { AttackMember.AttackEitr },
            new[] { AttackMember.AttackHealth },
            new[] { AttackMember.ForceMultiplier },
            new[] { AttackMember.StaggerMultiplier },
            new[] { AttackMember.AttackRange },
            new[] { AttackMember.ProjectileVel, AttackMember.ProjectileVelMin },
            new[] { AttackMember.ProjectileAccuracy, AttackMember.ProjectileAccuracyMin },
            new[] { AttackMember.DrawDurationMin },
            new[] { AttackMember.DrawStaminaDrain },
            new[] { AttackMember.ReloadTime },
        };
    }
}
