// Stand-in for the game's EffectList: the visual and sound effects of an event; the stand-in has none to show.
using UnityEngine;

[System.Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID triggerPoint = default)
        => new GameObject[0];
}
