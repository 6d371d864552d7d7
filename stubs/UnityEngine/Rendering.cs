// Stand-in for the Unity engine: renderers, materials, shaders, textures, meshes, lights, cameras and animators as plain holders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<string, Shader> Known = new();
        public static Shader Find(string name)
        {
            // An unknown name gets a new, cached Shader here, so Find never returns null, whereas
            // Unity returns null when no shader of that name exists.
            if (!Known.TryGetValue(name, out Shader s)) Known[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        /// <summary>
        /// An id that PropertyToID never handed out makes First throw here, so the int overloads
        /// that go through this fail for it; Unity accepts any id.
        /// </summary>
        internal static string IdToName(int id) => Ids.First(p => p.Value == id).Key;
    }

    // Holds what is set on it; property names and ids (Shader.PropertyToID) address the same values.
    public partial class Material : Object
    {
        private Dictionary<string, object> _values = new();
        private HashSet<string> _keywords = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => Get("_MainTex_ST_offset", Vector2.zero); set => _values["_MainTex_ST_offset"] = value; }
        public Vector2 mainTextureScale { get => Get("_MainTex_ST_scale", Vector2.one); set => _values["_MainTex_ST_scale"] = value; }

        private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out object v) && v is T t ? t : fallback;
        // Every property a shader might have is reported as present, so the plug-in's set-up paths all run.
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.IdToName(id), value);
        /// <summary>
        /// Unset colours read back as white here and unset floats as 0, not the shader's own
        /// defaults that Unity returns.
        /// </summary>
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.IdToName(id), value);
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => _values[name] = (float)value;
        public void SetInt(int id, int value) => SetInt(Shader.IdToName(id), value);
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetVector(int id, Vector4 value) => SetVector(Shader.IdToName(id), value);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.IdToName(id), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => _values[name + "_ST_scale"] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int id, Color value) => values[Shader.IdToName(id)] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int id, float value) => values[Shader.IdToName(id)] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int id, Vector4 value) => values[Shader.IdToName(id)] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int id, Texture value) => values[Shader.IdToName(id)] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
    }

    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        // As in Unity, reading material(s) gives this renderer its own copies.
        public Material material
        {
            get
            {
                if (_materials.Length == 0 || _materials[0] == null) return null;
                return materials[0];
            }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Once set, this flag is never cleared, so after a later sharedMaterial assignment,
        /// material hands back the shared material itself rather than making a fresh instance as
        /// Unity does.
        /// </summary>
        [NoClone] private bool _instanced;
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                }
                return (Material[])_materials.Clone();
            }
            set { _materials = (Material[])value.Clone(); _instanced = true; }
        }
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            _block = new MaterialPropertyBlock();
            if (block != null) foreach (var pair in block.values) _block.values[pair.Key] = pair.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.values.Clear();
            if (_block != null) foreach (var pair in _block.values) block.values[pair.Key] = pair.Value;
        }
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh ?? (this as SkinnedMeshRenderer)?.sharedMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1))));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public partial class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here; Unity reports false for a mesh imported without read/write access.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Empty here, so normals are never computed, whereas Unity derives them from the vertices
        /// and triangles.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// Falls back to the first enabled camera with any tag; Unity returns only a camera tagged
        /// MainCamera, and null when there is none.
        /// </summary>
        public static Camera main =>
            Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).OrderBy(c => c.tag == "MainCamera" ? 0 : 1).FirstOrDefault();

        // Plain perspective projection: x, y in pixels from the bottom left, z the depth along the view.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = transform.InverseTransformDirection(p - transform.position);
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            return new Vector3(Screen.width * 0.5f + v.x / z * f, Screen.height * 0.5f + v.y / z * f, v.z);
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54
    }

    // A humanoid rig is any hierarchy with children named after HumanBodyBones values (e.g. "RightHand").
    public partial class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _parameters = new();
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null || GetBoneTransform(HumanBodyBones.RightHand) != null;
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            string n = bone.ToString();
            return gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
        }
        /// <summary>
        /// A trigger stays set here until it is changed by hand, since nothing consumes it, whereas
        /// Unity resets a trigger once a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => _parameters[name] = true;
        public void SetBool(string name, bool value) => _parameters[name] = value;
        public bool GetBool(string name) => _parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => _parameters[name] = value;
        public float GetFloat(string name) => _parameters.TryGetValue(name, out object v) && v is float f ? f : 0f;
    }

}
