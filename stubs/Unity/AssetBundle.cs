// Stand-in for UnityEngine.AssetBundle and Resources. The plug-in's bundle is missing art: its placeholder is a plain
// list (src/cyribex_models) of the assets and the empty child objects the code looks up; LoadAsset gives blank objects
// (a GameObject with those children, a blank Texture2D/Sprite) for the names asked. No meshes, no pixels.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        private readonly Dictionary<string, List<string>> _entries = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle() { }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => _loaded.Where(b => b != null).ToArray();

        /// <summary>Reads the placeholder list: `bundle name`, `prefab path` / `sprite path` / `texture path`, and
        /// indented `mesh child` / `empty child` lines under a prefab. Null (with an error) for anything else or a
        /// bundle of a name already loaded.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            var bundle = new AssetBundle();
            List<string> current = null;
            foreach (string raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string word = parts[0], value = parts.Length > 1 ? parts[1].Trim() : "";
                switch (word)
                {
                    case "bundle": bundle.name = value; break;
                    case "prefab": case "sprite": case "texture": bundle._entries[value] = current = new List<string> { word }; break;
                    case "mesh" when current != null && current[0] == "prefab": case "empty" when current != null && current[0] == "prefab": current.Add(word + " " + value); break;
                    default:
                        Debug.LogError("Failed to read data for the AssetBundle.");
                        bundle.MarkDestroyed();
                        return null;
                }
            }
            if (bundle.name.Length == 0 || _loaded.Any(b => b != null && b.name == bundle.name))
            {
                Debug.LogError($"The AssetBundle '{bundle.name}' can't be loaded because another AssetBundle with the same files is already loaded.");
                bundle.MarkDestroyed();
                return null;
            }
            _loaded.Add(bundle);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            if (Destroyed || name == null || !_entries.TryGetValue(name, out List<string> entry)) return null;
            if (!_assets.TryGetValue(name, out Object asset) || asset == null) _assets[name] = asset = Build(name, entry);
            if (type.IsInstanceOfType(asset)) return asset;
            // A sprite asset answers for its texture too, as an imported image does.
            return asset is Sprite s && type.IsInstanceOfType(s.texture) ? s.texture : null;
        }

        private static Object Build(string path, List<string> entry)
        {
            string stem = Path.GetFileNameWithoutExtension(path);
            if (entry[0] != "prefab")
            {
                var texture = new Texture2D(64, 64) { name = stem };
                return entry[0] == "texture" ? (Object)texture : Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f).Named(stem);
            }
            var root = new GameObject(stem) { IsAsset = true };
            Blank(root, stem);
            foreach (string child in entry.Skip(1))
            {
                string[] parts = child.Split(' ', 2);
                var go = new GameObject(parts[1]);
                go.transform.SetParent(root.transform, false);
                if (parts[0] == "mesh") Blank(go, parts[1]);
            }
            return root;
        }

        private static void Blank(GameObject go, string name)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            var texture = new Texture2D(64, 64) { name = name };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name, mainTexture = texture };
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object a in _assets.Values) Destroy(a);
            _assets.Clear();
            _loaded.Remove(this);
            MarkDestroyed();
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(true).ToArray();
    }

    internal static class ObjectNaming
    {
        internal static T Named<T>(this T o, string name) where T : Object { o.name = name; return o; }
    }
}
