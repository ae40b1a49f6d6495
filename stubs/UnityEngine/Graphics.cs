// Stand-in for the Unity engine's graphics types (UnityEngine.dll). Meshes keep their vertex and index buffers as bytes;
// the renderer is not rebuilt: a camera's render only clears its target.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Any run without -nographics reports Vulkan here, whereas Unity reports the device it
    /// actually started with.
    /// </summary>
    public static class SystemInfo
    {
        // The engine runs without a graphics device when started with -nographics, as a dedicated server is.
        public static GraphicsDeviceType graphicsDeviceType { get; } =
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public enum MeshTopology { Triangles = 0 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Directional = 1 }
    public enum LightShadows { None = 0 }

    public class Material : Object { }

    public sealed class Mesh : Object
    {
        private VertexAttributeDescriptor[] m_layout = new VertexAttributeDescriptor[0];
        private byte[][] m_streams = new byte[0][];
        private byte[] m_indices = new byte[0];
        private readonly List<SubMeshDescriptor> m_subMeshes = new List<SubMeshDescriptor>();

        public int vertexCount { get; private set; }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int subMeshCount => m_subMeshes.Count;
        public int vertexBufferCount => m_streams.Length;

        public SubMeshDescriptor GetSubMesh(int index) => m_subMeshes[index];

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = 0)
        {
            while (m_subMeshes.Count <= index) m_subMeshes.Add(default);
            m_subMeshes[index] = desc;
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])m_layout.Clone();

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            m_layout = (VertexAttributeDescriptor[])attributes.Clone();
            this.vertexCount = vertexCount;
            m_streams = new byte[attributes.Max(a => a.stream) + 1][];
            for (int i = 0; i < m_streams.Length; i++) m_streams[i] = new byte[GetVertexBufferStride(i) * vertexCount];
        }

        private static int Size(VertexAttributeDescriptor a) => a.dimension * (a.format == VertexAttributeFormat.Float32 ? 4 : 2);
        public int GetVertexBufferStride(int stream) => m_layout.Where(a => a.stream == stream).Sum(Size);
        public int GetVertexAttributeStream(VertexAttribute attr) => m_layout.Where(a => a.attribute == attr).Select(a => a.stream).DefaultIfEmpty(-1).First();
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => m_layout.First(a => a.attribute == attr).format;

        // Attributes lie in a stream in the order they are given.
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int stream = GetVertexAttributeStream(attr);
            return m_layout.TakeWhile(a => a.attribute != attr).Where(a => a.stream == stream).Sum(Size);
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = 0) where T : struct
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            bytes.CopyTo(m_streams[stream].AsSpan(meshBufferStart * (count == 0 ? 0 : bytes.Length / count)));
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            m_indices = new byte[indexCount * IndexSize];
        }

        private int IndexSize => indexFormat == IndexFormat.UInt32 ? 4 : 2;

        public void SetIndexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = 0) where T : struct =>
            MemoryMarshal.AsBytes(data.ToArray().AsSpan(dataStart, count)).CopyTo(m_indices.AsSpan(meshBufferStart * IndexSize));

        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(m_indices, m_indices.Length / IndexSize, IndexSize);
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer(m_streams[index], vertexCount, GetVertexBufferStride(index));

        public void RecalculateBounds()
        {
            int stream = GetVertexAttributeStream(VertexAttribute.Position), offset = GetVertexAttributeOffset(VertexAttribute.Position);
            int stride = GetVertexBufferStride(stream);
            var b = new Bounds();
            for (int v = 0; v < vertexCount; v++)
            {
                ReadOnlySpan<float> p = MemoryMarshal.Cast<byte, float>(m_streams[stream].AsSpan(v * stride + offset, 12));
                var point = new Vector3(p[0], p[1], p[2]);
                if (v == 0) b = new Bounds(point, Vector3.zero);
                else b.Encapsulate(point);
            }
            bounds = b;
        }

        /// <summary>
        /// Nothing is uploaded here, and the mesh stays readable even when markNoLongerReadable is
        /// true. Unity uploads the data and, when asked, frees the CPU copy, after which the mesh
        /// can no longer be read.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        private byte[] m_data;

        internal GraphicsBuffer(byte[] data, int count, int stride)
        {
            m_data = (byte[])data.Clone();
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        public void GetData(Array data) => Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data)));
        public void Dispose() => m_data = null;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];

        // The mesh's bounds, turned into world space.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Bounds local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, detectCollisions = true;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        public bool orthographic, allowHDR, allowMSAA;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public RenderTexture targetTexture;

        // No geometry is drawn: the target is cleared to the background colour.
        public void Render() => targetTexture?.Fill(backgroundColor);
    }

    public class Light : Behaviour
    {
        public LightType type;
        public float intensity;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode;
        public static Color ambientLight;
        public static float reflectionIntensity = 1f;
    }

    public class Texture : Object
    {
        internal Color32[] m_pixels = new Color32[0];
        public int width { get; private set; }
        public int height { get; private set; }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
            return true;
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain arguments are ignored here; pixels are always held as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height);

        // Copies the active render target's pixels in the source rectangle to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    m_pixels[(destY + y) * width + destX + x] = from.m_pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        // Raw RGBA32 bytes, a row at a time.
        public void LoadRawTextureData(byte[] data) => MemoryMarshal.Cast<byte, Color32>(data.AsSpan(0, m_pixels.Length * 4)).CopyTo(m_pixels);

        /// <summary>
        /// This does nothing here, because pixels live only in the array. Unity copies the CPU-side
        /// changes to the graphics card.
        /// </summary>
        public void Apply() { }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture here, and the depth and format arguments are ignored.
        /// Unity reuses released temporaries of matching size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var texture = new RenderTexture();
            texture.Reinitialize(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);

        internal void Fill(Color color) => Array.Fill(m_pixels, (Color32)color);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept here; the rect, pivot and pixels-per-unit are ignored, unlike
        /// Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal = 1 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension, stream;

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
        }
    }
}
