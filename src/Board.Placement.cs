/*
 * Shows, for each hand, a live preview of where a held item would land on the board grid and
 * decides whether that spot is usable. It also adds loose rounds onto stacks already on the board
 * and moves single rounds from a magazine or a handful onto the board. UpdateGhost runs with the
 * hand's HandState and builds the ghost through BuildGhost when the held object changes. It
 * records the placement, the bin hover, the merge target and the status-head text in that state.
 * KeepStackOnRelease, MergeInto and TryPlace later read that state. The single-round paths share
 * RoundSlot, AddToStack and StoreRoundAt, and each saves the store after it changes an entry.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        // ===== Placement loop =========================================

        // ----- Ghost ------------------------------------------------------

        // Recompute (or clear) the hand's placement ghost and status head for held item o over the grid or bin.
        private string UpdateGhost(HandState hs, FVRViveHand hand, FVRPhysicalObject o)
        {
            // Reset the bin and merge flags first so that a frame which takes an early return
            // never leaves KeepStackOnRelease reading a stale target.
            hs.OverBin = false;
            hs.MergeTarget = null;
            if (o == null || _displayedByObj.ContainsKey(o))
            {
                if (hs.GhostRoot != null) DestroyGhost(hs); // a board display in the hand is not a new store
                return null;
            }
            // While a modal is open the ghost is only hidden, not destroyed, so it comes back
            // without a rebuild once the modal closes.
            if (_modal != ModalKind.None) { HideGhost(hs); return null; }

            // Everything below works in board-local space; multiplying z by _scale turns depth
            // back into world units for the window checks.
            Vector3 lp = transform.InverseTransformPoint(HandPoint(hand));
            string name = o.ObjectWrapper != null ? o.ObjectWrapper.DisplayName : o.name;
            // Extra reach around the bin, scaled with the UI size so it grows with the panel.
            float m = 0.03f * _ui;

            // Over the card bin: show an ADD ghost; releasing performs the add.
            if (_panelOpen && Mathf.Abs(lp.x - _binCenter.x) < _binSize.x / 2f + m
                && Mathf.Abs(lp.y - _binCenter.y) < _binSize.y / 2f + m
                && lp.z * _scale > -0.35f && lp.z * _scale < 0.1f)
            {
                // Over the bin the ghost is hidden, but GhostFor is still set to this object
                // (discarding any ghost built for another one) so that KeepStackOnRelease
                // recognises this item as about to be taken.
                HideGhost(hs);
                if (hs.GhostFor != o) { DestroyGhost(hs); hs.GhostFor = o; }
                hs.OverBin = true;
                hs.HeadTitle = name;
                return null;
            }

            // Outside the grid and bin window the ghost is hidden but kept for reuse.
            if (!OverGrid(lp)) { HideGhost(hs); return null; }

            // A new object, or a ghost that is gone, gets a full build; otherwise the local bounds
            // are measured again every 15th frame and the ghost is rebuilt if their size moved by
            // more than 0.01, so a held item that changes shape gets a matching ghost.
            if (hs.GhostFor != o || hs.GhostRoot == null)
                BuildGhost(hs, o);
            else if (Time.frameCount % 15 == 0)
            {
                if ((ComputeLocalBounds(o.transform).size - hs.GhostBounds.size).magnitude > 0.01f)
                    BuildGhost(hs, o);
            }

            // Merge check (rounds: dump a loose round onto a stack of the same round): the stack itself
            // lights as the whole commit footprint, with the count added in the status head.
            FVRFireArmRound mergeR = o as FVRFireArmRound;
            // When CanMergeInto refuses, the note it writes here is kept and becomes the placement
            // reason further down, unless the item already has a storable reason.
            string mergeNote = null;
            if (mergeR != null)
            {
                // A merge needs a page entry under the hand whose displayed object is itself a
                // round and which CanMergeInto accepts.
                StashEntry tEntry = EntryAt(lp);
                if (tEntry != null && _displayed.TryGetValue(tEntry.Id, out Displayed tDisp)
                    && tDisp.Obj is FVRFireArmRound target && CanMergeInto(tEntry, target, mergeR, out mergeNote))
                {
                    ShowMergeGhost(hs, tEntry);
                    hs.MergeTarget = tEntry;
                    hs.HeadTitle = "ADD TO STACK";
                    // Worked example: a stack of 20 with max 30, dropping a handful of 15, gives
                    // after = min(30, 35) = 30 and falls = 5, so the head reads "name:  20 + 15 ->
                    // 30 / 30   (5 fall out)".
                    int before = StoredRoundCount(tEntry);
                    int add = ItemState.StackCount(mergeR);
                    int max = SlotMaxRounds(target);
                    int after = Mathf.Min(max, before + add);
                    int falls = Mathf.Max(0, before + add - max);
                    hs.HeadSub = name + ":  " + before + " + " + add + " -> " + after + " / " + max + (falls > 0 ? "   (" + falls + " fall out)" : string.Empty);
                    // Returning a null reason marks the release as valid; the footprint and pose
                    // fields are left as they were because the merge path does not use them.
                    return null;
                }
            }

            // The item's rotation relative to the board, used to pick how it lies flat.
            Quaternion loc = Quaternion.Inverse(transform.rotation) * o.transform.rotation;
            // Objects without a wrapper have no size-table face, so OrientForBoard gets null.
            string faceName = o.ObjectWrapper != null ? StashBoardPlugin.Sizes.GetFace(o.ObjectWrapper.ItemID) : null;
            Quaternion localRot = OrientForBoard(loc, hs.SizeBounds, faceName, IsLongGun(o, hs.SizeBounds));
            int w, h;
            if (StashBoardPlugin.Sizes.ModelMode)
            {
                // Model mode derives the cell footprint from the oriented bounds each frame and
                // also fills the measured lengths shown elsewhere.
                Footprint(o, hs.SizeBounds, localRot, out w, out h, out string src, out hs.LongCm, out hs.ShortCm, out hs.DepthM);
                hs.SizeSource = src;
            }
            else
            {
                // Sizes mode: swap the base footprint when the item lies vertically on the board.
                Vector3 forward = localRot * Vector3.forward;
                // The item counts as vertical when its forward axis leans more along board y than
                // x; for example, forward (0.3, 0.9, 0) is vertical, so a 4 x 1 base becomes 1 x
                // 4.
                bool vert = Mathf.Abs(forward.y) > Mathf.Abs(forward.x);
                w = vert ? hs.BaseH : hs.BaseW;
                h = vert ? hs.BaseW : hs.BaseH;
            }
            // Fractional cell coordinates of the hand: x counts from the left edge and y from the
            // top edge downward, because rows grow downward while local y grows upward.
            float fx = (lp.x + _bw / 2f) / _cs;
            float fy = (_bh / 2f - lp.y) / _cs;
            // The footprint is centred on the hand and clamped inside the grid. Example: _bw = 1,
            // _cs = 0.1, lp.x = 0.05 gives fx = 5.5, and w = 3 gives round(4.0) = 4, covering
            // cells 4 to 6. A footprint wider than the grid clamps to 0 and is then refused as too
            // big.
            int x = Mathf.Clamp(Mathf.RoundToInt(fx - w / 2f), 0, Mathf.Max(0, _cols - w));
            int y = Mathf.Clamp(Mathf.RoundToInt(fy - h / 2f), 0, Mathf.Max(0, _rows - h));

            // Reasons are checked in priority order and the first one wins, so an unstorable item
            // reports that reason even over free space.
            string reason = hs.StorableReason;
            if (reason == null && mergeNote != null) reason = mergeNote;
            if (reason == null && (w > _cols || h > _rows)) reason = "Too big for this direction";
            if (reason == null && _loading) reason = "Page is loading...";
            if (reason == null && !IsFree(x, y, w, h)) reason = "No space here";

            hs.Visible = true;
            hs.Valid = reason == null;
            hs.X = x; hs.Y = y; hs.W = w; hs.H = h; hs.LocalRot = localRot;
            // The pose uses the footprint capped to the grid size, so an oversized ghost is still
            // laid out within the board while it shows red.
            ComputePose(hs.GhostBounds, x, y, Mathf.Min(w, _cols), Mathf.Min(h, _rows), localRot, out Vector3 cp, out float fit);
            hs.GhostRoot.SetActive(true);
            Vector2 rc = FootprintCenter(x, y, w, h);
            // The footprint rectangle sits a few millimetres toward -z, the same side the spill
            // point uses as "above the card", so it does not z-fight the board.
            hs.GhostRect.transform.localPosition = new Vector3(rc.x, rc.y, -0.003f);

            // The rectangle mesh is rebuilt only when its size or validity changes; BuildGhost
            // sets RectW and RectH to -1 to force the first build.
            if (hs.RectW != w || hs.RectH != h || hs.RectValid != hs.Valid)
            {
                hs.RectW = w; hs.RectH = h; hs.RectValid = hs.Valid;
                float ga = Mathf.Clamp01(StashBoardPlugin.FootprintAlpha.Value);
                var edge = hs.Valid ? new Color(0.85f, 1f, 0.9f, 0.95f) : new Color(1f, 0.3f, 0.3f, 0.95f);
                // The invalid fill alpha is three times the configured alpha with a floor of 0.12:
                // ga 0.1 gives 0.3, and ga 0.02 gives 0.12.
                var fill = hs.Valid ? new Color(0.3f, 1f, 0.45f, ga) : new Color(1f, 0.2f, 0.2f, Mathf.Clamp01(Mathf.Max(ga * 3f, 0.12f)));
                var gv = new List<Vector3>(); var gc = new List<Color>(); var gt = new List<int>();
                // Each side is inset by 6% of a cell so that neighbouring footprints show a
                // visible gap between them.
                AddRoundRect(gv, gc, gt, Vector2.zero, w * _cs - _cs * 0.06f, h * _cs - _cs * 0.06f, CardRadius, fill, fill, true,
                    Mathf.Min(_cs * 0.035f, 0.006f), edge);
                ApplyMesh(hs.GhostRectMesh, gv, gc, gt);
            }

            // The mesh copy exists only if BuildGhost found usable meshes; it is re-enabled here
            // because ShowMergeGhost switches it off.
            if (hs.GhostMeshRoot != null)
            {
                if (!hs.GhostMeshRoot.activeSelf) hs.GhostMeshRoot.SetActive(true);
                hs.GhostMeshRoot.transform.localPosition = cp;
                hs.GhostMeshRoot.transform.localRotation = localRot;
                hs.GhostMeshRoot.transform.localScale = Vector3.one * fit;
            }

            hs.HeadTitle = name;
            hs.HeadSub = w + " x " + h + "   " + hs.SizeSource + (reason != null ? "   - " + reason : string.Empty);
            // A valid drop of a handful larger than one slot holds warns about the spill: 40
            // rounds with a capacity of 30 reads "(30 fit, 10 fall out)". The capacity is floored
            // at 1.
            if (reason == null && o is FVRFireArmRound dr)
            {
                int dc = ItemState.StackCount(dr);
                int cap = Mathf.Max(1, SlotMaxRounds(dr));
                if (dc > cap) hs.HeadSub += "   (" + cap + " fit, " + (dc - cap) + " fall out)";
            }
            // A non-null result means the spot is refused; null means the release would be taken.
            return reason;
        }

        /// <summary>
        /// Lights the existing stack's own cell footprint in green in place of a new footprint and
        /// hides the item's mesh copy. The rectangle is redrawn when the size differs or when the
        /// last one drawn was invalid, and then it is marked valid so that the normal path redraws
        /// it if it turns red. The fill alpha here is fixed rather than taken from the config.
        /// </summary>
        private void ShowMergeGhost(HandState hs, StashEntry t)
        {
            hs.Visible = true;
            hs.Valid = true;
            hs.GhostRoot.SetActive(true);
            if (hs.GhostMeshRoot != null) hs.GhostMeshRoot.SetActive(false);
            Vector2 rc = FootprintCenter(t.X, t.Y, t.W, t.H);
            hs.GhostRect.transform.localPosition = new Vector3(rc.x, rc.y, -0.003f);
            if (hs.RectW != t.W || hs.RectH != t.H || !hs.RectValid)
            {
                hs.RectW = t.W; hs.RectH = t.H; hs.RectValid = true;
                var edge = new Color(0.85f, 1f, 0.9f, 0.95f);
                var fill = new Color(0.3f, 1f, 0.45f, 0.18f);
                var gv = new List<Vector3>(); var gc = new List<Color>(); var gt = new List<int>();
                AddRoundRect(gv, gc, gt, Vector2.zero, t.W * _cs - _cs * 0.06f, t.H * _cs - _cs * 0.06f, CardRadius, fill, fill, true, Mathf.Min(_cs * 0.035f, 0.006f), edge);
                ApplyMesh(hs.GhostRectMesh, gv, gc, gt);
            }
        }

        // Dumps a loose round (with its proxies) from the hand onto the stack under it, up to the stack's free room; the rest
        // spill out loose above the card, and the message reports how many were over.
        private void MergeInto(FVRPhysicalObject o, StashEntry t)
        {
            // Everything is checked again at release, because the entry or its displayed object
            // may have changed since the ghost was computed; any mismatch silently does nothing.
            if (!(o is FVRFireArmRound r) || !Page.Entries.Contains(t) || !_displayed.TryGetValue(t.Id, out Displayed disp)) return;
            if (!(disp.Obj is FVRFireArmRound target) || !CanMergeInto(t, target, r, out _)) return;

            // add is used only for the "over" count in the final message.
            int add = ItemState.StackCount(r);
            int eaten = 0;
            try
            {
                Vector2 c = FootprintCenter(t.X, t.Y, t.W, t.H);
                // The spill point is 0.12 world units in front of the card centre, divided by
                // _scale to give local units.
                Vector3 spillAt = transform.TransformPoint(new Vector3(c.x, c.y, -0.12f / _scale));
                var items = new List<KeyValuePair<FireArmRoundClass, FVRObject>>();
                // The held round comes first and its proxy rounds follow, so the held round's own
                // class is the first one added.
                items.Add(new KeyValuePair<FireArmRoundClass, FVRObject>(r.RoundClass, r.ObjectWrapper));
                if (r.ProxyRounds != null)
                    foreach (var p in r.ProxyRounds)
                        if (p != null && p.ObjectWrapper != null)
                            items.Add(new KeyValuePair<FireArmRoundClass, FVRObject>(p.Class, p.ObjectWrapper));

                // free is taken once, before the loop, so the first free items join the stack and
                // every later one spawns loose with up to 3 cm of jitter. Example: free 5 with 8
                // items means 5 are added and 3 are spilled, reported as "(3 over)".
                int free = SlotFree(t, target);
                foreach (var it in items)
                {
                    if (eaten < free && it.Value != null)
                    {
                        AddRoundToEntry(t, target, it.Key, it.Value);
                        eaten++;
                        continue;
                    }
                    ItemState.SpawnLoose(it.Value, spillAt + UnityEngine.Random.insideUnitSphere * 0.03f, transform.rotation);
                }
                target.UpdateProxyDisplay();
                // The held round is destroyed only after every item has been added or spawned.
                Destroy(r.gameObject);
            }
            catch (Exception e)
            {
                // On an exception the method logs and returns before the save and the card
                // refresh.
                StashBoardPlugin.Log.LogError("Could not add the rounds to the stack: " + e);
                return;
            }

            StashBoardPlugin.Store.Save();
            RefreshCountText(t);
            // The refit is delayed 0.1 s, giving the stack's proxy display time to update before
            // the card is refitted.
            StartCoroutine(RefitLater(disp, 0.1f, false));
            Flash(NameOf(t) + ":  " + StoredRoundCount(t) + (eaten < add ? "  (" + (add - eaten) + " over)" : string.Empty));
        }

        // True when a released round is about to be taken by the board: a hand's ghost for it is over the bin,
        // over a stack it merges into, or at a valid free spot.
        public bool KeepStackOnRelease(FVRFireArmRound r)
        {
            // This reads the flags UpdateGhost left on each hand; GhostFor matches even over the
            // bin because that path sets it without building a ghost.
            if (_closing || _modal != ModalKind.None || r == null) return false;
            for (int i = 0; i < 2; i++)
            {
                HandState hs = _hands[i];
                if (hs.GhostFor == r && (hs.OverBin || hs.MergeTarget != null || (hs.Visible && hs.Valid))) return true;
            }
            return false;
        }

        // ----- Single rounds -------------------------------------------------------

        private static bool OneRoundPress(FVRViveHand hand)
        {
            // One round: the forward half of the touchpad, or B on the 2-button remote.
            return hand.IsInStreamlinedMode
                ? hand.Input.BYButtonDown
                : hand.Input.TouchpadDown && hand.Input.TouchpadAxes.magnitude > 0.1f && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.up) < 45f;
        }

        /// <summary>
        /// Uses floor, unlike the ghost's rounded centring, so the cell is the one directly under
        /// the hand; positions in the grid margin clamp to the edge cells.
        /// </summary>
        private void CellAt(Vector3 lp, out int x, out int y)
        {
            x = Mathf.Clamp(Mathf.FloorToInt((lp.x + _bw / 2f) / _cs), 0, _cols - 1);
            y = Mathf.Clamp(Mathf.FloorToInt((_bh / 2f - lp.y) / _cs), 0, _rows - 1);
        }

        /// <summary>
        /// A linear scan that returns the first entry whose rectangle covers the cell.
        /// </summary>
        private StashEntry EntryAtCell(int x, int y)
        {
            foreach (var e in Page.Entries)
                if (x >= e.X && x < e.X + e.W && y >= e.Y && y < e.Y + e.H) return e;
            return null;
        }

        // Where a round would go at the hand's cell: true with a null target = an empty cell, true with a target = a stack of that
        // round with room, false = anything else.
        private bool RoundSlot(Vector3 lp, FireArmRoundType type, out FVRFireArmRound target, out int cx, out int cy)
        {
            // A stack target must be the same round type, not spent, palmable when Group.AmmoMode
            // is 0, and have at least one free slot; any other entry under the hand blocks the
            // press.
            target = null;
            CellAt(lp, out cx, out cy);
            StashEntry hit = EntryAtCell(cx, cy);
            if (hit == null) return true;
            if (!_displayed.TryGetValue(hit.Id, out Displayed d)) return false;
            if (!(d.Obj is FVRFireArmRound r) || r.RoundType != type || r.IsSpent || (Group.AmmoMode == 0 && !r.isPalmable) || SlotFree(hit, r) <= 0) return false;
            target = r;
            return true;
        }

        // Adds one round to a displayed stack, saves and refreshes its card.
        private void AddToStack(FVRFireArmRound target, FireArmRoundClass cls, FVRObject fo)
        {
            // A target that is not a displayed board object is ignored.
            if (!_displayedByObj.TryGetValue(target, out Displayed d)) return;
            AddRoundToEntry(d.Entry, target, cls, fo);
            target.UpdateProxyDisplay();
            StashBoardPlugin.Store.Save();
            RefreshCountText(d.Entry);
            MarkDirty();
            StartCoroutine(RefitLater(d, 0.1f, false));
        }

        // Stores a single round on the board with its footprint's top-left cell at (or clamped near) cx/cy.
        // Fails when there is no free space for it.
        private bool StoreRoundAt(FVRFireArmRound round, int cx, int cy)
        {
            // A throwaway HandState carries the placement because TryPlace takes one; the round
            // starts with its forward axis along board +x before OrientForBoard lays it flat.
            var hs = new HandState();
            Bounds lb = ComputeLocalBounds(round.transform);
            hs.SizeBounds = lb;
            hs.LocalRot = OrientForBoard(Quaternion.LookRotation(Vector3.right, Vector3.up), lb, null, false);
            Footprint(round, lb, hs.LocalRot, out int w, out int h, out string src, out hs.LongCm, out hs.ShortCm, out hs.DepthM);
            hs.SizeSource = src;
            // Clamped into the grid like the ghost, then refused if the cells are taken.
            cx = Mathf.Clamp(cx, 0, Mathf.Max(0, _cols - w));
            cy = Mathf.Clamp(cy, 0, Mathf.Max(0, _rows - h));
            if (!IsFree(cx, cy, w, h)) return false;
            hs.X = cx; hs.Y = cy; hs.W = w; hs.H = h;
            TryPlace(round, hs);
            // Success is judged by whether TryPlace registered the round as displayed.
            return _displayedByObj.ContainsKey(round);
        }

        public bool TryUnloadRound(FVRFireArmMagazine mag, FVRViveHand hand)
        {
            if (_closing || _modal != ModalKind.None || mag == null || hand == null) return false;
            // The press counts only while this magazine is the hand's current interactable.
            if (!OneRoundPress(hand) || hand.CurrentInteractable != mag) return false;
            if (mag.IsInfinite || !mag.HasARound() || mag.LoadedRounds == null || mag.m_numRounds < 1) return false;

            Vector3 lp = transform.InverseTransformPoint(HandPoint(hand));
            if (!OverGrid(lp)) return false;
            // While the page loads, the press is consumed with a message and nothing moves.
            if (_loading) { Flash("Page is loading..."); return true; }
            // The top round is the last loaded index.
            FVRLoadedRound top = mag.LoadedRounds[mag.m_numRounds - 1];
            if (top == null) return false;
            FireArmRoundClass cls = top.LR_Class;
            FVRObject fo = top.LR_ObjectWrapper;
            // Without a wrapper on the loaded round, the self prefab for the magazine's round type
            // and class is used.
            if (fo == null) fo = AM.GetRoundSelfPrefab(mag.RoundType, cls);
            if (fo == null) return false;

            if (!RoundSlot(lp, mag.RoundType, out FVRFireArmRound target, out int cx, out int cy))
                return false;

            if (target != null)
            {
                // The round is removed from the magazine before it joins the stack.
                mag.RemoveRound();
                AddToStack(target, cls, fo);
                return true;
            }

            // Empty cell: spawn the round loose at the palm and store it there. A round that failed to store is destroyed,
            // and the mag only loses it once stored.
            FVRFireArmRound round = ItemState.SpawnLoose(fo, HandPoint(hand) - transform.forward * 0.05f, transform.rotation);
            // If nothing could be spawned, the magazine keeps its round.
            if (round == null) return false;
            if (!StoreRoundAt(round, cx, cy))
            {
                Destroy(round.gameObject);
                return false;
            }
            mag.RemoveRound();
            return true;
        }

        // Puts the held round (or, for a handful, its last proxy round) onto the board under the hand.
        // 0 = nothing done, 1 = one round taken from the handful (or page loading), 2 = the held round itself was stored.
        public int TryInsertHeldRound(FVRFireArmRound held, FVRViveHand hand)
        {
            // Returning 1 while loading tells the caller the press was consumed even though
            // nothing moved.
            if (_closing || _modal != ModalKind.None || held == null || hand == null) return 0;
            if (!OneRoundPress(hand) || hand.CurrentInteractable != held) return 0;
            Vector3 lp = transform.InverseTransformPoint(HandPoint(hand));
            if (!OverGrid(lp)) return 0;
            if (_loading) { Flash("Page is loading..."); return 1; }
            if (held.IsSpent) return 0;
            if (!RoundSlot(lp, held.RoundType, out FVRFireArmRound target, out int cx, out int cy)) return 0;
            bool singleHeld = held.ProxyRounds == null || held.ProxyRounds.Count == 0;
            if (!singleHeld)
            {
                // A handful over a stack gives up one proxy round to that stack.
                if (target != null)
                {
                    if (!ItemState.TakeProxy(held, out FireArmRoundClass tcls, out FVRObject tfo)) return 0;
                    AddToStack(target, tcls, tfo);
                    return 1;
                }
                // Over an empty cell the last proxy is spawned as its own round, and the proxy is
                // taken from the handful only after that round is stored.
                FVRFireArmRound.ProxyRound last = held.ProxyRounds[held.ProxyRounds.Count - 1];
                FVRFireArmRound standalone = ItemState.SpawnLoose(last.ObjectWrapper, HandPoint(hand) - transform.forward * 0.05f, transform.rotation);
                if (standalone == null) return 0;
                if (!StoreRoundAt(standalone, cx, cy))
                {
                    Destroy(standalone.gameObject);
                    return 0;
                }
                ItemState.TakeProxy(held, out _, out _);
                return 1;
            }
            // The hand's tracking is cleared so the ghost and the release check stop following a
            // round that is leaving the hand; an unknown hand (index below 0) skips this.
            int hsIndex = HandIndex(hand);
            if (hsIndex >= 0)
            {
                HandState hs = _hands[hsIndex];
                hs.LastHeld = null; hs.GhostFor = null; hs.MergeTarget = null; hs.OverBin = false;
            }
            if (target != null)
            {
                FireArmRoundClass cls = held.RoundClass;
                FVRObject fo = held.ObjectWrapper;
                // The interaction is broken before the round is destroyed, and its class and
                // wrapper are read first.
                held.ForceBreakInteraction();
                AddToStack(target, cls, fo);
                Destroy(held.gameObject);
                return 2;
            }
            held.ForceBreakInteraction();
            // A round whose footprint does not fit there goes back into the hand instead of
            // dropping loose.
            if (!StoreRoundAt(held, cx, cy)) { hand.RetrieveObject(held); return 0; }
            return 2;
        }

        private bool OverGrid(Vector3 lp)
        {
            // The margin is 0.1 world units on three sides. The right (+x) side extends only
            // 0.02. The z window is the same as the bin's: from 0.35 units in front
            // of to 0.1 units behind the board plane.
            float margin = 0.1f / _scale;
            // World margins are divided by _scale to give board-local units.
            return lp.x > -_bw / 2f - margin && lp.x < _bw / 2f + 0.02f / _scale
                && lp.y > -_bh / 2f - margin && lp.y < _bh / 2f + margin
                && lp.z * _scale > -0.35f && lp.z * _scale < 0.1f;
        }

        // ----- Footprint --------------------------------------------------

        private void BuildGhost(HandState hs, FVRPhysicalObject o)
        {
            // Any previous ghost is discarded and the storable reason is recorded; each unstorable
            // item ID is logged only once, because the set's Add returns false on repeats.
            DestroyGhost(hs);
            hs.GhostFor = o;
            hs.StorableReason = CheckStorable(o);
            if (hs.StorableReason != null)
            {
                string id = o.ObjectWrapper != null ? o.ObjectWrapper.ItemID : o.name;
                if (_loggedNotStorable.Add(id))
                    StashBoardPlugin.Detail("Not storable: " + (o.ObjectWrapper != null ? o.ObjectWrapper.DisplayName : o.name) + " (" + id + "): " + hs.StorableReason);
            }
            hs.GhostBounds = ComputeLocalBounds(o.transform);
            // GhostBounds drives change detection and the ghost pose, while SizeBounds feeds
            // orientation and the footprint.
            hs.SizeBounds = SizeBounds(o, hs.GhostBounds);
            Vector3 bs = hs.GhostBounds.size;
            float longest = Mathf.Max(bs.x, Mathf.Max(bs.y, bs.z));
            int baseW = 1, baseH = 1;
            string source = string.Empty;
            // Sizes mode looks up a fixed base footprint from the wrapper and the longest bounds
            // axis; model mode keeps 1 x 1 with an empty source because UpdateGhost measures the
            // footprint each frame.
            if (!StashBoardPlugin.Sizes.ModelMode) StashBoardPlugin.Sizes.Get(o.ObjectWrapper, longest, _cols, _rows, out baseW, out baseH, out source);
            hs.BaseW = baseW; hs.BaseH = baseH; hs.SizeSource = source;

            hs.GhostRoot = new GameObject("Ghost");
            hs.GhostRoot.transform.SetParent(transform, false);
            hs.GhostRect = new GameObject("GhostFootprint");
            hs.GhostRect.transform.SetParent(hs.GhostRoot.transform, false);
            hs.GhostRectMesh = new Mesh();
            hs.GhostRect.AddComponent<MeshFilter>().sharedMesh = hs.GhostRectMesh;
            var rectRenderer = hs.GhostRect.AddComponent<MeshRenderer>();
            rectRenderer.sharedMaterial = _matFootprint;
            rectRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rectRenderer.receiveShadows = false;
            // -1 forces UpdateGhost to draw the rectangle on the first visible frame.
            hs.RectW = -1; hs.RectH = -1;

            // Ghost copies of the item's meshes, measured in the object's own space so the ghost reproduces its shape and pose.
            var copies = new List<GhostMesh>();
            // Removes only the object's position and rotation, so any scale in the hierarchy ends
            // up in each copy's Scale.
            Matrix4x4 toSelf = Matrix4x4.TRS(o.transform.position, o.transform.rotation, Vector3.one).inverse;
            foreach (var mf in o.GetComponentsInChildren<MeshFilter>())
            {
                // At most MaxGhostMeshes parts are copied.
                if (copies.Count >= MaxGhostMeshes) break;
                if (mf.sharedMesh == null) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                // Parts without a renderer, with a disabled renderer, or inactive in the hierarchy
                // are skipped, so the ghost matches what is visible.
                if (mr == null || !mr.enabled || !mf.gameObject.activeInHierarchy) continue;
                Matrix4x4 m = toSelf * mf.transform.localToWorldMatrix;
                // Column lengths give the per-axis scale; a near-zero axis is skipped because
                // normalising by it below would divide by zero.
                Vector3 cx = m.GetColumn(0), cy = m.GetColumn(1), cz = m.GetColumn(2);
                Vector3 sc = new Vector3(cx.magnitude, cy.magnitude, cz.magnitude);
                if (sc.x < 1e-6f || sc.y < 1e-6f || sc.z < 1e-6f) continue;
                if (TransformBounds(m, mf.sharedMesh.bounds).size.magnitude > 4f) continue; // bad/pathological transform: skip
                copies.Add(new GhostMesh
                {
                    Mesh = mf.sharedMesh,
                    Pos = m.GetColumn(3),
                    Rot = Quaternion.LookRotation(cz / sc.z, cy / sc.y),
                    Scale = sc,
                    Materials = mr.sharedMaterials,
                });
            }
            if (copies.Count > 0)
            {
                hs.GhostMeshRoot = new GameObject("GhostMeshes");
                hs.GhostMeshRoot.transform.SetParent(hs.GhostRoot.transform, false);
                // Within one ghost, each source material maps to a single ghost material, and
                // every ghost material created is listed in hs.GhostMaterials.
                var cache = new Dictionary<Material, Material>();
                Material plainMat = null;
                foreach (var gm in copies)
                {
                    var go = new GameObject("GhostPart");
                    go.transform.SetParent(hs.GhostMeshRoot.transform, false);
                    go.transform.localPosition = gm.Pos;
                    go.transform.localRotation = gm.Rot;
                    go.transform.localScale = gm.Scale;
                    go.AddComponent<MeshFilter>().sharedMesh = gm.Mesh;
                    var gmr = go.AddComponent<MeshRenderer>();
                    // One ghost material per submesh slot: items carry several materials (e.g. muzzle tape) and a single shared one
                    // would paint submeshes past the first with those colours.
                    int slots = Mathf.Max(1, Mathf.Max(gm.Materials != null ? gm.Materials.Length : 0, gm.Mesh.subMeshCount));
                    var mats = new Material[slots];
                    for (int k = 0; k < slots; k++)
                    {
                        Material s = gm.Materials != null && k < gm.Materials.Length ? gm.Materials[k] : null;
                        // Any ghost style other than "Textured" uses the plain ghost material for
                        // every slot.
                        if (StashBoardPlugin.GhostStyle.Value != "Textured") s = null;
                        if (s == null)
                        {
                            if (plainMat == null) { plainMat = MakeGhostMaterial(null); hs.GhostMaterials.Add(plainMat); }
                            mats[k] = plainMat;
                            continue;
                        }
                        if (!cache.TryGetValue(s, out Material gmat)) { gmat = MakeGhostMaterial(s); cache[s] = gmat; hs.GhostMaterials.Add(gmat); }
                        mats[k] = gmat;
                    }
                    gmr.sharedMaterials = mats;
                    gmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    gmr.receiveShadows = false;
                    hs.GhostMeshRenderers.Add(gmr);
                }
            }
            // The ghost starts inactive; UpdateGhost or ShowMergeGhost switches it on once a
            // placement is known.
            hs.GhostRoot.SetActive(false);
        }

        /// <summary>
        /// Only deactivates the ghost, leaving its objects in place for reuse; a rebuild goes
        /// through DestroyGhost in BuildGhost.
        /// </summary>
        private static void HideGhost(HandState hs)
        {
            hs.Visible = false;
            hs.Valid = false;
            if (hs.GhostRoot != null) hs.GhostRoot.SetActive(false);
        }
    }
}
