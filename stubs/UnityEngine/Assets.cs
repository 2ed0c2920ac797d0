// Stand-in for Unity's assets and renderers, not the real engine; it holds only what this project
// calls. Nothing is drawn: meshes keep their bounds and vertex count, materials their textures,
// audio clips their samples. AssetBundle reads a plain text manifest (one asset a line), see
// Read below.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    namespace Rendering
    {
        public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
        public int vertexCount;
        public Vector3[] vertices = new Vector3[0];
        public void RecalculateBounds() { if (vertices.Length == 0) return; var b = new Bounds(vertices[0], Vector3.zero); foreach (Vector3 v in vertices) b.Encapsulate(v); bounds = b; }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; } }
        /// <summary>
        /// Unlike Unity, where the mesh getter hands out a copy owned by this filter, this stub
        /// returns the very mesh that sharedMesh holds.
        /// </summary>
        public Mesh mesh { get { return _mesh; } set { _mesh = value; } }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] _materials = new Material[0];
        [SerializeField] private bool _enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public Material sharedMaterial { get { return _materials.Length > 0 ? _materials[0] : null; } set { _materials = new[] { value }; } }
        public Material[] sharedMaterials { get { return _materials; } set { _materials = value ?? new Material[0]; } }
        /// <summary>
        /// material and materials return the shared material and array here, whereas Unity
        /// instantiates copies for this renderer, so a change reaches every user of that material.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Material[] materials { get { return _materials; } set { sharedMaterials = value; } }
        /// <summary>World bounds of the mesh this renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = m.bounds, w = new Bounds(transform.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return w;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        /// <summary>Copies the mesh as the bones pose it now (the vertices are the bone points).</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = bones.Where(b => b != null).Select(b => transform.InverseTransformPoint(b.position)).ToArray();
            mesh.vertexCount = sharedMesh != null ? sharedMesh.vertexCount : mesh.vertices.Length;
            mesh.RecalculateBounds();
        }
    }

    public sealed class Shader : Object
    {
        internal readonly HashSet<string> Properties = new HashSet<string>();
        /// <summary>
        /// Unlike Unity, which gives null for a shader it cannot find, any name yields a new shader
        /// with the same six properties, so HasProperty answers alike for every material.
        /// </summary>
        public static Shader Find(string name)
        {
            var s = new Shader { name = name };
            foreach (string p in new[] { "_MainTex", "_Color", "_BumpMap", "_MetallicGlossMap", "_Glossiness", "_Metallic" }) s.Properties.Add(p);
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; color = source.color; name = source.name;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (string k in source._keywords) _keywords.Add(k);
        }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public bool HasProperty(string p) => shader != null && shader.Properties.Contains(p);
        public void SetTexture(string p, Texture t) => _textures[p] = t;
        public Texture GetTexture(string p) { Texture t; return _textures.TryGetValue(p, out t) ? t : null; }
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        /// <summary>
        /// Only _Color is kept and SetFloat drops its value, whereas Unity's Material stores any
        /// property its shader has.
        /// </summary>
        public void SetColor(string p, Color c) { if (p == "_Color") color = c; }
        public void SetFloat(string p, float v) { }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Rect rect;
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
    }

    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool LoadAudioData() => true;
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < _data.Length; i++) data[i] = _data[start + i];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < _data.Length; i++) _data[start + i] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public int priority = 128;
        public float spatialBlend = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float time;
        [NonSerialized] private bool _playing;
        public bool isPlaying => _playing && clip != null && time < clip.length;
        public void Play() { _playing = clip != null; time = 0f; }
        public void Stop() { _playing = false; }
        /// <summary>
        /// With no Awake, playOnAwake never starts a clip as it does in Unity; playback begins only
        /// on Play, and a clip that is not looping stops at its length.
        /// </summary>
        private void Update() { if (_playing && clip != null) { time += Time.deltaTime * pitch; if (time >= clip.length) { if (loop) time = 0f; else _playing = false; } } }
    }

    /// <summary>
    /// An asset bundle read from a plain text manifest, one asset a line ('#' starts a comment):
    ///   GameObject NAME mesh SIZE_X SIZE_Y SIZE_Z
    ///   GameObject NAME skinned SIZE_X SIZE_Y SIZE_Z CHAIN:COUNT:STEP [CHAIN:COUNT:STEP ...]
    ///   Texture2D NAME [WIDTH HEIGHT]
    ///   Sprite NAME [WIDTH HEIGHT]
    ///   AudioClip NAME [SECONDS | FILE.wav]
    ///   AnimationClip NAME SECONDS [FPS]
    /// A skinned model gets one bone chain per CHAIN spec: bones fall_CHAIN_0 .. fall_CHAIN_(COUNT-1),
    /// each a child of the one before and STEP metres further along +Y, starting at the top of the
    /// mesh. A WAV file (16-bit PCM) is read from the bundle's folder.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            try { return Read(File.ReadAllText(path), Path.GetDirectoryName(Path.GetFullPath(path))); }
            catch (IOException) { return null; }
        }

        public static AssetBundle LoadFromMemory(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            return Read(Encoding.UTF8.GetString(data), Directory.GetCurrentDirectory());
        }

        public T LoadAsset<T>(string name) where T : Object => _assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
        public string[] GetAllAssetNames() => _assets.Select(a => a.name.ToLowerInvariant()).ToArray();
        /// <summary>
        /// Unload does nothing here, whereas Unity releases the bundle and, given true, the assets
        /// loaded from it.
        /// </summary>
        public void Unload(bool all) { }

        private static AssetBundle Read(string text, string folder)
        {
            var b = new AssetBundle();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;
                string[] k = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (k.Length < 2) return null;
                Object o;
                switch (k[0])
                {
                    case "GameObject": o = Model(k); break;
                    case "Texture2D": o = new Texture2D(Int(k, 2, 4), Int(k, 3, 4)); break;
                    case "Sprite":
                        var tex = new Texture2D(Int(k, 2, 64), Int(k, 3, 64)) { name = k[1] };
                        o = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        break;
                    case "AudioClip": o = Clip(k, folder); break;
                    case "AnimationClip": o = new AnimationClip { length = Num(k, 2, 1f), frameRate = Num(k, 3, 30f) }; break;
                    default: return null;
                }
                if (o == null) return null;
                o.name = k[1];
                b._assets.Add(o);
            }
            return b;
        }

        private static int Int(string[] k, int i, int d) => k.Length > i ? int.Parse(k[i], CultureInfo.InvariantCulture) : d;
        private static float Num(string[] k, int i, float d) => k.Length > i ? float.Parse(k[i], CultureInfo.InvariantCulture) : d;

        private static GameObject Model(string[] k)
        {
            var size = new Vector3(Num(k, 3, 0.1f), Num(k, 4, 0.5f), Num(k, 5, 0.1f));
            var root = new GameObject(k[1]);
            var mesh = new Mesh { name = k[1] + "_mesh", vertexCount = 24, bounds = new Bounds(new Vector3(0, size.y / 2f, 0), size) };
            var body = new GameObject(k[1] + "_body");
            body.transform.SetParentSilently(root.transform);
            if (k[2] == "mesh")
            {
                body.AddComponent<MeshFilter>().sharedMesh = mesh;
                body.AddComponent<MeshRenderer>();
                return root;
            }
            var bones = new List<Transform>();
            for (int i = 6; i < k.Length; i++)
            {
                string[] c = k[i].Split(':');
                int count = int.Parse(c[1], CultureInfo.InvariantCulture);
                float step = float.Parse(c[2], CultureInfo.InvariantCulture);
                Transform parent = root.transform;
                for (int n = 0; n < count; n++)
                {
                    var bone = new GameObject("fall_" + c[0] + "_" + n).transform;
                    bone.SetParentSilently(parent);
                    bone.localPosition = n == 0 ? new Vector3(0.01f * (i - 6), size.y, 0f) : new Vector3(0f, step, 0f);
                    bones.Add(bone);
                    parent = bone;
                }
                mesh.bounds.Encapsulate(new Vector3(0f, size.y + step * count, 0f));
            }
            var smr = body.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones.ToArray();
            smr.rootBone = root.transform;
            return root;
        }

        private static AudioClip Clip(string[] k, string folder)
        {
            if (k.Length > 2 && k[2].EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                return Wav(File.ReadAllBytes(Path.Combine(folder, k[2])));
            int freq = 44100, n = (int)(Num(k, 2, 0.5f) * freq);
            return AudioClip.Create(k[1], n, 1, freq, false);
        }

        // 16-bit PCM WAV into a clip.
        private static AudioClip Wav(byte[] d)
        {
            int channels = BitConverter.ToInt16(d, 22), freq = BitConverter.ToInt32(d, 24), pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                if (id == "data")
                {
                    int count = Math.Min(size, d.Length - pos - 8) / 2;
                    var data = new float[count];
                    for (int i = 0; i < count; i++) data[i] = BitConverter.ToInt16(d, pos + 8 + 2 * i) / 32768f;
                    AudioClip c = AudioClip.Create("", count / channels, channels, freq, false);
                    c.SetData(data, 0);
                    return c;
                }
                pos += 8 + size;
            }
            return null;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public Bounds bounds => GetWorldBounds();
        internal virtual Bounds GetWorldBounds() => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds GetWorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public Vector3 center;
        /// <summary>
        /// Capsule bounds ignore the transform's scale and rotation, and box bounds take lossy
        /// scale but not rotation, whereas Unity's bounds enclose the shape as the transform turns
        /// and scales it.
        /// </summary>
        internal override Bounds GetWorldBounds() => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2, height, radius * 2));
    }

    public static class Physics
    {
        /// <summary>A ray against the world bounds of the enabled colliders on the layers of the mask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default(RaycastHit);
            float best = float.MaxValue;
            Vector3 d = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                float tmin = 0f, tmax = maxDistance;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    // Slab test on axis-aligned bounds: each axis narrows the entry and exit
                    // distances, and an axis the ray runs parallel to misses only when the origin
                    // lies outside it. From (0, 5, 0) straight down onto a box spanning y -1 to 0,
                    // y gives 6 and 5, swapped to 5..6, so the hit is at 5.
                    if (Math.Abs(d[i]) < 1e-8f) { if (origin[i] < b.min[i] || origin[i] > b.max[i]) miss = true; continue; }
                    float t1 = (b.min[i] - origin[i]) / d[i], t2 = (b.max[i] - origin[i]) / d[i];
                    if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                    tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                    if (tmin > tmax) miss = true;
                }
                if (miss || tmin >= best) continue;
                best = tmin;
                // The normal is the reversed ray, not the face normal Unity gives, and an origin
                // inside a collider hits it at distance 0, whereas Unity skips colliders the ray
                // starts in.
                hit = new RaycastHit { point = origin + d * tmin, normal = -d, distance = tmin, collider = c };
            }
            return best < float.MaxValue;
        }
    }
}
