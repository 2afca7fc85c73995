// Stand-in for UnityEngine's rendering types: meshes, renderers, materials, shaders, textures,
// text meshes, the built-in font and line renderers (the real engine is not available here; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextAlignment { Left, Center, Right }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Color[] m_Colors = new Color[0];
        private int[] m_Triangles = new int[0];

        public Mesh() { name = string.Empty; }

        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        /// <summary>
        /// Any length is kept in this stub; Unity rejects a colors array whose length differs from
        /// the vertex count and logs an error.
        /// </summary>
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; } }
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;

        /// <summary>Assigning triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get { return (int[])m_Triangles.Clone(); }
            // Indices are not checked against the vertex count here; Unity refuses triangles that
            // reference vertices past the end of the vertex array and logs an error.
            set { m_Triangles = value != null ? (int[])value.Clone() : new int[0]; RecalculateBounds(); }
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Colors = new Color[0];
            m_Triangles = new int[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            bounds = m_Vertices.Length == 0 ? new Bounds(Vector3.zero, Vector3.zero) : Renderer.Around(m_Vertices);
        }

        /// <summary>The built-in primitive meshes used here: unit cube, 1 x 1 quad in x/y, cylinder of
        /// diameter 1 and height 2 along y.</summary>
        internal static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (Vector3 f in n)
                    {
                        Vector3 a = Math.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up, b = Vector3.Cross(f, a);
                        Quad(v, t, f * 0.5f, a * 0.5f, b * 0.5f);
                    }
                    break;
                case PrimitiveType.Quad:
                    Quad(v, t, Vector3.zero, new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0f, 0f));
                    break;
                case PrimitiveType.Cylinder:
                    const int steps = 20;
                    for (int k = 0; k < steps; k++)
                    {
                        float a0 = 2f * (float)Math.PI * k / steps, a1 = 2f * (float)Math.PI * (k + 1) / steps;
                        Vector3 p0 = new Vector3(0.5f * (float)Math.Cos(a0), 0f, 0.5f * (float)Math.Sin(a0));
                        Vector3 p1 = new Vector3(0.5f * (float)Math.Cos(a1), 0f, 0.5f * (float)Math.Sin(a1));
                        int i = v.Count;
                        v.Add(p0 + Vector3.down); v.Add(p1 + Vector3.down); v.Add(p1 + Vector3.up); v.Add(p0 + Vector3.up);
                        v.Add(Vector3.down); v.Add(Vector3.up);
                        t.AddRange(new[] { i, i + 3, i + 2, i, i + 2, i + 1, i + 4, i, i + 1, i + 5, i + 2, i + 3 });
                    }
                    break;
                default:
                    // Unity also builds sphere, capsule and plane meshes, which this stub rejects
                    // by throwing; the meshes it does make carry no normals or UVs.
                    throw new NotSupportedException("Primitive " + type + " is not part of this stand-in.");
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            return mesh;
        }

        private static void Quad(List<Vector3> v, List<int> t, Vector3 c, Vector3 a, Vector3 b)
        {
            int i = v.Count;
            v.Add(c - a - b); v.Add(c + a - b); v.Add(c + a + b); v.Add(c - a + b);
            t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        /// <summary>
        /// Always true in this stub, unlike Unity, where it depends on whether the graphics device
        /// can run the shader.
        /// </summary>
        public bool isSupported { get { return true; } }

        /// <summary>Any non-empty name gives a shader; the same name gives the same one.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null when no shader of that name is available; here only a null or
            // empty name gives null.
            if (string.IsNullOrEmpty(name)) return null;
            if (!Found.TryGetValue(name, out Shader s) || s == null) Found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
            m_Props["_Color"] = Color.white;
            m_Props["_MainTex"] = null;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        /// <summary>
        /// Here a property exists once it has been set, and _Color and _MainTex always exist; in
        /// Unity the answer depends on the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) { return m_Props.ContainsKey(name); }
        public void SetColor(string name, Color value) { m_Props[name] = value; }
        /// <summary>
        /// A missing or non-colour entry gives clear without any message; Unity logs an error when
        /// the shader lacks the property.
        /// </summary>
        public Color GetColor(string name) { return m_Props.TryGetValue(name, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f); }
        public void SetFloat(string name, float value) { m_Props[name] = value; }
        public void SetVector(string name, Vector4 value) { m_Props[name] = value; }
        public void SetTexture(string name, Texture value) { m_Props[name] = value; }
        public Texture GetTexture(string name) { return m_Props.TryGetValue(name, out object v) ? v as Texture : null; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture of a given size; its pixels only matter for drawing, so they are not kept.</summary>
    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The texture format and mip chain arguments are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// The pixels are dropped and the array length is not checked, unlike Unity, which stores
        /// them and reports an error when the count does not match width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) { }

        public void Apply() { }
    }

    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
    }

    /// <summary>A font with fixed glyph metrics: every character advances round(size * 0.55) and inks
    /// from 0 to its advance; a line is round(size * 1.15) high.</summary>
    public sealed class Font : Object
    {
        internal const int DefaultSize = 16;
        private Material m_Material;

        /// <summary>Nothing is drawn, so the font's texture never rebuilds and no handler is kept.</summary>
        public static event Action<Font> textureRebuilt { add { } remove { } }

        public Material material
        {
            get
            {
                if (m_Material == null)
                    m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", mainTexture = new Texture2D(256, 256, TextureFormat.ARGB32, false) { name = "Font Texture" } };
                return m_Material;
            }
        }

        /// <summary>
        /// Nothing is rasterised here, and GetCharacterInfo succeeds whether or not this was
        /// called, unlike Unity, where only requested characters are found.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            // The character and style are ignored and the result is always true; Unity returns
            // false for a character that is not in the font texture.
            int adv = (int)Math.Round((size > 0 ? size : DefaultSize) * 0.55, MidpointRounding.AwayFromZero);
            info = new CharacterInfo { advance = adv, minX = 0, maxX = adv };
            return true;
        }

    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        public FontStyle fontStyle { get; set; }

        /// <summary>
        /// The local box of the drawn glyphs (rich text tags b, i, color and size honoured): each font unit
        /// is characterSize * 0.1 local units; lines are aligned by <see cref="alignment"/> and the block
        /// placed by <see cref="anchor"/>. False when nothing is inked.
        /// </summary>
        internal bool LocalBox(out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            if (font == null || string.IsNullOrEmpty(text)) return false;
            int baseSize = fontSize > 0 ? fontSize : Font.DefaultSize;
            float lineStep = (float)Math.Round(baseSize * 1.15);
            var sizes = new Stack<int>();
            var widths = new List<float>();
            var inks = new List<float[]>(); // per line: ink left, ink right, bottom, top
            float pen = 0f, lo = float.MaxValue, hi = float.MinValue, bottom = float.MaxValue, top = float.MinValue;
            bool bold = false;
            string s = text;
            for (int i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || s[i] == '\n')
                {
                    widths.Add(pen);
                    inks.Add(new[] { lo, hi, bottom, top });
                    pen = 0f; lo = bottom = float.MaxValue; hi = top = float.MinValue;
                    continue;
                }
                if (s[i] == '<' && Tag(s, i, sizes, ref bold, out int end)) { i = end; continue; }
                int size = sizes.Count > 0 ? sizes.Peek() : baseSize;
                font.GetCharacterInfo(s[i], out CharacterInfo ci, size, bold ? FontStyle.Bold : fontStyle);
                if (!char.IsWhiteSpace(s[i]))
                {
                    float baseline = -baseSize * 0.8f - (widths.Count * lineStep);
                    lo = Math.Min(lo, pen + ci.minX); hi = Math.Max(hi, pen + ci.maxX);
                    bottom = Math.Min(bottom, baseline - size * 0.2f); top = Math.Max(top, baseline + size * 0.8f);
                }
                pen += ci.advance;
            }
            float w = 0f;
            foreach (float lw in widths) w = Math.Max(w, lw);
            float h = baseSize + (widths.Count - 1) * lineStep;
            int col = (int)anchor % 3, row = (int)anchor / 3;
            float dx = -w * col * 0.5f, dy = h * row * 0.5f;
            float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
            for (int l = 0; l < widths.Count; l++)
            {
                float[] k = inks[l];
                if (k[0] > k[1]) continue;
                float off = dx + (w - widths[l]) * (int)alignment * 0.5f;
                x0 = Math.Min(x0, k[0] + off); x1 = Math.Max(x1, k[1] + off);
                y0 = Math.Min(y0, k[2] + dy); y1 = Math.Max(y1, k[3] + dy);
            }
            if (x0 > x1) return false;
            float unit = characterSize * 0.1f;
            min = new Vector3(x0 * unit, y0 * unit, 0f);
            max = new Vector3(x1 * unit, y1 * unit, 0f);
            return true;
        }

        /// <summary>Reads a rich text tag at s[i]; false when it is not one (then it is drawn as text).</summary>
        private static bool Tag(string s, int i, Stack<int> sizes, ref bool bold, out int end)
        {
            end = s.IndexOf('>', i);
            if (end < 0) return false;
            string tag = s.Substring(i + 1, end - i - 1);
            string key = tag.Split('=')[0];
            switch (key)
            {
                case "b": bold = true; return true;
                case "/b": bold = false; return true;
                case "i": case "/i": case "/color": return true;
                case "color": return tag.Length > 6;
                case "/size": if (sizes.Count > 0) sizes.Pop(); return true;
                case "size":
                    if (!int.TryParse(tag.Substring(Math.Min(tag.Length, 5)), out int n)) return false;
                    sizes.Push(n);
                    return true;
                // Unity's TextMesh also reads material and quad tags; here they are not tags and
                // count as text.
                default: return false;
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        /// <summary>The world axis-aligned box of what this renderer draws.</summary>
        public Bounds bounds { get { return ComputeBounds(); } }

        internal virtual Bounds ComputeBounds() { return new Bounds(transform.position, Vector3.zero); }

        internal Bounds MeshBounds(Mesh mesh)
        {
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            Bounds b = mesh.bounds;
            return WorldBox(transform.localToWorldMatrix, b.center - b.extents, b.center + b.extents);
        }

        /// <summary>The axis-aligned box around the eight corners of the local box min..max moved by m.</summary>
        internal static Bounds WorldBox(Matrix4x4 m, Vector3 min, Vector3 max)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
            return Around(corners);
        }

        /// <summary>The axis-aligned box around the points.</summary>
        internal static Bounds Around(Vector3[] points)
        {
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            foreach (Vector3 p in points)
            {
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds ComputeBounds()
        {
            TextMesh tm = GetComponent<TextMesh>();
            if (tm != null)
            {
                if (!tm.LocalBox(out Vector3 min, out Vector3 max)) return new Bounds(transform.position, Vector3.zero);
                return WorldBox(transform.localToWorldMatrix, min, max);
            }
            MeshFilter mf = GetComponent<MeshFilter>();
            return MeshBounds(mf != null ? mf.sharedMesh : null);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// Only the unskinned mesh's bounds moved by this transform; Unity's SkinnedMeshRenderer
        /// bounds follow the bones' pose and its localBounds.
        /// </summary>
        internal override Bounds ComputeBounds() { return MeshBounds(sharedMesh); }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }

        internal override Bounds ComputeBounds()
        {
            if (m_Positions.Length == 0) return base.ComputeBounds();
            // The box runs through the points only; Unity's line bounds also grow by the line
            // width.
            return Around(useWorldSpace ? m_Positions : Array.ConvertAll(m_Positions, transform.TransformPoint));
        }
    }
}
