/*
 * Builds the board's visible geometry and materials in code: the hover ring over an item, the cube
 * frame, the grid of cell outlines, card tints, text materials, a round dot texture, button bodies
 * and icon meshes. Most shapes come from static helpers that append to three parallel lists
 * (positions, per-vertex colours, triangle indices). ApplyMesh then writes those lists into a
 * Mesh, so helpers can be chained into one mesh before it is applied. Some results are cached in
 * fields: the hover ring's last size and colour mode, button meshes keyed by size, and the dot
 * texture.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        // --- trash hover ---

        private void UpdateTrashHover()
        {
            // With no hover object built there is nothing to position or toggle.
            if (_trashHover == null)
                return;
            // The tooltip entry counts only when no modal is open, it still has a slot, and the
            // tooltip was touched this frame or the frame before. For example, a tooltip frame of
            // 100 still shows the ring on frame 101 but hides it on frame 102.
            StashEntry onto = _modal == ModalKind.None && _tooltipEntry != null &&
                              _tooltipFrame >= Time.frameCount - 1 && _slots.ContainsKey(_tooltipEntry.Id)
                ? _tooltipEntry
                : null;
            if (onto == null)
            {
                if (_trashHover.activeSelf)
                    _trashHover.SetActive(false);
                return;
            }

            // Re-anchor to the hovered item's footprint; the ring mesh only rebuilds when the
            // size or trash-mode colour actually changes.
            Vector2 c = FootprintCenter(onto.X, onto.Y, onto.W, onto.H);
            // The small negative local z offset keeps the ring off the board plane.
            _trashHover.transform.localPosition = new Vector3(c.x, c.y, -0.0025f);
            if (_trashHoverW != onto.W || _trashHoverH != onto.H || _trashHoverRed != _trashMode)
            {
                // The new size and colour mode are stored before rebuilding, so the next frame's
                // comparison sees them.
                _trashHoverW = onto.W;
                _trashHoverH = onto.H;
                _trashHoverRed = _trashMode;
                var v = new List<Vector3>();
                var c2 = new List<Color>();
                var t = new List<int>();
                Color accent = _pal.Accent;
                // The fill stays faint: red at 0.16 alpha in trash mode, otherwise the palette
                // accent at 0.10 alpha.
                Color fill = _trashMode
                    ? new Color(1f, 0.12f, 0.08f, 0.16f)
                    : new Color(accent.r, accent.g, accent.b, 0.10f);
                // The ring is opaque; outside trash mode it is the accent moved 35% toward white.
                Color ring = _trashMode
                    ? new Color(1f, 0.22f, 0.15f, 1f)
                    : Color.Lerp(new Color(accent.r, accent.g, accent.b, 1f), Color.white, 0.35f);
                // The ring is inset by 6% of a cell on each axis and its line width is capped at
                // 0.006. For example, with _cs 0.05 and W 2, the width is 0.1 - 0.003 = 0.097 and
                // the line is 0.00175.
                AddRoundRect(v, c2, t, Vector2.zero,
                    onto.W * _cs - _cs * 0.06f, onto.H * _cs - _cs * 0.06f, CardRadius,
                    fill, fill, true, Mathf.Min(_cs * 0.035f, 0.006f), ring);
                ApplyMesh(_trashHoverMesh, v, c2, t);
            }

            // Toggling only on a change avoids calling SetActive every frame.
            if (!_trashHover.activeSelf)
                _trashHover.SetActive(true);
        }

        // --- frame ---

        private void MakeFrame(string name, float cx, float halfW, float top, float bottom, float thick, float depth,
            float z, Transform parent)
        {
            // Four members; top and bottom span the corners.
            ToParent(MakeCube(name + "Top", new Vector3(cx, top + thick / 2f, z), new Vector3(halfW * 2f + thick * 2f, thick, depth), _matFrame), parent);
            // Top and bottom are widened by thick on each side to cover the corners; left and right
            // span only top to bottom.
            ToParent(MakeCube(name + "Bottom", new Vector3(cx, bottom - thick / 2f, z), new Vector3(halfW * 2f + thick * 2f, thick, depth), _matFrame), parent);
            // Each side bar is centred thick/2 outside halfW, so its inner face touches the
            // opening. With cx 0, halfW 1 and thick 0.1, the left bar sits at -1.05 and the top
            // bar spans -1.1 to 1.1.
            ToParent(MakeCube(name + "Left", new Vector3(cx - halfW - thick / 2f, (top + bottom) / 2f, z), new Vector3(thick, top - bottom, depth), _matFrame), parent);
            ToParent(MakeCube(name + "Right", new Vector3(cx + halfW + thick / 2f, (top + bottom) / 2f, z), new Vector3(thick, top - bottom, depth), _matFrame), parent);
        }

        private static Material MakeSolidMat(Color c)
        {
            // Opaque, lit material; falls back to an unlit one when no diffuse shader is available.
            string[] candidates = { "Legacy Shaders/Diffuse", "Diffuse", "Standard", "Mobile/Diffuse" };
            Shader sh = null;
            // The first candidate that is both found and supported wins.
            foreach (string n in candidates)
            {
                sh = Shader.Find(n);
                if (sh != null && sh.isSupported)
                    break;
                // Resetting here means a shader that was found but is unsupported is never kept
                // after the loop ends.
                sh = null;
            }

            // The unlit fallback forces full alpha and uses render queue 2999.
            if (sh == null)
                return MakeMat(new Color(c.r, c.g, c.b, 1f), 2999);
            // A lit material keeps c exactly as given, alpha included.
            return new Material(sh) { color = c };
        }

        private GameObject MakeCube(string name, Vector3 localPos, Vector3 size, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // The cube's collider is removed at once with DestroyImmediate, so it never exists
            // alongside the object for the rest of the frame.
            Collider col = go.GetComponent<Collider>();
            if (col != null)
                DestroyImmediate(col);
            // worldPositionStays is false, so localPos and size are read in board space.
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            // The primitive cube is one unit on each side, so localScale equals the requested
            // size.
            go.transform.localScale = size;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }
        /// <summary>
        /// Appends an axis-aligned rectangle to the lists. The fill runs tl at the top-left corner
        /// to br at the bottom-right, with the other two corners at their midpoint.
        /// </summary>
        private static void AddRect(List<Vector3> v, List<Color> c, List<int> t,
            Vector2 center, float w, float h, Color tl, Color br, bool fill, float lw, Color line)
        {
            float x0 = center.x - w / 2f, x1 = center.x + w / 2f;
            float y0 = center.y - h / 2f, y1 = center.y + h / 2f;
            if (fill)
                AddQuad(v, c, t, x0, y0, x1, y1, tl, Color.Lerp(tl, br, 0.5f), br, Color.Lerp(tl, br, 0.5f));
            if (lw > 0f)
            {
                // The top and bottom strips take the full width, and the side strips fit between
                // them so no strip overlaps another.
                AddQuad(v, c, t, x0, y1 - lw, x1, y1, line, line, line, line); // top
                AddQuad(v, c, t, x0, y0, x1, y0 + lw, line, line, line, line); // bottom
                AddQuad(v, c, t, x0, y0 + lw, x0 + lw, y1 - lw, line, line, line, line); // left
                AddQuad(v, c, t, x1 - lw, y0 + lw, x1, y1 - lw, line, line, line, line); // right
            }
        }

        private static void AddRoundRect(List<Vector3> v, List<Color> c, List<int> t, Vector2 center,
            float w, float h, float r, Color tl, Color br, bool fill, float lw, Color line,
            int seg = 5)
        {
            float x0 = center.x - w / 2f, x1 = center.x + w / 2f, y0 = center.y - h / 2f, y1 = center.y + h / 2f;
            // The radius is clamped to half the shorter side so that opposite corner arcs cannot
            // cross.
            r = Mathf.Clamp(r, 0f, Mathf.Min(w, h) / 2f);
            List<Vector2> ring = RoundRectPoints(x0, y0, x1, y1, r, seg);
            if (fill)
            {
                // The fill is a triangle fan around a centre vertex that takes the average colour.
                int start = v.Count;
                v.Add(new Vector3(center.x, center.y, 0f));
                c.Add(Color.Lerp(tl, br, 0.5f));
                foreach (Vector2 p in ring)
                {
                    v.Add(new Vector3(p.x, p.y, 0f));
                    // t01 is a diagonal gradient value, 0 at the top-left and 1 at the
                    // bottom-right. At (x1, y0) it is (1 + 1) / 2 = 1, so that point gets br. The
                    // 1e-5 floor avoids dividing by zero.
                    float t01 = Mathf.Clamp01(((p.x - x0) / Mathf.Max(w, 1e-5f) + (y1 - p.y) / Mathf.Max(h, 1e-5f)) / 2f);
                    c.Add(Color.Lerp(tl, br, t01));
                }
                for (int j = ring.Count, k = 0; k < j; k++)
                {
                    t.Add(start);
                    t.Add(start + 1 + k);
                    // The modulo closes the fan back to the first ring point.
                    t.Add(start + 1 + (k + 1) % j);
                }
            }

            if (lw > 0f)
            {
                // The line width is capped at half the shorter side so the inner ring cannot turn
                // inside out.
                lw = Mathf.Min(lw, Mathf.Min(w, h) / 2f);
                // The inner radius r - lw keeps the band the same width around the corners. It
                // drops to a sharp corner when lw exceeds r.
                List<Vector2> inner = RoundRectPoints(x0 + lw, y0 + lw, x1 - lw, y1 - lw,
                    Mathf.Max(0f, r - lw), seg);
                // Both rings share seg, so both have (seg + 1) * 4 points and index k matches
                // across them.
                int ringCount = ring.Count, outerBase = v.Count;
                // The outline adds its own copy of the outer ring because those vertices take the
                // line colour, not the fill gradient.
                foreach (Vector2 p in ring)
                {
                    v.Add(new Vector3(p.x, p.y, 0f));
                    c.Add(line);
                }

                int innerBase = v.Count;
                foreach (Vector2 p in inner)
                {
                    v.Add(new Vector3(p.x, p.y, 0f));
                    c.Add(line);
                }

                // Each step between neighbouring points becomes a quad of two triangles joining
                // the outer and inner rings.
                for (int k = 0; k < ringCount; k++)
                {
                    int k2 = (k + 1) % ringCount;
                    t.Add(outerBase + k);
                    t.Add(outerBase + k2);
                    t.Add(innerBase + k2);
                    t.Add(outerBase + k);
                    t.Add(innerBase + k2);
                    t.Add(innerBase + k);
                }
            }
        }
        private static List<Vector2> RoundRectPoints(float x0, float y0, float x1, float y1, float r, int seg)
        {
            // The four corners are traced clockwise, starting at the top-right arc, and each
            // corner adds seg + 1 points.
            var p = new List<Vector2>((seg + 1) * 4);
            AddArc(p, new Vector2(x1 - r, y1 - r), r, 90f, 0f, seg);
            AddArc(p, new Vector2(x1 - r, y0 + r), r, 0f, -90f, seg);
            AddArc(p, new Vector2(x0 + r, y0 + r), r, -90f, -180f, seg);
            AddArc(p, new Vector2(x0 + r, y1 - r), r, 180f, 90f, seg);
            return p;
        }
        private static void AddArc(List<Vector2> pts, Vector2 c, float r, float a0, float a1, int seg)
        {
            // Both end angles are included. With seg 5 from 90 to 0, the angles are 90, 72, 54,
            // 36, 18 and 0.
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.Lerp(a0, a1, (float)i / seg) * Mathf.Deg2Rad;
                pts.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
        }

        private static void AddQuad(List<Vector3> v, List<Color> c, List<int> t,
            float x0, float y0, float x1, float y1, Color ctl, Color ctr, Color cbr, Color cbl)
        {
            // The vertex order is top-left, top-right, bottom-right, bottom-left (y1 is the top),
            // split into triangles (0,1,2) and (0,2,3).
            int i = v.Count;
            v.Add(new Vector3(x0, y1, 0f));
            c.Add(ctl);
            v.Add(new Vector3(x1, y1, 0f));
            c.Add(ctr);
            v.Add(new Vector3(x1, y0, 0f));
            c.Add(cbr);
            v.Add(new Vector3(x0, y0, 0f));
            c.Add(cbl);
            t.Add(i);
            t.Add(i + 1);
            t.Add(i + 2);
            t.Add(i);
            t.Add(i + 2);
            t.Add(i + 3);
        }

        private static void ApplyMesh(Mesh m, List<Vector3> v, List<Color> c, List<int> t)
        {
            // Clearing first drops the old triangles, so a new vertex list shorter than the old
            // one cannot leave stale indices behind.
            m.Clear();
            m.vertices = v.ToArray();
            m.colors = c.ToArray();
            m.triangles = t.ToArray();
            // Bounds are recomputed so culling uses the new extent.
            m.RecalculateBounds();
        }

        // --- scene ---

        private float CardRadius => _cs * 0.84f * Fillet;

        /// <summary>
        /// Redraws every cell outline into _cellMesh. Cells covered by an entry on the current page
        /// get a smaller, fainter marker.
        /// </summary>
        private void RebuildCells()
        {
            // The dirty flag is cleared even when no cell mesh exists.
            _cellsDirty = false;
            if (_cellMesh == null)
                return;
            bool[,] occupied = new bool[_cols, _rows];
            // Occupancy is marked only when the group and page indices are valid. The loops clamp
            // each entry to the grid, so an entry with X -1 and W 3 marks only columns 0 and 1.
            if (_groupIndex < Data.Groups.Count && _pageIndex < Group.Pages.Count)
                foreach (StashEntry e in Page.Entries)
                    for (int x = Mathf.Max(0, e.X); x < Mathf.Min(_cols, e.X + e.W); x++)
                        for (int y = Mathf.Max(0, e.Y); y < Mathf.Min(_rows, e.Y + e.H); y++)
                            occupied[x, y] = true;
            var v = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();
            float size = _cs * 0.84f;
            float lw = Mathf.Min(_cs * 0.022f, 0.0035f);
            Color line = _pal.CellLine;
            Color occupiedLine = new Color(line.r, line.g, line.b, line.a * 0.35f);
            Color wall = new Color(line.r, line.g, line.b, line.a * 0.2f);
            Color floor = new Color(line.r, line.g, line.b, line.a * 0.06f);
            // Corner detail drops from 5 segments to 1 on large grids. A 30x30 grid gives 900 * 73
            // = 65700, which is over 60000, so it uses 1.
            int seg = _cols * _rows * 73 > 60000 ? 1 : 5;
            for (int y = 0; y < _rows; y++)
                for (int x = 0; x < _cols; x++)
                {
                    bool occ = occupied[x, y];
                    float s = occ ? size * 0.55f : size;
                    AddRoundRect(v, c, t, FootprintCenter(x, y, 1, 1), s, s, s * Fillet,
                        wall, floor, false, occ ? lw * 0.7f : lw, occ ? occupiedLine : line, seg);
                }

            ApplyMesh(_cellMesh, v, c, t);
        }

        /// <summary>
        /// Chooses the palette card from the slot state. Any state not listed falls to the item's
        /// category, and -1 is used when the object lookup fails. The fill alphas are then scaled
        /// to 9.5% and the line alpha to 40%, so a top alpha of 1 becomes 0.095.
        /// </summary>
        private void CardColors(string itemId, SlotState st, out Color tl, out Color br, out Color line)
        {
            Palette.Card card;
            switch (st)
            {
                case SlotState.Error:
                    card = _pal.Error;
                    break;
                case SlotState.MissingParts:
                    card = _pal.Missing;
                    break;
                case SlotState.Loading:
                case SlotState.NotShown:
                    card = _pal.Loading;
                    break;
                default:
                {
                    FVRObject o = LookupObject(itemId);
                    card = _pal.ForCategory(o != null ? (int)o.Category : -1);
                    break;
                }
            }

            tl = card.Top;
            br = card.Bottom;
            line = card.Line;
            tl.a *= 0.095f;
            br.a *= 0.095f;
            line.a *= 0.4f;
        }

        private static Material MakeMat(Color c, int queue)
        {
            // Tries unlit sprite and UI shaders first and the Standard shader last. The render
            // queue is set explicitly by the caller.
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null)
                sh = Shader.Find("UI/Default");
            if (sh == null)
                sh = Shader.Find("Unlit/Color");
            if (sh == null)
                sh = Shader.Find("Standard");
            return new Material(sh) { color = c, renderQueue = queue };
        }

        private Material MakeTextMaterial(int queue)
        {
            // With depth testing turned off, text shares the font's own material.
            if (!StashBoardPlugin.DepthTestedText.Value)
                return _font.material;
            Shader sh = Shader.Find("UI/Default");
            if (sh == null)
            {
                StashBoardPlugin.Log.LogWarning("UI/Default shader not found; text will use the default font material.");
                return _font.material;
            }

            // The copy points at the font atlas, so it must be refreshed whenever the atlas is
            // rebuilt.
            var m = new Material(sh) { mainTexture = _font.material.mainTexture };
            // This sample-add keeps RGB at white and takes alpha from the atlas, so the vertex
            // colour sets the glyph colour.
            m.SetVector("_TextureSampleAdd", new Vector4(1f, 1f, 1f, 0f));
            m.SetVector("_ClipRect", new Vector4(-32767f, -32767f, 32767f, 32767f)); // keep MaskUtilities happy
            // The value 4 is CompareFunction.LessEqual, which makes text depth-tested.
            m.SetFloat("unity_GUIZTestMode", 4f);
            m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// A rebuild of the dynamic font atlas replaces its texture. Materials that are the font
        /// material itself follow it, but separate copies keep the old texture until they are
        /// updated here. Rebuilds of other fonts are ignored.
        /// </summary>
        private void OnFontTextureRebuilt(Font f)
        {
            if (f != _font)
                return;
            if (_textMat != null && _textMat != _font.material)
                _textMat.mainTexture = _font.material.mainTexture;
            if (_textShadowMat != null && _textShadowMat != _font.material)
                _textShadowMat.mainTexture = _font.material.mainTexture;
            if (_tooltipTextMat != null && _tooltipTextMat != _font.material)
                _tooltipTextMat.mainTexture = _font.material.mainTexture;
            if (_dlgTextMat != null && _dlgTextMat != _font.material)
                _dlgTextMat.mainTexture = _font.material.mainTexture;
        }
        private Texture2D DotTexture()
        {
            // The texture is created once and reused.
            if (_dotTexture != null)
                return _dotTexture;
            _dotTexture = new Texture2D(32, 32, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[32 * 32];
            float max = 15f;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = x + 0.5f - 16f, dy = y + 0.5f - 16f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // This gives an anti-aliased disc of radius 15 pixels around the centre. Alpha
                    // is 1 up to a distance of 14.5 and 0 past 15.5; a pixel at distance 15 gets
                    // 0.5, or 127.
                    float a = Mathf.Clamp01(max - d + 0.5f);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }

            _dotTexture.SetPixels32(px);
            _dotTexture.Apply();
            return _dotTexture;
        }

        /// <summary>
        /// Divides each channel by 0.75 to brighten it, clamped to 1, with alpha fixed at 0.97. For
        /// example, 0.6 becomes 0.8 and 0.9 becomes 1.
        /// </summary>
        private static Color Tint(Color c) =>
            new Color(Mathf.Clamp01(c.r / 0.75f), Mathf.Clamp01(c.g / 0.75f), Mathf.Clamp01(c.b / 0.75f), 0.97f);

        // --- buttons ---

        // Rounded rectangle: a shaded fill, then an outline ring; cached per size.
        private Mesh ButtonMesh(Vector2 size)
        {
            // The key packs both sizes rounded to units of 1e-5, so sizes closer than that share
            // one mesh.
            long key = ((long)Mathf.RoundToInt(size.x * 100000f) << 32) ^ Mathf.RoundToInt(size.y * 100000f);
            // The null check also rejects a cached mesh that Unity has already destroyed.
            if (_buttonMeshes.TryGetValue(key, out Mesh shared) && shared != null)
                return shared;
            float w = Mathf.Max(size.x, 1e-5f), h = Mathf.Max(size.y, 1e-5f);
            float r = Mathf.Min(w, h) * 0.18f;
            float lw = Mathf.Min(0.0024f * _ui, Mathf.Min(w, h) * 0.08f);
            var v = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();
            // The fill pass has no outline and uses 4 segments per corner.
            AddRoundRect(v, c, t, Vector2.zero, w, h, r, Color.white, Color.white, true, 0f, Color.clear, 4);
            // fillEnd marks where the outline vertices begin, so the loop below can shade the two
            // parts differently.
            int fillEnd = v.Count;
            AddRoundRect(v, c, t, Vector2.zero, w, h, r, Color.clear, Color.clear, false, lw, Color.white, 4);
            for (int i = 0; i < v.Count; i++)
            {
                float ny = Mathf.Clamp01((v[i].y + h / 2f) / h);
                // The fill brightens from 0.6 at the bottom to 0.86 at the top. The outline goes
                // from 0.48 to 1 along a squared curve, so most of its highlight is near the top.
                float g = i < fillEnd ? Mathf.Lerp(0.6f, 0.86f, ny) : Mathf.Lerp(0.48f, 1f, ny * ny);
                c[i] = new Color(g, g, g, 1f);
                // Vertices are scaled to unit size and the body's localScale restores the real
                // size. Radius and line width are already baked in from the actual size, which is
                // why the cache is per size.
                v[i] = new Vector3(v[i].x / w, v[i].y / h, 0f);
            }

            shared = new Mesh { name = "StashBoardButton" };
            ApplyMesh(shared, v, c, t);
            _buttonMeshes[key] = shared;
            return shared;
        }

        private GameObject MakeButtonBody(string name, Vector3 localPos, Vector2 size, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            // The unit-sized mesh is stretched to the button size here.
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = ButtonMesh(size);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        private MeshFilter AttachIcon(BoardButton b, Mesh mesh)
        {
            var go = new GameObject("Icon");
            go.transform.SetParent(b.Renderer.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, -0.003f);
            // Undo the button body's non-uniform scale so the icon keeps its proportions.
            float s = b.Layer == 2 ? _modalScale : 1f;
            // For a button of size (0.1, 0.05) with s 1, the icon scale is (10, 20), which cancels
            // the parent's (0.1, 0.05). Layer 2 buttons are also multiplied by _modalScale.
            go.transform.localScale = new Vector3(s / Mathf.Max(1e-5f, b.Size.x), s / Mathf.Max(1e-5f, b.Size.y), 1f);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Buttons on any layer above 0 use the dialog icon material.
            mr.sharedMaterial = b.Layer > 0 ? _matDlgIcon : _matIcon;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mf;
        }

        private GameObject MakeMeshObject(string name, Transform parent, Vector3 localPos, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            // With no parent given, the object is placed directly on the board.
            go.transform.SetParent(parent != null ? parent : transform, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Every mesh placed straight on a window is built for that window.
            if (_modalRoot != null && parent == _modalRoot.transform) _modalMeshes.Add(mesh);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Builds a single solid triangle as a standalone mesh.
        /// </summary>
        private static Mesh ArrowMesh(float w, float h, int dir, Color color)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();
            AddArrow(v, c, t, Vector2.zero, w, h, dir, color);
            var m = new Mesh();
            ApplyMesh(m, v, c, t);
            return m;
        }

        private static void AddArrow(List<Vector3> v, List<Color> c, List<int> t,
            Vector2 at, float w, float h, int dir, Color color)
        {
            // Pointing up in local space; dir 0=up, 1=right, 2=down, 3=left.
            Quaternion q = Quaternion.Euler(0f, 0f, -90f * dir);
            int i = v.Count;
            // The triangle is centred on at, with base width w at -h/2 and the tip at +h/2.
            v.Add((Vector3)at + q * new Vector3(-w / 2f, -h / 2f, 0f));
            v.Add((Vector3)at + q * new Vector3(0f, h / 2f, 0f));
            v.Add((Vector3)at + q * new Vector3(w / 2f, -h / 2f, 0f));
            c.Add(color);
            c.Add(color);
            c.Add(color);
            t.Add(i);
            t.Add(i + 1);
            t.Add(i + 2);
        }

        // Padlock: body, dark keyhole, a half-ring shackle and its legs; open, the shackle is lifted.
        private static Mesh PadlockMesh(float s, bool closed, Color color)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();
            var keyhole = new Color(0.1f, 0.1f, 0.1f, 0.95f);
            // Body.
            AddQuad(v, c, t, -0.34f * s, -0.50f * s, 0.34f * s, -0.02f * s, color, color, color, color);
            // Dark keyhole slot.
            AddQuad(v, c, t, -0.05f * s, -0.36f * s, 0.05f * s, -0.16f * s, keyhole, keyhole, keyhole, keyhole);
            // Shackle arc.
            float hr = 0.22f * s, arm = 0.085f * s;
            // When open, the shackle and the left leg's lower end rise by 0.12 * s.
            float lift = closed ? 0f : 0.12f * s;
            float armTop = 0.2f * s + lift;
            // Fifteen angles from 0 to pi each add an inner and an outer point around the shackle
            // centre at armTop. Each new pair forms a quad with the pair before it.
            for (int i = 0; i <= 14; i++)
            {
                float a = Mathf.PI * i / 14f;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                v.Add(new Vector3(dir.x * (hr - arm / 2f), armTop + dir.y * (hr - arm / 2f), 0f));
                c.Add(color);
                v.Add(new Vector3(dir.x * (hr + arm / 2f), armTop + dir.y * (hr + arm / 2f), 0f));
                c.Add(color);
                if (i > 0)
                {
                    int n = v.Count - 4;
                    t.Add(n);
                    t.Add(n + 1);
                    t.Add(n + 3);
                    t.Add(n);
                    t.Add(n + 3);
                    t.Add(n + 2);
                }
            }

            // Legs down to the body; open, only the left leg is drawn, raised by the lift.
            AddQuad(v, c, t, -hr - arm / 2f, -0.02f * s + (closed ? 0f : lift),
                -hr + arm / 2f, armTop, color, color, color, color);
            // When closed, both legs run from the top of the body to armTop.
            if (closed)
                AddQuad(v, c, t, hr - arm / 2f, -0.02f * s, hr + arm / 2f, armTop,
                    color, color, color, color);
            var m = new Mesh();
            ApplyMesh(m, v, c, t);
            return m;
        }

        // Circular arrow: a 290-degree arc with an arrowhead at its start.
        private static Mesh ResetIconMesh(float r, float lw, Color color)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();
            // The arc runs from 110 to 400 degrees, which is 290 degrees, sampled as 25 pairs of
            // inner and outer points.
            float startDeg = 110f, endDeg = 400f;
            for (int i = 0; i <= 24; i++)
            {
                float a = Mathf.Lerp(startDeg, endDeg, i / 24f) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                v.Add(dir * (r - lw / 2f));
                c.Add(color);
                v.Add(dir * (r + lw / 2f));
                c.Add(color);
                if (i > 0)
                {
                    int n = v.Count - 4;
                    t.Add(n);
                    t.Add(n + 1);
                    t.Add(n + 3);
                    t.Add(n);
                    t.Add(n + 3);
                    t.Add(n + 2);
                }
            }

            // The arrowhead sits on the arc's start point at radius r.
            float ea = startDeg * Mathf.Deg2Rad;
            Vector2 head = new Vector2(Mathf.Cos(ea), Mathf.Sin(ea)) * r;
            // The arrowhead points clockwise along the tangent, away from the arc.
            Vector2 tangent = new Vector2(Mathf.Sin(ea), -Mathf.Cos(ea));
            Vector2 outward = new Vector2(Mathf.Cos(ea), Mathf.Sin(ea));
            int j = v.Count;
            // The tip is 2.4 line widths ahead along the tangent. The base spans 2 line widths to
            // each side and sits 0.5 line widths back.
            v.Add(head + tangent * lw * 2.4f);                 // tip
            v.Add(head + outward * lw * 2f - tangent * lw * 0.5f);
            v.Add(head - outward * lw * 2f - tangent * lw * 0.5f);
            c.Add(color);
            c.Add(color);
            c.Add(color);
            t.Add(j);
            t.Add(j + 1);
            t.Add(j + 2);
            var m = new Mesh();
            ApplyMesh(m, v, c, t);
            return m;
        }

        // Trash can: handle, lid, tapered body and three dark slots.
        private static Mesh TrashIconMesh(float s, Color body, Color slot)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();
            // The handle is a narrow bar above the lid.
            AddQuad(v, c, t, -0.13f * s, 0.40f * s, 0.13f * s, 0.48f * s, body, body, body, body);
            // The lid is the widest part, 0.88 * s across.
            AddQuad(v, c, t, -0.44f * s, 0.30f * s, 0.44f * s, 0.38f * s, body, body, body, body);
            // The body is a trapezoid, 0.72 * s wide at the top and 0.56 * s at the bottom.
            int trap = v.Count;
            v.Add(new Vector3(-0.36f * s, 0.25f * s, 0f));
            v.Add(new Vector3(0.36f * s, 0.25f * s, 0f));
            v.Add(new Vector3(0.28f * s, -0.48f * s, 0f));
            v.Add(new Vector3(-0.28f * s, -0.48f * s, 0f));
            c.Add(body);
            c.Add(body);
            c.Add(body);
            c.Add(body);
            t.Add(trap);
            t.Add(trap + 1);
            t.Add(trap + 2);
            t.Add(trap);
            t.Add(trap + 2);
            t.Add(trap + 3);
            // Slots stay fully inside the can body.
            for (int i = -1; i <= 1; i++)
                AddQuad(v, c, t, i * 0.15f * s - 0.03f * s, -0.36f * s,
                    i * 0.15f * s + 0.03f * s, 0.14f * s, slot, slot, slot, slot);
            var m = new Mesh();
            ApplyMesh(m, v, c, t);
            return m;
        }
    }
}
