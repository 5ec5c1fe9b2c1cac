// Stand-in for Unity's rendering types (no engine here): cameras project, meshes/materials/textures hold data, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and Screen.height are read-only and report the real display. Here
        /// they are settable values that start at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        public static Camera main => Object.Live<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        /// <summary>
        /// This does nothing, unlike Unity, where Render draws the camera's view into its target
        /// texture or onto the screen.
        /// </summary>
        public void Render() { }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = v.z == 0f ? 1E-07f : v.z;
            return new Vector3(0.5f + v.x / (z * t * aspect) * 0.5f, 0.5f + v.y / (z * t) * 0.5f, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((pos.x * 2f - 1f) * t * aspect, (pos.y * 2f - 1f) * t, 1f);
            var dir = transform.rotation * local;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, pos.z));
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Unity decodes PNG and JPG data into pixels. This stub only checks an eight-byte header
        /// signature and the IHDR tag, then reads width and height as big-endian ints from bytes 16
        /// to 23. Any other data returns false, and no pixels are ever stored.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            width = w;
            height = h;
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly Dictionary<string, string[]> _builtIn = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_EmissionColor", "_EmissionMap", "_Metallic", "_Smoothness", "_Cutoff", "_BumpMap" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color", "_RendererColor" },
        };
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        internal HashSet<int> _properties = new HashSet<int>();

        internal Shader() { }

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }

        /// <summary>
        /// Only the two names in _builtIn resolve, and any other name gives null, whereas Unity
        /// finds any shader included in the build. The same instance is returned until it is
        /// destroyed, after which a new one is made.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null || !_builtIn.TryGetValue(name, out var props)) return null;
            if (!Object.Alive(_found.GetValueOrDefault(name)))
            {
                var s = new Shader { name = name };
                foreach (var p in props) s._properties.Add(PropertyToID(p));
                _found[name] = s;
            }
            return _found[name];
        }
    }

    public class Material : Object
    {
        Shader _shader;
        internal Dictionary<int, object> _values = new Dictionary<int, object>();
        internal HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { _shader = shader; name = ""; }
        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }
        internal override Object CloneShallow()
        {
            var m = (Material)base.CloneShallow();
            m._values = new Dictionary<int, object>(_values);
            m._keywords = new HashSet<string>(_keywords);
            return m;
        }

        public Shader shader { get => _shader; set => _shader = value; }
        string MainColor => _shader != null && _shader.name == "Universal Render Pipeline/Lit" ? "_BaseColor" : "_Color";
        string MainTex => _shader != null && _shader.name == "Universal Render Pipeline/Lit" ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }

        public bool HasProperty(string name) => _shader != null && _shader._properties.Contains(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => _values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        public void Clear() => _values.Clear();
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        Vector3[][] _uvs = new Vector3[8][];
        List<int[]> _submeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { }
        internal override Object CloneShallow()
        {
            var m = (Mesh)base.CloneShallow();
            m._submeshes = new List<int[]>(_submeshes);
            m._uvs = (Vector3[][])_uvs.Clone();
            return m;
        }

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv
        {
            get => _uvs[0]?.Select(v => new Vector2(v.x, v.y)).ToArray() ?? Array.Empty<Vector2>();
            set => _uvs[0] = value.Select(v => (Vector3)v).ToArray();
        }
        public int[] triangles
        {
            get => _submeshes.SelectMany(s => s).ToArray();
            set { _submeshes = new List<int[]> { (int[])value.Clone() }; }
        }
        public int subMeshCount
        {
            get => _submeshes.Count;
            set { while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>()); if (value >= 0 && _submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value); }
        }
        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.Select(v => (Vector3)v).ToArray();
        public void SetUVs(int channel, List<Vector3> uvs) => _uvs[channel] = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= _submeshes.Count) throw new ArgumentException("Invalid submesh index.");
            if (triangles.Any(i => i < 0 || i >= _vertices.Length)) throw new ArgumentException("Mesh.SetTriangles: some indices are referencing out of bounds vertices.");
            _submeshes[submesh] = triangles.ToArray();
        }
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]).normalized;
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        bool _ownsMaterial;
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && !_ownsMaterial) { m = new Material(m) { name = m.name + " (Instance)" }; sharedMaterial = m; _ownsMaterial = true; }
                return m;
            }
            set { sharedMaterial = value; _ownsMaterial = true; }
        }
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                var t = transform;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                var lb = mesh.bounds;
                Bounds b = default;
                for (int i = 0; i < 8; i++)
                {
                    var corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var w = t.TransformPoint(corner);
                    if (i == 0) b = new Bounds(w, Vector3.zero); else b.Encapsulate(w);
                }
                return b;
            }
        }
        /// <summary>
        /// The block is discarded here, while Unity keeps it on the renderer so its values override
        /// the material's when drawing.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public static class Graphics
    {
        /// <summary>
        /// This draws nothing, unlike Unity, which queues the mesh for rendering in the current
        /// frame.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
