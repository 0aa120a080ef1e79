// Stand-in for the Unity engine's rendering side (UnityEngine, UnityEngine.Rendering): meshes,
// materials, shaders, textures, render textures and renderers, computed on the CPU.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }

    /// <summary>Where one sub-mesh lies in the mesh's index buffer.</summary>
    public partial struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum ColorSpace { Gamma, Linear }

    /// <summary>A GPU buffer read back on the CPU: it holds a copy of the mesh's vertex or index bytes.</summary>
    public partial class GraphicsBuffer : IDisposable
    {
        readonly byte[] bytes;
        public int count { get; }
        public int stride { get; }
        internal GraphicsBuffer(byte[] data, int count, int stride) { bytes = data; this.count = count; this.stride = stride; }
        public void GetData(Array data) => Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, Buffer.ByteLength(data)));
        /// <summary>
        /// Dispose does nothing here, since the bytes are a plain managed array. Unity's
        /// GraphicsBuffer.Dispose releases the GPU buffer, and the buffer may not be used after
        /// that.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Mesh : Object
    {
        Vector3[] pos = new Vector3[0], nrm = new Vector3[0];
        Vector4[] tan = new Vector4[0];
        Color[] col = new Color[0];
        Vector4[][] uvs = Enumerable.Range(0, 8).Select(_ => new Vector4[0]).ToArray();
        int[] uvDim = new int[8];
        List<int[]> subs = new List<int[]> { new int[0] };
        Bounds box;
        bool readable = true;
        public IndexFormat indexFormat { get; set; }
        public Mesh() { }

        internal override Object CloneAsset() { var m = (Mesh)base.CloneAsset(); m.CopyFrom(this); m.name = name + "(Clone)"; return m; }
        internal void CopyFrom(Mesh s)
        {
            pos = (Vector3[])s.pos.Clone(); nrm = (Vector3[])s.nrm.Clone(); tan = (Vector4[])s.tan.Clone(); col = (Color[])s.col.Clone();
            uvs = s.uvs.Select(u => (Vector4[])u.Clone()).ToArray(); uvDim = (int[])s.uvDim.Clone();
            subs = s.subs.Select(x => (int[])x.Clone()).ToList(); box = s.box; indexFormat = s.indexFormat;
        }

        /// <summary>The mesh's positions and all its triangles, readable or not (what the GPU and physics see).</summary>
        internal Vector3[] Positions => pos;
        internal int[] AllIndices => subs.SelectMany(s => s).ToArray();

        T[] Read<T>(T[] a, string what)
        {
            if (readable) return (T[])a.Clone();
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return new T[0];
        }
        public bool isReadable => readable;
        /// <summary>Uploads to the GPU; the mesh's CPU copy can be dropped, as the game's imported meshes are.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }
        /// <summary>
        /// MarkDynamic has no effect in this stub. Unity uses it as a hint that the mesh's buffers
        /// will be rewritten often.
        /// </summary>
        public void MarkDynamic() { }
        public int vertexCount => pos.Length;
        public Vector3[] vertices { get => Read(pos, "vertices"); set => pos = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => Read(nrm, "normals"); set => nrm = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => Read(tan, "tangents"); set => tan = (Vector4[])value.Clone(); }
        public Color[] colors { get => Read(col, "colors"); set => col = (Color[])value.Clone(); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value); }
        Vector2[] UV2(int c) => Read(uvs[c], "uv").Select(v => new Vector2(v.x, v.y)).ToArray();
        public int[] triangles
        {
            get => Read(AllIndices, "triangles");
            set { subs = new List<int[]> { new int[0] }; SetTriangles(value, 0); }
        }
        public void SetVertices(List<Vector3> v) => pos = v.ToArray();
        public void SetNormals(List<Vector3> v) => nrm = v.ToArray();
        public void SetTangents(List<Vector4> v) => tan = v.ToArray();
        public void SetColors(List<Color> v) => col = v.ToArray();
        public void SetUVs(int channel, Vector2[] v) { uvs[channel] = v.Select(x => new Vector4(x.x, x.y, 0, 0)).ToArray(); uvDim[channel] = 2; }
        public void SetUVs(int channel, List<Vector2> v) => SetUVs(channel, v.ToArray());
        public void SetUVs(int channel, List<Vector4> v) { uvs[channel] = v.ToArray(); uvDim[channel] = 4; }
        public void GetUVs(int channel, List<Vector4> result) { result.Clear(); result.AddRange(Read(uvs[channel], "uv")); }

        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); if (value >= 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (tris.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            if (tris.Any(i => i + baseVertex < 0 || i + baseVertex >= pos.Length)) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            subs[submesh] = tris.Select(i => i + baseVertex).ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(tris.ToArray(), submesh, calculateBounds, baseVertex);
        public int[] GetTriangles(int submesh) => Read(subs[submesh], "triangles");
        public int[] GetIndices(int submesh) => Read(subs[submesh], "indices");
        /// <summary>
        /// The topology is always Triangles here, whatever the submesh holds. Unity returns the
        /// topology each submesh was set with.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
            // baseVertex stays 0 here because SetTriangles adds it into the stored indices. Unity
            // keeps a submesh's base vertex apart from its indices and reports it in this
            // descriptor.
            return new SubMeshDescriptor { indexStart = subs.Take(index).Sum(s => s.Length), indexCount = subs[index].Length, topology = MeshTopology.Triangles };
        }
        /// <summary>
        /// keepVertexLayout is ignored. The layout is derived from which arrays hold data, so
        /// emptying them empties the layout either way. In Unity, passing true keeps the vertex
        /// attribute layout for the next data.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            pos = new Vector3[0]; nrm = new Vector3[0]; tan = new Vector4[0]; col = new Color[0];
            uvs = Enumerable.Range(0, 8).Select(_ => new Vector4[0]).ToArray(); uvDim = new int[8];
            subs = new List<int[]> { new int[0] }; box = default;
        }

        public Bounds bounds { get => box; set => box = value; }
        public void RecalculateBounds()
        {
            if (pos.Length == 0) { box = default; return; }
            Vector3 lo = pos[0], hi = pos[0];
            foreach (Vector3 p in pos) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            box = default; box.SetMinMax(lo, hi);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[pos.Length];
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(pos[s[i + 1]] - pos[s[i]], pos[s[i + 2]] - pos[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            nrm = n;
        }
        /// <summary>Tangents along +U from the first UV channel, orthogonal to the normals; w is the bitangent's sign.</summary>
        public void RecalculateTangents()
        {
            int count = pos.Length;
            Vector4[] uv0 = uvs[0];
            var sd = new Vector3[count]; var td = new Vector3[count];
            if (uv0.Length == count)
                foreach (int[] s in subs)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], c = s[i + 2];
                        Vector3 e1 = pos[b] - pos[a], e2 = pos[c] - pos[a];
                        float u1 = uv0[b].x - uv0[a].x, v1 = uv0[b].y - uv0[a].y, u2 = uv0[c].x - uv0[a].x, v2 = uv0[c].y - uv0[a].y;
                        float det = u1 * v2 - u2 * v1;
                        if (Math.Abs(det) < 1e-12f) continue;
                        Vector3 sdir = (e1 * v2 - e2 * v1) / det, tdir = (e2 * u1 - e1 * u2) / det;
                        sd[a] += sdir; sd[b] += sdir; sd[c] += sdir; td[a] += tdir; td[b] += tdir; td[c] += tdir;
                    }
            var t = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < nrm.Length ? nrm[i] : Vector3.zero;
                Vector3 o = (sd[i] - n * Vector3.Dot(n, sd[i])).normalized;
                if (o.sqrMagnitude < 0.5f) { o = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized; if (o.sqrMagnitude < 0.5f) o = Vector3.right; }
                t[i] = new Vector4(o.x, o.y, o.z, Vector3.Dot(Vector3.Cross(n, o), td[i]) < 0f ? -1f : 1f);
            }
            tan = t;
        }

        // GPU layout: one interleaved stream 0 of Float32 attributes, in VertexAttribute order.
        int Dim(VertexAttribute a) => a == VertexAttribute.Position || a == VertexAttribute.Normal ? 3 : a == VertexAttribute.Tangent || a == VertexAttribute.Color ? 4 : uvDim[a - VertexAttribute.TexCoord0];
        float[] Floats(VertexAttribute a, int v)
        {
            switch (a)
            {
                case VertexAttribute.Position: return new[] { pos[v].x, pos[v].y, pos[v].z };
                case VertexAttribute.Normal: return new[] { nrm[v].x, nrm[v].y, nrm[v].z };
                case VertexAttribute.Tangent: return new[] { tan[v].x, tan[v].y, tan[v].z, tan[v].w };
                case VertexAttribute.Color: return new[] { col[v].r, col[v].g, col[v].b, col[v].a };
                default: Vector4 u = uvs[a - VertexAttribute.TexCoord0][v]; return new[] { u.x, u.y, u.z, u.w }.Take(Dim(a)).ToArray();
            }
        }
        public bool HasVertexAttribute(VertexAttribute a)
        {
            int n = pos.Length;
            if (n == 0) return false;
            switch (a)
            {
                case VertexAttribute.Position: return true;
                case VertexAttribute.Normal: return nrm.Length == n;
                case VertexAttribute.Tangent: return tan.Length == n;
                case VertexAttribute.Color: return col.Length == n;
                default: return uvs[a - VertexAttribute.TexCoord0].Length == n;
            }
        }
        IEnumerable<VertexAttribute> Present() => ((VertexAttribute[])Enum.GetValues(typeof(VertexAttribute))).Where(HasVertexAttribute);
        /// <summary>
        /// The format is always Float32 here, matching the buffer GetVertexBuffer builds. Unity
        /// reports the format each attribute is actually stored in, which can be a 16-bit or 8-bit
        /// one.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute a) => HasVertexAttribute(a) ? Dim(a) : 0;
        public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute a) => HasVertexAttribute(a) ? Present().TakeWhile(p => p != a).Sum(p => Dim(p) * 4) : -1;
        public int GetVertexBufferStride(int stream) => stream == 0 ? Present().Sum(p => Dim(p) * 4) : 0;
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || pos.Length == 0) throw new ArgumentOutOfRangeException(nameof(index), "Mesh has no vertex buffer " + index);
            VertexAttribute[] present = Present().ToArray();
            var floats = new List<float>();
            for (int v = 0; v < pos.Length; v++) foreach (VertexAttribute a in present) floats.AddRange(Floats(a, v));
            var bytes = new byte[floats.Count * 4];
            Buffer.BlockCopy(floats.ToArray(), 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, pos.Length, GetVertexBufferStride(0));
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = AllIndices;
            bool small = indexFormat == IndexFormat.UInt16;
            var bytes = new byte[all.Length * (small ? 2 : 4)];
            for (int i = 0; i < all.Length; i++)
                if (small) BitConverter.GetBytes((ushort)all[i]).CopyTo(bytes, i * 2); else BitConverter.GetBytes((uint)all[i]).CopyTo(bytes, i * 4);
            return new GraphicsBuffer(bytes, all.Length, small ? 2 : 4);
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> all = new Dictionary<string, Shader>();
        static readonly Dictionary<string, object> standard = new Dictionary<string, object>
        {
            ["_Color"] = Color.white, ["_MainTex"] = null, ["_Cutoff"] = 0.5f, ["_Glossiness"] = 0.5f, ["_Metallic"] = 0f, ["_MetallicGlossMap"] = null,
            ["_BumpMap"] = null, ["_EmissionColor"] = Color.black, ["_Mode"] = 0f, ["_SrcBlend"] = 1f, ["_DstBlend"] = 0f, ["_ZWrite"] = 1f,
        };
        /// <summary>The shader's declared properties and their defaults.</summary>
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        /// <summary>
        /// The queue is picked from whether the name contains "Transparent". Unity takes it from
        /// the Queue tag in the shader's source.
        /// </summary>
        public int renderQueue => (int)(name.Contains("Transparent") ? RenderQueue.Transparent : RenderQueue.Geometry);
        /// <summary>Every shader the game ships is found by name; the built-in ones declare their usual properties.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (all.TryGetValue(name, out Shader s) && s) return s;
            // Any non-empty name gets a shader, made and cached on its first request. Unity
            // returns null for a name that no shader has.
            s = new Shader { name = name };
            if (name == "Standard") foreach (var p in standard) s.properties[p.Key] = p.Value;
            else if (name.StartsWith("Legacy Shaders/")) { s.properties["_Color"] = Color.white; s.properties["_MainTex"] = null; }
            return all[name] = s;
        }
    }

    public partial class Material : Object
    {
        Shader shaderField;
        Dictionary<string, object> values = new Dictionary<string, object>();
        Dictionary<string, Vector4> st = new Dictionary<string, Vector4>();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;
        public Material(Shader shader) { shaderField = shader; name = ""; }
        public Material(Material source) { shaderField = source.shaderField; name = source.name; queue = source.queue; CopyPropertiesFromMaterial(source); }
        internal override Object CloneAsset() { var m = new Material(this); m.name = name + "(Clone)"; return m; }

        public Shader shader { get => shaderField; set => shaderField = value; }
        public int renderQueue { get => queue >= 0 ? queue : shaderField != null ? shaderField.renderQueue : 2000; set => queue = value; }
        public void CopyPropertiesFromMaterial(Material m)
        {
            values = new Dictionary<string, object>(m.values); st = new Dictionary<string, Vector4>(m.st); keywords = new HashSet<string>(m.keywords);
        }
        /// <summary>True when the shader declares the property or the material carries a value for it.</summary>
        public bool HasProperty(string n) => values.ContainsKey(n) || (shaderField != null && shaderField.properties.ContainsKey(n));
        object Get(string n) => values.TryGetValue(n, out object v) ? v : shaderField != null && shaderField.properties.TryGetValue(n, out v) ? v : null;
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetInt(string n, int v) => values[n] = (float)v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetTexture(string n, Texture v) => values[n] = v;
        public float GetFloat(string n) => Get(n) is float f ? f : 0f;
        public Color GetColor(string n) => Get(n) is Color c ? c : default;
        public Texture GetTexture(string n) { Texture t = Get(n) as Texture; return t ? t : null; }
        public Vector2 GetTextureScale(string n) => st.TryGetValue(n, out Vector4 v) ? new Vector2(v.x, v.y) : Vector2.one;
        public Vector2 GetTextureOffset(string n) => st.TryGetValue(n, out Vector4 v) ? new Vector2(v.z, v.w) : Vector2.zero;
        public void SetTextureScale(string n, Vector2 s) { Vector2 o = GetTextureOffset(n); st[n] = new Vector4(s.x, s.y, o.x, o.y); }
        public void SetTextureOffset(string n, Vector2 o) { Vector2 s = GetTextureScale(n); st[n] = new Vector4(s.x, s.y, o.x, o.y); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public partial class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetInt(string n, int v) => values[n] = (float)v;
        public void SetColor(string n, Color v) => values[n] = v;
    }

    /// <summary>Textures hold real pixels on the CPU (row 0 at the bottom); sampling honours wrap and filter modes.</summary>
    public partial class Texture : Object
    {
        internal int w, h;
        internal Color[] px = new Color[0];
        internal bool noAlpha;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        internal void Alloc(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); px = new Color[w * h]; }
        internal Color Store(Color c) => new Color(Q(c.r), Q(c.g), Q(c.b), noAlpha ? 1f : Q(c.a));
        static float Q(float v) => (float)Math.Round(Mathf.Clamp01(v) * 255f) / 255f;
        int Wrap(int i, int n)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp: return Math.Max(0, Math.Min(n - 1, i));
                case TextureWrapMode.Mirror: { int p = ((i % (2 * n)) + 2 * n) % (2 * n); return p < n ? p : 2 * n - 1 - p; }
                default: return ((i % n) + n) % n;
            }
        }
        internal Color Texel(int x, int y) => px[Wrap(y, h) * w + Wrap(x, w)];
        /// <summary>
        /// Any mode but Point samples bilinearly from the single pixel level, so Trilinear and
        /// anisoLevel change nothing here. Unity blends between mip levels for Trilinear.
        /// </summary>
        internal Color Sample(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(x + 0.5f), (int)Math.Floor(y + 0.5f));
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx), Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }
        internal override Object CloneAsset() { var t = (Texture)base.CloneAsset(); t.px = (Color[])px.Clone(); t.name = name + "(Clone)"; return t; }
    }

    public partial class Texture2D : Texture
    {
        bool readable = true;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored. Only one level of pixels is held, and colors are stored
        /// as given. Unity allocates a mip chain when asked and treats linear textures as not
        /// sRGB-encoded.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat; noAlpha = textureFormat == TextureFormat.RGB24;
            Alloc(width, height);
            for (int i = 0; i < px.Length; i++) px[i] = Store(Color.clear);
        }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < white.px.Length; i++) white.px[i] = Color.white;
                white.readable = false;
                return white;
            }
        }
        void CheckReadable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }
        public Color[] GetPixels() { CheckReadable(); return (Color[])px.Clone(); }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != px.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }
        /// <summary>Pixels already live on the CPU; the upload may drop the readable copy.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { CheckReadable(); if (makeNoLongerReadable) readable = false; }
        /// <summary>Copies a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            // This stub throws when no render texture is active. In Unity, a null
            // RenderTexture.active means the screen's back buffer is read.
            if (!from) throw new InvalidOperationException("ReadPixels needs RenderTexture.active (the stand-in has no screen)");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.w || fy >= from.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    px[ty * w + tx] = Store(from.px[fy * from.w + fx]);
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        static RenderTexture activeField;
        public RenderTextureFormat format { get; private set; }
        public static RenderTexture active { get => activeField ? activeField : null; set => activeField = value; }
        RenderTexture() { }
        /// <summary>Reuses a released texture of the same size and format (its old pixels remain, as on a GPU) or makes one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // depthBuffer and readWrite play no part in choosing or making the texture. Unity also
            // matches pooled temporaries on them and sets up the depth buffer and color conversion
            // they ask for.
            RenderTexture rt = pool.FirstOrDefault(r => r && r.w == width && r.h == height && r.format == format);
            if (rt != null) pool.Remove(rt);
            else { rt = new RenderTexture { name = "TempBuffer " + width + "x" + height, format = format }; rt.Alloc(width, height); }
            rt.wrapMode = TextureWrapMode.Clamp; rt.filterMode = FilterMode.Bilinear;
            return rt;
        }
        /// <summary>
        /// Released textures stay in the pool for as long as the program runs. Unity destroys
        /// temporaries that go unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !pool.Contains(temp)) pool.Add(temp); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's corner, as Unity reports it.</summary>
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture ? texture.name : "" };
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>Draws the source over the whole destination, sampling it at uv * scale + offset; the destination becomes active.
        /// A null destination is the screen, which the stand-in does not have.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (!dest) return;
            RenderTexture target = RenderTexture.active = dest;
            for (int y = 0; y < target.h; y++)
                for (int x = 0; x < target.w; x++)
                {
                    float u = (x + 0.5f) / target.w * scale.x + offset.x, v = (y + 0.5f) / target.h * scale.y + offset.y;
                    target.px[y * target.w + x] = target.Store(source ? source.Sample(u, v) : Color.black);
                }
        }
    }

    public static partial class GL { public static bool sRGBWrite { get; set; } }
    public static partial class QualitySettings { public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear; }
    /// <summary>Reports a real graphics device; a test may set Null, as on a dedicated server.</summary>
    public static partial class SystemInfo { public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan; }

    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        internal override void CopyStateFrom(Component source, Func<object, object> map)
        {
            base.CopyStateFrom(source, map);
            blocks = ((Renderer)source).blocks.ToDictionary(p => p.Key, p => Copy(p.Value));
        }
        static MaterialPropertyBlock Copy(MaterialPropertyBlock b) => new MaterialPropertyBlock { values = new Dictionary<string, object>(b.values) };

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock b) => SetPropertyBlock(b, -1);
        public void SetPropertyBlock(MaterialPropertyBlock b, int materialIndex) { if (b == null) blocks.Remove(materialIndex); else blocks[materialIndex] = Copy(b); }
        public void GetPropertyBlock(MaterialPropertyBlock b) => GetPropertyBlock(b, -1);
        public void GetPropertyBlock(MaterialPropertyBlock b, int materialIndex)
        {
            b.values.Clear();
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock s)) foreach (var p in s.values) b.values[p.Key] = p.Value;
        }

        /// <summary>World-space box around the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds(out bool world);
                if (world || transform == null) return local;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = local.min, hi = local.max;
                var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBounds(out bool world) { world = false; return default; }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds(out bool world)
        {
            world = false;
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m ? m.bounds : default;
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh meshField;
        bool instanced;
        public Mesh sharedMesh { get => meshField ? meshField : null; set { meshField = value; instanced = false; } }
        /// <summary>Like Unity: the first access replaces the shared mesh with this filter's own copy.</summary>
        public Mesh mesh
        {
            get
            {
                if (!meshField) return null;
                if (!instanced) { string n = meshField.name; meshField = (Mesh)meshField.CloneAsset(); meshField.name = n + " Instance"; instanced = true; }
                return meshField;
            }
            set => sharedMesh = value;
        }
        internal override void CopyStateFrom(Component source, Func<object, object> map) { base.CopyStateFrom(source, map); instanced = false; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>No bones in the stand-in: the baked pose is the shared mesh itself.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (!sharedMesh) return;
            mesh.CopyFrom(sharedMesh);
            if (useScale && transform != null) { Vector3 sc = transform.lossyScale; mesh.SetVertices(mesh.Positions.Select(v => Vector3.Scale(v, sc)).ToList()); mesh.RecalculateBounds(); }
        }
        internal override Bounds LocalBounds(out bool world) { world = false; return sharedMesh ? sharedMesh.bounds : default; }
    }

    public partial class LineRenderer : Renderer
    {
        List<Vector3> points = new List<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public int positionCount
        {
            get => points.Count;
            set { while (points.Count < value) points.Add(Vector3.zero); if (points.Count > value) points.RemoveRange(value, points.Count - value); }
        }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public void SetPositions(Vector3[] p) { for (int i = 0; i < p.Length && i < points.Count; i++) points[i] = p[i]; }
        internal override Bounds LocalBounds(out bool world)
        {
            world = useWorldSpace;
            if (points.Count == 0) return default;
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(p);
            b.Expand(Math.Max(startWidth, endWidth));
            return b;
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public partial class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
        internal override void CopyStateFrom(Component source, Func<object, object> map)
        {
            lods = ((LODGroup)source).lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])map(l.renderers))).ToArray();
        }
    }

    /// <summary>UI layout: the anchored position is the local position in the parent's plane.</summary>
    public partial class RectTransform : Component
    {
        public Vector2 anchoredPosition
        {
            // The local position is returned as is. In Unity, anchoredPosition is measured from
            // the anchor reference point, so the two differ once the anchors move away from the
            // parent's pivot.
            get => transform.localPosition;
            set => transform.localPosition = new Vector3(value.x, value.y, transform.localPosition.z);
        }
    }

    public partial struct Vector3Int : IEquatable<Vector3Int>
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public bool Equals(Vector3Int o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3Int v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public static bool operator ==(Vector3Int a, Vector3Int b) => a.Equals(b);
        public static bool operator !=(Vector3Int a, Vector3Int b) => !a.Equals(b);
        public override string ToString() => $"({x}, {y}, {z})";
    }
}
