/*
 * Tests whether a target lies inside a cleaving swing's arc, and through CleavingArcHits lets each
 * target be struck at most once per instance. InArc rejects a negative distance and any forward
 * cosine below the limit, then defers to MoveRules.InArea with the 4 m range.
 */
using System.Collections.Generic;

namespace CyriBex.Equipment
{
    // 240° window = -0.5 forward cosine.
    public static class CleavingArcRules
    {
        public const float Range = 4f;
        public const float MinForwardCosine = -0.5f;
        public const float DamageMultiplier = 0.85f;
        public const float StaggerMultiplier = 2f;

        public static string ShownTooltip => CyriBex.Core.Lang.T("equipment.cleaving_arc_text", Tooltip);

        public const string Tooltip = "Cleaving Arc: One horizontal swing hits every enemy in a 240° arc within 4 m, once each, for 85% primary damage and 2× stagger. Cooldown: 5 s.";

        public static bool InArc(float distance, float height, float forwardCosine)
            => distance >= 0f && forwardCosine >= MinForwardCosine && MoveRules.InArea(distance, height, forwardCosine, Range, -1f, false);
    }

    public sealed class CleavingArcHits
    {
        readonly HashSet<long> _targets = new HashSet<long>();
        /// <summary>
        /// The &amp;&amp; short-circuits, so a target outside the arc is not recorded and can still
        /// be hit later; HashSet.Add returns false for a repeat target.
        /// </summary>
        public bool TryHit(long target, float distance, float height, float forwardDot)
            => CleavingArcRules.InArc(distance, height, forwardDot) && _targets.Add(target);
    }
}
