// Stand-in for the game's CharacterTimedDestruction: removes a creature after a while.
using UnityEngine;

/// <summary>
/// Destroys the object after a timeout, through a valid ZNetView when present.
/// </summary>
public class CharacterTimedDestruction : MonoBehaviour
{
    public float m_timeoutMin = 1f, m_timeoutMax = 1f;
    public bool m_triggerOnAwake;

    public void Awake()
    {
        if (m_triggerOnAwake) Trigger(Random.Range(m_timeoutMin, m_timeoutMax));
    }

    public void Trigger(float timeout)
    {
        Invoke(nameof(DestroyNow), timeout);
    }

    private void DestroyNow()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy();
        else Destroy(gameObject);
    }
}
