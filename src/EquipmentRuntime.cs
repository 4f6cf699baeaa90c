/*
 * Plain data holders for stack handling. StackView<T> bundles delegates that read a stack's name,
 * cell name, eligibility, count, maximum stack, quality and world level, and that write counts or
 * remove emptied stacks, in the same shapes EquipmentPaymentRules takes. TradeOutput and TradeCell
 * carry those item attributes as values, and TradeOutput adds an Id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    public sealed class StackView<T> where T : class
    {
        public Func<T, string> Name, CellName;
        public Func<T, bool> Eligible;
        public Func<T, int> Count, MaxStack, Quality, WorldLevel;
        public Action<T, int> SetCount;
        public Action<IList<T>> RemoveEmptied;
    }

    public struct TradeOutput
    {
        public string Name;
        public int Amount, MaxStack, Quality, WorldLevel;
        public string Id;
        public TradeOutput(string name, int amount, int maxStack, int quality, int worldLevel, string id)
        { Name = name; Amount = amount; MaxStack = maxStack; Quality = quality; WorldLevel = worldLevel; Id = id; }
    }
    public struct TradeCell
    {
        public string Name;
        public int Count, MaxStack, Quality, WorldLevel;
        public TradeCell(string name, int count, int maxStack, int quality, int worldLevel)
        { Name = name; Count = count; MaxStack = maxStack; Quality = quality; WorldLevel = worldLevel; }
    }

}
