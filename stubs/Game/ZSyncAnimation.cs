// Stand-in for the game's ZSyncAnimation: the character's animator parameters, shared over the network.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    public void Awake() { m_animator = GetComponentInChildren<Animator>(); }

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetSpeed(float speed)
    {
        if (m_animator != null) m_animator.speed = speed;
    }
}
