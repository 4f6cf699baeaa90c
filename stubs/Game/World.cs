// Stand-in for the game's world objects: crops (Plant), pickables, fireplaces, fish and fishing floats,
// beehives, destructibles, ships and carts, terrain tiles (Heightmap with its Biome flags), the world
// generator, the zone system (global keys, ground and water level) and effect areas.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

/// <summary>Something the player can use (the interact key) or use an item on.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemData item);
}

/// <summary>Something that shows a name and text when hovered.</summary>
public interface Hoverable
{
}

/// <summary>Spawns item drops into the world (the stand-in's shared helper).</summary>
internal static class WorldDrops
{
    public static void Spawn(GameObject prefab, Vector3 position, int amount)
    {
        ItemDrop template = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (template == null) return;
        int stackSize = Math.Max(1, template.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = Math.Min(amount, stackSize);
            amount -= drop.m_itemData.m_stack;
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsOwner()) ItemDrop.SaveToZDO(-1, drop.m_itemData, view.GetZDO());
        }
    }

    /// <summary>Seconds since the time stored under ZDOVars.s_lastTime, which is set to now.</summary>
    public static double SinceLastUpdate(ZDO zdo)
    {
        if (ZNet.instance == null) return 0.0;
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        return (now - last) / (double)TimeSpan.TicksPerSecond;
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, WrongBiome, TooCold, NoSpace }
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_growRadius = 0.5f, m_growTime = 60f, m_growTimeMax = 90f;
    public bool m_tolerateCold;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Status m_status;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        if (m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L) m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        UpdateHealth();
        if (m_status == Status.Healthy && TimeSincePlanted() > GetGrowTime()) Grow();
    }

    public double TimeSincePlanted() =>
        (ZNet.instance.GetTime().Ticks - m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks)) / (double)TimeSpan.TicksPerSecond;

    /// <summary>Seconds to grow: between m_growTime and m_growTimeMax, fixed per plant by its id.</summary>
    public float GetGrowTime()
    {
        double t = m_nview != null && m_nview.IsValid() ? new System.Random((int)m_nview.GetZDO().m_uid.ID).NextDouble() : 0.0;
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)t);
    }

    /// <summary>No other plant within the grow radius.</summary>
    public bool HaveGrowSpace()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_growRadius))
        {
            Plant other = collider.GetComponentInParent<Plant>();
            if (other != null && other != this) return false;
        }
        return true;
    }

    public void UpdateHealth()
    {
        if ((Heightmap.FindBiome(transform.position) & m_biome) == 0) { m_status = Status.WrongBiome; return; }
        if (!m_tolerateCold && EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment().m_isFreezing) { m_status = Status.TooCold; return; }
        if (!HaveGrowSpace()) { m_status = Status.NoSpace; return; }
        m_status = Status.Healthy;
    }

    /// <summary>Replaces the plant by one of its grown prefabs, which keeps the plant's creator.</summary>
    public void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        ZNetView view = grown.GetComponent<ZNetView>();
        long creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
        if (view != null && view.IsValid() && creator != 0L) view.GetZDO().Set(ZDOVars.s_creator, creator);
        m_nview.Destroy();
    }
}

public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public bool m_picked;
    /// <summary>Extra items the next pick yields.</summary>
    [NonSerialized] public int m_bonusYieldAmount;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    }

    public void Update()
    {
        if (m_nview != null && m_nview.IsOwner() && ShouldRespawn()) SetPicked(false);
    }

    public bool CanBePicked() => !m_picked && m_nview != null && m_nview.IsValid();
    public bool UseItem(Humanoid user, ItemData item) => false;
    /// <summary>Height above the object where its hover text sits.</summary>
    public float GetHoverOffset() => 1f;

    /// <summary>Asks the owner to pick it, passing the bonus yield on.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        m_nview.InvokeRPC("RPC_Pick", m_bonusYieldAmount);
        m_bonusYieldAmount = 0;
        return true;
    }

    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        WorldDrops.Spawn(m_itemPrefab, transform.position + Vector3.up * 0.2f, m_amount + bonus);
        SetPicked(true);
    }

    public void SetPicked(bool picked)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", picked);
    }

    public void RPC_SetPicked(long sender, bool picked)
    {
        m_picked = picked;
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked && ZNet.instance != null) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }

    public bool ShouldRespawn()
    {
        if (!m_picked || ZNet.instance == null || !m_nview.IsValid()) return false;
        float minutes = m_respawnTimeMinutes;
        if (minutes <= 0f) return false;
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        return (ZNet.instance.GetTime().Ticks - picked) / (double)TimeSpan.TicksPerMinute > minutes;
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f, m_startFuel = 3f, m_secPerFuel = 3f;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
    }

    public void Update() => UpdateFireplace();

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    /// <summary>Burns one unit of fuel every m_secPerFuel seconds of network time.</summary>
    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        double elapsed = WorldDrops.SinceLastUpdate(zdo);
        float fuel = zdo.GetFloat(ZDOVars.s_fuel);
        if (fuel <= 0f) return;
        fuel -= (float)(elapsed / m_secPerFuel);
        zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));
    }
}

