/*
 * Replicates the gem sockets of each hand's weapon through the local player's ZDO so other peers
 * can apply gem stats to that player's hits. The local client packs the right and left weapons
 * into two long values when an equipped weapon changes, writing only values that differ. A
 * receiving peer reads the value for the hand that made a hit, only when the attacker's ZDO owner
 * is the hit's sender and the prefab recorded for that hand is a socketable weapon.
 */
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    internal static class ReplicatedWeaponSockets
    {
        private static readonly int RightKey = "cyribex.equipment.weaponSockets.right.v2".GetStableHashCode();
        private static readonly int LeftKey = "cyribex.equipment.weaponSockets.left.v2".GetStableHashCode();
        /// <summary>
        /// Which hand holds an item; None means neither.
        /// </summary>
        internal enum Hand
        {
            None,
            Right,
            Left
        }

        /// <summary>
        /// Compared by reference, with the right hand checked first.
        /// </summary>
        internal static Hand Of(Player player, ItemDrop.ItemData weapon)
        {
            if (weapon != null && ReferenceEquals(weapon, player.RightItem)) return Hand.Right;
            if (weapon != null && ReferenceEquals(weapon, player.LeftItem)) return Hand.Left;
            return Hand.None;
        }

        internal static void Changed(Player player, ItemDrop.ItemData item)
        {
            if (player != null && ReferenceEquals(player, Player.m_localPlayer) && Of(player, item) != Hand.None)
                Publish(player);
        }

        internal static void Publish(Player player)
        {
            // Only the local player writes, and only when HitRewards.OwnedVictim accepts it.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !HitRewards.OwnedVictim(player)) return;
            ZDO zdo = player.m_nview.GetZDO();
            WriteChanged(zdo.GetLong(RightKey, 0), Pack(player.RightItem), value => zdo.Set(RightKey, value));
            WriteChanged(zdo.GetLong(LeftKey, 0), Pack(player.LeftItem), value => zdo.Set(LeftKey, value));
        }

        /// <summary>
        /// Socketable means a non-stacking weapon.
        /// </summary>
        private static bool SocketWeapon(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            return shared != null && shared.m_maxStackSize == 1 && item.IsWeapon();
        }

        /// <summary>
        /// 0 stands for no socketed weapon, so publishing it clears the hand's key.
        /// </summary>
        private static long Pack(ItemDrop.ItemData item)
        {
            if (!SocketWeapon(item) || item.m_dropPrefab == null || !Sockets.TryGet(item, out SocketState state)) return 0;
            return WeaponSocketRules.Pack(item.m_dropPrefab.name.GetStableHashCode(), state);
        }

        /// <summary>
        /// Returns default stats for None, a non-player attacker, an owner other than sender, an
        /// empty key or a hand item that is not a socketable weapon.
        /// </summary>
        internal static GemStatTotals Read(HitData hit, long sender, Hand hand)
        {
            if (hand != Hand.Right && hand != Hand.Left) return default;
            var attacker = hit.GetAttacker() as Player;
            if (attacker == null || attacker.m_nview == null || !attacker.m_nview.IsValid()) return default;
            ZDO zdo = attacker.m_nview.GetZDO();
            if (zdo.GetOwner() != sender) return default;
            long packed = zdo.GetLong(hand == Hand.Right ? RightKey : LeftKey, 0);
            // The hand's replicated prefab hash goes to WeaponSocketRules.Read along with the
            // packed value.
            int hash = zdo.GetInt(hand == Hand.Right ? ZDOVars.s_rightItem : ZDOVars.s_leftItem, 0);
            if (packed == 0 || hash == 0 || ObjectDB.instance == null) return default;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            if (!SocketWeapon(prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null)) return default;
            return WeaponSocketRules.Read(packed, hash);
        }

        /// <summary>
        /// Skips the write when nothing changed, avoiding redundant ZDO updates.
        /// </summary>
        internal static void WriteChanged(long before, long after, System.Action<long> write)
        {
            if (before != after) write(after);
        }
    }
}
