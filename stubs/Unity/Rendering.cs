// Stand-in for UnityEngine rendering: Renderer/MeshRenderer/SkinnedMeshRenderer/MeshFilter/LineRenderer, Mesh,
// Material (named properties, keywords), Shader.Find, Texture/Texture2D (readable pixels)/RenderTexture, Graphics.Blit,
// GL, Sprite, Light, Camera, Animator, ParticleSystem, SystemInfo (a Null graphics device) and UnityEngine.Rendering.
// Nothing is drawn; the state the code sets and reads back is kept.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum ColorSpace { Gamma = 0, Linear = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2 }

    public static class SystemInfo
    {
        /// <summary>Null here: there is no graphics device. Settable so a host or test can take the device paths.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    /// <summary>
    /// Unity's activeColorSpace is read-only and follows the project setting, while this stub lets
    /// it be set and starts it at Linear.
    /// </summary>
    public static class QualitySettings { public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear; }
    public static class GL { public static bool sRGBWrite { get; set; } }
    public static class RenderSettings { public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f); }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> _builtIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex" },
            ["Hidden/Internal-Colored"] = new[] { "_Color" },
        };
        internal readonly HashSet<string> Properties;

        /// <summary>A shader with the given property names; stand-ins (the game's) may make their own.</summary>
        internal Shader(string name, IEnumerable<string> properties) { this.name = name; Properties = new HashSet<string>(properties); }

        /// <summary>
        /// This stub always reports true, where Unity gives false for a shader the graphics
        /// hardware cannot run.
        /// </summary>
        public bool isSupported => true;

        /// <summary>A live shader of that name, else one of the built-in ones, else null.</summary>
        public static Shader Find(string name)
        {
            Shader live = Find<Shader>(true).FirstOrDefault(s => s.name == name);
            if (live != null) return live;
            // Each call builds a new Shader for a built-in name, so two Find calls with the same
            // name give different objects, unlike Unity, which returns the same shader object.
            return name != null && _builtIn.TryGetValue(name, out string[] props) ? new Shader(name, props) : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private Shader _shader;

        public Material(Shader shader) { _shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> p in source._values) _values[p.Key] = p.Value;
        }

        internal override Object CopyAsset() => new Material(this);

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        /// <summary>
        /// A property that has only been set on the material counts here even if the shader lacks
        /// it, where Unity's HasProperty looks at the shader alone.
        /// </summary>
        public bool HasProperty(string name) => (_shader != null && _shader.Properties.Contains(name)) || _values.ContainsKey(name);
        private T Get<T>(string name, T fallback) => _values.TryGetValue(name, out object v) && v is T t ? t : fallback;
        public Color GetColor(string name) => Get(name, name == "_Color" || name == "_TintColor" ? Color.white : Color.clear);
        public void SetColor(string name, Color value) => _values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureScale(string name, Vector2 value) => _values[name + "_ST.scale"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => _values[name + "_ST.offset"] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
        public bool isDataSRGB { get; protected set; } = true;
        public bool isReadable { get; protected set; } = true;
        /// <summary>The pixels, row by row from the bottom.</summary>
        internal Color32[] Pixels = new Color32[0];
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            isDataSRGB = !linear;
            if (mipChain) { int m = 1, s = Math.Max(width, height); while (s > 1) { s >>= 1; m++; } mipmapCount = m; }
            Pixels = new Color32[Math.Max(0, width * height)];
        }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, Pixels, colors.Length);
        }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only the readable flag changes, where
        /// Unity copies the pixels to the GPU and rebuilds mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        /// <summary>Copies a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null) { Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame."); return; }
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx >= width || dy >= height || dx < 0 || dy < 0) continue;
                    Pixels[dy * width + dx] = from.Pixels[sy * from.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> _pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            Pixels = new Color32[Math.Max(0, width * height)];
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // A pooled texture is reused on width, height and format alone, ignoring depthBuffer
            // and readWrite, where Unity matches the whole descriptor.
            RenderTexture rt = _pool.FirstOrDefault(r => r != null && r.width == width && r.height == height && r.format == format);
            if (rt != null) { _pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format) { isDataSRGB = readWrite != RenderTextureReadWrite.Linear };
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !_pool.Contains(temp)) _pool.Add(temp); }
    }

    public static class Graphics
    {
        /// <summary>Copies (nearest-neighbour scaled) the source pixels into the destination, or into active when null.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest falls back to RenderTexture.active here, where Unity blits to the
            // screen; the copy is also a nearest-neighbour pixel pick with no material or shader.
            RenderTexture target = dest ?? RenderTexture.active;
            if (source == null || target == null) return;
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                {
                    int sx = source.width == 0 ? 0 : x * source.width / target.width, sy = source.height == 0 ? 0 : y * source.height / target.height;
                    target.Pixels[y * target.width + x] = source.Pixels.Length == 0 ? default : source.Pixels[sy * source.width + sx];
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
        public Vector4 border { get; private set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])(value ?? new int[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        public Bounds bounds { get; set; }


        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// This is true whenever the renderer is enabled and active and the device type is not
        /// Null, without any camera check, where Unity needs some camera to actually see the
        /// renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// This is a zero-size box at the transform's position, not the geometry's world bounds as
        /// in Unity; SkinnedMeshRenderer, LineRenderer and ParticleSystemRenderer inherit it.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }

        /// <summary>The renderer's own copy of its first material, made on first use as Unity does.</summary>
        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                // The renderer's own copy is recognised only by the " (Instance)" name suffix, so
                // a shared material with that name is never copied, and renaming a copy makes the
                // next get copy it again.
                if (m == null || m.name.EndsWith(" (Instance)", StringComparison.Ordinal)) return m;
                var copy = new Material(m) { name = m.name + " (Instance)" };
                sharedMaterial = copy;
                return copy;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return base.bounds;
                Bounds l = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main => Find<Camera>(false).FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Without a target texture this is fixed at 1080, where Unity uses the screen's height.
        /// </summary>
        public int pixelHeight => targetTexture != null ? targetTexture.height : 1080;
        /// <summary>Nothing is drawn: the target keeps the clear colour.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            // Any clear flag other than SolidColor fills the target with transparent black, where
            // Unity would draw the skybox.
            Color32 clear = clearFlags == CameraClearFlags.SolidColor ? (Color32)backgroundColor : default;
            for (int i = 0; i < targetTexture.Pixels.Length; i++) targetTexture.Pixels[i] = clear;
        }
    }

    public struct AnimatorStateInfo
    {
        public int tagHash { get; set; }
        public float length { get; set; }
    }

    /// <summary>Parameters are stored by hash; the state infos are what a stand-in game puts there.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        internal AnimatorStateInfo Current, Next;
        internal bool InTransition;
        public float speed { get; set; } = 1f;

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (char ch in name ?? "")
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        /// <summary>
        /// The layer is ignored here, so every layer reports the same state info, unlike Unity,
        /// which keeps one per layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => Current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => Next;
        public bool IsInTransition(int layer) => InTransition;
        public bool GetBool(int id) => _bools.TryGetValue(id, out bool v) && v;
        public void SetBool(int id, bool v) => _bools[id] = v;
        /// <summary>
        /// A trigger is stored as a bool that stays true until SetBool clears it; Unity resets a
        /// trigger once a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => _bools[StringToHash(name)] = true;
    }

    public enum ParticleSystemStopAction { None }
    public enum ParticleSystemScalingMode { Hierarchy, Local }

    public sealed class ParticleSystem : Component
    {
        private bool _playing;
        internal bool Loop = true, PlayOnAwake = true, CollisionOn, TriggerOn;
        internal ParticleSystemStopAction StopAction;
        internal ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public bool loop { get => _s.Loop; set => _s.Loop = value; }
            public bool playOnAwake { get => _s.PlayOnAwake; set => _s.PlayOnAwake = value; }
            public ParticleSystemStopAction stopAction { get => _s.StopAction; set => _s.StopAction = value; }
            public ParticleSystemScalingMode scalingMode { get => _s.ScalingMode; set => _s.ScalingMode = value; }
        }

        public struct CollisionModule { private readonly ParticleSystem _s; internal CollisionModule(ParticleSystem s) { _s = s; } public bool enabled { get => _s.CollisionOn; set => _s.CollisionOn = value; } }
        public struct TriggerModule { private readonly ParticleSystem _s; internal TriggerModule(ParticleSystem s) { _s = s; } public bool enabled { get => _s.TriggerOn; set => _s.TriggerOn = value; } }

        public MainModule main => new MainModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);

        /// <summary>
        /// Only a private flag is set here, and no particles are emitted or simulated.
        /// </summary>
        public void Play(bool withChildren) { foreach (ParticleSystem s in Systems(withChildren)) s._playing = true; }
        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
