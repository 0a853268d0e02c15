// Stand-in for UnityEngine's rendering types: Shader, Material, Mesh (with its GPU buffers and
// AsyncGPUReadback), renderers, Light, Camera, Texture2D and RenderSettings. Nothing is drawn:
// they store what is set and give it back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private readonly HashSet<string> _properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            _properties = new HashSet<string>(properties);
        }

        /// <summary>
        /// Always true in this stub; Unity's Shader.isSupported is false when the shader cannot run
        /// on the current GPU.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }

        internal bool Declares(int id) => _properties.Any(p => PropertyToID(p) == id);

    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(int id) => shader != null && shader.Declares(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) => _values[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => _values.TryGetValue(id, out object v) && v is Color c ? c : Color.black;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int id, float f) => _values[id] = f;
        public void SetFloat(string name, float f) => SetFloat(Shader.PropertyToID(name), f);
        public float GetFloat(int id) => _values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetVector(int id, Vector4 v) => _values[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public void SetTexture(int id, Texture t) => _values[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are ignored here; Unity builds the texture in the
            // format given, with mipmaps when mipChain is true.
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture { get; } = Filled(new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture { get; } = Filled(new Color32(0, 0, 0, 255));

        private static Texture2D Filled(Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Array.Fill(t._pixels, c);
            return t;
        }

        public void SetPixels32(Color32[] pixels) => _pixels = (Color32[])pixels.Clone();
        /// <summary>
        /// Does nothing in this stub; Unity's Apply uploads the pixels to the GPU, and with
        /// makeNoLongerReadable true it frees the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private int[] _triangles = Array.Empty<int>();

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value.Clone(); }
        public int vertexCount => _vertices.Length;
        public int subMeshCount => _triangles.Length > 0 ? 1 : 0;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Does nothing here; in Unity, markNoLongerReadable true frees the CPU copy, so the mesh's
        /// vertices can no longer be read afterwards.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        /// <summary>
        /// Always Triangles in this stub, whatever the submesh; Unity returns that submesh's own
        /// topology.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        /// <summary>
        /// The index is ignored here and the whole triangle array is returned; Unity returns the
        /// range of the submesh asked for.
        /// </summary>
        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor { indexStart = 0, indexCount = _triangles.Length, baseVertex = 0 };

        // One interleaved stream: position then normal, both Float32.
        public bool HasVertexAttribute(VertexAttribute attribute) =>
            attribute == VertexAttribute.Position ? _vertices.Length > 0 : attribute == VertexAttribute.Normal && _normals.Length == _vertices.Length && _normals.Length > 0;
        public int GetVertexAttributeStream(VertexAttribute attribute) => HasVertexAttribute(attribute) ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attribute) => attribute == VertexAttribute.Position ? 0 : attribute == VertexAttribute.Normal ? 12 : -1;
        /// <summary>
        /// Always Float32 here, even for attributes the mesh lacks; Unity reports the attribute's
        /// actual format.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
        public int GetVertexBufferStride(int stream) => stream == 0 ? 24 : 0;

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            if (stream != 0) return null;
            var bytes = new byte[_vertices.Length * 24];
            for (int i = 0; i < _vertices.Length; i++)
            {
                Vector3 p = _vertices[i], n = _normals.Length > i ? _normals[i] : Vector3.zero;
                float[] f = { p.x, p.y, p.z, n.x, n.y, n.z };
                Buffer.BlockCopy(f, 0, bytes, i * 24, 24);
            }
            return new GraphicsBuffer(bytes);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            bool wide = indexFormat == IndexFormat.UInt32;
            var bytes = new byte[_triangles.Length * (wide ? 4 : 2)];
            for (int i = 0; i < _triangles.Length; i++)
            {
                if (wide) BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), _triangles[i]);
                else BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (ushort)_triangles[i]);
            }
            return new GraphicsBuffer(bytes);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = value == null ? Array.Empty<Material>() : new[] { value };
        }

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        /// <summary>World bounds: the mesh's bounds through the object's transform.</summary>
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = LocalMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Physics.WorldBox(transform, local);
            }
        }

        internal virtual Mesh LocalMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        internal override Mesh LocalMesh => sharedMesh;
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.25f, 1f);
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }

    public struct SubMeshDescriptor
    {
        public int indexStart;
        public int indexCount;
        public int baseVertex;
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] data;
        internal GraphicsBuffer(byte[] data) { this.data = data; }
        public bool IsValid() => data != null;
        public void Dispose() { data = null; }
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] _data;
        internal AsyncGPUReadbackRequest(byte[] data) { _data = data; }
        public bool hasError => _data == null;
        /// <summary>
        /// Always true here, and the data is readable at once; a real Unity request is not done
        /// until a later frame.
        /// </summary>
        public bool done => true;
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct =>
            new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(_data).ToArray());
    }

    public static class AsyncGPUReadback
    {
        /// <summary>The buffer's bytes come back a frame later, on the main loop.</summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer, Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] copy = buffer.data == null ? null : (byte[])buffer.data.Clone();
            var request = new AsyncGPUReadbackRequest(copy);
            PlayerLoop.NextFrame(() => callback(request));
            return request;
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;
        public NativeArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] => _items[i];
        public T[] ToArray() => (T[])_items.Clone();
    }
}