public class Fish : MonoBehaviour
{
    public DropTable m_extraDrops = new DropTable();
    public float m_baseHookChance = 0.5f;
    /// <summary>Seconds a hooked fish needs to get away.</summary>
    public float m_escapeTime = 10f;
    /// <summary>The bait (its prefab name) the fish takes.</summary>
    public string m_bait = "";
    [NonSerialized] public ZNetView m_nview;
    /// <summary>The float the fish has bitten.</summary>
    [NonSerialized] public FishingFloat m_fishingFloat;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Until it bites, the fish looks for a float each frame and nibbles the first it finds.</summary>
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_fishingFloat != null) return;
        m_fishingFloat = FindFloat();
        if (m_fishingFloat != null) m_fishingFloat.m_nview.InvokeRPC("RPC_Nibble", m_nview.GetZDO().m_uid, m_fishingFloat.GetBait() == m_bait);
    }

    /// <summary>A float in range, in water and without a catch, that the fish bites with m_baseHookChance.</summary>
    public FishingFloat FindFloat()
    {
        foreach (FishingFloat floater in FishingFloat.GetAllInstances())
            if (floater != null && floater.IsInWater() && floater.GetCatch() == null &&
                Vector3.Distance(transform.position, floater.transform.position) <= floater.m_range && UnityEngine.Random.value < m_baseHookChance)
                return floater;
        return null;
    }

    /// <summary>The fish starts to get away: the escape time is published on its ZDO.</summary>
    public void Escape()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_escape, m_escapeTime);
    }
}

public class FishingFloat : MonoBehaviour, IProjectile
{
    private static readonly List<FishingFloat> s_allInstances = new List<FishingFloat>();
    public float m_range = 10f, m_maxDistance = 30f, m_breakDistance = 40f, m_pullLineSpeed = 1f, m_pullLineSpeedMaxSkill = 2f,
        m_pullStaminaUse = 10f, m_hookedStaminaPerSec = 1f, m_hookedStaminaPerSecMaxSkill = 0.5f;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Fish m_nibbler;
    [NonSerialized] public float m_nibbleTime;
    [NonSerialized] public float m_hitNoise;
    private Fish m_catch;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<ZDOID, bool>("RPC_Nibble", RPC_Nibble);
    }

    public void OnDestroy() => s_allInstances.Remove(this);

    /// <summary>Flies with its body's velocity and falls until it rests on the water.</summary>
    public void FixedUpdate()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null || ZoneSystem.instance == null || IsInWater()) return;
        body.linearVelocity += Vector3.down * (9.81f * Time.fixedDeltaTime);
        Vector3 next = transform.position + body.linearVelocity * Time.fixedDeltaTime;
        next.y = Mathf.Max(next.y, ZoneSystem.instance.m_waterLevel);
        transform.position = next;
    }

    public static List<FishingFloat> GetAllInstances() => s_allInstances;
    public static FishingFloat FindFloat(Fish fish) => s_allInstances.Find(floater => floater != null && floater.GetCatch() == fish);

    /// <summary>Cast from a rod: records the rod owner and the bait, throws the float and makes the splash noise.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemData item, ItemData ammo)
    {
        m_hitNoise = hitNoise;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_rodOwner, owner.GetZDOID().UserID);
            if (ammo?.m_dropPrefab != null) m_nview.GetZDO().Set(ZDOVars.s_bait, ammo.m_dropPrefab.name);
        }
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = velocity;
        owner.AddNoise(hitNoise);
    }

    public string GetBait() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_bait, "") : "";
    public Fish GetCatch() => m_catch != null ? m_catch : null;
    public bool IsInWater() => ZoneSystem.instance != null && transform.position.y <= ZoneSystem.instance.m_waterLevel;

    public void RPC_Nibble(long sender, ZDOID fishID, bool correctBait)
    {
        if (!m_nview.IsOwner() || ZNetScene.instance == null) return;
        GameObject fish = ZNetScene.instance.FindInstance(fishID);
        m_nibbler = fish != null && correctBait ? fish.GetComponent<Fish>() : null;
        m_nibbleTime = Time.time;
    }

    /// <summary>A nibble within half a second hooks the fish.</summary>
    public bool TryToHook()
    {
        if (m_nibbler == null || Time.time - m_nibbleTime > 0.5f) return false;
        m_catch = m_nibbler;
        m_nibbler = null;
        return true;
    }

    /// <summary>Lands the fish: the owner gets the fish item and the extra drops, and the fish is removed.</summary>
    public void Catch(Fish fish, Character owner)
    {
        Inventory inventory = (owner as Humanoid)?.GetInventory();
        ItemDrop drop = fish.GetComponent<ItemDrop>();
        if (inventory != null && drop != null) inventory.AddItem(drop.m_itemData.Clone());
        if (inventory != null) foreach (ItemData extra in fish.m_extraDrops.GetDropListItems()) inventory.AddItem(extra);
        m_catch = null;
        if (fish.m_nview != null && fish.m_nview.IsValid()) fish.m_nview.Destroy();
        else Destroy(fish.gameObject);
    }
}

