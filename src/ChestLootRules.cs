/*
 * Decides which crafting recipes can appear as loot in which biome's world chests, and rolls that
 * loot deterministically. A recipe's tier comes from its crafting station and level, raised by the
 * tiers of its materials. InBiomePool accepts it only when that tier equals the biome's tier and
 * the bosses passed in cover the recipe's boss bits. WorldChest and BeginLootRoll decide whether a
 * chest may be rolled, and NextFill advances a positive fill counter. Pick hashes user, id and
 * fill into a chance check and an index, so the same inputs always give the same pick. Every
 * member is static and keeps no state.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Equipment
{
    public static class ChestLootRules
    {
        /// <summary>
        /// Maps single flag values to tiers 1 to 8. Any other value, including 0 or two flags ORed
        /// together, gives 0, which InBiomePool never matches because it needs a positive tier.
        /// Example: 512 gives 6.
        /// </summary>
        public static int BiomeTier(int biome)
        { switch (biome) { case 1: return 1; case 8: return 2; case 2: return 3; case 4: return 4; case 16: return 5; case 512: return 6; case 32: return 7; case 64: return 8; default: return 0; } }

        /// <summary>
        /// A recipe needing any of these names gets tier 0 in RecipeTier, so it never enters a
        /// biome pool; the comparison is exact and case-sensitive.
        /// </summary>
        public static bool BossMaterial(string material) =>
            material == "HardAntler" || material == "DragonTear" || material == "YagluthDrop" || material == "QueenDrop"
            || material == "FaderDrop" || material == "TrophyEikthyr" || material == "TrophyTheElder" || material == "TrophyBonemass"
            || material == "TrophyDragonQueen" || material == "TrophyGoblinKing" || material == "TrophySeekerQueen" || material == "TrophyFader"
            || material == "FrozenKingDrop" || material == "CrownJewel";

        /// <summary>
        /// Row index t holds the materials of tier t+1, so the eight rows cover tiers 1 to 8, the
        /// same range BiomeTier returns.
        /// </summary>
        static readonly string[][] Materials =
        {
            new[]{ "Wood", "Stone", "Flint", "LeatherScraps", "DeerHide", "Resin", "Feathers", "BoneFragments", "Coal", "Dandelion", "Raspberry", "Mushroom", "Honey", "Acorn", "Amber", "AmberPearl", "AxeHead1", "AxeHead2", "BeechSeeds", "Coins", "DeerMeat", "NeckTail", "QueenBee", "RawMeat", "Ruby", "StoneRock", "TrophyDeer", "TrophySkeleton", "Fish1", "Fish2" },
            new[]{ "Bronze", "Copper", "Tin", "TrollHide", "RoundLog", "FineWood", "SurtlingCore", "GreydwarfEye", "Thistle", "Blueberries", "Carrot", "MushroomYellow", "BirchSeeds", "BjornMeat", "BronzeNails", "CopperOre", "Ectoplasm", "FirCone", "PineCone", "SilverNecklace", "TinOre", "BjornHide", "BjornPaw", "TrophyBjorn", "AncientSeed", "TrophyGreydwarfShaman", "TrophyFrostTroll", "Chitin", "SerpentScale", "TrophySerpent", "SerpentMeat", "Fish3", "Fish5", "Fish8" },
            new[]{ "Iron", "IronScrap", "ElderBark", "Root", "Chain", "Guck", "Ooze", "Entrails", "Turnip", "Bloodbag", "CandleWick", "CuredSquirrelHamstring", "FreshSeaweed", "IronNails", "IronOre", "PowderedDragonEgg", "PungentPebbles", "Thunderstone", "TurnipSeeds", "VineGreenSeeds", "WitheredBone", "WrithanRoots", "YmirRemains", "TrophyLeech", "TrophyDraugr", "TrophyDraugrElite", "TrophySurtling", "TrophyAbomination", "Fish6" },
            new[]{ "Silver", "WolfPelt", "WolfFang", "Obsidian", "FreezeGland", "Crystal", "WolfHairBundle", "WolfClaw", "JuteRed", "FragrantBundle", "OnionSeeds", "SharpeningStone", "SilverOre", "WolfMeat", "TrophyCultist", "TrophyFenring", "TrophySGolem", "TrophyWolf", "TrophyHatchling", "ScytheHandle", "ArrowPoison", "Fish4_cave" },
            new[]{ "BlackMetal", "BlackMetalScrap", "LinenThread", "Flax", "LoxPelt", "Needle", "Tar", "Barley", "BarleyFlour", "Cloudberry", "ChickenMeat", "LoxMeat", "UndeadBjornRibcage", "TrophyBjornUndead", "TrophyLox", "TrophyGoblinBrute", "TrophyGoblin", "Fish7" },
            new[]{ "Carapace", "Eitr", "ScaleHide", "YggdrasilWood", "Sap", "Softtissue", "Mandible", "Bilebag", "BlackCore", "MushroomMagecap", "MushroomJotunPuffs", "BlackMarble", "BugMeat", "CeramicPlate", "CopperScrap", "DvergrKeyFragment", "DvergrNeedle", "GiantBloodSack", "HareMeat", "Hook", "JuteBlue", "MechanicalSpring", "ShieldCore", "Wisp", "TrophyGjall", "TrophySeeker", "Fish9", "Fish12" },
            new[]{ "Flametal", "FlametalNew", "AskHide", "AskBladder", "MoltenCore", "CharredBone", "Blackwood", "SulfurStone", "CelestialFeather", "GemstoneRed", "GemstoneGreen", "GemstoneBlue", "MorgenSinew", "AsksvinCarrionNeck", "AsksvinCarrionPelvic", "AsksvinCarrionRibcage", "AsksvinCarrionSkull", "AsksvinMeat", "BellFragment", "BoneMawSerpentMeat", "BonemawSerpentScale", "BonemawSerpentTooth", "BronzeScrap", "CharcoalResin", "CharredCogwheel", "Charredskull", "DyrnwynBladeFragment", "DyrnwynHiltFragment", "DyrnwynTipFragment", "FaderEmber", "FlametalOreNew", "Grausten", "MorgenHeart", "Pot_Shard_Green", "Pot_Shard_Red", "ProustitePowder", "VineberrySeeds", "VoltureMeat", "TrophyMorgen", "TrophyFallenValkyrie", "TrophyCharredMelee", "AxeBerzerkr", "BowAshlands", "CrossbowRipper", "MaceEldner", "SpearSplitner", "SwordNiedhogg", "THSwordSlayer", "Fish11" },
            new[]{ "AncientCoin", "AncientGemstoneBlack", "AncientGemstoneGreen", "AncientGemstoneOrange", "AncientGemstonePurple", "BarkaBranch", "ElakingHairBundle", "FirConeFrost", "FrostCore", "Frostwood", "FrozenFuel", "Gold", "GoldOre", "Ice", "KaleSeeds", "Leatherstraps", "MemorialCoal", "MoleClaws", "MooseHide", "MooseMeat", "MooseSinew", "NornThread", "OatSeeds", "OozeMork", "OrbFrostFire", "OrbThunderBlood", "PoteitrSeeds", "SealBlubber", "SealHide", "TrophyMoose", "TrophyJotunWitch", "Fish10", "AtgeirGold", "AxeGold", "BattleaxeGold", "BowGold", "CrossbowGold", "FistGold", "KnifeGold", "MaceGold", "SledgeGold", "SpearGold", "SwordGold", "THSwordGold", "ArmorGoldHeavyChestUncooked", "ArmorGoldHeavyHelmetUncooked", "ArmorGoldHeavyLegsUncooked", "ArmorGoldMageChestUncooked", "ArmorGoldMageHelmetUncooked", "ArmorGoldMageLegsUncooked", "ArmorGoldMediumChestUncooked", "ArmorGoldMediumHelmetUncooked", "ArmorGoldMediumLegsUncooked", "AtgeirGoldUncooked", "AxeGoldUncooked", "BattleaxeGoldUncooked", "BowGoldUncooked", "CrossbowGoldUncooked", "FistGoldUncooked", "GenericMoldUncooked", "KeysGoldUncooked", "KnifeGoldUncooked", "MaceGoldUncooked", "MoldArmorGoldChest", "MoldArmorGoldHelmet", "MoldArmorGoldLegs", "MoldArmorMageChest", "MoldArmorMageHelmet", "MoldArmorMageLegs", "MoldArmorMediumHelmet", "MoldArmorMediumLegs", "MoldArmormediumChest", "MoldAtgeir", "MoldAxe", "MoldAxe2H", "MoldBow", "MoldCrossbow", "MoldFistweapon", "MoldKeys", "MoldKnife", "MoldMace", "MoldMace2H", "MoldShieldBuckler", "MoldShieldRound", "MoldShieldTower", "MoldSmallParts", "MoldSpear", "MoldStaffOrbofAhri", "MoldStafffrostorbs", "MoldStaffspiritcaller", "MoldStaffthunderblood", "MoldSword", "MoldSword2H", "ShieldBucklerGoldUncooked", "ShieldRoundGoldUncooked", "ShieldTowerGoldUncooked", "SledgeGoldUncooked", "SmallPartsGoldUncooked", "SpearGoldUncooked", "StaffFrostOrbsUncooked", "StaffOrbofAhriUncooked", "StaffSpiritCallerUncooked", "StaffThunderbloodUncooked", "SwordGoldUncooked", "THSwordGoldUncooked" },
        };

        public static int MaterialTier(string material)
        {
            // Scans from the last row down, so a name listed in more than one row gets its highest
            // tier, and a name in no row falls through to 0. Example: Silver sits in row 3 and
            // returns 4.
            for (int t = Materials.Length - 1; t >= 0; t--) if (Array.IndexOf(Materials[t], material) >= 0) return t + 1;
            return 0;
        }

        /// <summary>
        /// Public form that discards the required boss bits.
        /// </summary>
        public static int RecipeTier(IEnumerable<string> materials, string station, int level) => RecipeTier(materials, station, level, out _);

        static int RecipeTier(IEnumerable<string> materials, string station, int level, out int requiredBosses)
        {
            // The station sets the floor and materials can only raise it. Example: a forge at
            // level 4 gives 3, and a Silver ingredient lifts it to 4.
            int tier = StationTier(station, level);
            // Only the mage table starts with a required bit (8), before any material adds its own
            // bits.
            requiredBosses = station == "piece_magetable" ? 8 : 0;
            // Null materials leave the station tier as the result, with no material bits added.
            if (materials == null) return tier;
            foreach (string material in materials)
            {
                // A single boss material disqualifies the whole recipe at once; requiredBosses
                // keeps only the bits gathered before it.
                if (BossMaterial(material)) return 0;
                tier = Math.Max(tier, MaterialTier(material));
                // Bits are ORed, so a repeated material adds nothing and different bosses
                // accumulate. Example: Thunderstone and Eitr give 2|8 = 10.
                requiredBosses |= RequiredBoss(material);
            }
            return tier;
        }

        static int StationTier(string station, int level)
        {
            // Higher levels unlock higher tiers at fixed thresholds, and an unknown station gives
            // 0, which only materials can lift. Example: a cauldron at level 3 gives 4, and at
            // level 1 gives 2.
            switch (station)
            {
                case "piece_workbench": return level >= 5 ? 4 : level >= 4 ? 2 : 1;
                case "forge": return level >= 4 ? 3 : 2;
                case "piece_cauldron": return level >= 5 ? 6 : level >= 4 ? 5 : level >= 3 ? 4 : level >= 2 ? 3 : 2;
                case "blackforge": return level >= 3 ? 7 : 6;
                case "piece_magetable": return level >= 4 ? 8 : level >= 3 ? 7 : 6;
                case "piece_FrostFoundry": return 8;
                default: return 0;
            }
        }

        /// <summary>
        /// A recipe is eligible only when it is not upgrade-only, its dlc is null or empty, and it
        /// is neither of the two named prefabs.
        /// </summary>
        public static bool RandomRecipe(string prefab, bool upgradeOnly, string dlc) =>
            !upgradeOnly && string.IsNullOrEmpty(dlc) && prefab != "HelmetFishingHat" && prefab != "SwordDyrnwyn";

        public static bool InBiomePool(IEnumerable<string> materials, string station, int level, int biome, int bosses = 0)
        {
            int tier = RecipeTier(materials, station, level, out int requiredBosses);
            // The mask test needs every required bit to be present in bosses, and extra bits do no
            // harm. Example: required 10 with bosses 8 gives 8, which is not 10, so false; bosses
            // 14 gives 10, so true.
            return tier > 0 && tier == BiomeTier(biome) && (bosses & requiredBosses) == requiredBosses;
        }

        /// <summary>
        /// Returns the boss bit a material demands; any name not listed demands none.
        /// </summary>
        static int RequiredBoss(string material)
        {
            switch (material)
            {
                case "YmirRemains": case "Thunderstone": return 2;
                case "LinenThread": case "ScytheHandle": case "BlackMetal": case "Eitr": case "FragrantBundle": return 8;
                case "Wisp": return 16;
                case "CeramicPlate": return 32;
                case "FaderEmber": return 64;
                default: return 0;
            }
        }

        /// <summary>
        /// True only when every flag is in its required state and both creator ids are 0.
        /// </summary>
        public static bool WorldChest(bool owner, long creator, long parentCreator,
                                      bool defaults, bool special, bool isPublic, bool empty) =>
            owner && creator == 0 && parentCreator == 0 && defaults &&
            !special && isPublic && empty;

        public static bool BeginLootRoll(bool rolled, Action storeRoll) => BeginLootRoll(true, rolled, storeRoll);
        /// <summary>
        /// storeRoll runs before true is returned, so whenever the caller gets true the roll has
        /// already been stored. A disabled or already rolled chest returns false without calling
        /// it. The two-argument overload passes true for enabled.
        /// </summary>
        public static bool BeginLootRoll(bool enabled, bool rolled, Action storeRoll)
        {
            if (!enabled || rolled) return false;
            storeRoll();
            return true;
        }

        /// <summary>
        /// Keeps the fill counter positive and free of overflow: a negative value or int.MaxValue
        /// restarts at 1, and anything else adds 1 (0 gives 1, 5 gives 6). Pick rejects a fill of 0
        /// or less, so every output from here is usable there.
        /// </summary>
        public static int NextFill(int previous) => previous < 0 || previous == int.MaxValue ? 1 : previous + 1;

        static uint Hash(long user, uint id, int fill, uint salt)
        {
            // FNV-1a over five 32-bit words: the low and high halves of user, then id, fill and
            // salt. The multiplications are unchecked, so they wrap around instead of throwing.
            uint h = 2166136261;
            foreach (uint part in new[] { (uint)user, (uint)((ulong)user >> 32), id, (uint)fill, salt })
                unchecked { h = (h ^ part) * 16777619; }
            // The final xor-shift and multiply steps spread the bits, so both the high-order value
            // used by Pick's chance roll and the low bits used by its modulo vary.
            unchecked { h ^= h >> 16; h *= 0x7feb352d; h ^= h >> 15; h *= 0x846ca68b; return h ^ (h >> 16); }
        }

        public static int Pick(long user, uint id, int fill, float chance, int count)
        {
            // Returns -1, meaning no pick, for a fill or count of 0 or less and for any chance
            // that is NaN, infinite or at most 0.
            if (fill <= 0 || count <= 0 || float.IsNaN(chance) || float.IsInfinity(chance) || chance <= 0) return -1;
            // Dividing by 2^32 maps the hash into [0, 1), and the factor 100 maps it into [0,
            // 100). The roll misses when it reaches chance, which is capped at 100, so a chance of
            // 100 or more always passes. Example: a chance of 25 passes only for rolls below 25.
            if (Hash(user, id, fill, 0) / 4294967296.0 * 100.0 >= Math.Min(100f, chance)) return -1;
            // A second hash with salt 1 chooses the index in [0, count) apart from the chance
            // roll, and the same inputs always give the same index.
            return (int)(Hash(user, id, fill, 1) % (uint)count);
        }
    }
}
