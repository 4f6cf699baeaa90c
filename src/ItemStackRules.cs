/*
 * Allows stack merging when the keys are null or none of them starts with the envelope prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Equipment
{
    public static class ItemStackRules
    {
        public static bool CanMerge(IEnumerable<string> customKeys) =>
            customKeys == null || !customKeys.Any(key => key != null && key.StartsWith(ItemPersistenceRules.EnvelopePrefix, StringComparison.Ordinal));
    }
}
