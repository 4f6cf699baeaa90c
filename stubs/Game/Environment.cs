// Stand-in for the game's environment and session singletons: weather and day cycle (EnvMan, EnvSetup),
// the game settings (Game), camera, start screen and map exploration.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight;
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f, 1f), m_ambColorNight = new Color(0.1f, 0.1f, 0.15f, 1f);
}

/// <summary>The current environment and the day cycle on network time; day runs from a quarter to three quarters of each day.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static bool s_isFreezing, s_isCold, s_isWet;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public float m_dayLengthSec = 1200f;
    [NonSerialized] private EnvSetup m_currentEnv;

    public void Awake()
    {
        instance = this;
        if (m_environments.Count == 0) m_environments.Add(new EnvSetup { m_name = "Clear" });
        m_currentEnv = m_environments[0];
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    /// <summary>Switches to the named environment of m_environments; false when there is none of that name.</summary>
    public bool SetForceEnvironment(string name)
    {
        EnvSetup env = m_environments.Find(e => e.m_name == name);
        if (env == null) return false;
        m_currentEnv = env;
        return true;
    }

    /// <summary>0 at midnight, 0.5 at noon; network time 0 is a quarter into the day.</summary>
    public float GetDayFraction() => ZNet.instance == null ? 0.5f : (float)((ZNet.instance.GetTimeSeconds() / m_dayLengthSec + 0.25) % 1.0);

    public static bool IsDay() { float f = instance != null ? instance.GetDayFraction() : 0.5f; return f >= 0.25f && f < 0.75f; }
    public static bool IsNight() => !IsDay();
    public static bool IsWet() => instance != null && instance.m_currentEnv.m_isWet;
    public static bool IsFreezing() => instance != null && instance.Freezing();
    public static bool IsCold() => instance != null && (instance.m_currentEnv.m_isCold || instance.m_currentEnv.m_isColdAtNight && IsNight());
    private bool Freezing() => m_currentEnv.m_isFreezing || m_currentEnv.m_isFreezingAtNight && IsNight();

    public void Update()
    {
        s_isFreezing = Freezing();
        s_isCold = IsCold();
        s_isWet = IsWet();
        float night = IsNight() ? 1f : 0f;
        SetEnv(m_currentEnv, 1f - night, night, 0f, 0f, Time.deltaTime);
    }

    /// <summary>Applies the environment's ambient light for the day/night mix.</summary>
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorDay, env.m_ambColorNight, nightInt);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f, m_eitrRate = 1f;
    /// <summary>Wear per second on pieces in freezing weather and in the Ash Lands.</summary>
    public static float m_snowDamage = 0.5f, m_ashDamage = 1f;
    public GameObject m_playerPrefab;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Map exploration: cells of m_cellSize metres that have been seen; m_largeMapOpen while the big map shows.</summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public float m_cellSize = 8f, m_exploreRadius = 48f;
    [NonSerialized] public bool m_largeMapOpen;
    private readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Explores the map around the local player as it moves.</summary>
    public void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;
    private Vector2i Cell(Vector3 p) => new Vector2i(Mathf.FloorToInt(p.x / m_cellSize), Mathf.FloorToInt(p.z / m_cellSize));

    /// <summary>Marks every cell within the radius; true when any was new.</summary>
    public bool Explore(Vector3 p, float radius)
    {
        bool added = false;
        int r = Mathf.CeilToInt(radius / m_cellSize);
        Vector2i center = Cell(p);
        for (int x = -r; x <= r; x++)
            for (int z = -r; z <= r; z++)
                if ((x * x + z * z) * m_cellSize * m_cellSize <= radius * radius) added |= m_explored.Add(new Vector2i(center.x + x, center.y + z));
        return added;
    }
}
