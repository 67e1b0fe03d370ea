// Stand-in for the Unity engine's rendering types: meshes, shaders, materials, renderers, textures,
// sprites and PNG header reading. Nothing is drawn; each keeps what is set on it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        List<int[]> subs = new List<int[]> { new int[0] };

        public Vector3[] vertices => (Vector3[])verts.Clone();
        public int[] triangles => subs.SelectMany(s => s).ToArray();
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new int[0]); }
        }
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            subs[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        internal override Object CloneObject()
        {
            var m = new Mesh { name = name, hideFlags = hideFlags, verts = verts, norms = norms, bounds = bounds };
            m.subs = subs.Select(s => (int[])s.Clone()).ToList();
            return m;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            { "Universal Render Pipeline/Lit", new[] { "_BaseColor", "_Metallic", "_Smoothness" } },
            { "Universal Render Pipeline/Simple Lit", new[] { "_BaseColor", "_Metallic", "_Smoothness" } },
            { "Standard", new[] { "_Color", "_Metallic", "_Glossiness" } },
            { "Unlit/Color", new[] { "_Color" } },
        };
        internal string[] properties;
        Shader() { }
        public static Shader Find(string name)
        {
            // Only the four names in known are ever found and any other name gives null, while
            // Unity's Shader.Find returns any shader the build includes.
            if (name == null || !known.TryGetValue(name, out var props)) return null;
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name, properties = props };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void Clear() => colors.Clear();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : new Color(0, 0, 0, 0);
        public bool isEmpty => colors.Count == 0;
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        // Replaced whole on each set, so a copied renderer never shares it.
        Dictionary<string, Color> block = new Dictionary<string, Color>();
        public bool enabled = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? new Dictionary<string, Color>() : new Dictionary<string, Color>(properties.colors);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var p in block) dest.colors[p.Key] = p.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored and no pixel data is kept, unlike Unity's
        /// Texture2D, which allocates pixels in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        // Reads the size from a PNG's IHDR chunk; anything else is refused.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // No pixels are decoded and JPEG data is refused, while Unity's LoadImage decodes both
            // PNG and JPEG into the texture; markNonReadable is ignored here too.
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.width = w; tex.height = h;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }
}
