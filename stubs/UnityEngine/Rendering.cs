// A plain stand-in for the Unity engine's rendering: meshes, renderers, materials, textures,
// lights and cameras keep what is set and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum PrimitiveType { Capsule, Cylinder, Cube }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum HumanBodyBones { Hips, Spine, Chest, UpperChest, LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand, LeftMiddleProximal, RightMiddleProximal }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[][] _triangles = new int[1][] { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices => _vertices;
        public Vector3[] normals => _normals;
        public Vector2[] uv => _uv;
        public int subMeshCount
        {
            get => _triangles.Length;
            set => Array.Resize(ref _triangles, value);
        }

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
        /// <summary>
        /// The channel argument is ignored here, so every call replaces the one uv array, while
        /// Unity keeps a separate set for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => _uv = uvs.ToArray();
        /// <summary>
        /// Indices are stored without a check in this stub, while Unity rejects a triangle list
        /// that refers to vertices past the end of the vertex array.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => _triangles[submesh] = triangles.ToArray();
        public int[] GetTriangles(int submesh) => _triangles[submesh] ?? new int[0];

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.FirstOrDefault(), Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal static Mesh Box(Vector3 size)
        {
            var m = new Mesh { name = "Box" };
            var h = size * 0.5f;
            m.SetVertices(Enumerable.Range(0, 8).Select(i => Vector3.Scale(h, new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2 - Vector3.one)).ToList());
            m.RecalculateBounds();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
        /// <summary>
        /// This stub hands back the shared material itself, while Unity first gives the renderer
        /// its own copy, so here a change reaches every renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh ? mesh.bounds.TransformedBy(transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int i, Vector3 p) => _positions[i] = p;
    }

    public class Shader : Object
    {
        // The shaders this stand-in's build includes.
        internal static readonly Dictionary<string, Shader> Builtin = new[]
        {
            "Standard", "Legacy Shaders/Diffuse", "Sprites/Default", "Legacy Shaders/Particles/Additive",
            "Legacy Shaders/Particles/Alpha Blended",
        }.ToDictionary(n => n, n => new Shader { name = n });

        public bool isSupported { get; internal set; } = true;
        public static Shader Find(string name) => name != null && Builtin.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public void SetFloat(string name, float v) => _floats[name] = v;
        public void SetInt(string name, int v) => _floats[name] = v;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void EnableKeyword(string k) => _keywords.Add(k);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        internal Color32[] _pixels = new Color32[0];
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// Format and mipChain are ignored here: pixels are always kept as Color32 and no mip
        /// levels exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Reinitialize(width, height);

        internal void Reinitialize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color32[w * h];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white) return _white;
                _white = new Texture2D(4, 4);
                _white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return _white;
            }
        }

        /// <summary>
        /// Any array length is taken as it is here, so width times height may no longer match;
        /// Unity refuses an array of the wrong size.
        /// </summary>
        public void SetPixels32(Color32[] px) => _pixels = px.ToArray();
        public Color32[] GetPixels32() => _pixels.ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture nothing is read here, while Unity then reads from the
            // screen; pixels outside either texture are also skipped quietly here.
            if (!rt) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height) _pixels[dy * width + dx] = rt._pixels[sy * rt.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth and format are ignored, and a new texture is made on each call, where Unity reuses
        /// released ones from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height, _pixels = new Color32[width * height] };

        /// <summary>
        /// The texture is destroyed here rather than returned to a pool as in Unity.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture rt) => DestroyImmediate(rt);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect and pivot are ignored here, so the sprite covers no particular part of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; the stand-in decodes no pixels.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG data is accepted here, while Unity's LoadImage also reads JPG;
            // markNonReadable is ignored.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            int Be(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.Reinitialize(Be(16), Be(20));
            return true;
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The stand-in has no renderer: the target is left as it was.</summary>
        public void Render() { }
    }

    /// <summary>
    /// Plays one still clip: each frame, between Update and LateUpdate, the bones under it are set
    /// back to the pose they had when it first played. Its skeletons are not humanoid: bones are
    /// found by their names.
    /// </summary>
    public class Animator : Behaviour
    {
        private List<(Transform Bone, Vector3 Pos, Quaternion Rot)> _pose;
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones bone) => null;

        internal void Evaluate()
        {
            _pose ??= GetComponentsInChildren<Transform>(true).Where(t => t != transform)
                .Select(t => (t, t.localPosition, t.localRotation)).ToList();
            foreach (var (bone, pos, rot) in _pose)
                if (bone)
                {
                    bone.localPosition = pos;
                    bone.localRotation = rot;
                }
        }
    }
}
