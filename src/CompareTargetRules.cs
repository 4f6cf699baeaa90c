using System.Collections.Generic;

namespace CyriBex.Equipment
{
    public struct CompareCandidate
    {
        public string Kind;
        public int Tier;
        public int Quality;
        public bool Same;
    }

    // Compare-vs-carried candidate grader. Pure: no game types.
    //
    // Same slot compares, cross slot doesn't; weapons compare within the same skill; ammo within
    // the same ammo type; high tier beats low tier, then higher quality.
    public static class CompareTargetRules
    {
        // Candidate kind, or null when the item has no comparable slot. Weapon / ammo are
        // further split by skill/ammo type so they never compare across those axes.
        public static string KindOf(string itemType, string skillType, string ammoType)
        {
            switch (TooltipRules.SlotOf(itemType))
            {
                // A null or empty skill gives "weapon:", so all such weapons compare with each
                // other.
                case "weapon": return "weapon:" + skillType;
                case "ammo": return "ammo:" + ammoType;
                // A null slot gives a null kind, and Best then returns -1.
                default: return TooltipRules.SlotOf(itemType);
            }
        }

        // Index of the strongest same-kind candidate, skipping the item itself (Same), then
        // higher Tier, then higher Quality. -1 when no kinded match exists.
        public static int Best(IList<CompareCandidate> carried, string kind)
        {
            if (kind == null || carried == null) return -1;
            int best = -1;
            for (int i = 0; i < carried.Count; i++)
            {
                CompareCandidate c = carried[i];
                // Kinds must match exactly. An ordinal string comparison keeps different skills
                // and ammo types apart.
                if (c.Same || c.Kind != kind) continue;
                // The comparison is strict, so a tie on both tier and quality keeps the earliest
                // index.
                if (best < 0 || c.Tier > carried[best].Tier
                    || (c.Tier == carried[best].Tier && c.Quality > carried[best].Quality)) best = i;
            }
            return best;
        }
    }
}
