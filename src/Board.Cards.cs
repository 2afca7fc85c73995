using System;
using System.Collections.Generic;
using System.Globalization;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        /// <summary>The back screen's decoration, built as one mesh of flat vertex colors and drawn
        /// with the screen-effects material.</summary>
        private GameObject BuildScreenFx(string name, Transform parent, float x0, float y0, float x1, float y1,
            float corner, Action<List<Vector3>, List<Color>, List<int>> extra)
        {
            float sc = _ui;
            float w = x1 - x0, h = y1 - y0;
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();

            // The bezel frame: four strips, darkest at the edge.
            Color shade = new Color(0, 0, 0, 0.55f), clear = new Color(0, 0, 0, 0);
            // Worked example: sc 1 on a 0.5 × 0.3 screen gives min(0.028, 0.036) = 0.028. The
            // bottom strip is 0.6 of that and the side strips 0.8.
            float bz = Mathf.Min(0.028f * sc, Mathf.Min(w, h) * 0.12f);
            AddQuad(verts, cols, tris, x0, y1 - bz, x1, y1, shade, shade, clear, clear);
            AddQuad(verts, cols, tris, x0, y0, x1, y0 + bz * 0.6f, clear, clear, shade, shade);
            AddQuad(verts, cols, tris, x0, y0, x0 + bz * 0.8f, y1, shade, clear, clear, shade);
            AddQuad(verts, cols, tris, x1 - bz * 0.8f, y0, x1, y1, clear, shade, shade, clear);

            // A diffuse light across the top edge, fading down.
            Color sheen = new Color(1f, 1f, 1f, 0.035f), sheenClear = new Color(1, 1, 1, 0);
            AddQuad(verts, cols, tris, x0, y1 - h * 0.45f, x1, y1, sheen, sheen, sheenClear, sheenClear);

            // Corner brackets at the four corners: two short arms each, in the accent color.
            if (corner > 0f)
            {
                Color tint = new Color(_pal.Accent.r, _pal.Accent.g, _pal.Accent.b, 0.85f);
                float cSize = Mathf.Min(corner, Mathf.Min(w, h) * 0.2f);
                float armT = 0.0028f * sc, inset = 0.004f * sc;
                float ix0 = x0 + inset, ix1 = x1 - inset, iy0 = y0 + inset, iy1 = y1 - inset;
                AddQuad(verts, cols, tris, ix0, iy1 - armT, ix0 + cSize, iy1, tint, tint, tint, tint);          // TL arms
                // Each vertical arm starts armT below the horizontal one, so the corner square is
                // drawn once. Drawn twice at 0.85 alpha, it would show as a darker spot.
                AddQuad(verts, cols, tris, ix0, iy1 - cSize, ix0 + armT, iy1 - armT, tint, tint, tint, tint);
                AddQuad(verts, cols, tris, ix1 - cSize, iy1 - armT, ix1, iy1, tint, tint, tint, tint);          // TR arms
                AddQuad(verts, cols, tris, ix1 - armT, iy1 - cSize, ix1, iy1 - armT, tint, tint, tint, tint);
                AddQuad(verts, cols, tris, ix0, iy0, ix0 + cSize, iy0 + armT, tint, tint, tint, tint);          // BL arms
                AddQuad(verts, cols, tris, ix0, iy0 + armT, ix0 + armT, iy0 + cSize, tint, tint, tint, tint);
                AddQuad(verts, cols, tris, ix1 - cSize, iy0, ix1, iy0 + armT, tint, tint, tint, tint);          // BR arms
                AddQuad(verts, cols, tris, ix1 - armT, iy0 + armT, ix1, iy0 + cSize, tint, tint, tint, tint);
            }

            // The extra callback appends to the same lists after the built-in quads, so its
            // triangle indices must count from the current verts.Count.
            if (extra != null) extra(verts, cols, tris);

            var mesh = new Mesh();
            mesh.name = "StashBoardScreenFx";
            ApplyMesh(mesh, verts, cols, tris);
            var fx = MakeMeshObject(name, transform, new Vector3(0, 0, 0.0001f), mesh, _matScreenFx);
            ToParent(fx, parent);
            return fx;
        }

        private void AddBolt(Vector3 localPos, Transform parent, int index)
        {
            float r = 0.011f * _ui;
            var bolt = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bolt.name = "Bolt";
            var col = bolt.GetComponent<Collider>();
            // With its collider gone, the bolt catches no raycasts or physics.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            bolt.transform.SetParent(transform, false);
            bolt.transform.localPosition = new Vector3(localPos.x, localPos.y, -0.001f);
            bolt.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Unity's cylinder is 1 across and 2 tall at unit scale, so r is the bolt's diameter.
            // The head is 0.004 thick, which puts its face at z −0.003.
            bolt.transform.localScale = new Vector3(r, 0.002f, r);
            var mr = bolt.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _matBolt;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ToParent(bolt, parent);

            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();
            Color slot = new Color(0, 0, 0, 0.65f);
            // The slot spans 0.72 of the bolt's diameter.
            AddQuad(verts, colors, tris, -r * 0.36f, -r * 0.07f, r * 0.36f, r * 0.07f, slot, slot, slot, slot);
            var mesh = new Mesh();
            ApplyMesh(mesh, verts, colors, tris);
            // At z −0.0032 the slot sits just in front of the bolt face at −0.003.
            var slotGo = MakeMeshObject("BoltSlot", transform,
                new Vector3(localPos.x, localPos.y, -0.0032f), mesh, _matIcon);
            // Each bolt's slot is turned differently: index 0, 1 and 2 give 25°, 72° and 119°.
            slotGo.transform.localRotation = Quaternion.Euler(0f, 0f, 25f + index * 47f);
            ToParent(slotGo, parent);
        }

        /// <summary>The inside of the modal body — a darker rounded recess with a faint light rim,
        /// so it reads as sunken into the modal rather than as yet another flat panel.</summary>
        private void DialogInset(float cx, float cy, float w, float h)
        {
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            AddRoundRect(verts, cols, tris, Vector2.zero, w, h, 0.008f * _ui,
                new Color(0, 0, 0, 0.30f), new Color(0, 0, 0, 0.42f), true, 0.0018f * _ui,
                new Color(1f, 1f, 1f, 0.07f), 5);
            var mesh = new Mesh();
            ApplyMesh(mesh, verts, cols, tris);
            MakeMeshObject("Inset", _modalRoot.transform, new Vector3(cx, cy, -0.001f), mesh, _matDlgInset);
        }

        // --- primitive helpers ------------------------------------------------

        private GameObject MakeQuad(string name, Vector3 localPos, Vector2 size, Material mat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            var col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        private TextMesh MakeText(string name, Vector3 localPos, float charSize, TextAnchor anchor)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            var tm = go.AddComponent<TextMesh>();
            tm.font = _font;
            // The fixed size 64 is the size FitLabels measures ink at; the size on the board comes
            // only from characterSize.
            tm.fontSize = 64;
            tm.characterSize = charSize;
            tm.anchor = anchor;
            tm.alignment = TextAlignment.Left;
            tm.color = Color.white;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = _textMat != null ? _textMat : _font.material;
            // UpdateTextVisibility only acts on a change of side. Text made while the player is
            // behind the board therefore has to start hidden here to match the rest.
            r.enabled = !_textHidden;
            _textRenderers.Add(r);
            return tm;
        }

        /// <summary>Hides all text while the player's head is behind the board and shows it again
        /// once they are in front; the renderers are only touched when that side changes.</summary>
        private void UpdateTextVisibility()
        {
            var player = GM.CurrentPlayerBody;
            if (player == null || player.Head == null) return;
            // All board content sits at negative local z, so a head at positive local z is behind
            // the board.
            bool behind = transform.InverseTransformPoint(player.Head.position).z > 0f;
            if (behind == _textHidden) return;

            _textHidden = behind;
            // Destroyed renderers compare equal to null in Unity, so they are pruned before the
            // loop touches them.
            _textRenderers.RemoveAll(r => r == null);
            foreach (var r in _textRenderers) r.enabled = !behind;
        }

        private BoardButton AddButton(string label, Vector3 localPos, Vector2 size, Action onPress)
        { return AddButton(label, localPos, size, onPress, 0, null); }

        /// <param name="layer">0 board, 1 the set dropdown, 2 a window (options or confirm).</param>
        /// <param name="parent">Parent for the button and its label; null keeps the default screen parent.</param>
        private BoardButton AddButton(string label, Vector3 localPos, Vector2 size, Action onPress, int layer, Transform parent)
        {
            bool dlg = layer > 0;
            var body = MakeButtonBody("Button_" + label, localPos, size, dlg ? _matDlgButton : _matButton);

            // The label sits 0.002 in front of the button body.
            var tm = MakeText("Label_" + label, localPos + new Vector3(0f, 0f, -0.002f),
                0.0028f * _ui, TextAnchor.MiddleCenter);
            tm.text = label;
            tm.fontStyle = FontStyle.Bold;
            if (dlg) tm.GetComponent<MeshRenderer>().sharedMaterial = _dlgTextMat;

            if (parent != null)
            {
                // worldPositionStays keeps the body and label where they were placed when they are
                // reparented.
                body.transform.SetParent(parent, true);
                tm.transform.SetParent(parent, true);
            }

            var b = new BoardButton
            {
                Name = label,
                LocalPos = localPos,
                Size = size,
                Renderer = body.GetComponent<MeshRenderer>(),
                OnPress = onPress,
                Layer = layer,
                Label = tm,
                Normal = dlg ? _matDlgButton : _matButton,
                HoverMat = dlg ? _matDlgButtonHover : _matButtonHover,
                LitMat = dlg ? _matDlgButtonLit : _matButtonLit
            };
            _buttons.Add(b);
            AddPointable(body, BoardPointable.PointKind.Button, b);
            return b;
        }

        private void SetHitPad(BoardButton b, float pad)
        {
            b.Pad = pad;
            var col = b.Renderer != null ? b.Renderer.GetComponent<BoxCollider>() : null;
            if (col != null)
                col.size = new Vector3(1f + 2f * pad / Mathf.Max(0.0001f, b.Size.x),
                    1f + 2f * pad / Mathf.Max(0.0001f, b.Size.y), col.size.z);
        }

        /// <summary>Input gating: the nav handle is reachable only with no modal up; while a modal
        /// is up only layer-2 buttons respond; otherwise every button below layer 2 does.</summary>
        private bool Usable(BoardButton b)
        {
            if (b.Renderer == null || !b.Renderer.gameObject.activeInHierarchy) return false;
            // The handle is checked before the layer rule, so its layer plays no part in whether
            // it is usable.
            if (b.IsHandle) return _modal == ModalKind.None;
            return _modal == ModalKind.None ? b.Layer < 2 : b.Layer == 2;
        }

        private void UpdateTexts()
        {
            if (_pageText != null)
                _pageText.text = "<size=44><color=#" + ColorUtility.ToHtmlStringRGB(_pal.Muted) +
                                 ">PAGE</color></size>  " + (_pageIndex + 1) + " / " + Group.Pages.Count;
            // The handle's own label carries the group name — its text changes with the group.
            if (_groupButton != null && _groupButton.Label != null)
                _groupButton.Label.text = GroupLabel();
        }

        /// <summary>
        /// "?" stands in when the group index is past the end of the list.
        /// </summary>
        private string GroupLabel() { return _groupIndex < Data.Groups.Count ? Group.Name : "?"; }

        /// <summary>What the name plate says: the display name, else the itemID, with the caliber's
        /// dotted form put back where the name spells it without its dots.</summary>
        private static string NameOf(StashEntry e)
        {
            var raw = !string.IsNullOrEmpty(e.DisplayName) ? e.DisplayName : (e.ItemID ?? "?");
            return WithCaliberDot(raw, e.Caliber);
        }

        /// <summary>`name` with its caliber written in its dotted form — when the name contains the
        /// caliber with the dots stripped, as a separate run, that run is replaced by the caliber.</summary>
        private static string WithCaliberDot(string name, string cal)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(cal) || cal.IndexOf('.') < 0) return name;
            if (name.IndexOf(cal, StringComparison.OrdinalIgnoreCase) >= 0) return name; // dotted form shown anyway
            string bare = cal.Replace(".", string.Empty).Trim();
            if (bare.Length < 4) return name; // too short to match reliably
            int at = name.IndexOf(bare, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return name;
            int end = at + bare.Length;
            // Only a run that stands on its own — a match with a letter or digit on either side is
            // part of a longer token and stays as it is.
            bool standsAlone = (at == 0 || !char.IsLetterOrDigit(name[at - 1]))
                      && (end >= name.Length || !char.IsLetterOrDigit(name[end]));
            // Worked example: caliber ".45 ACP" strips to "45 ACP". In "M1911 45 ACP" that run
            // stands alone, so the name becomes "M1911 .45 ACP"; in "X45 ACP" the X beside it
            // leaves the name as it is.
            return standsAlone ? name.Substring(0, at) + cal.Trim() + name.Substring(end) : name;
        }

        /// <summary>The corner's round count: 0 = nothing to show. A lone cartridge counts as one.</summary>
        private static int RoundCount(StashEntry e)
        {
            int n = e.Proxies != null ? e.Proxies.Count : 0;
            if (n > 0)
            {
                // Worked example: an entry with 9 proxies shows 10.
                return n + 1; // the entry itself is one more
            }
            FVRObject obj = LookupObject(e.ItemID);
            return obj != null && obj.Category == FVRObject.ObjectCategory.Cartridge ? 1 : 0;
        }

        private static FVRObject LookupObject(string itemId)
        {
            FVRObject obj;
            return !string.IsNullOrEmpty(itemId) && IM.OD.TryGetValue(itemId, out obj) ? obj : null;
        }

        private void SetSlot(StashEntry e, SlotState st)
        {
            Slot s;
            // A card whose Fill has been destroyed is built anew, just like an entry seen for the
            // first time.
            if (!_slots.TryGetValue(e.Id, out s) || s.Fill == null)
            {
                s = new Slot();
                var pos = FootprintCenter(e.X, e.Y, e.W, e.H);
                // The body is the cell footprint minus one gap, so cards leave a thin board-colored
                // channel between them.
                float gap = _cs * 0.12f;
                // Worked example: with _cs 0.1 the gap is 0.012, so a two-cell-wide card is 0.188
                // wide.
                s.W = e.W * _cs - gap;
                s.H = e.H * _cs - gap;
                s.Fill = new GameObject("Card");
                s.Fill.transform.SetParent(transform, false);
                s.Fill.transform.localPosition = new Vector3(pos.x, pos.y, -0.001f);

                // The card is its own mesh, rebuilt whenever its state changes.
                s.Mesh = new Mesh();
                var mf = s.Fill.AddComponent<MeshFilter>();
                mf.sharedMesh = s.Mesh;
                var mr = s.Fill.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _matCards;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                AddPointable(s.Fill, BoardPointable.PointKind.Slot, e, new Vector3(s.W, s.H, 0.02f));

                if (StashBoardPlugin.ShowItemNames.Value)
                {
                    float pad = _edge / 2f + Mathf.Max(CardRadius * 0.45f, 0.012f);
                    string full = NameOf(e);
                    // The name sits top-right; the caliber anchors bottom-left. FitLabels fits each
                    // to its corner's own space.
                    s.Texts.Add(MakeSlotText("SlotName", new Vector3(pos.x + e.W * _cs / 2f - pad, pos.y + e.H * _cs / 2f - pad, s.TextZ),
                        LabelCharSize * _gu, TextAnchor.UpperRight, full, s.W - pad * 1.5f, Color.white, true));
                }
                // Pad and CaliberMax are set even when names are hidden, because FitLabels sizes
                // caliber labels from Pad.
                s.Pad = _edge / 2f + Mathf.Max(CardRadius * 0.45f, 0.012f);
                s.CaliberMax = s.W - s.Pad * 1.5f;
                if (!string.IsNullOrEmpty(e.Caliber)) AddCaliberText(s, e);
                if (CornerCount(e, out _) != null) AddCountText(s, e);

                _slots[e.Id] = s;
                // Force the first paint to build the card mesh like every later change.
                s.State = (SlotState)(-1);
                _cellsDirty = true;
            }

            /*
             * The card's own shape, as a mesh with two tones: the rounded body in the state's
             * colors and a faint highlight band along its top edge.
             */
            if (s.State != st)
            { // re-tessellating an unchanged card is wasted work
            s.State = st;
            Color fill, edge, accent;
            CardColors(e.ItemID, st, out fill, out edge, out accent);

            // A loaded container entry shows no fill or edge of its own, only its accent.
            if (_containerEntries.Contains(e.Id) && st == SlotState.Loaded) fill.a = edge.a = 0f;

            // Worked example: _cs 0.1 gives min(0.0025, 0.004) = 0.0025.
            float radius = Mathf.Min(_cs * 0.025f, 0.004f);
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            AddRoundRect(verts, cols, tris, Vector2.zero, s.W, s.H, CardRadius, fill, edge, true, radius, accent, 5);

            // The highlight band along the top edge, kept clear of the rounded corners.
            float r = Mathf.Max(CardRadius, radius);
            float band = Mathf.Min(_cs * 0.06f, 0.012f);
            Color hl = new Color(1f, 1f, 1f, 0.10f), hlClear = new Color(1f, 1f, 1f, 0);
            float y1 = s.H / 2f - radius, y0 = y1 - band;
            AddQuad(verts, cols, tris, -s.W / 2f + r, y0, s.W / 2f - r, y1, hl, hl, hlClear, hlClear);

            ApplyMesh(s.Mesh, verts, cols, tris);
            }

            // The error and missing-parts sets are kept in step on every call, including calls
            // that leave the mesh as it is.
            if (st == SlotState.Error) _errorEntries.Add(e.Id);
            else _errorEntries.Remove(e.Id);
            if (st == SlotState.MissingParts) _lossyEntries.Add(e.Id);
            else _lossyEntries.Remove(e.Id);
        }

        private void AddCaliberText(Slot s, StashEntry e)
        {
            // Idempotent: a slot carries at most one caliber label.
            foreach (var t in s.Texts) if (t.Go != null && t.Go.name == "SlotCaliber") return;

            var pos = FootprintCenter(e.X, e.Y, e.W, e.H);
            float pad = _edge / 2f + Mathf.Max(CardRadius * 0.45f, 0.012f);
            s.Texts.Add(MakeSlotText("SlotCaliber", new Vector3(pos.x - e.W * _cs / 2f + pad, pos.y - e.H * _cs / 2f + pad, s.TextZ),
                CaliberCharSize * _gu, TextAnchor.LowerLeft, e.Caliber, s.W - pad * 1.5f, new Color(0.86f, 0.89f, 0.93f, 1f), false));
        }

        /// <summary>Adds the bottom-right count label, once, when the slot has a count to show.</summary>
        private void AddCountText(Slot s, StashEntry e)
        {
            foreach (var t in s.Texts) if (t.Go != null && t.Go.name == "SlotCount") return;
            var pos = FootprintCenter(e.X, e.Y, e.W, e.H);
            float pad = _edge / 2f + Mathf.Max(CardRadius * 0.45f, 0.012f);
            Color countColor;
            string count = CornerCount(e, out countColor);
            if (count == null) return;
            s.Texts.Add(MakeSlotText("SlotCount", new Vector3(pos.x + e.W * _cs / 2f - pad, pos.y - e.H * _cs / 2f + pad, s.TextZ),
                LabelCharSize * _gu, TextAnchor.LowerRight, count, s.W - pad * 1.5f, countColor, true));
        }

        /// <summary>What a slot's corner stands for: the round count in white, else the entry's
        /// capacity in the capacity color, else nothing.</summary>
        private string CornerCount(StashEntry e, out Color color)
        {
            color = Color.white;
            int rounds = RoundCount(e);
            if (rounds > 0)
            {
                // A single displayed round whose slot holds at most one shows no count — a constant
                // "1" says nothing.
                Displayed disp;
                var shownRound = _displayed.TryGetValue(e.Id, out disp) ? disp.Obj as FVRFireArmRound : null;
                // rounds is 1 only for a lone cartridge with no proxies, since any proxy makes it
                // at least 2.
                if (shownRound != null && rounds <= 1 && SlotMaxRounds(shownRound) <= 1) return null;
                return rounds.ToString();
            }
            if (e.Capacity > 0) { color = CapacityColor; return e.Capacity.ToString(); }
            return null; // no corner rather than a guessed one
        }

        private void RefreshCountText(StashEntry e)
        {
            Slot s;
            if (!_slots.TryGetValue(e.Id, out s)) return;
            Color countColor;
            string count = CornerCount(e, out countColor);
            foreach (var t in s.Texts)
            {
                if (t.Go == null || t.Go.name != "SlotCount") continue;
                // A count that has gone becomes empty text instead of removing the label, so a
                // later count reuses the label.
                t.Full = count ?? string.Empty;
                t.SetText(t.Full);
                t.Main.color = countColor;
                // Setting pass 0 and the current frame queues a refit, measured no earlier than
                // the frame after next.
                t.FitPass = 0;
                t.FitFrame = Time.frameCount;
                return;
            }
            if (count != null) AddCountText(s, e); // count arrived late (firearm's chamber populated after spawn)
        }

        /// <summary>Creates one slot string — its TextMesh, its shadow copy, and its full text. The
        /// first guess is the plain estimate; FitLabels replaces whatever lands with the measured fit.</summary>
        private SlotText MakeSlotText(string name, Vector3 localPos, float charSize, TextAnchor anchor,
            string full, float maxW, Color color, bool bold)
        {
            var s = new SlotText();
            var main = MakeText(name, localPos, charSize, anchor);
            main.color = color;
            if (bold) main.fontStyle = FontStyle.Bold;
            s.Go = main.gameObject;
            s.Main = main;

            if (_textShadowMat != null && _textShadowMat != _font.material)
            {
                // A dark copy behind, child of the text, so it shows and hides with it for free.
                var shade = MakeText(name + "Shadow", Vector3.zero, charSize, anchor);
                shade.transform.SetParent(main.transform, false);
                float off = charSize * 0.55f;
                // At z 0.0004 the shadow sits behind its text.
                shade.transform.localPosition = new Vector3(off, -off, 0.0004f);
                shade.color = new Color(0f, 0f, 0f, 0.85f);
                if (bold) shade.fontStyle = FontStyle.Bold; // the shadow takes the weight too
                shade.GetComponent<MeshRenderer>().sharedMaterial = _textShadowMat;
                s.Shadow = shade;
            }

            s.Full = full;
            s.MaxW = maxW;
            s.SetText(FirstGuess(full, maxW, charSize));
            s.FitPass = 0; // measured against the real geometry once it has been built
            s.FitFrame = Time.frameCount; // never measure the geometry of the frame the text was created
            return s;
        }

        // --- measuring what a TextMesh really drew -----------------------------------
        //
        // The fit compares the ink width the font reports for a string with the width its
        // renderer's bounds show on the board, and derives from that the board units one
        // font unit takes at a given characterSize.

        /// <summary>The width a text renderer covers, in the board's local units.</summary>
        private float MeasuredWidth(Renderer r)
        {
            return LocalTextSize(r).x;
        }

        /// <summary>A text renderer's extent along the board's local x and y axes, recovered from its
        /// world-space bounds.</summary>
        private Vector2 LocalTextSize(Renderer r)
        {
            // The world box is (approximately) Sx·|right| + Sy·|up| for the board's world-space axis
            // columns, so the local extents Sx, Sy solve the 2×2 system of its projections onto
            // those two columns.
            Vector3 b = r.bounds.size;
            // Worked example: an unrotated board at unit scale gives a=(1,0,0) and c=(0,1,0), so
            // aa=cc=1, ac=0 and det=1, and the result is simply (b.x, b.y).
            Vector3 rightCol = transform.TransformVector(Vector3.right);
            Vector3 upCol = transform.TransformVector(Vector3.up);
            Vector3 a = new Vector3(Mathf.Abs(rightCol.x), Mathf.Abs(rightCol.y), Mathf.Abs(rightCol.z));
            Vector3 c = new Vector3(Mathf.Abs(upCol.x), Mathf.Abs(upCol.y), Mathf.Abs(upCol.z));
            float aa = Vector3.Dot(a, a), ac = Vector3.Dot(a, c), cc = Vector3.Dot(c, c);
            float det = aa * cc - ac * ac;
            // det/(aa·cc) is the squared sine of the angle between the two columns. This branch
            // therefore takes over below about 0.57 degrees, where the solve would divide by
            // almost nothing.
            if (aa < 1e-10f || cc < 1e-10f || det < 1e-4f * aa * cc) // degenerate or nearly parallel columns
            {
                float n = Mathf.Sqrt(aa);
                // The fallback divides the horizontal world extent (x and z together) by the
                // length of the board's right axis, and the vertical extent by the length of its
                // up axis.
                return new Vector2(Mathf.Sqrt(b.x * b.x + b.z * b.z) / Mathf.Max(1e-5f, n),
                    b.y / Mathf.Max(1e-5f, Mathf.Sqrt(cc)));
            }
            float dotA_b = Vector3.Dot(a, b), dotC_b = Vector3.Dot(c, b);
            float sx = (dotA_b * cc - dotC_b * ac) / det;
            float sy = (dotC_b * aa - dotA_b * ac) / det;
            // The world box only approximates that sum, so the solve can come out slightly
            // negative; such values are clamped to zero.
            return new Vector2(Mathf.Max(0f, sx), Mathf.Max(0f, sy));
        }

        /// <summary>Settles every visible label: sizes each caliber label to its corner, then
        /// crops every slot string that does not fit its width.</summary>
        private void FitLabels()
        {
            // While hidden, nothing is measured and no pass advances, so pending strings wait
            // until the text shows again; CalibrateTextUnit skips disabled renderers in any case.
            if (_textHidden) return;

            if (_textUnit <= 0f) CalibrateTextUnit();
            // Calibration can leave _textUnit unset. The 0.1 default is used until some string can
            // be measured.
            float u = TextUnit();

            // The caliber labels are scaled so the reference caliber string fills two thirds of
            // the card, between 60% and 100% of the default size.
            foreach (var s in _slots.Values)
            {
                SlotText t = null;
                foreach (var cand in s.Texts)
                    if (cand.Go != null && cand.Go.name == "SlotCaliber") t = cand;
                // Pass 4 marks a settled string. Only the crop loop below sets it, so a caliber
                // label is resized on the same call that crops it.
                if (t == null || t.FitPass >= 4) continue;

                // Worked example: a card 0.3 wide with Pad 0.02 gives 0.2 − 0.02 = 0.18. With a
                // reference ink of 200 font units and a unit of 0.1, size = 0.18 / 20 = 0.009
                // before the clamp.
                float width = Mathf.Max(0.01f, s.W * 2f / 3f - s.Pad);
                float maxSize = CaliberCharSize * _gu;
                // Size 64 and Normal style match what MakeText gives every string, so the
                // reference is measured at the font size that is drawn.
                float ink = InkWidth(_font, 64, FontStyle.Normal, CaliberFitRef);
                float size = ink > 0f ? Mathf.Clamp(width / (ink * u), maxSize * 0.6f, maxSize) : maxSize;
                if (Mathf.Abs(t.Main.characterSize - size) > 1e-7f) SetTextSize(t, size);
                // MaxW is overwritten here, so the crop below uses the two-thirds width rather
                // than the width given at creation.
                t.MaxW = width;
            }

            // The slot strings, each cropped to the space its own corner leaves.
            foreach (var s in _slots.Values)
                foreach (var t in s.Texts)
                {
                    if (t.Main == null || t.FitPass >= 4) continue;
                    string now = FitTextToWidth(t.Main, t.Full ?? string.Empty, t.MaxW, u);
                    if (now != t.Main.text) t.SetText(now);
                    t.FitPass = 4;
                    t.FitFrame = Time.frameCount;
                }
        }

        /// <summary>Board units per font unit at characterSize 1 — the measured value once
        /// calibrated, a default before.</summary>
        private float TextUnit()
        {
            return _textUnit > 0f ? _textUnit : 0.1f;
        }

        /// <summary>Measures the text unit from the first settled slot string with a usable
        /// extent: its measured width over its ink width times its characterSize. Once found, every
        /// slot string is refitted.</summary>
        private void CalibrateTextUnit()
        {
            foreach (var s in _slots.Values)
                foreach (var t in s.Texts)
                {
                    // The frame a text is (re)built is not measured: its bounds may still be those of
                    // the previous geometry. Measure from the frame after.
                    if (t.Main == null || Time.frameCount <= t.FitFrame + 1) continue;
                    string text = t.Main.text;
                    if (string.IsNullOrEmpty(text) || text.Length < 4) continue;
                    var r = t.Main.GetComponent<Renderer>();
                    if (r == null || !r.enabled) continue;
                    float bbW = LocalTextSize(r).x;
                    float ink = InkWidth(t.Main, text);
                    if (bbW <= 1e-5f || ink <= 0f) continue;
                    // Worked example: a string drawn 0.05 wide with 100 font units of ink at
                    // characterSize 0.005 gives 0.05 / (100 · 0.005) = 0.1 board units per font
                    // unit.
                    float u = bbW / (ink * t.Main.characterSize);
                    // Values outside this range are taken as unreliable; a later string is tried.
                    if (u < 0.02f || u > 0.5f) continue;

                    _textUnit = u;
                    StashBoardPlugin.Detail("Text size: " + u.ToString("0.0000", CultureInfo.InvariantCulture)
                        + " per font unit (measured from \"" + text + "\").");

                    // Resetting every string to pass 0 makes the next FitLabels redo the caliber
                    // sizes and crops with the measured unit instead of the 0.1 default.
                    foreach (var other in _slots.Values)
                        foreach (var o in other.Texts) o.FitPass = 0; // refit everything with the measured unit
                    return;
                }
        }

        /// <summary>Writes a size to a string and its shadow, moving the shadow's offset with it.</summary>
        private static void SetTextSize(SlotText s, float size)
        {
            s.Main.characterSize = size;
            if (s.Shadow != null)
            {
                s.Shadow.characterSize = size;
                // The 0.55 factor matches MakeSlotText, so the shadow keeps the same offset
                // relative to the text at any size.
                float off = size * 0.55f;
                s.Shadow.transform.localPosition = new Vector3(off, -off, 0.0004f);
            }
        }

        /// <summary>The string's ink width in font units at the given size and style, from the
        /// font's own glyph metrics: from the leftmost to the rightmost inked extent along the pen
        /// advances. -1 where the font cannot say.</summary>
        private static float InkWidth(Font f, int size, FontStyle style, string text)
        {
            if (f == null || string.IsNullOrEmpty(text)) return -1f;
            try
            {
                // A dynamic font only holds glyph metrics for characters requested into its
                // texture, so this call has to come before GetCharacterInfo.
                f.RequestCharactersInTexture(text, size, style);
                float pen = 0f, lo = float.MaxValue, hi = float.MinValue;
                CharacterInfo c;
                foreach (char ch in text)
                {
                    if (!f.GetCharacterInfo(ch, out c, size, style)) return -1f; // an absent glyph answers false
                    if (ch != ' ') // a space has no ink and must not pin an extreme
                    { lo = Mathf.Min(lo, pen + c.minX); hi = Mathf.Max(hi, pen + c.maxX); }
                    pen += c.advance;
                }
                // A string of only spaces leaves lo above hi and reports 0 ink, not -1.
                return hi > lo ? hi - lo : 0f;
            }
            catch (Exception) { return -1f; }
        }

        private static float InkWidth(TextMesh tm, string text)
        {
            return InkWidth(tm.font, tm.fontSize, tm.fontStyle, text);
        }

        private static string FitTextToWidth(TextMesh tm, string full, float maxW, float unit)
        {
            if (full.Length == 0) return full;
            // A string's board width is its ink · characterSize · unit.
            float boardPerFontUnit = tm.characterSize * unit; // board units per font unit at this size
            float ink = InkWidth(tm, full);
            if (ink < 0f) // unresolved font: fall back to the analytic estimate
            {
                return FirstGuess(full, maxW, tm.characterSize);
            }
            // A string that fits whole is returned unchanged, with no ellipsis.
            if (ink * boardPerFontUnit <= maxW) return full;
            // Shorten one character at a time, with an ellipsis, until the measured width fits.
            for (int max = full.Length - 1; max >= 1; max--)
            {
                // TrimEnd drops a trailing space, so the ellipsis follows the last visible
                // character.
                string candidate = full.Substring(0, max).TrimEnd() + Cut;
                float w = InkWidth(tm, candidate);
                // A glyph missing from a shorter candidate sends the whole string back to the
                // estimate.
                if (w < 0f) return FirstGuess(full, maxW, tm.characterSize);
                if (w * boardPerFontUnit <= maxW)
                    return candidate;
            }
            // This is reached when even one character plus the ellipsis is too wide. It is
            // returned anyway, so the label is never empty.
            return full.Substring(0, 1) + Cut;
        }

        /// <summary>The first guess for a string that has never been measured: about 5·characterSize
        /// per character, so at most floor(maxW/(5·characterSize)) characters, and never fewer
        /// than two. Longer strings are cropped with an ellipsis.</summary>
        private static string FirstGuess(string text, float maxW, float charSize)
        {
            float charW = 5f * charSize;
            // Worked example: maxW 0.1 and characterSize 0.005 give a charW of 0.025 and room
            // for 4 characters. A 10-character name becomes its first 3 characters plus the
            // ellipsis, 4 in all.
            int guess = Mathf.Max(2, Mathf.FloorToInt(maxW / charW));
            if (text.Length > guess) text = text.Substring(0, Mathf.Max(1, guess - 1)).TrimEnd() + Cut;
            return text;
        }

        /// <summary>The card's own object if it has one, else the board itself.</summary>
        private Transform SlotAnchor(StashEntry e)
        {
            Slot s;
            return _slots.TryGetValue(e.Id, out s) && s.Fill != null ? s.Fill.transform : transform;
        }
    }
}
