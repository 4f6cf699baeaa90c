using System;
using System.Collections.Generic;

namespace CyriBex.Equipment
{
    /// One attack's replaced values; null takes the defstat. A block with nothing
    /// in it is a block that was not listed.
    public sealed class AttackBlock
    {
        /// <summary>
        /// Indexed by the enum's int value, so every AttackField must fall within Fields.Length.
        /// </summary>
        public float? Get(AttackField field) => _values[(int)field];
        public void Set(AttackField field, float? value) => _values[(int)field] = value;

        public bool IsEmpty
        {
            get
            {
                foreach (var value in _values) if (value != null) return false;
                return true;
            }
        }

        /// <summary>
        /// One slot per field, sized from Fields.
        /// </summary>
        private readonly float?[] _values =
            new float?[AttackOverrideRules.Fields.Length];
    }

    public sealed class AttackRule
    {
        public float? Damage;
        public readonly AttackBlock Primary = new AttackBlock();
        public readonly AttackBlock Secondary = new AttackBlock();

        /// <summary>
        /// An empty rule changes nothing.
        /// </summary>
        public bool IsEmpty => Damage == null && Primary.IsEmpty && Secondary.IsEmpty;
    }

    public sealed class AttackFile
    {
        /// <summary>
        /// Rule names match regardless of case, so names that differ only in case share one rule.
        /// </summary>
        public readonly Dictionary<string, AttackRule> Rules =
            new Dictionary<string, AttackRule>(StringComparer.OrdinalIgnoreCase);

        public int Ignored;
        /// Where the first ignored section was cut, for the log.
        public string FirstIgnored;
        /// Why the file was unreadable, if it was; null if it was read.
        public string Error;

        /// <summary>
        /// Every ignored section is counted, but only the first location is kept.
        /// </summary>
        internal void Ignore(string what)
        {
            Ignored++;
            if (FirstIgnored == null) FirstIgnored = what;
        }
    }
}
