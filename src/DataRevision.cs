namespace CyriBex.Equipment
{
    /// <summary>A revision counter, bumped by Touch.</summary>
    static class DataRevision
    {
        internal static int Value;
        /// <summary>
        /// Arithmetic is unchecked by default, so the counter wraps past int.MaxValue instead of
        /// throwing.
        /// </summary>
        internal static void Touch() { Value++; }
    }
}
