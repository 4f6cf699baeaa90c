// Stand-in for the game's SpawnAbility: a projectile that spawns creatures, sets their level from the
// caster's skill and can command them to follow the caster.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpawnAbility : MonoBehaviour, IProjectile
{
    [System.Serializable]
    public class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel, m_setLevel = 1, m_maxSpawns;
    }

    public bool m_commandOnSpawn, m_spawnOnAwake, m_setMaxInstancesFromWeaponLevel;
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();
    public int m_maxSpawned;
    public ItemDrop.ItemData m_weapon;

    private Character m_owner;

    public void Awake()
    {
        if (m_spawnOnAwake) StartCoroutine(Spawn());
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        if (!m_spawnOnAwake) StartCoroutine(Spawn());
    }

    /// <summary>
    /// From the next frame (after whoever made the ability has set it up), one creature a frame; a creature
    /// already at its limit of live copies is not spawned.
    /// </summary>
    private IEnumerator Spawn()
    {
        yield return null;
        int level = 1, maxSpawns = m_maxSpawned;
        if (m_owner != null && m_levelUpSettings != null)
            foreach (LevelUpSettings settings in m_levelUpSettings)
                if (m_owner.GetSkillLevel(settings.m_skill) >= settings.m_skillLevel) { level = settings.m_setLevel; maxSpawns = settings.m_maxSpawns; }
        if (m_setMaxInstancesFromWeaponLevel && m_weapon != null) maxSpawns = m_weapon.m_quality;
        foreach (GameObject prefab in m_spawnPrefab)
        {
            if (prefab == null) continue;
            int alive = 0;
            foreach (Character c in Character.GetAllCharacters())
                if (!c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab.name) alive++;
            if (maxSpawns > 0 && alive >= maxSpawns) continue;
            GameObject go = Instantiate(prefab, transform.position, Quaternion.identity);
            Character body = go.GetComponent<Character>();
            if (body != null) body.m_level = level;
            Tameable tame = go.GetComponent<Tameable>();
            ZNetView nview = go.GetComponent<ZNetView>();
            if (tame != null && nview != null && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_tamed, true);
            if (m_commandOnSpawn && tame != null && m_owner is Humanoid user) tame.Command(user, false);
            yield return null;
        }
    }
}
