// Stand-in for UnityEngine's object model: Object (null after Destroy, Instantiate with Unity-like serialised copies),
// GameObject, Component, Transform, Behaviour, MonoBehaviour (messages, coroutines), ScriptableObject, the
// serialisation attributes and Debug/Application logging. Plain bodies; the frame loop is in Frames.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cube }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        /// <summary>Every live object, in creation order (FindObjectsOfType, Resources.FindObjectsOfTypeAll).</summary>
        internal static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();

        [NonSerialized] private int _id;
        [NonSerialized] private string _name = "";
        [NonSerialized] internal bool Destroyed;

        public Object() { _id = ++_nextId; Live[_id] = this; }

        public string name { get => GetName(); set => SetName(value ?? ""); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value;
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        private static bool IsNull(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            // When t is zero and Frames.InFrame is false, the object is torn down at once. Unity's
            // Destroy instead always waits until after the current Update loop.
            if (t > 0f || Frames.InFrame) Frames.DestroyLater(obj, t);
            else obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target) { GameObject go = (target as Component)?.gameObject ?? target as GameObject; if (go != null) go.transform.root.gameObject.KeptOnLoad = true; }

        internal virtual void DestroyNow()
        {
            if (Destroyed) return;
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            MarkDestroyed();
        }

        internal void MarkDestroyed() { Destroyed = true; Live.Remove(_id); }

        // ---- Find ----
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Find<T>(inactive == FindObjectsInactive.Include).ToArray();

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in Live.Values.ToList())
            {
                if (!(o is T t) || o.Destroyed) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null && !includeInactive && !go.activeInHierarchy) continue;
                yield return t;
            }
        }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        /// <summary>A copy of a non-scene object (asset, ScriptableObject): a fresh instance with the fields copied.</summary>
        internal virtual Object CopyAsset()
        {
            Object copy = (Object)Cloner.Create(GetType());
            Cloner.CopyFields(this, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance), 0);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> Components = new List<Component>();
        [NonSerialized] private Transform _transform;
        [NonSerialized] private bool _activeSelf = true;
        [NonSerialized] internal bool KeptOnLoad;
        /// <summary>A loaded asset (a bundle's prefab): never active in a scene, so never awake or found.</summary>
        [NonSerialized] internal bool IsAsset;
        [NonSerialized] private int _layer;
        /// <summary>
        /// This is a plain field, so any string is stored and CompareTag is only string equality.
        /// Unity throws on setting a tag that is not defined in the project and reports one passed
        /// to CompareTag.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("GameObject") { }
        public GameObject(string name) : this(name, new Transform()) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            _transform = transform;
            Attach(transform);
        }

        public Transform transform => _transform;
        public int layer
        {
            get => _layer;
            set { if (value < 0 || value > 31) Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); else _layer = value; }
        }
        public bool activeSelf => _activeSelf;
        internal void SetActiveSilently(bool value) => _activeSelf = value;
        public bool activeInHierarchy => !Destroyed && _activeSelf && !IsAsset && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value || Destroyed) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (activeInHierarchy != before) Activation(value);
        }

        /// <summary>Runs Awake/OnEnable (or OnDisable) down the part of the hierarchy whose own flag is on.</summary>
        internal void Activation(bool active)
        {
            foreach (Component c in Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.Destroyed) continue;
                if (active)
                {
                    if (!mb.Awoken) { mb.Awoken = true; Messages.Send(mb, "Awake"); }
                    if (mb.enabled && !mb.Destroyed && activeInHierarchy) Messages.Send(mb, "OnEnable");
                }
                else if (mb.enabled && mb.Awoken)
                {
                    Messages.Send(mb, "OnDisable");
                }
                if (!active) Frames.StopCoroutines(mb);
            }
            foreach (Transform child in _transform.Children.ToArray())
                if (child.gameObject.activeSelf && !child.gameObject.Destroyed) child.gameObject.Activation(active);
        }

        internal void Attach(Component c) { c.Owner = this; Components.Add(c); if (c is MonoBehaviour mb) Frames.Register(mb); }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = _transform;
            t.CopyPose(old);
            Transform parent = old.parent;
            int index = parent != null ? old.GetSiblingIndex() : -1;
            foreach (Transform child in old.Children.ToArray()) { child.Parent = t; t.Children.Add(child); }
            old.Children.Clear();
            if (parent != null) { parent.Children[index] = t; t.Parent = parent; old.Parent = null; }
            Components[Components.IndexOf(old)] = t;
            t.Owner = this;
            _transform = t;
            old.MarkDestroyed();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // A destroyed GameObject gives null here, unlike Unity, where using a destroyed object
            // throws MissingReferenceException.
            if (Destroyed) return null;
            if (type == typeof(Transform)) return _transform;
            if (type == typeof(RectTransform))
            {
                if (!(_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return _transform;
            }
            var c = (Component)Cloner.Create(type);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.Awoken = true;
                Messages.Send(mb, "Awake");
                if (mb.enabled && !mb.Destroyed && activeInHierarchy) Messages.Send(mb, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in Components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in Components) if (type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.Components).OfType<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();

        /// <summary>This object and its descendants, depth first; inactive ones (and below) only when asked.</summary>
        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in _transform.Children.ToArray())
                foreach (GameObject g in child.gameObject.Descendants(includeInactive))
                    yield return g;
        }

        internal IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Find<GameObject>(false))
            {
                if (name.Contains('/'))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (go.transform.parent == null && go.name == path.Substring(0, slash)) { Transform t = go.transform.Find(path.Substring(slash + 1)); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (Transform child in _transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray())
                if (!(c is Transform)) c.DestroyComponent(wasActive);
            Transform parent = _transform.parent;
            if (parent != null) parent.Children.Remove(_transform);
            _transform.Parent = null;
            _transform.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        internal override string GetName() => Owner != null ? Owner.name : base.GetName();
        internal override void SetName(string value) { if (Owner != null) Owner.name = value; else base.SetName(value); }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => Owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>(false);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (Owner == null) { MarkDestroyed(); return; }
            DestroyComponent(Owner.activeInHierarchy);
        }

        internal void DestroyComponent(bool wasActive)
        {
            if (this is MonoBehaviour mb && mb.Awoken)
            {
                if (wasActive && mb.enabled) Messages.Send(mb, "OnDisable");
                Messages.Send(mb, "OnDestroy");
                Frames.StopCoroutines(mb);
            }
            Owner?.Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb.Awoken && Owner != null && Owner.activeInHierarchy && !Destroyed)
                    Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && Owner != null && Owner.activeInHierarchy && !Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool Awoken;
        [NonSerialized] internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine gives null in this stub, unlike Unity, which throws
            // NullReferenceException ("routine is null").
            if (routine == null) return null;
            if (Owner == null || !Owner.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Frames.StartCoroutine(this, routine);
        }
        public void Invoke(string methodName, float time) => Frames.InvokeLater(this, methodName, time);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Cloner.Create(type);
            so.Wake();
            return so;
        }
        internal void Wake() { Messages.Send(this, "Awake"); Messages.Send(this, "OnEnable"); }
    }

    /// <summary>Unity's messages (Awake, Update, ...): the most derived parameterless method of the name, any access.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (_cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return _cache[(type, name)] = m;
        }

        internal static object Send(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }

    /// <summary>Instantiate: copies a hierarchy and the serialised fields of its components as Unity's serialiser would.</summary>
    internal static class Cloner
    {
        private const int MaxDepth = 10;

        internal static object Create(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                Object asset = original.CopyAsset();
                asset.name = original.name + "(Clone)";
                if (asset is ScriptableObject so) so.Wake();
                return asset;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyHierarchy(root, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c) CopyFields(c, pair.Value, map, 0);
            copy.name = root.name + "(Clone)";

            Transform t = copy.transform, source = root.transform;
            if (position.HasValue)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent != null && worldStays)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(source.position, source.rotation);
            }
            else if (parent != null)
            {
                t.SetParent(parent, false);
            }
            else
            {
                t.SetPositionAndRotation(source.position, source.rotation);
            }

            if (copy.activeInHierarchy) copy.Activation(true);
            return original is GameObject ? copy : map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var t = (Transform)Create(source.transform.GetType());
            var copy = new GameObject(source.name, t) { tag = source.tag, layer = source.layer };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy;
            map[source.transform] = t;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                var cc = (Component)Create(c.GetType());
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject cc = CopyHierarchy(child.gameObject, map);
                cc.transform.Parent = t;
                t.Children.Add(cc.transform);
            }
            return copy;
        }

        private static bool IsEngine(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) || t.Namespace.StartsWith("TMPro", StringComparison.Ordinal));

        /// <summary>Copies the fields Unity serialises: public or [SerializeField], of a serialisable type; the
        /// stand-in's own engine types copy all their non-[NonSerialized] fields.</summary>
        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngine(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!engine && ((!f.IsPublic && !f.IsDefined(typeof(SerializeField))) || !Serialisable(f.FieldType))) continue;
                    f.SetValue(target, Copy(f.GetValue(source), map, depth, engine));
                }
            }
        }

        private static bool Serialisable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Arrays and lists whose elements are themselves arrays or lists pass this test here.
            // Unity's serialiser skips such nested collections, so their fields would not be
            // copied by a real Instantiate.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            if (t.IsValueType && IsEngine(t)) return true;
            if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        }

        private static object Copy(object value, Dictionary<Object, Object> map, int depth, bool engine)
        {
            switch (value)
            {
                // A null field of a serialisable class type stays null in the copy. Unity's
                // serialiser (without SerializeReference) gives the clone a new default instance
                // for it.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array a when a.Rank == 1:
                {
                    Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), map, depth + 1, engine), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType(), list.Count);
                    foreach (object item in list) copy.Add(Copy(item, map, depth + 1, engine));
                    return copy;
                }
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || (t.IsValueType && IsEngine(t))) return value;
            if (!Serialisable(t)) return engine || t.IsValueType ? value : null;
            if (depth >= MaxDepth) return t.IsValueType ? value : null;
            object clone = t.IsValueType ? value : Create(t);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.WriteLine(text);
            else Console.Error.WriteLine(text);
            // Only exceptions pass a stack trace to logMessageReceived here; every other message
            // gets an empty string. Unity, under its default settings, also sends the script stack
            // trace for errors.
            Application.Raise(text, message is Exception e ? e.StackTrace ?? "" : "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}
