// Stand-in for the game's CharacterDrop: what a creature leaves when it dies; the stand-in's creatures leave nothing.
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public bool m_cheated;

    public void OnDeath() { }
}
