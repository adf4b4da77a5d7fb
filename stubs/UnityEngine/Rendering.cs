// Stand-in for the Unity engine: renderers, meshes, materials and shaders as plain data holders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>
        /// Any non-null name yields a Shader, created and cached on first request; Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Found.TryGetValue(name, out Shader shader) || shader == null)
                Found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        static readonly HashSet<string> KnownProperties = new HashSet<string>
            { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Metallic", "_Glossiness", "_BumpMap", "_Cutoff" };

        Dictionary<int, object> _props = new Dictionary<int, object>();
        HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            SetColor("_Color", Color.white);
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            _props = new Dictionary<int, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// True for the fixed names in KnownProperties or any id already set on this material,
        /// whatever the shader; Unity answers from the shader's own property list.
        /// </summary>
        public bool HasProperty(string name) => KnownProperties.Contains(name) || HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => _props.ContainsKey(id);

        public void SetColor(string name, Color value) => _props[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => _props[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => _props.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => _props[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => _props.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public bool isEmpty => Values.Count == 0;
        public void Clear() => Values.Clear();
        public void SetColor(string name, Color value) => Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => Values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => Values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => Values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Values.TryGetValue(id, out object v) && v is float f ? f : 0f;
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        int[] _triangles = new int[0];

        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); }
        }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])(value ?? new Color[0]).Clone(); }
        /// <summary>
        /// Stores the indices as given, with no range check against the vertices; Unity rejects a
        /// triangle array whose indices reach past the vertex count and logs an error.
        /// </summary>
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])(value ?? new int[0]).Clone(); }

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0];
            _colors = new Color[0]; _triangles = new int[0]; bounds = default;
        }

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

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        bool _instanced;
        Dictionary<int, object> _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Reflects only the enabled flags and hierarchy activity; in Unity isVisible is true when
        /// some camera sees the renderer, so cameras and culling play no part here.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = (Material[])(value ?? new Material[0]).Clone(); _instanced = false; }
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => sharedMaterials = ReplaceFirst(value);
        }

        // The first read hands out per-renderer copies of the shared materials, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    var copies = new Material[_materials.Length];
                    for (int i = 0; i < copies.Length; i++)
                        if (_materials[i] != null)
                            copies[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                    _materials = copies;
                    _instanced = true;
                }
                return (Material[])_materials.Clone();
            }
            set { sharedMaterials = value; _instanced = true; }
        }

        public Material material
        {
            get { Material[] m = materials; return m.Length > 0 ? m[0] : null; }
            set { _materials = ReplaceFirst(value); _instanced = true; }
        }

        Material[] ReplaceFirst(Material value)
        {
            Material[] m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
            m[0] = value;
            return m;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block)
            => _block = block == null || block.isEmpty ? null : new Dictionary<int, object>(block.Values);

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.Clear();
            if (_block != null) foreach (var kv in _block) block.Values[kv.Key] = kv.Value;
        }

        // World bounds: the local bounds of the mesh carried through the transform, or a small box
        // at the transform when there is no mesh.
        public Bounds bounds
        {
            get
            {
                Transform frame = transform;
                if (!TryLocalBounds(ref frame, out Bounds local)) return new Bounds(transform.position, Vector3.one * 0.1f);
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(frame.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(frame.TransformPoint(c + new Vector3(
                        (i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }

        protected virtual bool TryLocalBounds(ref Transform frame, out Bounds local)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            return filter != null && filter.sharedMesh != null;
        }
    }

    public class MeshRenderer : Renderer
    {
        static readonly Dictionary<PrimitiveType, Mesh> PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material _defaultMaterial;

        // CreatePrimitive gives each primitive a shared mesh with the primitive's bounds and the
        // default material.
        static MeshRenderer() => GameObject.PrimitiveCreated += (go, type) =>
        {
            if (!PrimitiveMeshes.TryGetValue(type, out Mesh mesh) || mesh == null)
            {
                Vector3 size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f)
                    : type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f)
                    : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
                // The mesh carries only bounds, with no vertices, normals or triangles, while
                // Unity's primitive meshes hold full geometry.
                PrimitiveMeshes[type] = mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            }
            if (_defaultMaterial == null) _defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            MeshFilter filter = go.GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = mesh;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null) renderer.sharedMaterial = _defaultMaterial;
        };
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Bounds _localBounds;
        bool _hasLocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }

        public Bounds localBounds
        {
            get => _hasLocalBounds || sharedMesh == null ? _localBounds : sharedMesh.bounds;
            set { _localBounds = value; _hasLocalBounds = true; }
        }

        protected override bool TryLocalBounds(ref Transform frame, out Bounds local)
        {
            if (rootBone != null) frame = rootBone;
            local = localBounds;
            return _hasLocalBounds || sharedMesh != null;
        }
    }
}
