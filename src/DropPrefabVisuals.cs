using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Hides a generated pickup's meshes by disabling every renderer under its root, inactive ones
    /// included. Nothing is destroyed.
    /// </summary>
    static class DropPrefabVisuals
    {
        internal static void Hide(GameObject root)
        {
            // true includes inactive children, so a renderer that is switched on later still stays
            // disabled.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
        }
    }
}
