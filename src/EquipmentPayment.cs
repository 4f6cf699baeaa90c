/*
 * Turns an action's two-resource cost into item requirements and pays them from a caller-supplied
 * list of stacks in two phases. PlanPay only reads counts and builds a plan, and stops with Short
 * set at the first requirement it cannot cover. ApplyPay writes the planned counts through
 * setCount, puts back the original counts if any write throws, and passes drained stacks to
 * removeEmptied. TryPayStacks chains the two, so a short inventory is never modified. The stack
 * type is generic and is reached only through the caller's delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Equipment
{
    public struct ItemRequirement
    {
        public string Name;
        public int Amount;
        public ItemRequirement(string name, int amount) { Name = name; Amount = amount; }
    }

    public struct ActionCost
    {
        public string PrimaryRes;
        public int PrimaryAmount;
        public string SecondaryRes;
        public int SecondaryAmount;
        public ActionCost(string primaryRes, int primaryAmount, string secondaryRes, int secondaryAmount)
        {
            PrimaryRes = primaryRes; PrimaryAmount = primaryAmount;
            SecondaryRes = secondaryRes; SecondaryAmount = secondaryAmount;
        }
    }

    public static class EquipmentPaymentRules
    {
        /// <summary>
        /// Same-named resources merge. For example, cost ("Coins", 3, "Coins", 2) yields a single
        /// Coins requirement of 5, and a zero amount adds nothing.
        /// </summary>
        public static List<ItemRequirement> Payment(ActionCost cost, string primaryName, string secondaryName)
        {
            var result = new List<ItemRequirement>();
            Add(result, primaryName, cost.PrimaryAmount);
            Add(result, secondaryName, cost.SecondaryAmount);
            return result;
        }

        static void Add(List<ItemRequirement> payment, string name, int amount)
        {
            // Empty names and non-positive amounts are skipped, so a free action yields an empty
            // list.
            if (string.IsNullOrEmpty(name) || amount <= 0) return;
            // The list holds structs, so a matching entry is replaced with a new value instead of
            // being edited in place.
            for (int i = 0; i < payment.Count; i++) if (payment[i].Name == name)
                { payment[i] = new ItemRequirement(name, payment[i].Amount + amount); return; }
            payment.Add(new ItemRequirement(name, amount));
        }

        /// <summary>Mutates plan entirely first; callers apply only after full coverage.</summary>
        public sealed class PayPlan<T> where T : class
        {
            /// <summary>
            /// Once Short is true, the plan covers only part of the payment and must not be
            /// applied.
            /// </summary>
            public bool Short;
            /// <summary>
            /// Stacks, Before and Take are parallel by index. Before is the stack's count when
            /// first touched, and Take is the total drawn from it across all requirements.
            /// </summary>
            public readonly List<T> Stacks = new List<T>();
            public readonly List<int> Before = new List<int>();
            public readonly List<int> Take = new List<int>();
        }

        public static PayPlan<T> PlanPay<T>(IList<ItemRequirement> payment, IList<T> stacks,
            Func<T, string> nameOf, Func<T, bool> eligible, Func<T, int> getCount) where T : class
        {
            var plan = new PayPlan<T>();
            // Tracks how much of each stack earlier requirements have already claimed, so a stack
            // is never promised twice.
            var reserved = new Dictionary<T, int>();
            foreach (ItemRequirement requirement in payment)
            {
                int remaining = requirement.Amount;
                foreach (T stack in stacks)
                {
                    if (remaining <= 0) break;
                    if (stack == null || nameOf(stack) != requirement.Name || !eligible(stack)) continue;
                    int count = getCount(stack), used;
                    reserved.TryGetValue(stack, out used);
                    // For example, a stack of 10 with 7 already reserved has 3 available. A
                    // requirement for 5 takes those 3 and looks for the remaining 2 in later
                    // stacks.
                    int available = count - used;
                    if (available <= 0) continue;
                    int take = Math.Min(available, remaining);
                    remaining -= take; reserved[stack] = used + take;
                    int at = plan.Stacks.IndexOf(stack);
                    // Two payment lines may share the same stack.
                    // Keep membership unique so ApplyPay cannot subtract the same
                    // stack twice.
                    if (at < 0) { plan.Stacks.Add(stack); plan.Before.Add(count); plan.Take.Add(take); }
                    else plan.Take[at] += take;
                }
                // Returns at once, so requirements after the short one are not planned.
                if (remaining > 0) { plan.Short = true; return plan; }
            }
            return plan;
        }

        public enum PayResult { Paid, Short, Failed }

        /// <summary>Best-effort mutation rollback after a host storage callback.</summary>
        public static PayResult ApplyPay<T>(PayPlan<T> plan, Action<T, int> setCount,
            Action<IList<T>> removeEmptied) where T : class
        {
            var emptied = new List<T>();
            try
            {
                for (int i = 0; i < plan.Stacks.Count; i++)
                {
                    // Writes Before minus Take from planning time, so any count change made
                    // between planning and applying is overwritten.
                    setCount(plan.Stacks[i], plan.Before[i] - plan.Take[i]);
                    // Stacks are only collected here; they are removed after every write has
                    // succeeded.
                    if (plan.Before[i] - plan.Take[i] <= 0) emptied.Add(plan.Stacks[i]);
                }
            }
            catch (Exception)
            {
                // The rollback restores Before on every planned stack, including ones never
                // written. Each write is tried on its own and its errors are swallowed.
                for (int i = 0; i < plan.Stacks.Count; i++)
                {
                    try { setCount(plan.Stacks[i], plan.Before[i]); } catch (Exception) { }
                }
                return PayResult.Failed;
            }
            // removeEmptied runs outside the rollback, and exceptions it throws pass to the
            // caller.
            if (emptied.Count > 0) removeEmptied(emptied);
            return PayResult.Paid;
        }

        public static PayResult TryPayStacks<T>(IList<ItemRequirement> payment, IList<T> stacks,
            Func<T, string> nameOf, Func<T, bool> eligible, Func<T, int> getCount,
            Action<T, int> setCount, Action<IList<T>> removeEmptied) where T : class
        {
            var plan = PlanPay<T>(payment, stacks, nameOf, eligible, getCount);
            // A Short result means setCount was never called.
            return plan.Short ? PayResult.Short : ApplyPay(plan, setCount, removeEmptied);
        }
    }
}
