/*
 * Temporarily swaps a build template's requirement list for a discounted, seed-preserving or
 * pair-charged cost. Begin checks the build, works out the cost and stores a single static Active
 * price. Record then writes what was paid onto each matching placed piece's ZDO. For plants,
 * Record only remembers the first planted ZDO, and PreserveSeed later rolls and writes its paid
 * seed count. End puts back the template's own array. On reclaim, UseRefund reads the paid record,
 * in the current or the legacy per-slot form, and caps each refund by it.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Discount/free-build buff application.
    ///
    /// Begin swaps the template's own m_resources for the discounted cost for
    /// the build's duration; End restores the template. Record tags a piece
    /// built while a price is active with what was paid, so a later reclaim
    /// refunds no more than that.
    /// </summary>
    internal sealed class BuildPrice
    {
        /// <summary>
        /// The local player who started the build; Record and PreserveSeed act only for this
        /// player's pieces.
        /// </summary>
        private readonly Player builder;
        private readonly Piece template;
        /// <summary>
        /// The template's own requirement array as it was at Begin; End writes it back.
        /// </summary>
        private readonly Piece.Requirement[] original;
        /// <summary>The paid cost, recorded on the placed piece.</summary>
        private readonly Piece.Requirement[] costs;
        /// <summary>
        /// Stable hash of the template's prefab name, compared with a placed piece's ZDO prefab so
        /// Record tags only instances of this template.
        /// </summary>
        private readonly int prefab;
        /// <summary>
        /// True for a pair build: placed pieces get their own copies of the costs, and HasPair
        /// reports the build.
        /// </summary>
        private readonly bool paired;
        /// <summary>
        /// Greater than zero only on the seed path, which turns Record's immediate paid write into
        /// a deferred PreserveSeed roll.
        /// </summary>
        private readonly float seedChance;
        /// <summary>
        /// First ZDO planted under this price; PreserveSeed writes the seed record onto it.
        /// </summary>
        private ZDO planted;

        /// <summary>
        /// The single price in effect, or null; Begin declines to start another while one is set.
        /// </summary>
        internal static BuildPrice Active { get; private set; }

        private BuildPrice(Player builder, Piece template, Piece.Requirement[] costs, float seedChance, bool paired)
        {
            this.builder = builder;
            this.template = template;
            this.costs = costs;
            this.seedChance = seedChance;
            this.paired = paired;
            original = template.m_resources;
            prefab = StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(template.gameObject));
        }

        // ----- swap ----------------------------------------------------------

        /// <summary>Swap the template's requirements for the discounted cost.</summary>
        internal static Piece Begin(Piece piece, Player player, bool pair)
        {
            // Repair and remove tools, other players, non-owners, disabled inscriptions and free
            // builds all keep the template's real cost.
            if (Active != null || piece == null || piece.m_repairPiece || piece.m_removePiece
                || player != Player.m_localPlayer || !player.m_nview.IsOwner() || !Inscriptions.Enabled
                || IsFree(player, piece))
                return piece;

            // Without a server module maintaining the piece only pair builds go on.
            bool serverAuthority = ModuleSetParity.ServerModule("equipment") == ModulePresence.Active
                && piece.GetComponent<ZNetView>() != null;
            if (!pair && !serverAuthority)
                return piece;

            // Without server authority the totals stay zero, so no discount or seed chance can
            // apply.
            var totals = serverAuthority ? Inscriptions.Totals(player.GetRightItem()) : default;

            var station = player.GetCurrentCraftingStation();
            bool upgrader = station != null && station.m_upgrader;

            var resources = piece.m_resources;
            float seedChance = 0f;
            Piece.Requirement[] adjusted = null;
            // The seed path needs exactly one positive requirement of the current station kind on
            // a Plant piece. The kept amount is charged as an explicit copy, so PreserveSeed can
            // lower that amount without touching the original requirement object.
            if (!pair && totals.SeedPreserveChance > 0f && resources.Length == 1
                && resources[0]?.m_resItem != null && resources[0].m_amount > 0
                && resources[0].m_upgraderResource == upgrader && piece.GetComponent<Plant>() != null)
            {
                Piece.Requirement seed = resources[0];
                adjusted = new[] { Copy(seed, seed.m_amount) };
                seedChance = totals.SeedPreserveChance;
            }
            else if (pair || totals.PieceCostDiscountPercent > 0f)
            {
                // Resources of the other station kind cost nothing in a pair build.
                adjusted = Adjust(resources, (_, r) => r.m_upgraderResource == upgrader
                    ? PlacementRules.DiscountedCost(r.m_amount, totals.PieceCostDiscountPercent, r.m_recover)
                    : pair ? 0 : r.m_amount);
            }
            // A non-pair build with nothing changed needs no swap. A pair build without server
            // authority goes on only if Adjust changed nothing.
            if (!pair && adjusted == null || pair && !serverAuthority && adjusted != null)
                return piece;

            var charged = adjusted ?? resources;
            // Active keeps the uncharged array in costs, while the template gets the pair-charged
            // one.
            var costed = pair ? PairRequirements(charged) : charged;
            if (costed == null)
                return piece;
            Active = new BuildPrice(player, piece, charged, seedChance, pair);
            piece.m_resources = costed;
            return piece;
        }

        /// <summary>Free when placement cost is disabled or the piece's free-build key is set.</summary>
        internal static bool IsFree(Player player, Piece piece)
        {
            // Either condition means the build costs nothing, so Begin never discounts it.
            return player.PlacementCostDisabled || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        }

        internal static bool HasPair(Player player, Piece piece)
        {
            // True only while a pair price for this exact player and template is active.
            return Active != null && Active.paired && Active.builder == player && Active.template == piece;
        }

        /// <summary>
        /// Costs each unit by its pair charge. A template with no payable unit
        /// cannot be paired at all.
        /// </summary>
        private static Piece.Requirement[] PairRequirements(Piece.Requirement[] units)
        {
            // Units without an item become a default tuple so the charge array stays aligned index
            // by index with units. A null result means the template cannot be paired, and Begin
            // then leaves the cost alone.
            int[] charges = PlacementRules.PairCharges(System.Array.ConvertAll(units, unit =>
                unit?.m_resItem == null ? default : (unit.m_resItem.m_itemData.m_shared.m_name, unit.m_amount)));
            if (charges == null)
                return null;
            // A shallow clone: only entries whose charge differs get a new Requirement, and the
            // rest share the original objects.
            var costed = (Piece.Requirement[])units.Clone();
            for (int i = 0; i < costed.Length; i++)
            {
                if (costed[i] != null && costed[i].m_amount != charges[i])
                    costed[i] = Copy(costed[i], charges[i]);
            }
            return costed;
        }

        /// <summary>Restore the real requirements and reinstate the previous price.</summary>
        internal static void End(BuildPrice previous)
        {
            // Does nothing when no price is set or when the active one is already the one passed
            // in. Otherwise it undoes only the swap made after previous.
            if (Active == null || ReferenceEquals(Active, previous)) return;
            Active.template.m_resources = Active.original;
            Active = previous;
        }

        // ----- tag / plant record --------------------------------------------

        internal static void Record(Piece piece, long creator)
        {
            var active = Active;
            // Skips the template itself, pieces not created by the builder, and pieces whose
            // stored creator differs from the one passed in.
            if (active == null || active.template == piece || creator != active.builder.GetPlayerID() || creator != piece.GetCreator())
                return;
            if (piece.m_nview == null || !piece.m_nview.IsValid() || !piece.m_nview.IsOwner())
                return;
            var zdo = piece.m_nview.GetZDO();
            if (zdo.GetPrefab() != active.prefab)
                return;

            // Each placed piece of a pair build gets its own copies of the paid costs, not the
            // array shared with Active.
            if (active.paired)
                piece.m_resources = Array.ConvertAll(active.costs, unit => unit == null ? null : Copy(unit, unit.m_amount));

            if (active.seedChance > 0f)
            {
                // The seed roll is made later for the first planted piece.
                if (active.planted == null)
                    active.planted = zdo;
                return;
            }

            WritePaid(zdo, active.costs);
        }

        // ----- planted seeds ---------------------------------------------------

        /// <summary>
        /// Roll the seed preservation for the planted piece and record what was paid.
        /// </summary>
        internal static void PreserveSeed(Player player, Piece piece)
        {
            // Acts only for the active builder and template, and only if a planted ZDO exists that
            // this client still owns.
            var active = Active;
            if (active == null || active.builder != player || active.template != piece
                || active.planted == null || !active.planted.IsValid() || !active.planted.IsOwner())
                return;
            var seed = active.costs[0];
            // The roll uses UnityEngine.Random.value. Whatever is charged is recorded on the
            // planted ZDO, even when nothing was saved.
            int charged = PlacementRules.SeedPrice(seed.m_amount, active.seedChance, UnityEngine.Random.value);
            active.planted.Set(PaidRecordKey, PlacementRules.EncodePaid(new[] {
                new PlacementRules.PaidLine(ItemId(seed), PrefabOf(seed), charged) }));
            if (charged == seed.m_amount)
                return;
            // costs[0] is the same copy that sits in the template's swapped array, so this sets
            // the seed amount the build actually takes.
            seed.m_amount = charged;
        }

        // ----- reclaim refund ------------------------------------------------

        /// <summary>
        /// Swaps the piece's requirements for refund amounts limited by what
        /// was paid. Returns the original requirements to restore, or null
        /// when nothing changed.
        /// </summary>
        internal static Piece.Requirement[] UseRefund(Piece piece)
        {
            // Only the owner of a valid network view may rewrite the refund.
            if (piece.m_nview == null || !piece.m_nview.IsValid() || !piece.m_nview.IsOwner())
                return null;
            var zdo = piece.m_nview.GetZDO();
            var original = piece.m_resources;
            if (original == null)
                return null;
            // A decodable record selects the versioned path. Otherwise each slot's paid amount is
            // read from legacy hashed int keys, where -1 stands for missing.
            bool versioned = PlacementRules.TryDecodePaid(zdo.GetString(PaidRecordKey, ""), out var lines);
            // A single used-flags array is shared across every requirement of this call, passed to
            // whichever lookup is in use.
            bool[] usedLines = versioned ? new bool[lines.Length] : null;
            bool[] usedLegacy = versioned ? null : new bool[original.Length];
            var refunded = Adjust(original, (i, r) =>
            {
                string prefab = PrefabOf(r);
                int paid = versioned
                    ? PlacementRules.PaidAmount(lines, usedLines, ItemId(r), prefab)
                    : PlacementRules.LegacyPaidAmount(
                        i, original.Length,
                        slot => zdo.GetInt(LegacyHash(slot, prefab), -1),
                        usedLegacy);
                // The result goes through RefundCost with the requirement's amount and the paid
                // amount. If no requirement changes, Adjust returns null and the piece is left
                // untouched.
                return PlacementRules.RefundCost(r.m_amount, paid);
            });
            if (refunded == null)
                return null;
            piece.m_resources = refunded;
            // The caller gets the real array back to restore after the reclaim.
            return original;
        }
        private static void WritePaid(ZDO zdo, Piece.Requirement[] costs)
        {
            if (costs == null)
                return;
            var lines = new PlacementRules.PaidLine[costs.Length];
            int count = 0;
            for (int i = 0; i < costs.Length; i++)
            {
                var requirement = costs[i];
                // Entries without an item or with a negative amount are left out, and the kept
                // lines are packed to the front of the array.
                if (requirement?.m_resItem != null && requirement.m_amount >= 0)
                    lines[count++] = new PlacementRules.PaidLine(ItemId(requirement), PrefabOf(requirement), requirement.m_amount);
            }
            // With nothing to record, the record is left absent.
            if (count == 0)
                return;
            // Trims the unused tail so only real lines are encoded.
            if (count != lines.Length)
                Array.Resize(ref lines, count);
            zdo.Set(PaidRecordKey, PlacementRules.EncodePaid(lines));
        }

        private static int LegacyHash(int index, string prefab)
        {
            // Hashes the legacy key built from slot index and prefab name, matching the ints read
            // in UseRefund.
            return StringExtensionMethods.GetStableHashCode(PlacementRules.LegacyPaidKey(index, prefab));
        }

        private static string ItemId(Piece.Requirement requirement)
        {
            // Falls back to an empty id when the item data or shared data is missing.
            return requirement.m_resItem.m_itemData?.m_shared?.m_name ?? "";
        }

        private static string PrefabOf(Piece.Requirement requirement)
        {
            return Utils.GetPrefabName(requirement.m_resItem.gameObject);
        }

        /// <summary>
        /// The array is cloned lazily at the first changed amount, so null means no requirement
        /// changed. Entries without an item are never passed to cost.
        /// </summary>
        private static Piece.Requirement[] Adjust(Piece.Requirement[] original, System.Func<int, Piece.Requirement, int> cost)
        {
            Piece.Requirement[] adjusted = null;
            for (int i = 0; i < original.Length; i++)
            {
                var requirement = original[i];
                if (requirement?.m_resItem == null)
                    continue;
                int amount = cost(i, requirement);
                if (amount == requirement.m_amount)
                    continue;
                if (adjusted == null)
                    adjusted = (Piece.Requirement[])original.Clone();
                adjusted[i] = Copy(requirement, amount);
            }
            return adjusted;
        }

        /// <summary>
        /// A fresh Requirement with every listed field copied and only the amount replaced; the
        /// item reference itself is shared.
        /// </summary>
        private static Piece.Requirement Copy(Piece.Requirement requirement, int amount)
        {
            return new Piece.Requirement
            {
                m_resItem = requirement.m_resItem,
                m_amount = amount,
                m_amountPerLevel = requirement.m_amountPerLevel,
                m_extraAmountOnlyOneIngredient = requirement.m_extraAmountOnlyOneIngredient,
                m_upgraderResource = requirement.m_upgraderResource,
                m_recover = requirement.m_recover
            };
        }

        /// <summary>
        /// Stable hash of a fixed string, so every peer reads and writes the paid record under the
        /// same ZDO key.
        /// </summary>
        private static readonly int PaidRecordKey = StringExtensionMethods.GetStableHashCode("cyribex.steadyHand.paid.v1");
    }
}
