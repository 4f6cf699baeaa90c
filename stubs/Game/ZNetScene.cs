// Stand-in for the game's ZNetScene: the networked prefabs by name hash and the live object of each ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    /// <summary>Spawns the ZDO's prefab; its ZNetView takes this ZDO instead of making one.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    /// <summary>Spawns an object for every ZDO that has none yet (after a world load).</summary>
    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
            if (FindInstance(zdo) == null) CreateObject(zdo);
    }

    /// <summary>Removes a networked object together with its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            RemoveInstance(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        Object.Destroy(go);
    }
}
