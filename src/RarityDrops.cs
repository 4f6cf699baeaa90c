namespace CyriBex.Equipment;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

/// <summary>
/// Rarity drops from creatures: elites, bosses and end-game bosses each roll for a piece of crafted
/// gear from their biome's pool, whose quality (Tier) rises with how hard the fight is, and ordinary
/// creatures roll for rarity loot of their own.
/// </summary>
public static class RarityDrops
{
    /// <summary>Percent chance a non-boss creature's loot gets rolled.</summary>
    static Setting<float> _creatureChance;
    /// <summary>Extra percent per boss already killed.</summary>
    static Setting<float> _creaturePerBoss;
    /// <summary>
    /// Percent settings, 0 to 100; divided by 100 before rolling.
    /// </summary>
    static Setting<float> _eliteChance;
    static Setting<float> _bossChance;
    static Setting<float> _endGameChance;
    static Setting<string> _endGameBosses;

    static Harmony _harmony;

    /// <summary>Damage each player has dealt to a creature, keyed by player id. Kept in memory only.</summary>
    static readonly ConditionalWeakTable<Character, Tally> Damage = new();

    /// <summary>
    /// Per-creature damage record: the total per player id, each player's latest name, and the last
    /// player attacker.
    /// </summary>
    sealed class Tally
    {
        public long LastId;
        public readonly Dictionary<long, float> Amounts = new();
        public readonly Dictionary<long, string> Names = new();
        public string LastName = "";
    }

    /// <summary>
    /// False before Init has run, since _eliteChance is still null.
    /// </summary>
    public static bool Enabled => !TranspileGuard.Off(typeof(RarityDrops)) && Rarity.Enabled && _eliteChance != null;

    public static void Init(SettingsPage page)
    {
        _creatureChance = page.Slider("rarity_creature_chance", "Creature rarity chance", RarityRules.CreatureBasePercent, 0, 100, 0.5f, SettingPolicy.ServerOnly);
        _creaturePerBoss = page.Slider("rarity_creature_per_boss", "Creature rarity per boss", RarityRules.CreaturePerBossPercent, 0, 100, 0.5f, SettingPolicy.ServerOnly);
        _eliteChance = page.Slider("rarity_elite_drop_chance", "Elite drop chance %", 5f, 0, 100, 1f, SettingPolicy.ServerOnly);
        _bossChance = page.Slider("rarity_boss_drop_chance", "Boss drop chance %", 17f, 0, 100, 1f, SettingPolicy.ServerOnly);
        _endGameChance = page.Slider("rarity_endgame_drop_chance", "End-game boss drop chance %", 100f, 0, 100, 1f, SettingPolicy.ServerOnly);
        // A comma-separated list of prefab names; matching is done by RarityRules.RollsEndGame.
        _endGameBosses = page.Text("rarity_endgame_bosses", "End-game bosses", "Fader,FrozenKing,FrozenKing_p3", SettingPolicy.ServerOnly);

        _harmony = new Harmony("miteren.cyribex.equipment.raritydrops");
        TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment rarity drops");
        Ledger.Add("equipment rarity drops state", () => {
            // Nulling _eliteChance makes Enabled false, which stops the patches from reading the
            // other nulled settings.
            _creaturePerBoss = _creatureChance = _eliteChance = _bossChance = _endGameChance = null;
            _endGameBosses = null;
            _harmony = null;
        });
    }

    /// <summary>Whether the creature's ZDO marks it as an elite, with tamed creatures judged by the rules.</summary>
    internal static bool IsElite(Character c)
    {
        var zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        return zdo != null && RarityRules.EffectiveElite(zdo.GetInt(EliteKey) > 0, zdo.GetBool(ZDOVars.s_tamed));
    }

    static bool IsEndGameBoss(string prefab) => _endGameBosses != null && RarityRules.RollsEndGame(prefab, _endGameBosses.Value);

    /// <summary>Which drop kind applies to this creature.</summary>
    static DropSource KindOf(Character c)
    {
        if (c == null) return DropSource.None;
        var boss = c.IsBoss();
        // The end-game list is consulted only for bosses.
        var endGame = boss && IsEndGameBoss(Utils.GetPrefabName(c.gameObject));
        return RarityRules.ClassifyDrop(IsElite(c), boss, endGame, false);
    }