public class Beehive : MonoBehaviour
{
    public float m_secPerUnit = 60f;
    public int m_maxHoney = 4;
    [NonSerialized] public ZNetView m_nview;
    private static readonly int s_product = "product".GetStableHashCode();

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(s_product) + GetTimeSinceLastUpdate();
        if (product >= m_secPerUnit)
        {
            zdo.Set(ZDOVars.s_level, Mathf.Min(m_maxHoney, GetHoneyLevel() + 1));
            product = 0f;
        }
        zdo.Set(s_product, product);
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);
    public float GetTimeSinceLastUpdate() => (float)WorldDrops.SinceLastUpdate(m_nview.GetZDO());
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }
}

public class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 0.1f;
    [NonSerialized] public List<Player> m_players = new List<Player>();

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    /// <summary>Sail force along the ship's heading, scaled by the sail size.</summary>
    public Vector3 GetSailForce(float sailSize, float dt) => transform.forward * (m_sailForceFactor * sailSize);
}

public class Vagon : MonoBehaviour
{
    public float m_baseMass = 20f, m_itemWeightMassFactor = 1f;
    [NonSerialized] public GameObject m_attachedObject;
    [NonSerialized] public Container m_container;
    private Rigidbody m_body;

    public void Awake()
    {
        m_container = GetComponentInChildren<Container>();
        m_body = GetComponent<Rigidbody>();
    }

    public void Update() => UpdateMass();

    public void SetMass(float mass) { if (m_body != null) m_body.mass = mass; }

    public void UpdateMass()
    {
        if (m_container == null || m_container.GetInventory() == null) return;
        SetMass(m_baseMass + m_container.GetInventory().GetTotalWeight() * m_itemWeightMassFactor);
    }
}

/// <summary>A flat terrain tile of one biome, m_width metres square around its position.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    public void Awake() => s_heightmaps.Add(this);
    public void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h != null &&
        Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

    /// <summary>The biome of the tile under the point, else the world generator's, else None.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        if (heightmap != null) return heightmap.GetBiome(point);
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    /// <summary>
    /// The point is ignored and the whole tile reports m_biome, whereas the game's heightmap mixes
    /// the biomes at its corners, so one of its tiles can span several biomes.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;
    public float GetHeight() => transform.position.y;
    public static string BiomeToString(Biome biome) => biome.ToString();
}

/// <summary>The world's biome layout: one biome everywhere unless set otherwise.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome m_biome;
    public WorldGenerator(Heightmap.Biome biome) { m_biome = biome; instance = this; }
    /// <summary>
    /// The point is ignored, so every place outside a tile gets the one biome given to the
    /// constructor; the game's world generator works the biome out from the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    /// <summary>The height of the terrain tile under the point, else the water level.</summary>
    public float GetGroundHeight(Vector3 point)
    {
        // Each tile is flat, so the ground is the tile's y position wherever the point falls, and
        // the water level where no tile is found; the game's zone system reads the actual terrain
        // surface at the point.
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        return heightmap != null ? heightmap.GetHeight() : m_waterLevel;
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Fire = 2 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.Fire;
    public float m_radius = 3f;

    public void Awake() => s_allAreas.Add(this);
    public void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        s_allAreas.Find(area => area != null && (area.m_type & type) != 0 && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
}
