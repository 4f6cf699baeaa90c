// Stand-in for the game's creature AI: BaseAI with the MonsterAI and AnimalAI kinds. It only keeps its
// alert state and move target; the stand-in's creatures do not walk on their own.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public Vector3 m_randomMoveTarget;
    public bool m_reachedRandomMoveTarget = true, m_aggravatable, m_alerted;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }
    protected virtual void FixedUpdate() { UpdateAI(Time.fixedDeltaTime); }

    /// <summary>Tamed creatures side with the players; players are never each other's enemies here.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        return fa != fb;
    }

    /// <summary>Whether the target stands within view range and, unless alerted, inside the view angle.</summary>
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        if (me == null || target == null) return false;
        Vector3 to = target.GetCenterPoint() - eyePoint;
        if (to.magnitude > viewRange) return false;
        return alerted || Vector3.Angle(me.forward, to) <= viewAngle * 0.5f;
    }

    public bool IsAggravatable() => m_aggravatable;
    public void Alert() { m_alerted = true; }
    public void StopMoving() { m_reachedRandomMoveTarget = true; if (m_character != null) m_character.SetMoveDir(Vector3.zero); }

    /// <summary>One think step; false when the creature cannot act.</summary>
    public bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead()) return false;
        if (!m_reachedRandomMoveTarget) m_character.SetMoveDir((m_randomMoveTarget - m_character.transform.position).normalized);
        return true;
    }
}

public class MonsterAI : BaseAI
{
    public Vector3 m_lastKnownTargetPos;
}

public class AnimalAI : BaseAI
{
}