    /// <summary>The player who owns this creature's most recorded damage.</summary>
    static void OwnerOf(Character c, out long id, out string name)
    {
        id = 0;
        name = "";
        if (c == null) return;
        // With no tally (no player damaged it), the owner stays id 0 with an empty name.
        if (!Damage.TryGetValue(c, out var tally) || tally == null) return;
        id = RarityRules.TopDamage(tally.LastId, tally.Amounts);
        if (id == 0) return;
        // Names gets an entry on every tallied hit, so the LastName branch only matters when that
        // lookup misses.
        name = tally.Names.TryGetValue(id, out var n) ? n : id == tally.LastId ? tally.LastName : "";
    }

    /// <summary>The player who dealt the creature the most recorded damage, or null when there is none.</summary>
    internal static Player KillerOf(Character c)
    {
        OwnerOf(c, out var id, out _);
        return id != 0 ? Player.GetPlayer(id) : null;
    }

    internal static Player FinisherOf(Character c)
    {
        var attacker = (c != null && c.m_lastHit != null ? c.m_lastHit.GetAttacker() : null) as Player;
        // A creature's own hit never counts as the finishing player.
        return attacker != null && attacker != c ? attacker : null;
    }

    /// <summary>The user id behind the creature's last hit, taken from a clone of that hit.</summary>
    internal static long KillingBlowPeerOf(Character c) =>
        KillingBlowPeer(c != null && c.m_lastHit != null ? c.m_lastHit.Clone() : null);

    /// <summary>The attacker's user id of a hit, or zero when the hit has no attacker.</summary>
    internal static long KillingBlowPeer(HitData hit) => hit != null && hit.HaveAttacker() ? hit.m_attacker.UserID : 0;

    /// <summary>
    /// The chosen prefab together with the pool it came from and that pool's size, kept for the
    /// drop log.
    /// </summary>
    sealed class Pick
    {
        public readonly GameObject Prefab;

        /// <summary>The pool it actually came from.</summary>
        public readonly Heightmap.Biome Pool;

        /// <summary>How many items were eligible in that pool.</summary>
        public readonly int Size;

        public Pick(GameObject prefab, Heightmap.Biome pool, int size)
        {
            Prefab = prefab;
            Pool = pool;
            Size = size;
        }
    }

