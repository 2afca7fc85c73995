/*
 * Handles both hands once per frame: LateUpdate first hands over a queued retrieval, then lets go
 * of displayed objects that are held or destroyed, then, for up to two hands, works out what each
 * holds and drops it on the bin, a stack or a slot when it is released. An empty hand finds a
 * button or handle by touch or by laser, then presses it or starts a drag. Drag state lives in
 * board fields that StartDrag sets, ContinueDrag reads every frame while the grip is held, and
 * EndDrag clears before saving the table. After the hands, button and handle materials are set
 * from the Hover flags of this frame, and the flags are then cleared so the next frame's hits
 * decide again. The header and status text follow, and a save queued by MarkDirty is written once
 * its time has come.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        // Feel the rectangle under the laser: a light tap when it enters a button, a stronger one when
        // it enters another item's slot. Per hand, since both lasers work.
        void HoverBuzz(int hi, FVRViveHand hand, BoardButton b)
        {
            if (hi < 0 || hi >= _hands.Length || b == null) return;
            HandState s = _hands[hi];
            if (s == null) return;
            // Buzzes only on a new button or after a gap of more than three frames: hovering one
            // button on frames 100 to 105 taps once at 100; leaving and coming back at 110 (gap 5)
            // taps again.
            if (s.HoverButton != b || Time.frameCount - s.HoverFrame > 3) Buzz(hand, false);
            s.HoverButton = b;
            s.HoverFrame = Time.frameCount;
        }

        /// <summary>
        /// Called only from the laser path while no dialog is open, so the frame gap below stands
        /// in for a pointer-left event.
        /// </summary>
        void SlotHoverBuzz(int hi, FVRViveHand hand, Vector3 lp)
        {
            if (hi < 0 || hi >= _hands.Length) return;
            HandState s = _hands[hi];
            // After more than three frames without a call, the remembered item is forgotten, so
            // pointing at the same item again later buzzes once more.
            if (Time.frameCount - s.SlotFrame > 3) s.SlotEntry = null;
            s.SlotFrame = Time.frameCount;
            StashEntry over = null;
            // The bounds test uses the board's width and height centred on its local origin;
            // outside them over stays null, which clears SlotEntry below.
            if (lp.x >= -_bw / 2f && lp.x <= _bw / 2f && lp.y >= -_bh / 2f && lp.y <= _bh / 2f)
                over = EntryAt(lp);   // pointer-ended is never sent on this build, so judge by frames
            // Identity comparison: the buzz fires only when the laser crosses into a different
            // entry object.
            if (over != null && !ReferenceEquals(over, s.SlotEntry)) Buzz(hand, 1);
            s.SlotEntry = over;
        }

        public void OnPointEnded(BoardPointable p, FVRViveHand hand)
        {
            // Deliberately empty: the release is judged by the absence of the pointing signal, not by the event.
        }

        /// <summary>
        /// Maps a hand to 0 or 1 by its place in the movement manager's Hands array, looking only
        /// at the first two, which matches the two-hand loop in LateUpdate; -1 when there is no
        /// manager or the hand is not found.
        /// </summary>
        static int HandIndex(FVRViveHand hand)
        {
            FVRMovementManager mm = GM.CurrentMovementManager;
            if (mm == null || mm.Hands == null) return -1;
            for (int i = 0; i < mm.Hands.Length && i < 2; i++)
                if (mm.Hands[i] == hand) return i;
            return -1;
        }

        /// <summary>
        /// Casts the smoothed pointing ray onto the board's face plane, through its position with
        /// its forward as normal.
        /// </summary>
        bool PointerRay(FVRViveHand hand, out Vector3 hitLocal, out Vector3 hitWorld)
        {
            Vector3 origin = hand.Input.OneEuroPointingPos;
            Vector3 dir = hand.Input.OneEuroPointRotation * Vector3.forward;
            // Outputs are zeroed first so a caller that gets false still reads zeros.
            hitLocal = Vector3.zero;
            hitWorld = Vector3.zero;
            Plane plane = new Plane(transform.forward, transform.position);
            Ray ray = new Ray(origin, dir);
            float dist;
            // Fails when the ray is parallel to the plane, meets it behind the hand, or meets it
            // farther than 50 units away.
            if (!plane.Raycast(ray, out dist) || dist <= 0f || dist > 50f) return false;
            hitWorld = ray.GetPoint(dist);
            hitLocal = transform.InverseTransformPoint(hitWorld);
            // The depth is flattened so callers test only x and y on the face.
            hitLocal.z = 0f;
            return true;
        }

        void LateUpdate()
        {
            if (_closing) return;    // no touching the dying board
            // The table pose is refreshed before any hand is read, so hit tests use this frame's
            // placement.
            UpdateTablePose();
            FVRMovementManager mm = GM.CurrentMovementManager;
            if (mm == null || mm.Hands == null) return;

            // A retrieval queued by a press is dropped if a dialog has opened since.
            if (_retrieveHand != null && _modal != ModalKind.None) _retrieveHand = null;   // a dialog is open now
            if (_retrieveHand != null)
            {
                FVRViveHand rh = _retrieveHand;
                StashEntry wanted = _retrieveEntry;
                // The queue is cleared before acting, so a failed hand-over is not retried every
                // frame.
                _retrieveHand = null;
                _retrieveEntry = null;
                Displayed d;
                // Only hand the object over while the hand is still empty.
                if (wanted != null && _displayed.TryGetValue(wanted.Id, out d) && d.Obj != null
                    && rh.CurrentInteractable == null)
                {
                    FVRPhysicalObject rf = d.Obj;
                    // The board lets go of the object before the hand takes it; a throw from
                    // RetrieveObject is logged and the frame goes on.
                    Detach(d);
                    try { rh.RetrieveObject(rf); }
                    catch (Exception ex) { StashBoardPlugin.Log.LogError("Could not put " + wanted.DisplayName + " into the hand: " + ex); }
                }
            }

            // Someone holds the object because it was grabbed: it is not ours while it is held,
            // so let go of it (nothing is destroyed - the spawn state stays as laid out)
            List<Displayed> grabbed = null;
            // Both lists are filled first and acted on after the loop, because Detach and Remove
            // change _displayed, which may not change during its own foreach.
            List<string> missingIds = null;
            foreach (KeyValuePair<string, Displayed> kv in _displayed)
            {
                Displayed d = kv.Value;
                // A destroyed Unity object compares equal to null, so this catches objects removed
                // elsewhere.
                if (d.Obj == null)
                {
                    if (missingIds == null) missingIds = new List<string>();
                    missingIds.Add(kv.Key);
                    continue;
                }
                if (d.Obj.IsHeld || d.Obj.IsAltHeld)
                {
                    if (grabbed == null) grabbed = new List<Displayed>();
                    grabbed.Add(d);
                }
            }
            if (grabbed != null) foreach (Displayed d in grabbed) Detach(d);

            // Objects that are gone: back to the shelf (never destroyed)
            if (missingIds != null)
                foreach (string id in missingIds)
                {
                    // The reverse map is keyed by the gone object, so its entries are found by
                    // scanning for the same Displayed value; the slot is marked only if the entry
                    // is still on the current page.
                    Displayed d = _displayed[id];
                    _displayed.Remove(id);
                    List<FVRPhysicalObject> stale = new List<FVRPhysicalObject>();
                    foreach (KeyValuePair<FVRPhysicalObject, Displayed> kv in _displayedByObj)
                        if (ReferenceEquals(kv.Value, d)) stale.Add(kv.Key);
                    foreach (FVRPhysicalObject o in stale) _displayedByObj.Remove(o);
                    if (Page.Entries.Contains(d.Entry)) SetSlot(d.Entry, SlotState.NotShown);
                }
            // After the gone objects are let go, since a remainder may reload the page.
            ProcessRemainders();

            // When both hands qualify, the later one in the loop supplies the header.
            HandState header = null;
            for (int i = 0; i < mm.Hands.Length && i < 2; i++)
            {
                FVRViveHand hand = mm.Hands[i];
                if (hand == null) continue;
                HandState hs = _hands[i];

                FVRPhysicalObject held = ResolveHeld(hand);
                // LastHeld differing from the current hold means the hand let go or swapped
                // objects this frame.
                if (hs.LastHeld != null && hs.LastHeld != held)
                {
                    // Put down: bin it, merge it or place it, depending on where it was let go.
                    FVRPhysicalObject dropped = hs.LastHeld;
                    // The drop acts only when the object is truly free (no grip, no alt grip, no
                    // quickbelt slot), no dialog is open and the ghost belonged to it; bin beats
                    // merge, which beats placing.
                    if (dropped != null && !dropped.IsHeld && !dropped.IsAltHeld && dropped.QuickbeltSlot == null
                        && _modal == ModalKind.None && hs.GhostFor == dropped)
                    {
                        if (hs.OverBin) TrashObject(dropped);
                        else if (hs.MergeTarget != null) MergeInto(dropped, hs.MergeTarget);
                        else if (hs.Visible && hs.Valid) TryPlace(dropped, hs);
                    }
                    // Cleared whether or not the drop acted, so an old target never carries over
                    // to the next held object.
                    hs.OverBin = false;
                    hs.MergeTarget = null;
                }
                hs.LastHeld = held;

                UpdateGhost(hs, hand, held);

                if (hs.Visible || hs.OverBin)
                    if (hs.HeadTitle != null) header = hs;

                // A little buzz the moment a held thing is over the board, and again when
                // what it would do there changes.
                int kind = held == null ? -1 : hs.OverBin ? 1 : hs.MergeTarget != null ? 2 : hs.Visible ? 0 : -1;
                // Kinds: -1 nothing, 0 place, 1 bin, 2 merge. Moving a held item from cell (2,3)
                // to (3,3) keeps kind 0 but changes X, so it buzzes; moving onto a different stack
                // keeps kind 2 but changes the target, so it buzzes too.
                bool changed = kind != hs.PlaceKind
                    || (kind == 0 && (hs.X != hs.PlaceX || hs.Y != hs.PlaceY || hs.W != hs.PlaceW || hs.H != hs.PlaceH))
                    || (kind == 2 && !ReferenceEquals(hs.MergeTarget, hs.PlaceStack));
                if (kind >= 0 && changed) Buzz(hand, 1);
                // This frame's outcome is stored for the next frame's comparison.
                hs.PlaceKind = kind; hs.PlaceX = hs.X; hs.PlaceY = hs.Y; hs.PlaceW = hs.W; hs.PlaceH = hs.H; hs.PlaceStack = hs.MergeTarget;

                // Only a wholly empty hand may point or press; a hand holding anything ends its
                // own drag and hides its laser.
                if (held == null && hand.CurrentInteractable == null)
                {
                    UpdateEmptyHand(i, hand);
                }
                else
                {
                    if (_dragHand == i) EndDrag();
                    HideLaser(hs);
                }
                if (_closing) return;   // something loaded and rebuilt the field: stop reading it
            }

            foreach (BoardButton b in _buttons)
            {
                if (b.Renderer == null) continue;
                // Precedence: lit, then hover (only if usable), then normal; a button without its
                // own material falls back to the shared button materials.
                Material m = b.Lit ? b.LitMat
                             : (b.Hover && Usable(b)) ? b.HoverMat : b.Normal;
                if (m == null) m = b.Hover ? _matButtonHover : _matButton;
                // Assigned only on change, which avoids setting the material every frame.
                if (b.Renderer.sharedMaterial != m) b.Renderer.sharedMaterial = m;
            }
            // The bin lights up while something is held over it
            bool overBin = false;
            // The bin glows if either hand is over it.
            foreach (HandState hs in _hands) if (hs.OverBin) overBin = true;
            if (_binRenderer != null)
                _binRenderer.sharedMaterial = overBin ? _matBinHot : _matBin;
            if (_cellsDirty) RebuildCells();
            foreach (BoardButton b in _handles)
            {
                // Locked handles show their locked look; the one being dragged keeps its glow
                Material m = _controlsLocked ? (b.LockedMat ?? b.Normal)
                    : ((b.Hover && _modal == ModalKind.None) || (_dragHand >= 0 && ReferenceEquals(_dragButton, b))) ? b.HoverMat : b.Normal;
                if (m != null && b.Renderer.sharedMaterial != m) b.Renderer.sharedMaterial = m;
            }
            UpdateTrashHover();
            _hintButton = null;
            // The hint button is the first hovered layer-0 button with a hint while no dialog is
            // open; it must be read before the Hover flags are cleared just below.
            foreach (BoardButton b in _buttons) if (b.Hover && b.Hint != null && b.Layer == 0 && _modal == ModalKind.None) { _hintButton = b; break; }
            // Hover lasts one frame: the next frame's UpdateEmptyHand sets it again for whatever
            // is still targeted.
            foreach (BoardButton b in _buttons) b.Hover = false;
            foreach (BoardButton b in _handles) b.Hover = false;
            UpdateTextVisibility();

            UpdateTooltip();
            RefreshLoaded();
            FitLabels();
            UpdateHeader(header);

            if (_infoText != null)
            {
                string status = null;
                // A flash message wins until its time runs out.
                if (_flashText != null && Time.unscaledTime < _flashUntil) status = _flashText;
                if (status == null)
                {
                    // Example: 12 entries with 2 failed loads reads "12 item(s) on this page, 2
                    // could not load (orange)".
                    status = _loading ? "Loading page..." : Page.Entries.Count + " item(s) on this page";
                    if (_errorEntries.Count > 0) status += ", " + _errorEntries.Count + " could not load (orange)";
                    if (_lossyEntries.Count > 0) status += ", " + _lossyEntries.Count + " with missing parts (yellow)";
                }
                if (_infoText.text != status) _infoText.text = status;
            }
            // _saveAt below zero means no save is queued.
            if (_saveAt >= 0f && Time.unscaledTime >= _saveAt) FlushSave();
        }

        // The header names the thing the laser is over: either one already on the page, or the
        // label of the control under it, with what the control says it does.
        void UpdateHeader(HandState placing)
        {
            // The chain below picks one line in priority order: a held item over the bin, a held
            // item being placed, trash mode, an item under the laser, a control hint, and finally
            // the group and page.
            if (_headTitle == null) return;
            string title = string.Empty, sub = string.Empty;
            Color tc = Color.white, sc = new Color(0.8f, 0.84f, 0.9f, 1f);
            // The slot test, not spawn status, decides whether an item's name is shown (fresh pointer data)
            bool overItem = _tooltipEntry != null && _tooltipFrame >= Time.frameCount - 1
                && _slots.ContainsKey(_tooltipEntry.Id);
            // Over the bin the warning takes the title in red and the held item's own title moves
            // to the second line.
            if (placing != null && placing.OverBin) { title = "LET GO TO DELETE"; sub = placing.HeadTitle; tc = new Color(1f, 0.35f, 0.25f); }
            else if (placing != null) { title = placing.HeadTitle; sub = placing.HeadSub; }
            else if (_trashMode)
            {
                title = "TRASH MODE";
                tc = new Color(1f, 0.45f, 0.38f);
                sub = overItem ? "Pull the trigger to DELETE:  " + NameOf(_tooltipEntry)
                              : "Pull the trigger on an item to delete it.  -PAGE deletes a page with its items.";
            }
            else if (overItem)
            {
                StashEntry te = _tooltipEntry;
                title = NameOf(te);
                sub = te.W + " x " + te.H;
                // Size in centimetres is added only when a length is known, rounded to whole
                // numbers.
                if (te.LongCm > 0f) sub += "   " + Mathf.RoundToInt(te.LongCm) + " x " + Mathf.RoundToInt(te.ShortCm) + " cm";
                int rc = RoundCount(te);
                if (rc > 0) sub += "   " + rc + (rc == 1 ? " round" : " rounds");
            }
            else if (_hintButton != null)
            {
                // The hint is split at its first bar: "Sort|Orders items" gives title "Sort" and
                // sub "Orders items"; without a bar the whole hint is the title.
                int bar = _hintButton.Hint.IndexOf('|');
                title = bar >= 0 ? _hintButton.Hint.Substring(0, bar) : _hintButton.Hint;
                sub = bar >= 0 ? _hintButton.Hint.Substring(bar + 1) : string.Empty;
                tc = Color.Lerp(_pal.Accent, Color.white, 0.35f);
            }
            else if (_groupIndex < Data.Groups.Count)
            {
                title = Group.Name.ToUpperInvariant();
                tc = _pal.Muted;
                // The idle subtitle is rebuilt only when the page index or page count changes;
                // page index 0 of 3 gives "PAGE 1 / 3".
                if (_idleSubPage != _pageIndex || _idleSubCount != Group.Pages.Count || _idleSub == null)
                {
                    _idleSubPage = _pageIndex; _idleSubCount = Group.Pages.Count;
                    _idleSub = "PAGE " + (_pageIndex + 1) + " / " + Group.Pages.Count;
                }
                sub = _idleSub;
                sc = new Color(_pal.Muted.r, _pal.Muted.g, _pal.Muted.b, 0.8f);
            }
            // Each text and colour is written only when it differs.
            if (_headTitle.text != title) _headTitle.text = title;
            if (_headTitle.color != tc) _headTitle.color = tc;
            if (_headSub.text != sub) _headSub.text = sub;
            if (_headSub.color != sc) _headSub.color = sc;
        }

        // --- persistence ------------------------------------------------------
        // A change queues the save a second ahead, so a burst of changes is
        // saved once.
        void MarkDirty()
        {
            // Only the first change of a burst sets the time, and later ones do not push it back:
            // changes at 10.0 and 10.6 seconds save once at 11.0.
            if (_saveAt < 0f) _saveAt = Time.unscaledTime + 1f;
        }

        void FlushSave()
        {
            if (_saveAt < 0f) return;
            // The queue is cleared before saving, so the next MarkDirty starts a fresh one-second
            // wait.
            _saveAt = -1f;
            StashBoardPlugin.Store.Save();
        }

        static FVRPhysicalObject ResolveHeld(FVRViveHand hand)
        {
            FVRInteractiveObject io = hand.CurrentInteractable;
            if (io == null) return null;
            FVRPhysicalObject po = io as FVRPhysicalObject;
            if (po != null) return po;
            FVRAlternateGrip ag = io as FVRAlternateGrip;
            if (ag != null) return ag.PrimaryObject;   // a held foregrip counts as its object
            return null;
        }

        // The hand's pointing spot, or the hand itself when it has none.
        static Vector3 HandPoint(FVRViveHand hand)
        {
            return hand.PointingTransform != null ? hand.PointingTransform.position : hand.transform.position;
        }

        /// <summary>
        /// Searches buttons first, then handles.
        /// </summary>
        BoardButton FindTarget(Vector3 lp, float margin)
        {
            BoardButton best = null;
            foreach (BoardButton b in _buttons)
            {
                if (!Usable(b)) continue;
                // The pointer must sit within a depth window of the button's face, scaled by
                // _scale: from 0.13 in front to 0.10 behind.
                float depth = (lp.z - b.LocalPos.z) * _scale;
                if (depth < -0.13f || depth > 0.10f) continue;
                // Among overlapping hits, the button with the smallest local z wins.
                if (Mathf.Abs(lp.x - b.LocalPos.x) < b.Size.x / 2f + margin + b.Pad
                    && Mathf.Abs(lp.y - b.LocalPos.y) < b.Size.y / 2f + margin + b.Pad)
                    if (best == null || b.LocalPos.z < best.LocalPos.z) best = b;
            }
            if (best != null) return best;
            // Handles other than the table controls, with a wider margin.
            if (_modal != ModalKind.None) return null;   // a dialog only answers itself
            // Table controls are skipped here; TouchedTableControl finds them by touch instead.
            foreach (BoardButton b in _handles)
            {
                if (b.Mode == HandleMode.TableHeight || b.Mode == HandleMode.TableSlide) continue;
                // Handles use a fixed depth window on the pointer alone, double margin, and the
                // first match wins.
                if (lp.z * _scale < -0.15f || lp.z * _scale > 0.08f) continue;
                if (Mathf.Abs(lp.x - b.LocalPos.x) < b.Size.x / 2f + margin * 2f
                    && Mathf.Abs(lp.y - b.LocalPos.y) < b.Size.y / 2f + margin * 2f) return b;
            }
            return null;
        }

        // True inside the tray area with a small margin: where the laser may point.
        bool InBoardArea(Vector3 lp)
        {
            // The right edge depends on whether the side panel is open; margins scale with _ui:
            // 0.1 on each side, 0.06 above the top, 0.08 below the bottom.
            float right = (_panelOpen ? _trayPanelR : _trayGridR) + 0.1f * _ui;
            return lp.x >= _trayL - 0.1f * _ui && lp.x <= right
                && lp.y <= _trayTop + 0.06f * _ui && lp.y >= _trayBot - 0.08f * _ui;
        }

        void UpdateEmptyHand(int i, FVRViveHand hand)
        {
            HandState hs = _hands[i];
            // The dragging hand does nothing but continue its drag.
            if (_dragHand == i) { ContinueDrag(hs, hand); UpdateTablePose(); return; }
            Vector3 lp = transform.InverseTransformPoint(HandPoint(hand));
            // Touch is tried first, with a 0.015 margin scaled by _ui.
            BoardButton target = FindTarget(lp, 0.015f * _ui);
            bool remotePointed = false;
            Vector3 hitWorld = Vector3.zero;
            // The laser is used only when touch found nothing, no pointing layer is active and the
            // laser option is on.
            if (target == null && _pointLayer < 0 && StashBoardPlugin.LaserPointer.Value)
            {
                Vector3 hitLocal;
                // Only from in front of the board face
                if (PointerRay(hand, out hitLocal, out hitWorld) && InBoardArea(hitLocal)
                    && transform.InverseTransformPoint(hand.Input.OneEuroPointingPos).z * _scale < -0.02f)
                {
                    // The hit is re-tested with a fixed depth so FindTarget's depth window
                    // applies: just at the face, or deeper while a dialog is open.
                    target = FindTarget(new Vector3(hitLocal.x, hitLocal.y, _modal != ModalKind.None ? -0.24f : -0.002f), 0.004f * _ui);
                    ShowLaser(hs, hand.Input.OneEuroPointingPos, hitWorld, target != null);
                    // Only a button the laser hits is pointed at remotely; a table control found
                    // below is touched.
                    remotePointed = target != null;
                    if (_modal == ModalKind.None) SlotHoverBuzz(i, hand, hitLocal);
                    // Over an item: its name and size in the header, and the
                    // trigger deletes it while trash mode is on.
                    StashEntry over = _modal == ModalKind.None ? EntryAt(hitLocal) : null;
                    if (over != null && _slots.ContainsKey(over.Id))
                    {
                        _tooltipEntry = over;
                        _tooltipLocal = hitLocal;
                        _tooltipFrame = Time.frameCount;
                        // Returns right after deleting, so the deleted entry is not pressed or
                        // hovered this frame.
                        if (_trashMode && hand.Input.TriggerDown) { DeleteEntry(over); return; }
                    }
                }
                else HideLaser(hs);
            }
            else HideLaser(hs);
            // Table controls answer only to touch and only without a dialog.
            if (target == null && _modal == ModalKind.None) target = TouchedTableControl(HandPoint(hand));
            // While any hand is dragging, the other hand targets nothing.
            if (target == null || _dragHand >= 0) return;

            target.Hover = true;
            HoverBuzz(i, hand, target);
            if (target.IsHandle)
            {
                // Handles start a drag on the grip, other buttons press on the trigger.
                if (hand.Input.GripDown) StartDrag(i, hand, remotePointed, hitWorld, target);
            }
            else if (hand.Input.TriggerDown) Press(target, hand);
        }

        void StartDrag(int i, FVRViveHand hand, bool remote, Vector3 hitWorld, BoardButton part)
        {
            if (_modal != ModalKind.None || part == null) return;
            // The buzz comes before the lock check, so a locked grab is still felt along with the
            // flash.
            Buzz(hand, true);
            if (_controlsLocked) { Flash("Locked"); return; }
            // The start pose of board, hand and laser hit is stored, so each later frame moves
            // relative to the start instead of adding up small steps.
            _dragHand = i;
            _dragRemote = remote;
            _dragButton = part;
            _dragStartPos = transform.position;
            _dragStartRot = transform.rotation;
            _dragStartHand = HandPoint(hand);
            _dragStartHandRot = hand.Input.OneEuroPointRotation;
            _dragStartHit = hitWorld;
            _dragRight = transform.right;
            _dragUp = transform.up;
            // Turns pivot around the handle's root, or the handle itself when it has none.
            _dragPivot = part.Root != null ? part.Root.position
                : part.Renderer.transform.position;
            if (part.Mode == HandleMode.TableHeight)
            {
                _dragTableStartDrop = _tableDrop;
                // Height uses a vertical plane facing the flat forward direction through the
                // pivot, and the start height comes from the pointer on that plane or from the
                // hand.
                _dragTablePlane = new Plane(FlatForward(), _dragPivot);
                _dragTableStartY = remote ? PointerPlaneY(hand, _dragTablePlane, _dragPivot.y)
                                          : HandPoint(hand).y;
            }
            else if (part.Mode == HandleMode.TableSlide)
            {
                // Slide uses a horizontal plane through the pivot.
                _dragTablePlane = new Plane(Vector3.up, _dragPivot);
                _dragTableStartPos = remote ? PointerPlanePoint(hand, _dragTablePlane, _dragPivot)
                                            : HandPoint(hand);
            }
            // The board's face at drag start is the plane for remote moves.
            _dragPlane = new Plane(transform.forward, transform.position);
        }

        void ContinueDrag(HandState hs, FVRViveHand hand)
        {
            // Releasing the grip, or losing the dragged button, ends the drag on this frame.
            if (!hand.Input.GripPressed || _dragButton == null) { EndDrag(); HideLaser(hs); return; }

            HandleMode mode = _dragButton.Mode;
            if (mode == HandleMode.TableHeight)
            {
                float y = _dragRemote ? PointerPlaneY(hand, _dragTablePlane, _dragTableStartY) : HandPoint(hand).y;
                // Raising the hand lowers the drop: start drop 0.3 and a hand 0.1 higher gives
                // 0.2, clamped to the table limits.
                _tableDrop = Mathf.Clamp(_dragTableStartDrop - (y - _dragTableStartY), TableDropMin, TableDropMax);
                UpdateTablePose();
                HideLaser(hs);
                return;
            }
            if (mode == HandleMode.TableSlide)
            {
                Vector3 p = _dragRemote ? PointerPlanePoint(hand, _dragTablePlane, _dragTableStartPos) : HandPoint(hand);
                Vector3 horiz = FlatForward();
                // Only motion along the flat forward direction counts, so sideways hand motion
                // does not move the table.
                transform.position = _dragStartPos + horiz * Vector3.Dot(p - _dragTableStartPos, horiz);
                UpdateTablePose();
                HideLaser(hs);
                return;
            }

            if (mode == HandleMode.Yaw || mode == HandleMode.Pitch)
            {
                // Rotate the board around the vertical (yaw) or its horizontal
                // (pitch) axis by the angle the pointer has turned through since
                // the grip went down.
                Vector3 axis = mode == HandleMode.Yaw ? Vector3.up : _dragRight;
                Vector3 a = _dragStartHandRot * Vector3.forward;
                Vector3 b = hand.Input.OneEuroPointRotation * Vector3.forward;
                // Both pointing directions are projected onto the plane across the axis; when
                // either lies nearly along the axis the board is left as it is.
                a = Vector3.ProjectOnPlane(a, axis);
                b = Vector3.ProjectOnPlane(b, axis);
                if (a.sqrMagnitude > 1e-6f && b.sqrMagnitude > 1e-6f)
                {
                    float angle = SignedAngle(a, b, axis);
                    Quaternion rot = Quaternion.AngleAxis(angle, axis) * _dragStartRot;
                    // Keep the board free of roll
                    Quaternion flat = NoRoll(rot * Vector3.forward, _dragStartRot);
                    Quaternion delta = flat * Quaternion.Inverse(_dragStartRot);
                    transform.rotation = flat;
                    // Orbit the pivot
                    transform.position = _dragPivot + delta * (_dragStartPos - _dragPivot);
                }
                HideLaser(hs);
                return;
            }

            Vector3 disp;
            if (_dragRemote)
            {
                Vector3 origin = hand.Input.OneEuroPointingPos;
                Vector3 dir = hand.Input.OneEuroPointRotation * Vector3.forward;
                Ray ray = new Ray(origin, dir);
                float dist;
                // When the ray misses the start plane, the board keeps this frame's position.
                if (!_dragPlane.Raycast(ray, out dist) || dist <= 0f || dist > 50f) return;
                Vector3 cur = ray.GetPoint(dist);
                disp = cur - _dragStartHit;
                if (_pointLayer < 0) ShowLaser(hs, hand.Input.OneEuroPointingPos, cur, true);
            }
            else
            {
                // Board drag: only this grab's own axis survives - MoveY moves
                // the board along its up, anything else along its right.
                disp = HandPoint(hand) - _dragStartHand;
                HideLaser(hs);
            }
            Vector3 moveAxis = mode == HandleMode.MoveY ? _dragUp : _dragRight;
            // The displacement is projected on one axis: a hand move of (0.2, 0.05, 0) with a
            // start right of +x moves the board 0.2 along its right.
            transform.position = _dragStartPos + moveAxis * Vector3.Dot(disp, moveAxis);
        }

        static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            // The unsigned angle gets its sign from the cross product against the axis: forward to
            // right about up gives Cross = up, so +90.
            float angle = Vector3.Angle(from, to);
            return Vector3.Dot(axis, Vector3.Cross(from, to)) < 0f ? -angle : angle;
        }

        // A rotation facing the given direction with no roll; pitch is limited to 80 degrees
        static Quaternion NoRoll(Vector3 f, Quaternion fallback)
        {
            if (f.sqrMagnitude < 1e-6f) return fallback;
            f.Normalize();
            // Pitch is the arcsine of the height of the direction, clamped to ±80; the Euler x is
            // its negative, so (0, 0.5, 0.866) gives 30 degrees and Euler(-30, 0, 0), looking up.
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg, -80f, 80f);
            float yaw;
            // With no horizontal component the yaw is taken from the fallback's forward.
            if (new Vector3(f.x, 0f, f.z).sqrMagnitude > 1e-6f)
                yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            else
            {
                Vector3 cur = fallback * Vector3.forward;
                yaw = Mathf.Atan2(cur.x, cur.z) * Mathf.Rad2Deg;
            }
            return Quaternion.Euler(-pitch, yaw, 0f);
        }

        void EndDrag()
        {
            // Without a drag this does nothing; otherwise the board's place is saved once per
            // drag.
            if (_dragHand < 0) return;
            _dragHand = -1;
            _dragButton = null;
            SaveBoardPlace();
        }


        void EndAllDrags()
        {
            // At most one hand drags at a time, so this ends that one drag.
            if (_dragHand >= 0) EndDrag();
        }


        // Where the board stands from now on: saved on every drag end
        void SaveBoardPlace()
        {
            SaveTable();
        }

        void ShowLaser(HandState hs, Vector3 from, Vector3 to, bool onTarget)
        {
            // The line and dot are created once per hand on first use, parented to the board; the
            // line uses world space, so its endpoints are given in world coordinates.
            if (hs.Laser == null)
            {
                GameObject o = new GameObject("Laser");
                o.transform.SetParent(transform, false);
                LineRenderer line = o.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.startWidth = 0.003f;
                line.endWidth = 0.002f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.sharedMaterial = _matLaser;
                hs.Laser = line;
                hs.LaserDot = MakeQuad("LaserDot", Vector3.zero, new Vector2(0.014f * _ui, 0.014f * _ui), _matLaserDot);
            }
            hs.Laser.gameObject.SetActive(true);
            // The brighter material shows when the laser is on a target.
            hs.Laser.sharedMaterial = onTarget ? _matLaserOn : _matLaser;
            hs.Laser.SetPosition(0, from);
            hs.Laser.SetPosition(1, to);
            hs.LaserDot.SetActive(true);
            // The dot sits on the board at the hit point
            Vector3 local = transform.InverseTransformPoint(to);
            // The dot takes the hit's local x and y and sits at the frame's middle depth.
            hs.LaserDot.transform.localPosition = new Vector3(local.x, local.y, FrameMidZ);
        }

        static void HideLaser(HandState hs)
        {
            // Does nothing for a hand whose laser was never made, and toggles only active objects.
            if (hs.Laser != null && hs.Laser.gameObject.activeSelf) hs.Laser.gameObject.SetActive(false);
            if (hs.LaserDot != null && hs.LaserDot.activeSelf) hs.LaserDot.SetActive(false);
        }
    }
}
