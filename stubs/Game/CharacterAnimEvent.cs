// Stand-in for the game's CharacterAnimEvent: the animation-event relay on a character's model, which
// holds a short animation pause and applies animation speed changes.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public float m_pauseTimer, m_pauseSpeed = 1f;
    private Character m_character;
    private Animator m_animator;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    /// <summary>Counts the pause down and gives the animator its speed back when it ends.</summary>
    public void CustomFixedUpdate(float dt)
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= dt;
        if (m_pauseTimer <= 0f && m_animator != null) m_animator.speed = m_pauseSpeed;
    }

    public void Speed(float speedScale)
    {
        if (m_animator != null) m_animator.speed = speedScale;
    }
}
