// Stand-in for Unity's UnityEngine rendering types (Renderer, Mesh, Material, Shader, Texture, Sprite, Camera, Light, ...): plain, keeps values, draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_enabled = true;
        private Material[] m_materials = new Material[0];
        private bool m_instanced;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        /// <summary>
        /// A plain Renderer here gives a zero-size box at the transform's position, whereas Unity
        /// gives the world-space bounding box of what it draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                else m_materials = (Material[])m_materials.Clone();
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    m_instanced = true;
                    m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                }
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private MaterialPropertyBlock m_block;
        public void SetPropertyBlock(MaterialPropertyBlock block) => m_block = block == null ? null : new MaterialPropertyBlock(block);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_block != null) dest.CopyFrom(m_block);
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m == null ? base.bounds : Mesh.WorldBounds(m.bounds, transform);
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds bounds => Mesh.WorldBounds(localBounds, rootBone != null ? rootBone : transform);
    }

    public class MeshFilter : Component
    {
        private Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        /// <summary>
        /// Unity's mesh getter copies the shared mesh into an instance on first access. This stub
        /// returns and sets the same shared mesh, so edits through mesh also change every user of
        /// sharedMesh.
        /// </summary>
        public Mesh mesh
        {
            get => m_mesh;
            set => m_mesh = value;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool loop { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        /// <summary>
        /// This stub has no positionCount and the position array stays empty. Any index therefore
        /// throws IndexOutOfRangeException, whereas in Unity the line is sized through
        /// positionCount first.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public Color startColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;
        /// <summary>
        /// Empty body. Unity's Clear removes all points of the trail.
        /// </summary>
        public void Clear() { }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_all = new List<Camera>();

        /// <summary>
        /// Unity returns only the first enabled camera tagged MainCamera, or null. This stub falls
        /// back to any active and enabled camera when none carries that tag.
        /// </summary>
        public static Camera main => s_all.FirstOrDefault(c => c != null && c.isActiveAndEnabled && c.tag == "MainCamera")
            ?? s_all.FirstOrDefault(c => c != null && c.isActiveAndEnabled);

        private void Awake() => s_all.Add(this);
        private void OnDestroy() => s_all.Remove(this);

        public float fieldOfView { get; set; } = 60f;

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = transform.InverseTransformPoint(p);
            float ty = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f), tx = ty * Screen.width / Screen.height;
            if (Math.Abs(v.z) < 1E-6f) return new Vector3(0f, 0f, v.z);
            return new Vector3((v.x / (v.z * tx) + 1f) * 0.5f * Screen.width, (v.y / (v.z * ty) + 1f) * 0.5f * Screen.height, v.z);
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
        /// <summary>
        /// Empty body, unlike Unity, which recomputes the group's bounds from its renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private BoneWeight[] m_boneWeights = new BoneWeight[0];
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        private List<int[]> m_submeshes = new List<int[]> { new int[0] };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Fixed at true here. In Unity this depends on the mesh's import and upload settings.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = (Matrix4x4[])value.Clone(); }
        public int[] triangles
        {
            get => m_submeshes.SelectMany(s => s).ToArray();
            set => m_submeshes = new List<int[]> { (int[])value.Clone() };
        }

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
                if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        /// <summary>
        /// Only channel 0 is stored. UVs for any other channel are dropped, whereas Unity keeps
        /// each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v)
        {
            if (channel == 0) uv = v.ToArray();
        }
        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh >= m_submeshes.Count) subMeshCount = submesh + 1;
            m_submeshes[submesh] = (int[])tris.Clone();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uv = new Vector2[0];
            m_colors = new Color[0];
            m_boneWeights = new BoneWeight[0];
            m_submeshes = new List<int[]> { new int[0] };
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(m_vertices[tris[i + 1]] - m_vertices[tris[i]], m_vertices[tris[i + 2]] - m_vertices[tris[i]]);
                    n[tris[i]] += f;
                    n[tris[i + 1]] += f;
                    n[tris[i + 2]] += f;
                }
            }
            m_normals = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>
        /// Empty body, so no tangents are ever computed, unlike Unity.
        /// </summary>
        public void RecalculateTangents() { }
        public void MarkDynamic() { }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subs = new List<int[]>();
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                int start = verts.Count;
                Matrix4x4 m = useMatrices ? ci.transform : Matrix4x4.identity;
                verts.AddRange(ci.mesh.m_vertices.Select(v => m.MultiplyPoint3x4(v)));
                norms.AddRange(ci.mesh.m_normals.Length == ci.mesh.m_vertices.Length
                    ? ci.mesh.m_normals.Select(n => m.MultiplyVector(n).normalized) : new Vector3[ci.mesh.m_vertices.Length]);
                uvs.AddRange(ci.mesh.m_uv.Length == ci.mesh.m_vertices.Length ? ci.mesh.m_uv : new Vector2[ci.mesh.m_vertices.Length]);
                int sm = Mathf.Clamp(ci.subMeshIndex, 0, ci.mesh.subMeshCount - 1);
                subs.Add(ci.mesh.m_submeshes[sm].Select(i => i + start).ToArray());
            }
            Clear();
            m_vertices = verts.ToArray();
            m_normals = norms.ToArray();
            m_uv = uvs.ToArray();
            m_submeshes = mergeSubMeshes || subs.Count == 0 ? new List<int[]> { subs.SelectMany(x => x).ToArray() } : subs;
            RecalculateBounds();
        }

        internal void CopyFrom(Mesh o)
        {
            if (o == null) return;
            m_vertices = o.vertices;
            m_normals = o.normals;
            m_uv = o.uv;
            m_colors = o.colors;
            m_boneWeights = o.boneWeights;
            m_bindposes = o.bindposes;
            m_submeshes = o.m_submeshes.Select(s => (int[])s.Clone()).ToList();
            bounds = o.bounds;
        }

        internal static Bounds WorldBounds(Bounds local, Transform t)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            }
            return b;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> s_globals = new Dictionary<string, float>();

        private Shader() { }

        /// <summary>
        /// Unity returns null for a shader name it cannot find. This stub creates and caches a new
        /// Shader for any name, so Find never yields null here.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader s))
            {
                s = new Shader { name = name };
                s_shaders[name] = s;
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
            }
            return id;
        }

        internal static string NameOf(int id) => s_ids.First(p => p.Value == id).Key;

        public int renderQueue { get; set; } = 2000;
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_props = new Dictionary<string, object>();
        private HashSet<string> m_keywords = new HashSet<string>();
        private int m_renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_props = new Dictionary<string, object>(source.m_props);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : shader != null ? shader.renderQueue : 2000; set => m_renderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public void SetColor(string name, Color v) => m_props[name] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string name, float v) => m_props[name] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string name) => m_props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string name, int v) => SetFloat(name, v);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture v) => m_props[name] = v;
        public void SetTexture(int id, Texture v) => SetTexture(Shader.NameOf(id), v);
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out object v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void SetTextureScale(string name, Vector2 v) => m_props[name + "_ST.scale"] = v;
        public void SetTextureOffset(string name, Vector2 v) => m_props[name + "_ST.offset"] = v;
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);

        internal Material CloneMaterial() => new Material(this);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();

        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock o) => CopyFrom(o);
        internal void CopyFrom(MaterialPropertyBlock o)
        {
            foreach (var p in o.m_props) m_props[p.Key] = p.Value;
        }

        public void Clear() => m_props.Clear();
        public void SetColor(string name, Color v) => m_props[name] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public void SetFloat(string name, float v) => m_props[name] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string name) => m_props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture v) => m_props[name] = v;
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white, s_black;
        private Color32[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored. Every texture stores plain Color32 pixels with
        /// no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public bool isReadable => true;

        public static Texture2D whiteTexture => s_white ?? (s_white = Solid("UnityWhite", Color.white));

        private static Texture2D Solid(string n, Color c)
        {
            var t = new Texture2D(4, 4) { name = n };
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            return t;
        }

        internal void Resize(int w, int h)
        {
            m_width = w;
            m_height = h;
            m_pixels = new Color32[Math.Max(0, w * h)];
        }

        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
        /// <summary>
        /// Unity interpolates between the four nearest texels and wraps by wrapMode. This stub
        /// reads the single nearest texel and clamps to the edge. For example, u = 0.6 on a 4-wide
        /// texture reads column 2.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * m_width), (int)(v * m_height));
        public void SetPixel(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = c;
        }
        public Color[] GetPixels() => m_pixels.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i];
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
            }
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height) SetPixel(destX + i, destY + j, rt.m_pixels[sy * rt.width + sx]);
                }
            }
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        /// <summary>
        /// Empty in this stub, because pixels set above are stored directly. In Unity, Apply
        /// uploads the pending changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class RenderTexture : Texture
    {
        internal Color32[] m_pixels;

        public RenderTexture(int width, int height, int depth)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color32[Math.Max(0, width * height)];
        }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always returns true and allocates nothing, since the pixel array already exists from the
        /// constructor.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Unlike Unity, which reuses textures from a pool, every call here allocates a new
        /// RenderTexture. ReleaseTemporary below does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0) => new RenderTexture(width, height, depth);
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth);
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default);
        /// <summary>
        /// extrude, meshType and border are ignored here, whereas Unity uses them to build the
        /// sprite's mesh and nine-slice border.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture != null ? texture.name : ""
            };
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Only a Texture2D source is copied, by nearest-pixel scaling. Unity also blits from a
            // RenderTexture and other textures, and a null dest there means the screen.
            if (!(source is Texture2D t) || dest == null) return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.m_pixels[y * dest.width + x] = t.GetPixel(x * t.width / Math.Max(1, dest.width), y * t.height / Math.Max(1, dest.height));
                }
            }
        }

        /// <summary>
        /// The material is ignored, so no shader runs, unlike Unity, where the blit draws through
        /// the material.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }
}
