using System;
using HarmonyLib;

namespace CyriBex.Equipment
{
    public static class RarityPoolRules
    {
        /// <summary>
        /// The bit values do not follow progression; Order defines it.
        /// </summary>
        public const int Meadows = 1 << 0;
        public const int BlackForest = 1 << 3;
        public const int Swamp = 1 << 1;
        public const int Mountain = 1 << 2;
        public const int Plains = 1 << 4;
        public const int Mistlands = 1 << 9;
        public const int AshLands = 1 << 5;
        public const int DeepNorth = 1 << 6;
        public const int Ocean = 1 << 8;

        /// <summary>
        /// Ocean is absent, so Resolve maps it to Meadows.
        /// </summary>
        public static readonly int[] Order =
        {
            Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth,
        };

        /// <summary>the pool for a biome; an unrecognised biome resolves to Meadows</summary>
        public static int Resolve(int biome)
        {
            for (int i = 0; i < Order.Length; i++)
                if (Order[i] == biome) return biome;
            return Meadows;
        }

        /// <summary>
        /// a roll may never sit above the biome tier unlocked by the slain bosses (bossDrop = true rolls from the boss's own biome pool).
        /// </summary>
        public static int CapBiome(int biome, int bosses, bool bossDrop = false)
        {
            int b = Resolve(biome);
            if (bossDrop) return b;
            int cap = CyriBex.Core.LootProgression.UnlockedTier(bosses) - 1;
            // E.g. Plains (index 4) with UnlockedTier 3 caps at index 2, Swamp.
            return Order[Math.Min(Array.IndexOf(Order, b), cap)];
        }

        /// <summary>
        /// the boss bits a rarity roll should pool under: bossDrop adds the current boss and every earlier one
        /// </summary>
        public static int PoolBosses(int biome, int bosses, bool bossDrop = false)
        {
            if (!bossDrop) return bosses;
            int current = Array.IndexOf(Order, Resolve(biome)) + 1;
            // Sets the low bits up to this biome's position, e.g. Swamp (index 2) gives 3 bits,
            // mask 7.
            return bosses | ((1 << current) - 1);
        }

        /// <summary>
        /// pools to try: the biome itself, then every lower biome on the way to meadows
        /// </summary>
        public static int[] PoolChain(int biome)
        {
            int i = Array.IndexOf(Order, Resolve(biome));
            var chain = new System.Collections.Generic.List<int>();
            // E.g. Swamp gives Swamp, BlackForest, Meadows.
            for (int p = i; p >= 0; p--) chain.Add(Order[p]);
            return chain.ToArray();
        }

        public static int Choose(int biome, Func<int, bool> hasItems)
        {
            foreach (int p in PoolChain(biome))
                if (hasItems(p)) return p;
            // -1 when no pool in the chain has items.
            return -1;
        }
    }
}
