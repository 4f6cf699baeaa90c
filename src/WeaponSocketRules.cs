using System;

namespace CyriBex.Equipment
{
    /// <summary>
    /// A weapon's sockets packed into one long for other peers: 7 bits per slot (gem number 1..12 in
    /// 4 bits, 0 for none, and the gem tier in 3) for up to SocketRules.MaxSockets slots, and a
    /// 22-bit check of the weapon prefab on top.
    /// </summary>
    internal static class WeaponSocketRules
    {
        private const int SlotBits = 7, SlotsBits = 42;
        private const long CheckMask = (1L << 22) - 1;

        private static long Check(int prefabHash) => ((long)(uint)prefabHash ^ ((uint)prefabHash >> 22)) & CheckMask;

        /// <summary>0 means nothing to share: no known gem in any slot.</summary>
        internal static long Pack(int prefabHash, SocketState state)
        {
            long slots = 0;
            int count = state.Fills == null ? 0 : Math.Min(SocketRules.MaxSockets, state.Fills.Length);
            for (int i = 0; i < count; i++)
            {
                SocketFill fill = state.Fills[i];
                int gem = fill.Empty || !fill.Known ? -1 : Array.FindIndex(SocketRules.Gems, g => g.Id == fill.GemId);
                if (gem < 0) continue;
                slots |= (long)((gem + 1) | ((int)fill.GemTier & 7) << 4) << (i * SlotBits);
            }
            return slots == 0 ? 0 : Check(prefabHash) << SlotsBits | slots;
        }

        /// <summary>The weapon gem totals; nothing when the pack was built for another prefab.</summary>
        internal static GemStatTotals Read(long packed, int prefabHash)
        {
            if (packed == 0 || (packed >> SlotsBits & CheckMask) != Check(prefabHash)) return default(GemStatTotals);
            var fills = new SocketFill[SocketRules.MaxSockets];
            for (int i = 0; i < fills.Length; i++)
            {
                int slot = (int)(packed >> (i * SlotBits)) & ((1 << SlotBits) - 1), gem = (slot & 15) - 1;
                fills[i] = gem < 0 || gem >= SocketRules.Gems.Length ? SocketRules.ParseFill("")
                    : SocketRules.ParseFill(SocketRules.Encode(SocketRules.Gems[gem].Id, (Tier)(slot >> 4)));
            }
            return SocketRules.Totals(new SocketState { Count = fills.Length, Fills = fills }, GemSlotKind.Weapon);
        }
    }
}
