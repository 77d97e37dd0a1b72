// Stand-in for UnityEngine rendering (materials, meshes, renderers, lights, particles, HDRP lights): keeps what is set, draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount;
        public Bounds bounds;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional, Rectangle, Tube, Disc }

    [RequireComponent(typeof(Light))]
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; set; }
        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;
        public HDLightTypeAndShape typeAndShape { get; internal set; }
        /// <summary>
        /// The value is copied to Light.intensity as given, with no unit conversion, unlike HDRP,
        /// which converts between light units.
        /// </summary>
        public void SetIntensity(float intensity, LightUnit unit) { this.intensity = intensity; lightUnit = unit; var l = GetComponent<Light>(); if (l != null) l.intensity = intensity; }
        public void SetIntensity(float intensity) => SetIntensity(intensity, lightUnit);
        public void SetSpotAngle(float angle, float innerSpotPercent = 0f)
        {
            var l = GetComponent<Light>();
            l.spotAngle = angle;
            l.innerSpotAngle = angle * Mathf.Clamp01(innerSpotPercent / 100f);
        }
        public void SetColor(Color color, float colorTemperature = -1f) { GetComponent<Light>().color = color; if (colorTemperature >= 0f) GetComponent<Light>().colorTemperature = colorTemperature; }
    }

    public static class GameObjectExtension
    {
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            var l = gameObject.GetComponent<Light>() ?? gameObject.AddComponent<Light>();
            l.type = lightTypeAndShape == HDLightTypeAndShape.Point ? LightType.Point
                : lightTypeAndShape == HDLightTypeAndShape.Directional ? LightType.Directional
                : lightTypeAndShape <= HDLightTypeAndShape.ConeSpot ? LightType.Spot : LightType.Area;
            var hd = gameObject.AddComponent<HDAdditionalLightData>();
            hd.typeAndShape = lightTypeAndShape;
            return hd;
        }
    }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, string[]> s_known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_EmissiveColor", "_EmissiveColorMap", "_Metallic", "_Smoothness", "_NormalMap" },
            ["HDRP/Unlit"] = new[] { "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_EmissiveColorMap" },
        };
        static readonly Dictionary<string, Shader> s_cache = new Dictionary<string, Shader>();
        internal string[] m_props = new string[0];
        /// <summary>
        /// Only "HDRP/Lit" and "HDRP/Unlit" resolve here, and any other name gives null, unlike
        /// Unity, which finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null || !s_known.ContainsKey(name)) return null;
            if (!s_cache.TryGetValue(name, out var s)) s_cache[name] = s = new Shader { name = name, m_props = s_known[name] };
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        Dictionary<string, float> m_floats = new Dictionary<string, float>();
        Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// This also returns true for any name that was set through SetColor, SetFloat or
        /// SetTexture, even when the shader lacks it, unlike Unity, which only checks the shader's
        /// properties.
        /// </summary>
        public bool HasProperty(string name) => m_colors.ContainsKey(name) || m_floats.ContainsKey(name) || m_textures.ContainsKey(name) || (shader != null && shader.m_props.Contains(name));
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var t) ? t : null;
        internal override Object CloneSelf() => new Material(this);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, and wrapMode is ignored, unlike Unity,
        /// which clamps or repeats according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Both Apply overloads do nothing here, unlike Unity, which uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        internal override Object CloneSelf() { var t = (Texture2D)base.CloneSelf(); t.m_pixels = (Color[])m_pixels.Clone(); return t; }
    }

    public sealed class Sprite : Object { }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        List<int[]> m_sub = new List<int[]> { new int[0] };
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true here, unlike Unity, where a mesh can be made non-readable.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public int[] triangles { get => m_sub.SelectMany(s => s).ToArray(); set { m_sub = new List<int[]> { (int[])value.Clone() }; } }
        public int subMeshCount
        {
            get => m_sub.Count;
            set { while (m_sub.Count < value) m_sub.Add(new int[0]); if (value < m_sub.Count) m_sub.RemoveRange(value, m_sub.Count - value); }
        }
        public int[] GetTriangles(int submesh) => (int[])m_sub[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= m_sub.Count) throw new IndexOutOfRangeException("submesh");
            m_sub[submesh] = (int[])triangles.Clone();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is stored here, and other channels are ignored, unlike Unity, which keeps
        /// UVs for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += m_sub[i].Length;
            return new SubMeshDescriptor { indexStart = start, indexCount = m_sub[index].Length, bounds = BoundsOf(m_sub[index].Select(i => m_vertices[i])) };
        }
        static Bounds BoundsOf(IEnumerable<Vector3> pts)
        {
            bool any = false; var b = new Bounds();
            foreach (var p in pts) { if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p); }
            return b;
        }
        public void RecalculateBounds() => bounds = BoundsOf(m_vertices);
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var t in m_sub)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            m_normals = n.Select(v => v.normalized).ToArray();
        }
        internal override Object CloneSelf()
        {
            var m = (Mesh)base.CloneSelf();
            m.m_vertices = (Vector3[])m_vertices.Clone(); m.m_normals = (Vector3[])m_normals.Clone(); m.m_uv = (Vector2[])m_uv.Clone();
            m.m_sub = m_sub.Select(s => (int[])s.Clone()).ToList();
            return m;
        }
        internal static Mesh Box(Vector3 size)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = Vector3.Scale(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f), size);
            var m = new Mesh { vertices = v };
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get { if (sharedMesh != null && !m_own) { sharedMesh = Instantiate(sharedMesh); m_own = true; } return sharedMesh; }
            set { sharedMesh = value; m_own = true; }
        }
        bool m_own;
    }

    public class Renderer : Component
    {
        Material[] m_shared = new Material[0];
        bool[] m_instanced = new bool[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials
        {
            get => (Material[])m_shared.Clone();
            set { m_shared = (Material[])(value ?? new Material[0]).Clone(); m_instanced = new bool[m_shared.Length]; }
        }
        public Material sharedMaterial
        {
            get => m_shared.Length > 0 ? m_shared[0] : null;
            set { if (m_shared.Length == 0) sharedMaterials = new[] { value }; else { m_shared[0] = value; m_instanced[0] = false; } }
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_shared.Length; i++)
                    if (!m_instanced[i] && m_shared[i] != null) { m_shared[i] = new Material(m_shared[i]) { name = m_shared[i].name + " (Instance)" }; m_instanced[i] = true; }
                return (Material[])m_shared.Clone();
            }
            set { sharedMaterials = value; for (int i = 0; i < m_instanced.Length; i++) m_instanced[i] = true; }
        }
        public Material material
        {
            get => materials.FirstOrDefault();
            set { sharedMaterial = value; if (m_instanced.Length > 0) m_instanced[0] = true; }
        }
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public virtual Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return WorldBox(transform, mesh.bounds);
            }
        }
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Bounds b = default;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1)));
                if (i == 0) b = new Bounds(p, Vector3.zero); else b.Encapsulate(p);
            }
            return b;
        }
        internal override Object CloneSelf()
        {
            var r = (Renderer)base.CloneSelf();
            r.m_shared = (Material[])m_shared.Clone(); r.m_instanced = (bool[])m_instanced.Clone();
            return r;
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i]; }
        public override Bounds bounds
        {
            get
            {
                if (m_positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var pts = m_positions.Select(p => useWorldSpace ? p : transform.TransformPoint(p)).ToArray();
                var b = new Bounds(pts[0], Vector3.zero);
                foreach (var p in pts) b.Encapsulate(p);
                return b;
            }
        }
        internal override Object CloneSelf() { var l = (LineRenderer)base.CloneSelf(); l.m_positions = (Vector3[])m_positions.Clone(); return l; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public LightShadows shadows { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public MinMaxGradient startColor { get => p.m_startColor; set => p.m_startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.m_space; set => p.m_space = value; }
            public ParticleSystemScalingMode scalingMode { get => p.m_scaling; set => p.m_scaling = value; }
            public float startLifetimeMultiplier { get => p.m_lifetime; set => p.m_lifetime = value; }
            public float startSizeMultiplier { get => p.m_size; set => p.m_size = value; }
            public bool playOnAwake { get => p.m_playOnAwake; set => p.m_playOnAwake = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.m_emission; set => p.m_emission = value; }
            public float rateOverTimeMultiplier { get => p.m_rateTime; set => p.m_rateTime = value; }
            public float rateOverDistanceMultiplier { get => p.m_rateDist; set => p.m_rateDist = value; }
        }
        MinMaxGradient m_startColor = Color.white;
        ParticleSystemSimulationSpace m_space;
        ParticleSystemScalingMode m_scaling = ParticleSystemScalingMode.Local;
        float m_lifetime = 5f, m_size = 1f, m_rateTime = 10f, m_rateDist;
        bool m_playOnAwake = true, m_emission = true;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;
        public bool isEmitting => isPlaying && m_emission;
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) s.isPlaying = true; }
        public void Stop() => Stop(true);
        /// <summary>
        /// The stop behavior is ignored here, and only isPlaying changes.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var s in Systems(withChildren)) s.isPlaying = false; }
        /// <summary>
        /// Clear and Emit do nothing here, because no particles are simulated, unlike Unity, which
        /// removes or spawns particles.
        /// </summary>
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
    }

    /// <summary>
    /// No controller is involved here, so any parameter name is accepted and stored, and a trigger
    /// stays true until ResetTrigger, unlike Unity, where transitions consume triggers.
    /// </summary>
    public class Animator : Behaviour
    {
        Dictionary<string, object> m_params = new Dictionary<string, object>();
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_params[name] = value;
        public int GetInteger(string name) => m_params.TryGetValue(name, out var v) && v is int i ? i : 0;
        public void SetTrigger(string name) => m_params[name] = true;
        public void ResetTrigger(string name) => m_params.Remove(name);
        internal override Object CloneSelf() { var a = (Animator)base.CloneSelf(); a.m_params = new Dictionary<string, object>(m_params); return a; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    internal static class RenderHooks
    {
        internal static void AddRenderParts(GameObject go, PrimitiveType type)
        {
            // Every primitive gets an eight-corner box mesh of this size, unlike Unity, which
            // gives spheres, capsules and cylinders their own meshes.
            var size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            var mesh = Mesh.Box(size);
            mesh.name = type.ToString();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
        }
    }
}
