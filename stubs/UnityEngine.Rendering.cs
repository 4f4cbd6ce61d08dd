// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering). Nothing is drawn: meshes,
// materials, shaders, textures, sprites and renderers hold what is set on them; a shader knows its name and the
// property names it declares; LoadImage reads a PNG's size from its header.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Declared = new Dictionary<string, Shader>();
        private readonly string[] _properties;

        /// <summary>A shader that the game declares, found by Shader.Find from then on.</summary>
        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            _properties = properties;
            Declared[name] = this;
        }

        public static Shader Find(string name) => Declared.TryGetValue(name, out Shader shader) ? shader : null;
        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int index) => _properties[index];
        internal bool Declares(string property) => _properties.Contains(property);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
        }

        internal void Resize(int newWidth, int newHeight) { width = newWidth; height = newHeight; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the PNG's size from its IHDR header; false for bytes that aren't a PNG.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Only the PNG signature and the IHDR size are read: JPEG bytes give false and no
            // pixels are decoded, whereas Unity's LoadImage decodes PNG and JPG data into the
            // texture's pixels.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            texture.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, name = texture ? texture.name : string.Empty };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; }
        public int renderQueue;
        public bool enableInstancing;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>
        /// mainTextureScale, enableInstancing and globalIlluminationFlags stay at their defaults in
        /// the copy, whereas Unity's copy constructor takes over all of the source's properties.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public bool HasProperty(string property) => shader && shader.Declares(property);
        public void SetColor(string property, Color value) => _values[property] = value;
        public void SetFloat(string property, float value) => _values[property] = value;
        /// <summary>
        /// A float that was never set reads 0 here, whereas Unity gives the default the shader
        /// declares for it.
        /// </summary>
        public float GetFloat(string property) => _values.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public void SetVector(string property, Vector4 value) => _values[property] = value;
        public void SetTexture(string property, Texture value) => _values[property] = value;
        public Texture GetTexture(string property) => _values.TryGetValue(property, out object v) ? v as Texture : null;
        public Texture mainTexture => GetTexture("_MainTex");
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public string[] shaderKeywords => _keywords.ToArray();
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => _values["tag:" + tag] = value;
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public void SetVertices(List<Vector3> values) => vertices = values.ToArray();
        /// <summary>
        /// channel is ignored, so every call replaces uv; in Unity channel 0 is uv and higher
        /// channels fill uv2 and onward.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) => uv = values.ToArray();
        /// <summary>
        /// submesh is ignored and the whole triangle list is replaced, whereas Unity sets only that
        /// submesh's indices.
        /// </summary>
        public void SetTriangles(List<int> values, int submesh) => triangles = values.ToArray();
        /// <summary>
        /// Both do nothing, so normals and tangents stay as set; Unity computes them from the
        /// vertices and triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds.SetMinMax(min, max);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public abstract class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
        protected abstract Bounds LocalBounds { get; }

        /// <summary>The world-space box around the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 e = local.extents;
                    Vector3 p = transform.TransformPoint(local.center + new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                var result = new Bounds();
                result.SetMinMax(min, max);
                return result;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds { get { MeshFilter filter = GetComponent<MeshFilter>(); return filter && filter.sharedMesh ? filter.sharedMesh.bounds : default; } }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public bool skinnedMotionVectors;
        protected override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : localBounds;
    }

    public sealed class Animator : Behaviour { }
}
