using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;
namespace CyriBex.Equipment
{
    // Move-kit effects, spawned from prefabs that already exist and destroyed
    // after a bounded window.
    public static class MoveVisuals
    {
        static readonly HashSet<string> Logged = new HashSet<string>();

        // Spawn the first candidate prefab that exists and destroy it after a
        // bounded window so no extra clutter is retained.
        public static void Spawn(Vector3 point, params string[] candidates)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (var name in candidates)
            {
                var prefab = scene.GetPrefab(name);
                if (prefab == null) continue;
                Object.Destroy(Object.Instantiate(prefab, point, Quaternion.identity), 8f);
                if (Logged.Add(name)) MwLog.Debug($"Move effect: {name}");
                return;
            }
        }
    }
}
