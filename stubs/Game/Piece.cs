// Stand-in for the game's building pieces: Piece (with its resource Requirement), PieceTable (a build tool's
// pieces), WearNTear (health, support and weather wear of a piece) and PrivateArea (a ward).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_recover = true, m_upgraderResource;

        /// <summary>The amount for crafting at this quality: m_amount at quality 1, m_amountPerLevel per level above.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public bool m_repairPiece, m_removePiece, m_waterPiece, m_noInWater;
    public float m_extraPlacementDistance;
    public int m_comfort;
    [NonSerialized] public ZNetView m_nview;
    private long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    public long GetCreator() => m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    /// <summary>The global key that makes building free.</summary>
    public string FreeBuildKey() => "nobuildcost";
    public int GetComfort() => m_comfort;

    /// <summary>Drops the recoverable resources as items at the piece.</summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
            if (requirement?.m_resItem != null && requirement.m_recover)
                WorldDrops.Spawn(requirement.m_resItem.gameObject, transform.position + Vector3.up, requirement.m_amount);
    }
}

/// <summary>The pieces a build tool offers, and the one selected.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] != null ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron }
    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_supports = true;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public float m_support;
    [NonSerialized] public float m_rainTimer;
    private float m_maxSupportCache = -1f, m_wearTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_support = GetMaxSupport();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Repair", RPC_Repair);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    /// <summary>Weather wear is checked once a second.</summary>
    public void Update()
    {
        m_wearTimer += Time.deltaTime;
        if (m_wearTimer < 1f) return;
        m_wearTimer = 0f;
        UpdateWear(Time.time);
    }

    public void OnPlaced() => m_support = GetMaxSupport();

    /// <summary>Support of the material: the most it can carry, the least it keeps, and what it loses per metre sideways and upwards.</summary>
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f; verticalLoss = 0.125f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.08f; verticalLoss = 0.08f; break;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.15f; verticalLoss = 0.1f; break;
        }
    }

    public float GetMaxSupport()
    {
        if (m_maxSupportCache < 0f) { GetMaterialProperties(out float max, out _, out _, out _); m_maxSupportCache = max; }
        return m_maxSupportCache;
    }

    public void ClearCachedSupport() => m_maxSupportCache = -1f;
    /// <summary>Pieces here stand on the ground, so their support is the material's maximum.</summary>
    public void UpdateSupport() => m_support = GetMaxSupport();
    /// <summary>Visual only; the stand-in draws nothing.</summary>
    public void Highlight() { }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>Asks the owner to repair a damaged piece; false when it is at full health.</summary>
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }

    public void RPC_Repair(long sender)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    /// <summary>Rain (once a minute), freezing weather and the Ash Lands wear the piece down.</summary>
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float damage = 0f;
        if (EnvMan.IsWet() && time - m_rainTimer > 60f)
        {
            m_rainTimer = time;
            damage += 5f;
        }
        if (EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment().m_isFreezing) damage += Game.m_snowDamage;
        if (Heightmap.FindBiome(transform.position) == Heightmap.Biome.AshLands) damage += Game.m_ashDamage;
        if (damage > 0f) ApplyDamage(damage);
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) ApplyDamage(hit.GetTotalDamage());
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    /// <summary>Lowers the health on the ZDO; at zero the piece drops its resources and is removed.</summary>
    public void ApplyDamage(float damage)
    {
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_piece != null) m_piece.DropResources();
        m_nview.Destroy();
    }
}

/// <summary>A ward: inside its radius only its creator and permitted players may act.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    private static int PermittedKey(long playerID) => ("permitted_" + playerID).GetStableHashCode();
    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID) => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(PermittedKey(playerID));
}
