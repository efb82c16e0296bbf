// Stand-in for Unity's rendering types (Renderer, Mesh, Material, Light, Camera, Screen, AssetBundle...): they keep the values they are given; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only Off and On exist here; Unity's ShadowCastingMode also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    /// <summary>
    /// Only ScreenSpaceOverlay exists here; Unity's RenderMode also has ScreenSpaceCamera and
    /// WorldSpace.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }
    public enum LightType { Spot, Directional, Point }
    /// <summary>
    /// Hard is missing, so Soft is 1 here, while Unity's LightShadows runs None, Hard, Soft and its
    /// Soft is 2.
    /// </summary>
    public enum LightShadows { None, Soft }

    public class Mesh : Object { public Bounds bounds; }

    public class Shader : Object
    {
        /// <summary>
        /// Find never gives null here: an unknown name gets a new Shader, cached so later calls
        /// return the same object, unlike Unity, where Shader.Find gives null for a shader it does
        /// not have.
        /// </summary>
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        /// <summary>Every shader the game ships is there: one Shader object per name.</summary>
        public static Shader Find(string name) => known.TryGetValue(name, out Shader s) ? s : known[name] = new Shader { name = name };
    }

    public class Texture : Object
    {
        [SerializeField] int m_Width, m_Height;
        public int width { get => m_Width; set => m_Width = value; }
        public int height { get => m_Height; set => m_Height = value; }
    }
    public class Texture2D : Texture { public Texture2D(int width, int height) { this.width = width; this.height = height; } }

    public class Material : Object
    {
        Shader sh;
        readonly Dictionary<string, object> props;
        readonly List<string> keywords;
        public Material(Shader shader) { sh = shader; props = new Dictionary<string, object>(); keywords = new List<string>(); }
        public Material(Material source) { name = source.name; sh = source.sh; props = new Dictionary<string, object>(source.props); keywords = source.keywords.ToList(); }

        public Shader shader { get => sh; set => sh = value; }
        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set { keywords.Clear(); foreach (string k in value) EnableKeyword(k); }
        }
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) => keywords.Remove(k);

        T Get<T>(string n) => props.TryGetValue(n, out object v) && v is T t ? t : default;
        public void SetColor(string n, Color v) => props[n] = v;
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => Get<float>(n);
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => Get<Texture>(n);
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        internal virtual Mesh BoundsMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }
        /// <summary>The world box around the mesh's bounds (a unit box without a mesh), through this transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                Bounds local = m ? m.bounds : new Bounds(Vector3.zero, Vector3.one);
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh BoundsMesh => sharedMesh;
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
    public class ParticleSystem : Component { }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f;
        public LightType type = LightType.Point;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public int cullingMask = -1;
        /// <summary>Takes the other camera's settings, and like Unity its position, rotation and layer.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080, unlike Unity, where these report the current screen
        /// or window size in pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
    public static class ScreenCapture
    {
        /// <summary>
        /// This gives a screen-sized Texture2D that holds only a width and height, with no pixels
        /// read, unlike Unity, which captures the rendered frame.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }

    /// <summary>
    /// Reads the placeholder bundle, a text file of assets, one a line ('#' starts a comment):
    /// <c>clip NAME SECONDS [HZ]</c>, <c>texture NAME W H</c>, <c>mesh NAME cx,cy,cz sx,sy,sz</c> (its bounds),
    /// <c>controller NAME STATE:SECONDS[:loop] ...</c> (the first state is the default),
    /// <c>prefab NAME [parts]</c> followed by its child objects indented two spaces a level, each <c>NAME [parts]</c>.
    /// Parts: <c>at=x,y,z</c> (local position), <c>animator=CONTROLLER</c>, <c>mesh=MESH:MAT,MAT</c> (MeshFilter and
    /// MeshRenderer), <c>skin=MESH:MAT,MAT</c> (SkinnedMeshRenderer). Materials are made on first mention.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly List<(string name, Object asset)> assets = new List<(string, Object)>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var b = new AssetBundle { name = Path.GetFileName(path) };
            b.Read(File.ReadAllLines(path));
            return b;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            assets.Where(a => a.name == name).Select(a => a.asset).OfType<T>().FirstOrDefault();

        T Add<T>(T asset) where T : Object { assets.Add((asset.name, asset)); return asset; }
        T Named<T>(string name, Func<T> make) where T : Object => LoadAsset<T>(name) ?? Add(make());
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 V(string s) { float[] p = s.Split(',').Select(F).ToArray(); return new Vector3(p[0], p[1], p[2]); }

        void Read(string[] lines)
        {
            var path = new List<Transform>();
            foreach (string raw in lines)
            {
                string line = raw.Split('#')[0];
                string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                int depth = (line.Length - line.TrimStart().Length) / 2;
                if (depth > 0) { path.RemoveRange(depth, path.Count - depth); path.Add(Part(w[0], w.Skip(1), path[depth - 1])); continue; }
                switch (w[0])
                {
                    case "clip": Add(AudioClip.CreateTone(w[1], F(w[2]), w.Length > 3 ? F(w[3]) : 220f)); break;
                    case "texture": Add(new Texture2D(int.Parse(w[2]), int.Parse(w[3])) { name = w[1] }); break;
                    case "mesh": Add(new Mesh { name = w[1], bounds = new Bounds(V(w[2]), V(w[3])) }); break;
                    case "controller":
                        Add(new RuntimeAnimatorController
                        {
                            name = w[1],
                            clips = w.Skip(2).Select(s => s.Split(':'))
                                .Select(s => Add(new AnimationClip { name = s[0], m_Length = F(s[1]), m_Loop = s.Length > 2 && s[2] == "loop" })).ToArray(),
                        });
                        break;
                    case "prefab": path.Clear(); path.Add(Part(w[1], w.Skip(2), null)); Add(path[0].gameObject); break;
                    default: throw new FormatException("bundle line: " + raw);
                }
            }
        }

        // Parts are added while the object sits under the prefab holder, so none of them wakes up.
        Transform Part(string name, IEnumerable<string> parts, Transform parent)
        {
            var go = new GameObject(name);
            if (parent == null) Engine.MakePrefab(go); else go.transform.SetParent(parent, false);
            foreach (string[] kv in parts.Select(p => p.Split('=')))
            {
                string[] mm = kv[1].Split(':');
                Material[] mats = mm.Length > 1 ? mm[1].Split(',').Select(n => Named(n, () => new Material(Shader.Find("Standard")) { name = n })).ToArray() : null;
                switch (kv[0])
                {
                    case "at": go.transform.localPosition = V(kv[1]); break;
                    case "animator": go.AddComponent<Animator>().runtimeAnimatorController = LoadAsset<RuntimeAnimatorController>(kv[1]); break;
                    case "mesh": go.AddComponent<MeshFilter>().sharedMesh = LoadAsset<Mesh>(mm[0]); go.AddComponent<MeshRenderer>().sharedMaterials = mats; break;
                    case "skin": var s = go.AddComponent<SkinnedMeshRenderer>(); s.sharedMesh = LoadAsset<Mesh>(mm[0]); s.sharedMaterials = mats; break;
                    default: throw new FormatException("bundle part: " + kv[0]);
                }
            }
            return go.transform;
        }
    }
}
