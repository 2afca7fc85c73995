/*
 * Keeps the board's grid of stored items in step with the scene: removing per-entry slot visuals,
 * drawing the hover tooltip, mapping grid cells to board-local positions, measuring items, and
 * writing held items into vault files. Measurement runs from ComputeLocalBounds through SizeBounds
 * into Footprint, which decides how many cells an item takes; OrientForBoard picks one of the 24
 * axis rotations and ComputePose centres the item on its cells. Storing goes through
 * CheckStorable, then ScanItem, which wraps the game's scan with temporary attachment
 * registrations and may replace the result with a container-plus-contents scan. Page and entry
 * deletions change Group.Pages or Page.Entries, clear the matching shown objects and slots, and
 * then save the store.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        /// <summary>
        /// Destroys the slot's fill, mesh and each text object and empties its text list; it does
        /// not touch _slots, so callers remove the dictionary entry themselves.
        /// </summary>
        private static void DestroySlot(Slot s)
        {
            if (s.Fill != null) UnityEngine.Object.Destroy(s.Fill);
            if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
            foreach (SlotText t in s.Texts) { if (t.Go != null) UnityEngine.Object.Destroy(t.Go); }
            s.Texts.Clear();
        }

        /// <summary>
        /// Drops every piece of per-entry state keyed by e.Id (slot visuals, error and lossy
        /// markers) and raises _cellsDirty so cell state is redone later.
        /// </summary>
        private void RemoveSlot(StashEntry e)
        {
            Slot old;
            if (_slots.TryGetValue(e.Id, out old)) { DestroySlot(old); _slots.Remove(e.Id); }
            _errorEntries.Remove(e.Id);
            _lossyEntries.Remove(e.Id);
            // Compared by instance, so the tooltip is cleared only when it points at this very
            // entry object.
            if (ReferenceEquals(_tooltipEntry, e)) _tooltipEntry = null;
            _cellsDirty = true;
        }

        /// <summary>
        /// The all-entries form of RemoveSlot, used when every shown item goes at once.
        /// </summary>
        private void ClearSlots()
        {
            foreach (Slot s in _slots.Values) DestroySlot(s);
            _slots.Clear();
            _errorEntries.Clear();
            _lossyEntries.Clear();
            _tooltipEntry = null;
            _cellsDirty = true;
        }

        private void UpdateTooltip()
        {
            // The hover must be renewed every frame: _tooltipFrame set at frame 100 still shows at
            // 101 and hides at 102. The entry must also still own a slot, so a deleted entry never
            // shows a tooltip.
            bool show = _tooltipEntry != null
                        && _tooltipFrame >= Time.frameCount - 1
                        && !_textHidden && _slots.ContainsKey(_tooltipEntry.Id);
            if (!show)
            {
                if (_tooltipRoot != null && _tooltipRoot.activeSelf) _tooltipRoot.SetActive(false);
                return;
            }
            StashEntry e = _tooltipEntry;
            string text = (_trashMode ? "DELETE:  " : string.Empty) + NameOf(e);
            // Setting _tooltipW to -1 forces the background rebuild further down, because any real
            // width differs from -1 by more than 0.002; the colours also depend on trash mode, so
            // they must be rebuilt when it flips.
            if (_tooltipTrash != _trashMode || _tooltipMeshId != e.Id)
            { _tooltipTrash = _trashMode; _tooltipMeshId = e.Id; _tooltipW = -1f; }
            if (_tooltipText.text != text)
            {
                _tooltipText.text = text;
                // Records when the text changed, so the measured width is trusted only once the
                // frame count has moved more than one frame past this.
                _tooltipTextFrame = Time.frameCount;
            }
            float charSize = _tooltipText.characterSize;
            // Height grows with character size and font size plus padding scaled by _ui; for
            // example characterSize 0.01 and fontSize 50 give 0.01 * 50 * 0.1 * 1.2 = 0.06 before
            // the padding.
            float tipH = charSize * _tooltipText.fontSize * 0.1f * 1.2f + 0.012f * _ui;
            // Estimated from the character count until the text mesh has had a frame to
            // update; measured from then on.
            float textW = text.Length * charSize * 4.5f;
            Renderer tr = _tooltipText.GetComponent<Renderer>();
            if (Time.frameCount > _tooltipTextFrame + 1 && tr != null && tr.enabled && _tooltipRoot.activeSelf)
            {
                float tw = MeasuredWidth(tr);
                // A width of 1e-05 or less is ignored and the character-count estimate is kept.
                if (tw > 1e-05f) textW = tw;
            }
            // The text is placed 0.01 * _ui from the left edge, so this padding leaves an equal
            // 0.01 * _ui margin on both sides of the text.
            float tipW = textW + 0.02f * _ui;
            // The root is the tooltip's top-left corner. The clamps keep the right edge within
            // _bw/2 plus 0.05 * _ui, and the bottom edge (top minus tipH) above -_bh/2.
            Vector3 p = new Vector3(
                Mathf.Clamp(_tooltipLocal.x + 0.02f * _ui, -_bw / 2f, _bw / 2f + 0.05f * _ui - tipW),
                Mathf.Clamp(_tooltipLocal.y + 0.02f * _ui + tipH, -_bh / 2f + tipH, _bh / 2f + 0.05f * _ui),
                -0.16f);
            // Pulls the tooltip toward -Z past the front face of the hovered item. The 0.04 gap is
            // divided by _scale, floored at 0.01, so a zero scale cannot divide by zero.
            if (_displayed.TryGetValue(e.Id, out Displayed d))
                p.z = Mathf.Min(p.z, d.FrontZ - 0.04f / Mathf.Max(0.01f, _scale));
            _tooltipRoot.transform.localPosition = p;
            // The background is centred half a width right and half a height down from the root
            // corner, set 0.001 behind the text.
            _tooltipBack.transform.localPosition = new Vector3(tipW / 2f, -tipH / 2f, 0.001f);
            _tooltipText.transform.localPosition = new Vector3(0.01f * _ui, -tipH / 2f, 0f);
            // The mesh is rebuilt only when width or height moves by more than 0.002, which avoids
            // rebuilding it every frame while the measured width jitters.
            if (Mathf.Abs(tipW - _tooltipW) > 0.002f || Mathf.Abs(tipH - _tooltipH) > 0.002f)
            {
                _tooltipW = tipW;
                _tooltipH = tipH;
                List<Vector3> verts = new List<Vector3>();
                List<Color> cols = new List<Color>();
                List<int> tris = new List<int>();
                // Trash mode uses fixed red tones with a yellow rim; otherwise the palette's
                // window colours are used.
                Color fill = _trashMode ? new Color(0.55f, 0.06f, 0.04f, 0.95f) : _pal.WindowTop;
                Color shade = _trashMode ? new Color(0.30f, 0.03f, 0.02f, 0.95f) : _pal.WindowBottom;
                Color rim = _trashMode ? new Color(1f, 0.8f, 0.1f, 1f) : _pal.WindowLine;
                // The corner radius is a tenth of the shorter side, so a 0.3 by 0.06 tooltip gets
                // a radius of 0.006.
                AddRoundRect(verts, cols, tris, Vector2.zero, tipW, tipH, Mathf.Min(tipW, tipH) * 0.1f,
                             fill, shade, true, 0.002f * _ui, rim, 5);
                ApplyMesh(_tooltipMesh, verts, cols, tris);
            }
            // The root is activated only after its position and mesh are set, so the first visible
            // frame is already placed.
            if (!_tooltipRoot.activeSelf) _tooltipRoot.SetActive(true);
        }

        /// <summary>
        /// Cell (0,0) is the board's top-left corner; x grows right and y grows downward, so y is
        /// subtracted. With _bw 1, _bh 0.5, _cs 0.1 and a 2 by 1 footprint at (0,0), the centre is
        /// (-0.4, 0.2).
        /// </summary>
        private Vector2 FootprintCenter(int x, int y, int w, int h)
        {
            return new Vector2(-_bw / 2f + (x + w * 0.5f) * _cs, _bh / 2f - (y + h * 0.5f) * _cs);
        }

        /// <summary>
        /// Rejects footprints outside the grid, then tests overlap against every entry on the
        /// current page. The intervals are half-open, so touching edges do not overlap: an entry at
        /// X 2 with W 2 leaves x 4 free.
        /// </summary>
        private bool IsFree(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || x + w > _cols || y + h > _rows) return false;
            foreach (StashEntry o in Page.Entries)
                if (x < o.X + o.W && o.X < x + w && y < o.Y + o.H && o.Y < y + h) return false;
            return true;
        }

        // Which item is under a point on the board (board-local coordinates).
        private StashEntry EntryAt(Vector3 lp)
        {
            // Inverts FootprintCenter's mapping into fractional cell coordinates, so gx 2.7 lies
            // inside an entry covering cells 2 and 3.
            float gx = (lp.x + _bw / 2f) / _cs, gy = (_bh / 2f - lp.y) / _cs;
            foreach (StashEntry o in Page.Entries)
                if (gx >= o.X && gx < o.X + o.W && gy >= o.Y && gy < o.Y + o.H) return o;
            return null;
        }

        // Bounds of everything visible under a root transform, in that root's local space.
        private static Bounds ComputeLocalBounds(Transform root)
        {
            return ComputeLocalBounds(root, null);
        }

        private static Bounds ComputeLocalBounds(Transform root, HashSet<GameObject> skip)
        {
            // The root's scale is left out of the inverse, so results are in the root's position
            // and rotation frame but measured in world units.
            Matrix4x4 w2l = Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;
            bool any = false;
            Bounds total = new Bounds(Vector3.zero, Vector3.zero);
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>();
            foreach (MeshFilter f in filters)
            {
                if (f.sharedMesh == null) continue;
                if (skip != null && skip.Contains(f.gameObject)) continue;
                MeshRenderer mr = f.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || !f.gameObject.activeInHierarchy) continue;
                // Maps mesh-local space through world space into the root frame.
                Matrix4x4 m = w2l * f.transform.localToWorldMatrix;
                Bounds b = TransformBounds(m, f.sharedMesh.bounds);
                // A single piece larger than 4 m is not part of the item itself.
                if (b.size.magnitude > 4f) continue;
                // The first piece replaces the empty starting box, so the root origin is not
                // pulled into the bounds by accident.
                if (!any) { total = b; any = true; }
                else total.Encapsulate(b);
            }
            SkinnedMeshRenderer[] skins = root.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer sk in skins)
            {
                if (!sk.enabled || !sk.gameObject.activeInHierarchy) continue;
                // Renderer bounds are already in world space, so only the world-to-root step is
                // applied here.
                Bounds b = TransformBounds(w2l, sk.bounds);
                if (b.size.magnitude > 4f) continue;
                if (!any) { total = b; any = true; }
                else total.Encapsulate(b);
            }
            // With nothing measured, a 0.1 m cube at the origin is returned so callers never get a
            // zero size.
            if (!any) total = new Bounds(Vector3.zero, Vector3.one * 0.1f);
            return total;
        }

        /// <summary>
        /// Transforms all eight corners and encloses them; the result is axis-aligned in the target
        /// space and can be larger than the rotated box. Bits 0, 1 and 2 of i pick the sign on x, y
        /// and z.
        /// </summary>
        private static Bounds TransformBounds(Matrix4x4 m, Bounds src)
        {
            Vector3 c = src.center, e = src.extents;
            // Starts as a zero-size box at the transformed centre, so Encapsulate only grows it
            // around real corners.
            Bounds outB = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = new Vector3(
                    c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y),
                    c.z + ((i & 4) == 0 ? -e.z : e.z));
                outB.Encapsulate(m.MultiplyPoint3x4(p));
            }
            return outB;
        }

        // Size of a box along each axis once rotated.
        private static void Extents(Bounds lb, Quaternion localRot, out float sx, out float sy, out float sz)
        {
            // Sums absolute rotation-matrix entries times the box size, giving the axis-aligned
            // size of the rotated box. A 90° turn about Z turns size (0.3, 0.1, 0.05) into sx 0.1
            // and sy 0.3; the box centre plays no part.
            Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, localRot, Vector3.one);
            Vector3 e = lb.size;
            sx = Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z;
            sy = Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z;
            sz = Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z;
        }

        // Items are shown at their own size (scale 1), centred on their footprint at FrameMidZ.
        private void ComputePose(Bounds lb, int x, int y, int w, int h, Quaternion localRot,
                                 out Vector3 localPos, out float scale)
        {
            ComputePose(lb, x, y, w, h, localRot, out localPos, out scale, out _);
        }

        private void ComputePose(Bounds lb, int x, int y, int w, int h, Quaternion localRot,
                                 out Vector3 localPos, out float scale, out float frontZ)
        {
            // Only the rotated depth is needed, for the front face.
            Extents(lb, localRot, out _, out _, out float sz);
            scale = 1f;
            Vector2 c = FootprintCenter(x, y, w, h);
            Vector3 want = new Vector3(c.x, c.y, FrameMidZ);
            // Offsets by the rotated bounds centre, so the visible middle of the item, not its
            // pivot, lands on the footprint centre.
            localPos = want - localRot * (lb.center * scale);
            // The item's front face, half its rotated depth toward -Z from FrameMidZ, which the
            // tooltip uses to stay in front.
            frontZ = FrameMidZ - sz * scale * 0.5f;
        }

        // All 24 axis-aligned orientations, built once.
        private static Quaternion[] AxisRotations()
        {
            // Cached in the static _axisRots after the first call.
            if (_axisRots != null) return _axisRots;
            Vector3[] axes = {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down,
                Vector3.forward, Vector3.back
            };
            List<Quaternion> qs = new List<Quaternion>(24);
            foreach (Vector3 a in axes)
            foreach (Vector3 b in axes)
            {
                // Each of the 6 forward axes pairs with the 4 axes perpendicular to it, giving 24;
                // parallel pairs have a dot of ±1 and are skipped.
                if (Mathf.Abs(Vector3.Dot(a, b)) >= 0.5f) continue; // not orthogonal
                // The rotation turns the item's +Z toward a and its +Y toward b.
                qs.Add(Quaternion.LookRotation(a, b));
            }
            _axisRots = qs.ToArray();
            return _axisRots;
        }

        // Outward normal of a named face of the item.
        private static bool FaceAxis(string face, out Vector3 axis)
        {
            // Unknown names, null included, fall to the default and return false with a zero axis.
            switch (face)
            {
                case "+X": axis = Vector3.right; return true;
                case "-X": axis = Vector3.left; return true;
                case "+Y": axis = Vector3.up; return true;
                case "-Y": axis = Vector3.down; return true;
                case "+Z": axis = Vector3.forward; return true;
                case "-Z": axis = Vector3.back; return true;
                default: axis = Vector3.zero; return false;
            }
        }

        /// <summary>
        /// Anything other than the six face names, null included, reads as "automatic".
        /// </summary>
        private static string FaceName(string face)
        {
            switch (face)
            {
                case "+Z": return "front";
                case "-Z": return "back";
                case "+X": return "right side";
                case "-X": return "left side";
                case "+Y": return "top";
                case "-Y": return "bottom";
                default: return "automatic";
            }
        }

        // The item face that points along the board's -Z in a display pose; "+Z" when
        // none does.
        private static string FacingSide(Quaternion localRot)
        {
            // Faces are tried in FaceOrder; the first whose rotated normal lies within the 0.9 dot
            // threshold of -Z wins.
            foreach (string face in FaceOrder)
            {
                Vector3 d;
                FaceAxis(face, out d);
                if (Vector3.Dot(localRot * d, Vector3.back) > 0.9f) return face;
            }
            return "+Z";
        }

        // The axis-aligned orientation nearest the current one that turns the chosen face
        // along the board's -Z; with no face chosen and locked, the item's X axis must lie
        // along the board's depth.
        private static Quaternion OrientForBoard(Quaternion current, Bounds lb, string face, bool locked)
        {
            Vector3 want;
            bool preferred = FaceAxis(face, out want);
            Quaternion best = current;
            float bestScore = -1f;
            foreach (Quaternion q in AxisRotations())
            {
                if (preferred)
                {
                    // Only rotations that turn the chosen face to -Z qualify, which is 4 of the
                    // 24.
                    if (Vector3.Dot(q * want, Vector3.back) < 0.9f) continue;
                }
                else if (locked)
                {
                    // X must lie along either sign of the board's Z, which leaves 8 of the 24;
                    // with neither a face nor the lock, all 24 compete.
                    if (Mathf.Abs(Vector3.Dot(q * Vector3.right, Vector3.back)) < 0.9f)
                        continue;
                }
                // The absolute dot treats q and -q as the same rotation; a larger value means a
                // smaller turn, and on a tie the earlier rotation stays.
                float s = Mathf.Abs(Quaternion.Dot(q, current)); // nearest the current pose
                if (s > bestScore) { bestScore = s; best = q; }
            }
            return best;
        }

        // Whether a firearm counts as a long gun: by its size tag, else by its length.
        private static bool IsLongGun(FVRPhysicalObject o, Bounds b)
        {
            // Counts as a firearm by component type or by item-data category. The five size tags
            // listed return true at once; any other tag, or no item data, falls back to length, so
            // a 0.25 m pistol returns false.
            FVRObject w = o != null ? o.ObjectWrapper : null;
            bool isFirearm = o is FVRFireArm
                       || (w != null && w.Category == FVRObject.ObjectCategory.Firearm);
            if (!isFirearm) return false;
            if (w != null)
            {
                FVRObject.OTagFirearmSize t = w.TagFirearmSize;
                if (t == FVRObject.OTagFirearmSize.Compact || t == FVRObject.OTagFirearmSize.Carbine
                    || t == FVRObject.OTagFirearmSize.FullSize || t == FVRObject.OTagFirearmSize.Bulky
                    || t == FVRObject.OTagFirearmSize.Oversize) return true;
            }
            return Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) > 0.4f;
        }

        // A round carrying proxy rounds is measured without them, so it takes the size of
        // a single round.
        private static Bounds SizeBounds(FVRPhysicalObject o, Bounds full)
        {
            // Non-rounds and rounds without proxies keep the full bounds; otherwise the round is
            // measured again in its own transform frame with each proxy's object skipped.
            FVRFireArmRound round = o as FVRFireArmRound;
            if (round == null || round.ProxyRounds == null || round.ProxyRounds.Count == 0)
                return full;
            HashSet<GameObject> skip = new HashSet<GameObject>();
            foreach (FVRFireArmRound.ProxyRound p in round.ProxyRounds)
                if (p != null && p.GO != null) skip.Add(p.GO);
            return ComputeLocalBounds(round.transform, skip);
        }

        // A magazine's capacity: the larger of its own value and its item data's.
        private static int MagCapacity(FVRPhysicalObject o)
        {
            // Non-magazines give 0; m_capacity 30 with item-data capacity 20 gives 30.
            FVRFireArmMagazine mag = o as FVRFireArmMagazine;
            if (mag == null) return 0;
            int c = mag.m_capacity;
            if (mag.ObjectWrapper != null) c = Mathf.Max(c, mag.ObjectWrapper.MagazineCapacity);
            return c;
        }

        // Cells the item takes on the board, where that size came from, and its measured sizes.
        private void Footprint(FVRPhysicalObject o, Bounds sb, Quaternion rot,
                               out int w, out int h, out string src, out float longCm,
                               out float shortCm, out float depth)
        {
            // Sorts the three sides: size (0.8, 0.05, 0.2) gives long 0.8, short 0.05, and mid 0.8
            // + 0.05 + 0.2 - 0.8 - 0.05 = 0.2.
            Vector3 e = sb.size;
            float longM = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
            float shortM = Mathf.Min(e.x, Mathf.Min(e.y, e.z));
            float midM = e.x + e.y + e.z - longM - shortM;
            float bx, by, bz;
            Extents(sb, rot, out bx, out by, out bz);
            // Passes whether the item lies at least as wide as tall in the given rotation, along
            // with its long and middle sizes, the cell size, _edge and the magazine capacity.
            StashBoardPlugin.Sizes.GetFootprint(o != null ? o.ObjectWrapper : null, longM, midM,
                bx >= by, MagCapacity(o), _cs, _edge, out w, out h, out src);
            // shortCm carries midM in centimetres; depth stays in metres, as the rotated Z extent.
            longCm = longM * 100f; shortCm = midM * 100f; depth = bz;
        }

        // ---------- storing ----------

        // Writes one item into a vault file. Attachments sitting on the item's attachments
        // are registered with the item for the scan and released again afterwards; a
        // container is written together with the loose items inside it.
        private static bool ScanItem(VaultFile vf, FVRPhysicalObject o)
        {
            // The shim token and the attachment registrations are undone in the finally block even
            // when the scan fails or throws; registrations are released first and the token is
            // reverted last. A container whose combined scan fails keeps its single-item scan and
            // still returns true.
            SpawnerIdShim.Token token = SpawnerIdShim.ApplyForObject(o);
            List<FVRFireArmAttachment> registered = RegisterNestedAttachments(o);
            try
            {
                if (!VaultSystem.ScanObjectToVaultFile(vf, o)) return false;
                List<FVRPhysicalObject> contents = ContentsOf(o);
                if (contents.Count > 0)
                {
                    VaultFile withContents = new VaultFile();
                    // The combined scan goes into a fresh vault file, so vf is changed only after
                    // it succeeds.
                    if (ScanWithContents(withContents, o, contents))
                    {
                        vf.Objects.Clear();
                        vf.Objects.AddRange(withContents.Objects);
                    }
                }
                return true;
            }
            finally
            {
                foreach (FVRFireArmAttachment a in registered)
                {
                    try
                    {
                        if (a != null) o.DeRegisterAttachment(a);
                    }
                    catch (Exception)
                    {
                        // a failed release must not stop the others
                    }
                }
                SpawnerIdShim.Revert(token);
            }
        }

        // Attachments under the item that sit on one of its attachments, which the game's
        // scan leaves out: each is registered with the item once what it sits on is the item
        // or already registered and owns that mount. Returns the registrations to undo.
        private static List<FVRFireArmAttachment> RegisterNestedAttachments(FVRPhysicalObject o)
        {
            // The returned list is declared outside the try, so registrations made before an
            // exception are still handed back for ScanItem to undo.
            List<FVRFireArmAttachment> registered = new List<FVRFireArmAttachment>();
            if (o == null) return registered;
            try
            {
                List<FVRFireArmAttachment> attached = o.Attachments;
                if (attached == null) return registered;
                HashSet<FVRPhysicalObject> onItem = new HashSet<FVRPhysicalObject>();
                onItem.Add(o);
                foreach (FVRFireArmAttachment a in attached)
                    if (a != null) onItem.Add(a);
                // Mounted attachments under the item that it does not already hold.
                List<FVRFireArmAttachment> pending = new List<FVRFireArmAttachment>();
                foreach (FVRFireArmAttachment c in o.GetComponentsInChildren<FVRFireArmAttachment>(true))
                {
                    // The item itself may be an attachment component, so it is excluded from its
                    // own children.
                    if (c == null || ReferenceEquals(c, o) || c.curMount == null) continue;
                    if (c.ObjectWrapper == null) continue;
                    if (attached.Contains(c)) continue;
                    pending.Add(c);
                }
                // Each pass can register attachments whose host was registered in an earlier pass,
                // which handles chains up to six levels; a pass that registers nothing ends the
                // loop.
                for (int pass = 0; pass < 6 && pending.Count > 0; pass++)
                {
                    bool progress = false;
                    // Walks backwards so RemoveAt does not skip the next element.
                    for (int i = pending.Count - 1; i >= 0; i--)
                    {
                        FVRFireArmAttachment c = pending[i];
                        FVRPhysicalObject host = c.curMount.MyObject;
                        bool hostOnItem = host != null && onItem.Contains(host);
                        bool hostOwnsMount = host != null && host.AttachmentMounts != null
                                           && host.AttachmentMounts.Contains(c.curMount);
                        if (!hostOnItem || !hostOwnsMount) continue;
                        o.RegisterAttachment(c);
                        registered.Add(c);
                        onItem.Add(c);
                        pending.RemoveAt(i);
                        progress = true;
                        string tag = (o.ObjectWrapper != null ? o.ObjectWrapper.ItemID : o.name)
                                     + "/" + c.ObjectWrapper.ItemID;
                        // HashSet.Add returns false for a pair already seen, so each
                        // item/attachment message is logged once for as long as the static set
                        // lives.
                        if (_loggedNested.Add(tag))
                            StashBoardPlugin.Detail("Attachment " + c.ObjectWrapper.ItemID
                                + " on " + (host.ObjectWrapper != null
                                    ? host.ObjectWrapper.ItemID : host.name)
                                + " is saved with " + o.name + ".");
                    }
                    if (!progress) break;
                }
                foreach (FVRFireArmAttachment c in pending)
                {
                    FVRPhysicalObject host = c.curMount.MyObject;
                    string tag = (o.ObjectWrapper != null ? o.ObjectWrapper.ItemID : o.name)
                                 + "/" + c.ObjectWrapper.ItemID;
                    // With a host that owns the mount, the leftover reason is that the host is not
                    // on the item; otherwise the host does not own the mount.
                    if (_loggedNested.Add(tag))
                        StashBoardPlugin.Detail("Attachment " + c.ObjectWrapper.ItemID + " on "
                            + (host != null ? host.name : "?")
                            + " cannot be saved (what it sits on is "
                            + (host == null ? "unknown"
                               : host.AttachmentMounts != null && host.AttachmentMounts.Contains(c.curMount)
                                   ? "not saved" : "not its mount's owner") + ").");
                }
            }
            catch (Exception e)
            {
                StashBoardPlugin.Log.LogWarning("Nested attachments of " + o.name + ": " + e.Message);
            }
            return registered;
        }

        /// <summary>
        /// Returns null when the item can be stored, otherwise the reason from the first check that
        /// fails, in this order.
        /// </summary>
        private static string CheckStorable(FVRPhysicalObject o)
        {
            if (o == null) return "Nothing held";
            if (o.ObjectWrapper == null) return "Cannot store (no item data)";
            if (o.RootRigidbody == null) return "Cannot store (no rigidbody)";
            if (!o.GetIsSaveLoadable()) return "Cannot store (not saveable)";
            // Without a spawner ID the item is storable only when the shim can supply one.
            if (!IM.HasSpawnedID(o.ObjectWrapper.SpawnedFromId) && !SpawnerIdShim.CanFix(o.ObjectWrapper))
                return "Cannot store (no spawner ID)";
            return null;
        }

        // Items held inside a container.
        private static List<FVRPhysicalObject> ContentsOf(FVRPhysicalObject o)
        {
            return SpawnerIdShim.SlotContents(o);
        }

        private static bool ScanWithContents(VaultFile vf, FVRPhysicalObject o, List<FVRPhysicalObject> contents)
        {
            // The lookup is done once; the flag keeps a missing method from being searched for and
            // warned about again.
            if (!_writeVaultLooked)
            {
                _writeVaultLooked = true;
                _writeVault = typeof(VaultSystem).GetMethod("WriteToVaultFileObject",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (_writeVault == null) StashBoardPlugin.Log.LogWarning(
                    "Bags: the game's vault writer was not found; bags are stored without their contents.");
            }
            if (_writeVault == null) return false;
            // The container goes first, followed by each distinct loose, unheld content that has a
            // rigidbody and item data.
            List<FVRPhysicalObject> all = new List<FVRPhysicalObject> { o };
            foreach (FVRPhysicalObject c in contents)
                if (c != null && c.RootRigidbody != null && c.ObjectWrapper != null
                    && !c.IsHeld && !all.Contains(c))
                    all.Add(c);
            // Fewer than two means no content qualified, so the caller keeps the single-item scan.
            if (all.Count < 2) return false;                     // nothing loose in it
            try
            {
                _writeVault.Invoke(null, new object[] { all, vf, true, false, false, o.transform });
                // Success needs at least one written object; an exception from the writer is
                // logged and also returns false.
                return vf.Objects != null && vf.Objects.Count >= 1;
            }
            catch (Exception e)
            {
                StashBoardPlugin.Log.LogWarning("Bags: could not write " + o.name + " with its contents: " + e.Message);
                return false;
            }
        }

        // Destroys a shown item together with the loose, unheld items inside it that are
        // not its own children.
        private static void DestroyShown(FVRPhysicalObject o)
        {
            // Children are skipped because destroying the item destroys them with it, and held
            // contents are skipped so they stay in the hand.
            if (o == null) return;
            foreach (FVRPhysicalObject c in ContentsOf(o))
            {
                if (c == null || c.IsHeld) continue;
                if (c.transform.IsChildOf(o.transform)) continue;   // part of the item itself
                UnityEngine.Object.Destroy(c.gameObject);
            }
            UnityEngine.Object.Destroy(o.gameObject);
        }

        private void ChangePage(int delta)
        {
            // Clamped to the existing pages, so moving past either end leaves the page as it is.
            int p = Mathf.Clamp(_pageIndex + delta, 0, Group.Pages.Count - 1);
            if (p == _pageIndex) return;
            HidePage();
            ShowPage(p);
        }

        private void AddPage()
        {
            // The new page is saved before it is shown and is always appended at the end.
            Group.Pages.Add(new StashPage());
            StashBoardPlugin.Store.Save();
            HidePage();
            ShowPage(Group.Pages.Count - 1);
        }

        // An empty page is deleted at once, except the last one: the board always keeps one.
        // A page holding items is deleted only in trash mode and after confirmation; on the
        // only page its items are deleted and the page stays.
        private void DeletePage()
        {
            int itemCount = Page.Entries.Count;
            bool last = Group.Pages.Count <= 1;
            if (itemCount == 0)
            {
                if (last) { Flash("The last page cannot be deleted"); return; }
                // The index is read before HidePage; afterwards the same index is shown, or the
                // new last page: deleting index 2 of 3 shows index 1.
                int pi = _pageIndex;
                HidePage();
                Group.Pages.RemoveAt(pi);
                StashBoardPlugin.Store.Save();
                ShowPage(Mathf.Min(pi, Group.Pages.Count - 1));
                Flash("Page deleted");
                return;
            }
            if (!_trashMode) { Flash("Page not empty (TRASH MODE deletes it with its items)"); return; }
            // The page and the only-page flag are captured now because the confirm callback runs
            // later.
            int page = _pageIndex;
            string question = last ? "Delete the " + itemCount + " item(s) on this page?\n(only page: the page stays)"
                               : "Delete page " + (page + 1) + " and its " + itemCount + " item(s)?";
            OpenConfirm("DELETE", question + "\nCannot be undone.", "DELETE",
                        () => DeletePageWithItems(page, last));
        }

        private void DeletePageWithItems(int page, bool keepPage)
        {
            if (page != _pageIndex) return; // the page changed while the prompt was up
            int itemCount = Page.Entries.Count;
            // Shown objects and slots go before the entries or the page are removed.
            DiscardShownItems();
            if (keepPage) Page.Entries.Clear();
            else Group.Pages.RemoveAt(page);
            StashBoardPlugin.Store.Save();
            StashBoardPlugin.Log.LogInfo("Trash: deleted " + (keepPage ? string.Empty
                : "page " + (page + 1) + " of " + Group.Name + " with ") + itemCount + " item(s).");
            // Deleting the last of several pages shows the new last page.
            ShowPage(Mathf.Min(page, Group.Pages.Count - 1));
            Flash(itemCount + " item(s) deleted");
        }

        // Pending loads are cancelled, and hands holding a shown item release it before it
        // is destroyed.
        private void DiscardShownItems()
        {
            _loadToken++;
            _loading = false;
            // Walks a copy of the values, so _displayed is not being enumerated while the loop
            // calls out.
            foreach (Displayed d in new List<Displayed>(_displayed.Values))
            {
                if (d.Obj == null) continue;
                ReleaseHandsFrom(d.Obj);
                // Each object is dropped from _lockedByUs before it is destroyed.
                _lockedByUs.Remove(d.Obj);
                DestroyShown(d.Obj);
            }
            _displayed.Clear();
            _displayedByObj.Clear();
            ClearSlots();
        }

        private void DeleteEntry(StashEntry e)
        {
            // Only entries on the current page are deleted; anything else is ignored.
            if (e == null || !Page.Entries.Contains(e)) return;
            if (_displayed.TryGetValue(e.Id, out Displayed d))
            {
                _displayed.Remove(e.Id);
                if (d.Obj != null)
                {
                    _displayedByObj.Remove(d.Obj);
                    RemoveItemPointables(d);
                    ReleaseHandsFrom(d.Obj);
                    DestroyShown(d.Obj);
                }
            }
            // The entry's missing-parts record, slot visuals and page entry are removed before the
            // store is saved, so the saved page no longer holds it.
            _missingParts.Remove(e.Id);
            Page.Entries.Remove(e);
            RemoveSlot(e);
            StashBoardPlugin.Store.Save();
            StashBoardPlugin.Log.LogInfo("Trash: deleted " + e.DisplayName + " (" + e.ItemID
                + ") from " + Group.Name + " page " + (_pageIndex + 1) + ".");
            Flash("Deleted " + NameOf(e));
        }

        // Opens the group dropdown on the page that holds the current group, or closes it.
        private void ToggleDropdown()
        {
            if (_dropdownOpen) CloseDropdown();
            else
            {
                // Integer division picks the dropdown page holding the current group: group 7 with
                // 5 rows per page opens page 1.
                _ddPage = _groupIndex / SetRowsVisible;
                OpenDropdown();
            }
        }
    }
}
