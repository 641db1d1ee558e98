/*
 * Stand-in for the Unity engine's rendering data: shaders, materials, property blocks, renderers,
 * meshes with raw vertex and index buffers, textures, lights and cameras. Nothing is drawn: there
 * is no renderer, only the data that one would read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        /// <summary>
        /// Every shader name is found; the same name gives the same shader.
        /// </summary>
        public static Shader Find(string name)
        {
            // Unlike Unity's Shader.Find, which returns null for a shader it cannot find, this
            // stub makes a new shader for any unknown name, and it also replaces a cached one that
            // was destroyed.
            if (!Loaded.TryGetValue(name, out var shader) || !shader) Loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        byte[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored: every texture holds four bytes per pixel
        /// and no mip levels, whereas Unity sizes the pixel data and mip chain by them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Reinitialize(width, height); }

        public bool isReadable { get; private set; } = true;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.LoadRawTextureData(Enumerable.Repeat((byte)255, 64).ToArray());
                }
                return white;
            }
        }

        public void Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new byte[width * height * 4]; }

        /// <summary>
        /// Takes RGBA32 pixels, four bytes each.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length != pixels.Length) throw new ArgumentException("Texture data size does not match the texture");
            Buffer.BlockCopy(data, 0, pixels, 0, data.Length);
        }

        /// <summary>
        /// Apply only marks the texture unreadable when asked; Unity also uploads the pixels to the
        /// GPU and, with updateMipmaps, rebuilds the mip levels, which this stub skips.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();

        /// <summary>
        /// A new material starts with no properties at all, so HasProperty is false and GetColor
        /// gives transparent black until a value is set; in Unity the material takes the shader's
        /// declared properties with their defaults, and HasProperty answers by the shader.
        /// </summary>
        public Material(Shader shader) { this.shader = shader; }

        /// <summary>
        /// A copy with the same name, shader, values and keywords.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
            foreach (var pair in source.floats) floats[pair.Key] = pair.Value;
            foreach (var pair in source.textures) textures[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        /// <summary>
        /// A property is there once a value of it has been set.
        /// </summary>
        public bool HasProperty(int id) { return colors.ContainsKey(id) || floats.ContainsKey(id) || textures.ContainsKey(id); }
        public void SetColor(int id, Color value) { colors[id] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public Color GetColor(int id) { return colors.TryGetValue(id, out var value) ? value : new Color(0f, 0f, 0f, 0f); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public void SetFloat(string name, float value) { floats[Shader.PropertyToID(name)] = value; }
        public void SetTexture(string name, Texture value) { textures[Shader.PropertyToID(name)] = value; }
        public Texture GetTexture(string name) { return textures.TryGetValue(Shader.PropertyToID(name), out var value) ? value : null; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public bool isEmpty => colors.Count == 0;
        public bool HasColor(int id) { return colors.ContainsKey(id); }
        public Color GetColor(int id) { return colors.TryGetValue(id, out var value) ? value : new Color(0f, 0f, 0f, 0f); }
        public void SetColor(int id, Color value) { colors[id] = value; }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            colors.Clear();
            if (source != null) foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        readonly MaterialPropertyBlock whole = new MaterialPropertyBlock();
        readonly Dictionary<int, MaterialPropertyBlock> perMaterial = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } set { materials = new[] { value }; } }
        /// <summary>
        /// Reads and writes copies of the array.
        /// </summary>
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(whole); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { whole.CopyFrom(properties); }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.CopyFrom(perMaterial.TryGetValue(materialIndex, out var block) ? block : null);
        }

        /// <summary>
        /// Null, or an empty block, clears that material's block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null || properties.isEmpty) { perMaterial.Remove(materialIndex); return; }
            if (!perMaterial.TryGetValue(materialIndex, out var block)) perMaterial[materialIndex] = block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        public bool HasPropertyBlock() { return !whole.isEmpty || perMaterial.Count > 0; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    /// <summary>
    /// Camera.main here takes the first active, enabled camera with any tag, while Unity looks only
    /// for one tagged MainCamera.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The first active, enabled camera.
        /// </summary>
        public static Camera main => Object.All.OfType<Camera>().FirstOrDefault(camera => camera.isActiveAndEnabled);
    }

    /// <summary>
    /// A GPU buffer's contents, as a copy of the bytes.
    /// </summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] data;
        internal GraphicsBuffer(byte[] data, int count, int stride) { this.data = data; this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        public void GetData(Array target) { Buffer.BlockCopy(data, 0, target, 0, Math.Min(data.Length, Buffer.ByteLength(target))); }
        /// <summary>
        /// Dispose frees nothing in this stub; Unity's releases the GPU buffer.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// A mesh made through the vertex-buffer calls keeps its raw bytes in the layout given; one made
    /// through SetVertices and the like keeps those lists and the engine's float layout.
    /// </summary>
    public sealed class Mesh : Object
    {
        VertexAttributeDescriptor[] attributes = new VertexAttributeDescriptor[0];
        byte[][] streams = new byte[0][];
        int count;
        Vector3[] positions = new Vector3[0];
        int[] indices = new int[0];
        readonly List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => count;
        public int vertexBufferCount => streams.Length;
        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new SubMeshDescriptor(indices.Length, 0));
            }
        }

        static int Size(VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2;
                default: return 1;
            }
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() { return (VertexAttributeDescriptor[])attributes.Clone(); }
        public int GetVertexBufferStride(int stream) { return attributes.Where(a => a.stream == stream).Sum(a => Size(a.format) * a.dimension); }

        /// <summary>
        /// The byte offset within its stream, or -1 when the mesh has no such attribute.
        /// </summary>
        public int GetVertexAttributeOffset(VertexAttribute attribute)
        {
            foreach (var a in attributes)
            {
                if (a.attribute == attribute) return attributes.TakeWhile(b => b.attribute != attribute).Where(b => b.stream == a.stream).Sum(b => Size(b.format) * b.dimension);
            }
            return -1;
        }
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute)
        {
            return attributes.FirstOrDefault(a => a.attribute == attribute).format;
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] layout)
        {
            attributes = (VertexAttributeDescriptor[])layout.Clone();
            count = vertexCount;
            streams = new byte[layout.Length == 0 ? 0 : layout.Max(a => a.stream) + 1][];
            for (int stream = 0; stream < streams.Length; stream++) streams[stream] = new byte[vertexCount * GetVertexBufferStride(stream)];
            positions = new Vector3[0];
        }

        /// <summary>
        /// Starts and count are in elements of the array given.
        /// </summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            bytes.CopyTo(streams[stream].AsSpan(meshBufferStart * Marshal.SizeOf<T>()));
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format) { indexFormat = format; indices = new int[indexCount]; }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            for (int i = 0; i < count; i++) indices[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]);
        }

        public void SetSubMesh(int index, SubMeshDescriptor descriptor, MeshUpdateFlags flags = MeshUpdateFlags.Default) { subMeshes[index] = descriptor; }
        public SubMeshDescriptor GetSubMesh(int index) { return subMeshes[index]; }
        public uint GetIndexCount(int submesh) { return (uint)subMeshes[submesh].indexCount; }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            return new GraphicsBuffer((byte[])streams[index].Clone(), count, GetVertexBufferStride(index));
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int stride = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[indices.Length * stride];
            if (stride == 2) Buffer.BlockCopy(indices.Select(i => (ushort)i).ToArray(), 0, bytes, 0, bytes.Length);
            else Buffer.BlockCopy(indices, 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, indices.Length, stride);
        }

        /// <summary>
        /// SetVertices keeps the positions as a list and empties the raw streams, so
        /// vertexBufferCount is 0 and GetVertexBuffer has nothing to read afterwards, whereas a
        /// Unity mesh with vertices has a vertex buffer.
        /// </summary>
        public void SetVertices(List<Vector3> values)
        {
            positions = values.ToArray();
            count = positions.Length;
            attributes = new[] { new VertexAttributeDescriptor(VertexAttribute.Position), new VertexAttributeDescriptor(VertexAttribute.Normal),
                new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4), new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2) };
            streams = new byte[0][];
        }
        /// <summary>
        /// SetNormals, SetTangents and SetUVs only compare the list's length with the vertex count,
        /// throwing on a mismatch, and then discard the values; Unity stores them on the mesh.
        /// </summary>
        public void SetNormals(List<Vector3> values) { Require(values.Count); }
        public void SetTangents(List<Vector4> values) { Require(values.Count); }
        public void SetUVs(int channel, List<Vector2> values) { Require(values.Count); }

        void Require(int length)
        {
            if (length != count) throw new ArgumentException("Mesh data size does not match the vertex count");
        }

        /// <summary>
        /// Replaces one submesh's indices; every submesh stays one contiguous run, in order.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            if (triangles.Count % 3 != 0 || triangles.Any(i => i < 0 || i >= count)) throw new ArgumentException("Triangles are out of the mesh's vertices");
            var groups = subMeshes.Select((d, i) => i == submesh ? triangles.ToArray() : indices.Skip(d.indexStart).Take(d.indexCount).ToArray()).ToList();
            indices = groups.SelectMany(g => g).ToArray();
            int start = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                subMeshes[i] = new SubMeshDescriptor(start, groups[i].Length) { vertexCount = count };
                start += groups[i].Length;
            }
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            Vector3[] points = positions;
            if (streams.Length > 0 && GetVertexAttributeFormat(VertexAttribute.Position) == VertexAttributeFormat.Float32)
            {
                var position = attributes.First(a => a.attribute == VertexAttribute.Position);
                int offset = GetVertexAttributeOffset(VertexAttribute.Position), stride = GetVertexBufferStride(position.stream);
                byte[] data = streams[position.stream];
                points = Enumerable.Range(0, count).Select(i => new Vector3(BitConverter.ToSingle(data, i * stride + offset),
                    BitConverter.ToSingle(data, i * stride + offset + 4), BitConverter.ToSingle(data, i * stride + offset + 8))).ToArray();
            }
            if (points.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = points[0], max = points[0];
            foreach (var point in points) { min = Vector3.Min(min, point); max = Vector3.Max(max, point); }
            var result = new Bounds();
            result.SetMinMax(min, max);
            bounds = result;
        }

        /// <summary>
        /// UploadMeshData only clears isReadable when asked; Unity also sends the mesh data to the
        /// GPU.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = new Bounds();
        }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}
