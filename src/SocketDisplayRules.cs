/*
 * Turns a socket state into a six-dot row whose colours come from the socketed gems.
 */
using CyriBex.UI;

namespace CyriBex.Equipment
{
    internal static class SocketDisplayRules
    {
        internal static SocketDotRow Row(SocketState state) =>
            new SocketDotRow(state.Count, ColorAt(state, 0), ColorAt(state, 1), ColorAt(state, 2),
                ColorAt(state, 3), ColorAt(state, 4), ColorAt(state, 5));

        private static string ColorAt(SocketState state, int index)
        {
            // Slots past the count or the fill array, and empty fills, get null; filled but
            // unknown gems get an empty string.
            if (index >= state.Count || state.Fills == null || index >= state.Fills.Length) return null;
            SocketFill fill = state.Fills[index];
            if (fill.Empty || string.IsNullOrEmpty(fill.Raw)) return null;
            GemDef gem;
            return fill.Known && SocketRules.TryGetGem(fill.GemId, out gem) ? gem.Hex : "";
        }
    }
}
