using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Core
{
    /// <summary>
    /// Prefabs built at runtime under an inactive holder and registered with the game's item
    /// database and prefab table, so ObjectDB and ZNetScene find them by name.
    /// </summary>
    public static class RuntimePrefabs
    {
        internal sealed class Definition
        {
            internal string Name;
            internal Func<Transform, GameObject> Build;
            internal GameObject Prefab;
        }

        private static readonly Dictionary<string, Definition> _defined = new Dictionary<string, Definition>(StringComparer.Ordinal);
        private static GameObject _holder;

        private static Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("CyriBex.RuntimePrefabs");
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }
                return _holder.transform;
            }
        }

        /// <summary>
        /// Builds the prefab unless it is built already, and registers it with the current
        /// database and scene. A build that returns null is refused and tried again next time.
        /// </summary>
        public static void Define(string name, Func<Transform, GameObject> build)
        {
            if (Define(name, build, out var definition))
                Ledger.Add("runtime prefab " + name, () => Forget(definition));
        }

        /// <summary>True when the name was not defined before.</summary>
        internal static bool Define(string name, Func<Transform, GameObject> build, out Definition definition)
        {
            bool added = !_defined.TryGetValue(name, out definition);
            if (added) _defined[name] = definition = new Definition { Name = name };
            definition.Build = build;
            Ensure(definition);
            return added;
        }

        public static GameObject Get(string name)
        {
            return name != null && _defined.TryGetValue(name, out var definition) && definition.Prefab != null ? definition.Prefab : null;
        }

        /// <summary>A copy under parent (the build holder), inactive there so none of its behaviours wake.</summary>
        public static GameObject Clone(GameObject original, Transform parent)
        {
            return Object.Instantiate(original, parent);
        }

        public static RuntimePrefabScope CreateScope(string label) { return new RuntimePrefabScope(label); }

        /// <summary>Builds what is still unbuilt and registers everything with a new database or scene.</summary>
        internal static void Refresh()
        {
            foreach (var definition in _defined.Values.ToList()) Ensure(definition);
        }

        private static void Ensure(Definition definition)
        {
            if (definition.Prefab == null)
            {
                GameObject built = null;
                SafeRegister.Run("runtime prefab " + definition.Name, () => built = definition.Build?.Invoke(Holder));
                if (built == null) return;
                built.name = definition.Name;
                definition.Prefab = built;
            }
            Register(definition.Prefab);
        }

        private static void Register(GameObject prefab)
        {
            var db = ObjectDB.instance;
            if (db != null && db.m_items != null && prefab.GetComponent<ItemDrop>() != null && !db.m_items.Contains(prefab))
            {
                db.m_items.Add(prefab);
                SafeRegister.UpdateRegisters(db, "RuntimePrefabs");
            }
            var scene = ZNetScene.instance;
            if (scene == null) return;
            if (scene.m_prefabs != null && !scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs != null && !scene.m_namedPrefabs.ContainsKey(hash)) scene.m_namedPrefabs.Add(hash, prefab);
        }

        /// <summary>Unregisters and destroys the prefab and drops its definition.</summary>
        internal static void Forget(Definition definition)
        {
            if (_defined.TryGetValue(definition.Name, out var current) && current == definition) _defined.Remove(definition.Name);
            var prefab = definition.Prefab;
            definition.Prefab = null;
            if (ReferenceEquals(prefab, null)) return;
            var db = ObjectDB.instance;
            if (db != null && db.m_items != null && db.m_items.Remove(prefab)) SafeRegister.UpdateRegisters(db, "RuntimePrefabs");
            var scene = ZNetScene.instance;
            if (scene != null)
            {
                scene.m_prefabs?.Remove(prefab);
                int hash = definition.Name.GetStableHashCode();
                if (scene.m_namedPrefabs != null && scene.m_namedPrefabs.TryGetValue(hash, out var named) && ReferenceEquals(named, prefab))
                    scene.m_namedPrefabs.Remove(hash);
            }
            if (prefab != null) Object.Destroy(prefab);
        }
    }

    /// <summary>Runtime prefabs that go away together on Dispose.</summary>
    public sealed class RuntimePrefabScope : IDisposable
    {
        private readonly List<RuntimePrefabs.Definition> _owned = new List<RuntimePrefabs.Definition>();

        internal RuntimePrefabScope(string label) { Label = label; }

        internal string Label { get; }

        public void Define(string name, Func<Transform, GameObject> build)
        {
            if (RuntimePrefabs.Define(name, build, out var definition)) _owned.Add(definition);
        }

        public void Dispose()
        {
            for (int i = _owned.Count - 1; i >= 0; i--)
                SafeRegister.Run(Label + " dispose", () => RuntimePrefabs.Forget(_owned[i]));
            _owned.Clear();
        }
    }

    public static class RuntimePrefabRules
    {
        /// <summary>Removes the owned entries (by reference) from every list.</summary>
        public static void RemoveOwned<T>(IEnumerable<List<T>> lists, IEnumerable<T> owned)
        {
            var set = new HashSet<object>(owned.Cast<object>(), ReferenceEqualityComparer.Instance);
            foreach (var list in lists) list?.RemoveAll(item => set.Contains(item));
        }
    }
}
