// Stand-in for the game's VisEquipment: what a character visibly wears and carries. It keeps the item
// hashes it shows (the owner also writes its hand items on its ZDO) and, for items hidden on the back, a copy
// of the item's model under the back socket.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public bool m_isPlayer, m_isArmorStand;
    public Player m_playerComponent;
    public Transform m_backShield, m_backTwohandedMelee, m_backBow, m_backTool, m_backAtgeir, m_backMelee;
    public int m_modelIndex;

    private int m_rightItemHash, m_leftItemHash, m_chestItemHash, m_shoulderItemHash, m_leftBackItemHash, m_rightBackItemHash;
    private int m_currentRightItemHash, m_currentLeftItemHash, m_currentChestItemHash, m_currentShoulderItemHash;
    private int m_currentLeftBackItemHash, m_currentRightBackItemHash;
    private GameObject m_leftBackItemInstance, m_rightBackItemInstance;

    public void Awake()
    {
        if (m_playerComponent == null) m_playerComponent = GetComponent<Player>();
        m_isPlayer = m_playerComponent != null;
    }

    private void LateUpdate() { UpdateVisuals(); }

    public int GetModelIndex() => m_modelIndex;

    public void SetRightItemVisual(int hash, int variant) { m_rightItemHash = hash; }

    internal void SetItems(int right, int left, int chest, int shoulder, int leftBack, int rightBack)
    {
        m_rightItemHash = right; m_leftItemHash = left; m_chestItemHash = chest; m_shoulderItemHash = shoulder;
        m_leftBackItemHash = leftBack; m_rightBackItemHash = rightBack;
        // The owner shares its hand items on its ZDO, where other peers read them.
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner()) { view.GetZDO().Set(ZDOVars.s_rightItem, right); view.GetZDO().Set(ZDOVars.s_leftItem, left); }
    }

    /// <summary>Takes on the requested items; a changed back item gets a new model copy.</summary>
    private void UpdateVisuals()
    {
        m_currentRightItemHash = m_rightItemHash;
        m_currentLeftItemHash = m_leftItemHash;
        m_currentChestItemHash = m_chestItemHash;
        m_currentShoulderItemHash = m_shoulderItemHash;
        if (m_currentLeftBackItemHash != m_leftBackItemHash)
        {
            m_currentLeftBackItemHash = m_leftBackItemHash;
            m_leftBackItemInstance = Attach(m_leftBackItemInstance, m_leftBackItemHash, m_backShield);
        }
        if (m_currentRightBackItemHash != m_rightBackItemHash)
        {
            m_currentRightBackItemHash = m_rightBackItemHash;
            m_rightBackItemInstance = Attach(m_rightBackItemInstance, m_rightBackItemHash, m_backMelee);
        }
    }

    private static GameObject Attach(GameObject old, int hash, Transform socket)
    {
        if (old != null) Destroy(old);
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null || socket == null) return null;
        GameObject copy = new GameObject(prefab.name);
        copy.transform.SetParent(socket, false);
        return copy;
    }
}
