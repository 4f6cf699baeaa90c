// Stand-in for the game's Tameable: a creature that can be tamed and told to follow its owner.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_unsummonDistance, m_unsummonOnOwnerLogoutSeconds;
    private ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>Follow the user, or stop following when already following.</summary>
    public void Command(Humanoid user, bool message)
    {
        if (m_nview == null || !m_nview.IsValid() || !(user is Player player)) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_follow, zdo.GetString(ZDOVars.s_follow, "") == player.GetPlayerName() ? "" : player.GetPlayerName());
    }
}