    /// <summary>Every recipe that could have produced an item in this biome with this many bosses done.
    /// Recipe-backed gear, not one table per item, so new gear joins the pool by having a recipe.</summary>
    static List<GameObject> Candidates(Heightmap.Biome biome, bool weaponOrArmor, int bosses)
    {
        var list = new List<GameObject>();
        // Gear made at the frost foundry comes from its conversions, not from a recipe.
        if (biome == Heightmap.Biome.DeepNorth) FoundryGear(list, weaponOrArmor);
        // Returning early still keeps any foundry gear already added.
        if (!ObjectDB.instance || ObjectDB.instance.m_recipes == null) return list;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe || !recipe.m_enabled || !recipe.m_item || recipe.m_item.m_itemData?.m_shared == null
                || recipe.m_resources == null) continue;
            if (!ChestLootRules.RandomRecipe(recipe.m_item.gameObject.name, recipe.m_noCraftOnlyUpgrade,
                recipe.m_item.m_itemData.m_shared.m_dlc)) continue;
            if (!ChestLootRules.InBiomePool(ChestLoot.RecipeMaterials(recipe), recipe.m_craftingStation?.gameObject.name,
                recipe.m_minStationLevel, (int)biome, bosses)) continue;
            var item = recipe.m_item;
            if (!IsRandomGear(item)) continue;
            if (weaponOrArmor && !IsWeaponOrArmor(item.m_itemData)) continue;
            // Several recipes can yield the same item, and foundry items can overlap with recipe
            // items. Deduplicating makes each prefab equally likely when picked.
            if (!list.Contains(item.gameObject)) list.Add(item.gameObject);
        }
        return list;
    }

    /// <summary>Adds the gear the frost foundry converts into, since no recipe scan finds it.</summary>
    static void FoundryGear(List<GameObject> list, bool weaponOrArmor)
    {
        if (!ZNetScene.instance) return;
        var foundry = ZNetScene.instance.GetPrefab("piece_FrostFoundry");
        if (!foundry) return;
        var cooking = foundry.GetComponent<CookingStation>();
        if (!cooking) return;
        foreach (var conversion in cooking.m_conversion)
        {
            if (conversion == null || !conversion.m_to || conversion.m_to.m_itemData == null) continue;
            if (!IsRandomGear(conversion.m_to)) continue;
            if (weaponOrArmor && !IsWeaponOrArmor(conversion.m_to.m_itemData)) continue;
            if (!list.Contains(conversion.m_to.gameObject)) list.Add(conversion.m_to.gameObject);
        }
    }

    /// <summary>
    /// Gear that may drop at random: rarity-eligible, and not a quest item, DLC item, pickaxe, tool
    /// or harvest tool.
    /// </summary>
    static bool IsRandomGear(ItemDrop item)
    {
        var data = item.m_itemData;
        if (!Rarity.IsEligible(data)) return false;
        if (data.m_shared.m_questItem || !string.IsNullOrEmpty(data.m_shared.m_dlc)) return false;
        if (data.m_shared.m_skillType == Skills.SkillType.Pickaxes) return false;
        if (data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool) return false;
        if (GearEligibilityRules.HarvestToolOf(data, item.gameObject.name) != HarvestToolKind.None) return false;
        return true;
    }

    /// <summary>Weapons, shields and armour.</summary>
    static bool IsWeaponOrArmor(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
                return true;
            default:
                return false;
        }
    }

    internal static GameObject PickLootGear(Heightmap.Biome biome, int bosses) => PickItem(biome, bosses, true)?.Prefab;

    /// <summary>Walks the pool chain from the capped biome and picks at random from the first pool that has gear.</summary>
    static Pick PickItem(Heightmap.Biome biome, int bosses, bool weaponOrArmor = false, bool bossDrop = false)
    {
        // Pools are tried in chain order from the cap. The first pool with gear wins, and its
        // biome and size go into the Pick for the log. Returns null when every pool is empty.
        var cap = RarityPoolRules.CapBiome((int)biome, bosses, bossDrop);
        foreach (var b in RarityPoolRules.PoolChain(cap))
        {
            // The boss count is adjusted per pool, so each biome in the chain applies its own
            // unlock rule.
            var pool = Candidates((Heightmap.Biome)b, weaponOrArmor, RarityPoolRules.PoolBosses(b, bosses, bossDrop));
            if (pool.Count <= 0) continue;
            // The integer Range excludes its max, giving an index from 0 to Count-1.
            var prefab = pool[UnityEngine.Random.Range(0, pool.Count)];
            return new Pick(prefab, (Heightmap.Biome)b, pool.Count);
        }
        return null;
    }

    /// <summary>The luck condition cached on the creature's ZDO; <see cref="RarityDrops.DropFor"/> spends
    /// it when it spawns an item.</summary>
    internal static bool IsLucky(ZDO zdo)
    {
        // If the setting is missing or not a bool, it counts as off.
        var toggle = Settings.Find("creatures.elites") as Setting<bool>;
        // Only the ZDO owner can treat a creature as lucky, which matches the fact that only the
        // owner can write lucky_spent.
        return zdo != null && zdo.IsOwner() && RarityRules.EffectiveLucky(
            toggle is { Value: true }, true, zdo.GetBool("cyribex.lucky"),
            zdo.GetBool("cyribex.lucky_spent"), zdo.GetBool(ZDOVars.s_tamed));
    }

    static string DropFor(Character c, DropSource source, long ownerId, string ownerName, Heightmap.Biome? biomeOverride = null, Tier? tierOverride = null, RarityData? loot = null, bool cheated = false)
    {
        var zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        var lucky = IsLucky(zdo);
        // Tier precedence: the loot's own tier, then the override, then a tier rolled from the
        // source, luck and the finisher's rarity find, using a single random value.
        var tier = loot?.Tier ?? tierOverride
            ?? RarityRules.FindTier(RarityRules.LuckyTier(RarityRules.DropTier(source), lucky),
                Inscriptions.PublishedRarityFind(FinisherOf(c), KillingBlowPeerOf(c)), UnityEngine.Random.value);
        var biome = biomeOverride ?? Heightmap.FindBiome(c.GetCenterPoint());
        // Creature loot (loot set) draws only weapons and armour, while kind drops take any random
        // gear. A boss or an overridden biome counts as a boss drop for the pool cap.
        var pick = PickItem(biome, Rarity.CraftBosses(null), loot.HasValue, c.IsBoss() || biomeOverride.HasValue);
        if (pick == null) return "drop none tier=" + tier + " biome=" + biome;

        // Spawned 0.3 above the centre point with a random whole-degree yaw.
        var position = c.GetCenterPoint() + Vector3.up * 0.3f;
        var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
        var spawned = UnityEngine.Object.Instantiate(pick.Prefab, position, rotation);
        var drop = spawned.GetComponent<ItemDrop>();
        if (drop != null)
        {
            // Luck is spent only once an ItemDrop has actually spawned, so an empty pool or a
            // prefab without an ItemDrop leaves it for later. zdo is non-null here because IsLucky
            // returns false for a null ZDO.
            if (lucky) zdo.Set("cyribex.lucky_spent", true);
            drop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
            var item = drop.m_itemData;
            item.m_customData ??= new Dictionary<string, string>();
            // The native drop's cheated flag is carried over only for creature loot, and it is
            // ignored while cheat checks are bypassed.
            if (loot.HasValue) item.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
            Rarity.Set(item, loot ?? new RarityData {
                Tier = tier, Damage = UnityEngine.Random.value, Armor = UnityEngine.Random.value,
                Block = UnityEngine.Random.value, Durability = UnityEngine.Random.value,
            });
            if (tier == Tier.Ascendant)
            {
                // Record who it dropped for.
                RarityRules.WriteOwner(item.m_customData, ownerId, ownerName);
                DataRevision.Touch();
            }
        }

        var body = spawned.GetComponent<Rigidbody>();
        if (body != null)
        {
            var jitter = UnityEngine.Random.insideUnitSphere;
            // y is mirrored to be non-negative so the push never points into the ground.
            // insideUnitSphere has length at most 1, so the velocity change is at most 5.
            if (jitter.y < 0f) jitter.y = -jitter.y;
            body.AddForce(jitter * 5f, ForceMode.VelocityChange);
        }

        return "drop tier=" + tier + " item=" + pick.Prefab.name + " biome=" + biome +
            " pool=" + Heightmap.BiomeToString(pick.Pool) + " size=" + pick.Size + " owner=" + ownerName;
    }

    static string TryDrop(Character c, DropSource source)
    {
        if (source == DropSource.None) return "drop none source=none";
        // Every source starts from the elite chance (5 → 0.05). Bosses and end-game bosses get
        // their own chances passed to DropRolls separately.
        var chance = _eliteChance.Value / 100f;
        // Only the elite roll takes the killer's published bonus; bosses and end-game bosses keep
        // their configured odds.
        if (source == DropSource.Elite)
            chance = RarityRules.EliteChance(chance, Inscriptions.PublishedEliteChance(KillerOf(c)), Inscriptions.Enabled);
        if (!RarityRules.DropRolls(source, chance, _bossChance.Value / 100f, _endGameChance.Value / 100f,
            UnityEngine.Random.value))
            return "drop skipped source=" + source;
        // The owner is looked up only after the roll succeeds.
        OwnerOf(c, out var id, out var name);
        return DropFor(c, source, id, name);
    }

    /// <summary>Whether the rules let this creature drop loot on death, judged by its prefab, its split
    /// generation and whether a summoner is recorded on it.</summary>
    internal static bool AllowsDeathLoot(Character c, ZDO zdo) =>
        zdo != null && RarityRules.AllowsDeathLoot(Utils.GetPrefabName(c.gameObject),
            zdo.GetInt(SplinterGenerationKey), !zdo.GetZDOID(HeadsmanSummonParent).IsNone());

    /// <summary>A creature is in scope when it is not a player, it is not on the players' side, it is a
    /// Monster or an Animal, and the rules accept its boss, tamed and summoned state.</summary>
    internal static bool EligibleCreature(Character c)
    {
        var ai = c.GetBaseAI();
        var wild = !c.IsPlayer() && c.GetFaction() != Character.Faction.Players
            && (ai is MonsterAI || ai is AnimalAI);
        // Callers must pass a creature whose m_nview is valid, because the ZDO is used without a
        // check.
        var zdo = c.m_nview.GetZDO();
        return RarityRules.CanRollCreature(wild, c.IsBoss(), c.IsTamed() || zdo.GetBool(ZDOVars.s_tamed),
            zdo.GetBool(SummonedKey) || c.GetComponent<CharacterTimedDestruction>() != null
                || Summons.Registered(c));
    }

    static void DropCreatureLoot(Character c, CharacterDrop native)
    {
        if (!EligibleCreature(c)) return;
        var zdo = c.m_nview.GetZDO();
        var bosses = Rarity.CraftBosses(null);
        var chance = RarityRules.CreatureChance(RarityRules.CraftBossCount(bosses), c.GetLevel(), _creatureChance.Value,
            _creaturePerBoss.Value);
        // RollLoot receives a generator instead of one value so it can draw as many values as it
        // needs. It returns null when nothing drops.
        var rolled = RarityRules.RollLoot(bosses, chance, () => UnityEngine.Random.value);
        if (!rolled.HasValue) return;
        var loot = rolled.Value;
        loot.Tier = RarityRules.BumpLootTier(loot.Tier, bosses, IsLucky(zdo),
            Inscriptions.PublishedRarityFind(FinisherOf(c), KillingBlowPeerOf(c)), UnityEngine.Random.value);
        var why = DropFor(c, DropSource.None, 0, "", loot: loot, cheated: native.m_cheated);
        MwLog.Debug("creature rarity " + Utils.GetPrefabName(c.gameObject) + " level=" + c.GetLevel() + " " + why);
    }

    /// <summary>Marks every creature Projectile.SpawnOnHit instantiates as summoned, by passing each
    /// GameObject instantiation through MarkSpawned. The number of such calls must match
    /// <paramref name="expected"/>.</summary>
    internal static List<CodeInstruction> MarkSpawnedCreatures(IEnumerable<CodeInstruction> code, int expected)
    {
        var mark = AccessTools.Method(typeof(RarityDrops), nameof(MarkSpawned));
        var output = new List<CodeInstruction>();
        var found = 0;
        foreach (var instruction in code)
        {
            output.Add(instruction);
            if (instruction.opcode != OpCodes.Call) continue;
            // Only calls to UnityEngine.Object.Instantiate that return a GameObject are wrapped,
            // matching MarkSpawned's parameter type.
            if (instruction.operand is not MethodInfo method || method.DeclaringType != typeof(UnityEngine.Object)
                || method.Name != "Instantiate" || method.ReturnType != typeof(GameObject)) continue;
            // The inserted call consumes the GameObject that Instantiate left on the stack and
            // pushes it back, so the following instructions see the same stack. MarkSpawned must
            // therefore keep its GameObject-in, GameObject-out signature.
            output.Add(new CodeInstruction(OpCodes.Call, mark));
            found++;
        }

        // A different count means SpawnOnHit no longer has the expected shape, so the method
        // throws instead of returning the rewritten code.
        if (found != expected)
            throw new InvalidOperationException("Unexpected summon instantiation count: " + found);
        return output;
    }

    static GameObject MarkSpawned(GameObject spawned)
    {
        var nview = spawned != null ? spawned.GetComponent<Character>()?.m_nview : null;
        // Only the owner writes the summoned flag, because only the owner's ZDO changes are kept.
        if (nview != null && nview.IsValid() && nview.IsOwner())
            nview.GetZDO().Set(SummonedKey, true);
        return spawned;
    }

    static readonly int SummonedKey = "cyribex.equipment.summoned".GetStableHashCode();
    static readonly int SplinterGenerationKey = "cyribex.splinter_gen".GetStableHashCode();
    static readonly KeyValuePair<int, int> HeadsmanSummonParent = ZDO.GetHashZDOID("MW_HeadSummonParent");
    static readonly int EliteKey = "cyribex.elite".GetStableHashCode();

    static class Patches
    {
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> ProjectileSummon(IEnumerable<CodeInstruction> instructions) =>
            TranspileGuard.Required(typeof(RarityDrops), instructions, code => MarkSpawnedCreatures(code, 2));

        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        [HarmonyPostfix]
        static void Died(CharacterDrop __instance, bool __runOriginal)
        {
            // When another patch skipped the native OnDeath, rarity drops are skipped too, so they
            // never appear without the creature's normal death handling.
            if (!__runOriginal) return;
            if (!Enabled) return;
            var c = __instance.GetComponent<Character>();
            // Only the peer that owns the creature's ZDO goes on, so the rolls, the spawned item
            // and the luck flag are all handled on one machine.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            if (!AllowsDeathLoot(c, c.m_nview.GetZDO())) return;
            var source = KindOf(c);
            if (source != DropSource.None) TryDrop(c, source);
            // Creature loot rolls independently of the elite/boss drop, whether that drop happened
            // or not; EligibleCreature's rules decide whether bosses take part.
            DropCreatureLoot(c, __instance);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyPostfix]
        static void Damaged(Character __instance, HitData hit)
        {
            // Inscriptions reads the tally too, so it runs when either of them needs it.
            if ((!Enabled && !Inscriptions.Enabled) || __instance == null || __instance.IsPlayer() || hit == null) return;
            if (hit.GetAttacker() is not Player attacker || attacker == __instance) return;
            var amount = hit.GetTotalDamage();
            // Zero or negative totals are ignored so they never make a player the top damage
            // dealer.
            if (amount <= 0f) return;
            // ConditionalWeakTable entries go away with the creature, so tallies need no clean-up
            // on death or despawn.
            var tally = Damage.GetOrCreateValue(__instance);
            var id = attacker.GetPlayerID();
            tally.Amounts.TryGetValue(id, out var prior);
            tally.Amounts[id] = prior + amount;
            tally.Names[id] = attacker.GetPlayerName();
            // LastId is the most recent player attacker; TopDamage receives it, and OwnerOf falls
            // back to LastName for it.
            tally.LastId = id;
            tally.LastName = attacker.GetPlayerName();
        }
    }
}
