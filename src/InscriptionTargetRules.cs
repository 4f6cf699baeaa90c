/*
 * Returns the last non-null element of candidates, or null when the sequence is empty or holds
 * only nulls.
 */
using System.Collections.Generic;

namespace CyriBex.Equipment
{
    public static class InscriptionTargetRules
    {
        public static T Weather<T>(IEnumerable<T> candidates) where T : class
        {
            T selected = null;
            foreach (var candidate in candidates)
                if (candidate != null) selected = candidate;
            return selected;
        }
    }
}
