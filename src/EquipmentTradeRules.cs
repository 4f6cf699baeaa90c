/*
 * Checks and carries out equipment trades in which item stacks pay for a list of outputs. Fit gets
 * a payment plan from EquipmentPaymentRules, rebuilds the stacks as they would look after paying,
 * and runs PlaceOutputs on those copies, so nothing real changes before both checks pass. TryTrade
 * and Commit then record the stacks and their counts, apply the payment, and hand outputs to
 * caller callbacks. If a later step fails, they put the recorded stacks back. Stage and PlaceOne
 * split an amount into stacks and merge one item into existing stacks.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Equipment
{
    /// <summary>Done is success; the name is shown to the player.</summary>
    public enum TradeResult { Done, Short, Full, Failed }

    public static class EquipmentTradeRules
    {
        /// <summary>
        /// Simulates placement by cutting each output into chunks of at most MaxStack (at least 1).
        /// Each chunk first fills cells with the same Name, Quality and WorldLevel that have room,
        /// and any rest opens a new cell that uses up one free slot. New cells join the list and
        /// can take later chunks: Amount 12, MaxStack 10, a matching cell at 7 of 10 and one free
        /// slot gives 3 merged, a new cell of 7, then the last 2 merged into it, so true. Returns
        /// false as soon as a cell is needed and none is free, with cells already partly changed.
        /// </summary>
        public static bool PlaceOutputs(IList<TradeCell> cells, int freeCells, IList<TradeOutput> outputs)
        {
            int free = Math.Max(0, freeCells);
            foreach (var output in outputs)
            {
                int remaining = output.Amount;
                int maximum = Math.Max(1, output.MaxStack);

                while (remaining > 0)
                {
                    int want = Math.Min(remaining, maximum);
                    remaining -= want;

                    // Outputs that don't stack skip merging, so each unit opens its own cell.
                    if (maximum > 1)
                        for (int i = 0; i < cells.Count && want > 0; i++)
                        {
                            var cell = cells[i];
                            if (cell.Name != output.Name || cell.Quality != output.Quality
                                || cell.WorldLevel != output.WorldLevel)
                                continue;
                            int room = cell.MaxStack - cell.Count;
                            if (room <= 0)
                                continue;
                            int add = Math.Min(room, want);
                            cell.Count += add;
                            want -= add;
                            cells[i] = cell;
                        }

                    if (want <= 0)
                        continue;

                    if (free <= 0)
                        return false;
                    free--;
                    cells.Add(new TradeCell(output.Name, want, maximum, output.Quality, output.WorldLevel));
                }
            }
            return true;
        }

        // Validates payment and capacity, then pays and inserts outputs.
        // Outputs may be partially inserted when the insertion callback returns false.
        public static TradeResult TryTrade<T>(IList<ItemRequirement> payment, IList<T> stacks, int capacity,
            StackView<T> view, IList<TradeOutput> outputs, Func<TradeOutput, bool> insert) where T : class
        {
            EquipmentPaymentRules.PayPlan<T> plan;
            var fit = Fit(payment, stacks, capacity, view, outputs, out plan);
            if (fit != TradeResult.Done)
                return fit;

            // The list is copied before paying because ApplyPay may drop emptied stacks through
            // view.RemoveEmptied; Restore puts back this copy and the counts from Snapshot,
            // matched by index.
            var original = new List<T>(stacks);
            var counts = Snapshot(original, view);
            if (EquipmentPaymentRules.ApplyPay(plan, view.SetCount, view.RemoveEmptied) != EquipmentPaymentRules.PayResult.Paid)
                return TradeResult.Failed;

            bool fits = true;
            // A false return or an exception from insert stops at the first failing output;
            // Restore then returns only the stacks and their counts, not outputs already inserted.
            try
            {
                if (outputs != null)
                    foreach (var output in outputs)
                        if (!insert(output))
                        {
                            fits = false;
                            break;
                        }
            }
            catch (Exception) { fits = false; }
            if (fits)
                return TradeResult.Done;

            Restore(stacks, original, counts, view);
            return TradeResult.Failed;
        }

        // Stages and places trade products after payment. The publish action is last.
        public static TradeResult Commit<T, TTemp>(IList<ItemRequirement> payment, IList<T> stacks, int capacity,
            StackView<T> view, IList<TradeOutput> outputs, Func<TradeOutput, IList<TTemp>> stage,
            Action<TTemp> destroy, Func<TradeOutput, IList<TTemp>, bool> place, Action writeMetadata,
            Action publish, Action<Exception> onPublishError) where T : class
        {
            EquipmentPaymentRules.PayPlan<T> plan;
            var fit = Fit(payment, stacks, capacity, view, outputs, out plan);
            if (fit != TradeResult.Done)
                return fit;
            // Both callbacks are required when there are outputs, and this is checked before
            // paying so a missing callback costs nothing.
            if (outputs != null && outputs.Count > 0 && (stage == null || place == null))
                return TradeResult.Failed;

            var original = new List<T>(stacks);
            var counts = Snapshot(original, view);
            if (EquipmentPaymentRules.ApplyPay(plan, view.SetCount, view.RemoveEmptied) != EquipmentPaymentRules.PayResult.Paid)
                return TradeResult.Failed;

            // A throw from stage or place, a null or empty staged list, or false from place stops
            // the loop and fails the trade; outputs placed before it are not undone.
            var staged = new List<TTemp>();
            bool ok = true;
            try
            {
                if (outputs != null)
                    foreach (var output in outputs)
                    {
                        IList<TTemp> temps;
                        try { temps = stage(output); } catch (Exception) { ok = false; break; }
                        if (temps != null)
                            foreach (var temp in temps)
                                if (temp != null)
                                    staged.Add(temp);
                        try
                        {
                            if (temps == null || temps.Count == 0 || !place(output, temps)) { ok = false; break; }
                        }
                        catch (Exception) { ok = false; break; }
                    }
            }
            finally
            {
                // Every non-null temporary staged so far goes to destroy, on success too, so place
                // must not rely on them afterwards; errors from destroy are ignored.
                foreach (var temp in staged)
                    try
                    {
                        if (destroy != null)
                            destroy(temp);
                    }
                    catch (Exception) { }
            }
            if (!ok)
            {
                Restore(stacks, original, counts, view);
                return TradeResult.Failed;
            }

            // A metadata failure still rolls the payment back and is reported through
            // onPublishError.
            try { if (writeMetadata != null) writeMetadata(); }
            catch (Exception ex)
            {
                Restore(stacks, original, counts, view);
                if (onPublishError != null)
                    onPublishError(ex);
                return TradeResult.Failed;
            }
            if (publish == null)
                return TradeResult.Done;
            // Publish runs last, so its failure is only reported: the trade stays Done and the
            // payment is kept.
            try { publish(); }
            catch (Exception ex) { if (onPublishError != null) onPublishError(ex); }
            return TradeResult.Done;
        }

        /// <summary>
        /// Each stack holds at most maximum (at least 1): 25 with maximum 10 gives 10, 10 and 5,
        /// and an amount of zero or less gives an empty list.
        /// </summary>
        public static List<T> Stage<T>(int amount, int maximum, Func<int, T> make)
        {
            var list = new List<T>();
            while (amount > 0)
            {
                int stack = Math.Min(amount, Math.Max(1, maximum));
                list.Add(make(stack));
                amount -= stack;
            }
            return list;
        }

        // Stackables are merged into existing stacks one at a time. The callback
        // receives the remainder only when a new stack is required.
        public static bool PlaceOne<T>(T item, int count, int maximum, Func<T> findStack,
            Action<T> increment, Action<T, int> setCount, Func<T, bool> append) where T : class
        {
            // findStack is asked again for each unit. If two of 5 units find a stack,
            // setCount(item, 3) runs and item is appended; if every unit merges, true is returned
            // and item is never appended.
            if (maximum > 1)
            {
                for (int i = 0; i < count; i++)
                {
                    var existing = findStack();
                    if (existing != null)
                    {
                        increment(existing);
                        continue;
                    }
                    setCount(item, count - i);
                    return append(item);
                }
                return true;
            }
            return append(item);
        }

        // Rejects short payment or insufficient output capacity as a whole.
        // Builds the temporary destination cells from the stacks left after payment.
        private static TradeResult Fit<T>(IList<ItemRequirement> payment, IList<T> stacks, int capacity,
            StackView<T> view, IList<TradeOutput> outputs,
            out EquipmentPaymentRules.PayPlan<T> plan) where T : class
        {
            plan = EquipmentPaymentRules.PlanPay(payment, stacks, view.Name, view.Eligible, view.Count);
            if (plan.Short)
                return TradeResult.Short;
            // A planned stack keeps Before minus Take from the plan's parallel lists and is
            // dropped at zero; an unplanned stack keeps its current count; null entries are
            // skipped.
            var cells = new List<TradeCell>();
            foreach (var stack in stacks)
            {
                if (stack == null)
                    continue;
                int planned = plan.Stacks.IndexOf(stack);
                int remaining = planned < 0 ? view.Count(stack) : plan.Before[planned] - plan.Take[planned];
                if (planned >= 0 && remaining <= 0)
                    continue;
                cells.Add(new TradeCell(view.CellName(stack), remaining, view.MaxStack(stack),
                    view.Quality(stack), view.WorldLevel(stack)));
            }
            var outputArray = outputs ?? new TradeOutput[0];
            // Free slots are capacity minus the cells still in use: capacity 8 with 6 stacks, one
            // fully paid away, leaves 5 cells and 3 free. A null outputs list always fits.
            return PlaceOutputs(cells, capacity - cells.Count, outputArray) ? TradeResult.Done : TradeResult.Full;
        }

        private static List<int> Snapshot<T>(List<T> original, StackView<T> view) where T : class
        {
            // Null entries get 0 so the counts stay aligned by index with original.
            var counts = new List<int>(original.Count);
            foreach (var stack in original)
                counts.Add(stack == null ? 0 : view.Count(stack));
            return counts;
        }

        private static void Restore<T>(IList<T> stacks, List<T> original, List<int> counts, StackView<T> view)
            where T : class
        {
            // Each count is set back on its own, ignoring a failure on one stack. The list is then
            // rebuilt from the original references in their original order, which brings back
            // stacks that payment removed.
            for (int i = 0; i < original.Count; i++)
                if (original[i] != null)
                    try { view.SetCount(original[i], counts[i]); }
                    catch (Exception) { }
            stacks.Clear();
            foreach (var stack in original)
                stacks.Add(stack);
        }
    }
}
