/*
 * Supplies the rows that GearEffects.Read returns for a player, built from inscription totals,
 * socket totals of equipped items, and afflictions of known inscriptions on the hand items. Rows
 * are cached per player and reused while the inventory, equipment and data revisions and both
 * feature toggles match. A language change drops the whole cache, and the Ledger entry undoes the
 * install.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Equipment
{
    internal static class EquippedEffects
    {
        private sealed class Snapshot
        {
            public int Inventory, Equipment, Data;
            public bool SocketsOn, InscriptionsOn;
            public KeyValuePair<string, string>[] Rows;
        }

        // Cached per player so a frame with nothing changed rebuilds no rows.
        private static ConditionalWeakTable<Player, Snapshot> _snapshots =
            new ConditionalWeakTable<Player, Snapshot>();

        internal static void Init()
        {
            GearEffects.Read = Read;
            Lang.Changed += Clear;
            Ledger.Add("gear effects", delegate
            {
                // Read is unset only when it is still this handler, so a handler installed since
                // is left alone.
                if (GearEffects.Read == Read)
                    GearEffects.Read = null;
                Lang.Changed -= Clear;
                Clear();
            });
        }

        private static void Clear()
        {
            // A fresh table drops every cached snapshot at once; the weak table does not keep
            // players alive.
            _snapshots = new ConditionalWeakTable<Player, Snapshot>();
        }

        private static KeyValuePair<string, string>[] Read(Player player)
        {
            var inventory = player?.GetInventory();
            if (inventory == null)
                return Array.Empty<KeyValuePair<string, string>>();

            // A new snapshot has no Rows, so the first call for a player always builds.
            var snapshot = _snapshots.GetOrCreateValue(player);
            int inv = HotRevision.InventoryOf(inventory);
            int equip = HotRevision.EquipmentOf(player);
            int data = HotRevision.Data;

            // The feature toggles are not covered by the revisions, so they are compared too.
            bool sockets = Sockets.Enabled;
            bool inscriptions = Inscriptions.Enabled;
            // Unless HotRevision.Armed is set, the cache is never used and rows are rebuilt on
            // every call.
            if (HotRevision.Armed && snapshot.Rows != null && snapshot.Inventory == inv
                && snapshot.Equipment == equip && snapshot.Data == data
                && snapshot.SocketsOn == sockets && snapshot.InscriptionsOn == inscriptions)
                return snapshot.Rows;

            var effects = new GearEffectRules();
            if (inscriptions)
                effects.Add(Inscriptions.EquippedTotals(player, null));
            if (sockets || inscriptions)
                foreach (var item in inventory.GetEquippedItems())
                {
                    if (sockets)
                        effects.Add(Sockets.Totals(item));
                    // Afflictions come only from the right and left hand items; fills that are not
                    // known or whose Id has no definition are skipped.
                    if (inscriptions && (item == player.RightItem || item == player.LeftItem)
                        && Inscriptions.TryGet(item, out var state))
                        foreach (var fill in state.Fills)
                        {
                            InscriptionDef def;
                            if (fill.Known && InscriptionRules.TryGet(fill.Id, out def))
                                effects.AddAffliction(def);
                        }
                }

            // The stored revisions are the ones read before building.
            snapshot.Inventory = inv;
            snapshot.Equipment = equip;
            snapshot.Data = data;
            snapshot.SocketsOn = sockets;
            snapshot.InscriptionsOn = inscriptions;
            return snapshot.Rows = effects.Rows();
        }
    }
}
