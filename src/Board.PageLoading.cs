/*
 * Spawns a board page's stored items into their slots and fits each one to its slot. It also tears
 * the page down again, with helpers for renaming a group, pick-up locking and a short status
 * message. ShowPage bumps _loadToken and starts the LoadPage coroutine, which spawns entries one
 * at a time through the game's vault spawner. Its callback OnSpawned keeps the root object and
 * clears stray objects, while later coroutines remove doubled or loose parts and refit. Every
 * delayed step first checks that its token or its Displayed record is still current, so results
 * from a page that was left or reloaded are destroyed instead of shown. HidePage saves changes to
 * items that spawned completely before destroying them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    // ------------------------------------------------------------------
    // The board: pages of stored items, each shown in its own slot.
    // ------------------------------------------------------------------
    public partial class Board : MonoBehaviour
    {
        private void ApplyRename()
        {
            // Only trimmed, non-empty text is accepted. Empty input leaves the keyboard open with
            // a prompt, and nothing is saved.
            string name = _kbText.Trim();
            if (name.Length == 0)
            {
                if (_optMsg != null) _optMsg.text = "Enter a name.";
                return;
            }
            // The group at _setSel is renamed and saved immediately. The keyboard is then closed
            // and the options panel goes back to page 1.
            Data.Groups[_setSel].Name = name;
            StashBoardPlugin.Store.Save();
            _kbOpen = false;
            UpdateTexts();
            ShowOptions(1);
        }

        private void SetItemsLocked(bool locked)
        {
            // Only pick-up locks set here are recorded in _lockedByUs, so unlocking clears just
            // those. Items that were already locked by something else stay locked.
            if (locked)
            {
                foreach (Displayed d in _displayed.Values) LockItem(d.Obj);
            }
            else
            {
                foreach (FVRPhysicalObject o in _lockedByUs)
                    if (o != null) o.IsPickUpLocked = false;
                _lockedByUs.Clear();
            }
        }

        // Stops the player grabbing an item out of its frame while a panel is up. Every
        // physical object in the item's tree is locked, not just the item itself.
        private void LockItem(FVRPhysicalObject o)
        {
            if (o == null) return;
            foreach (FVRPhysicalObject q in o.GetComponentsInChildren<FVRPhysicalObject>(true))
            {
                // Objects already locked are skipped and not recorded, so SetItemsLocked(false)
                // does not unlock what this board never locked.
                if (q == null || q.IsPickUpLocked) continue;
                q.IsPickUpLocked = true;
                _lockedByUs.Add(q);
            }
        }

        private void Flash(string text)
        {
            _flashText = text;
            // The message lasts 2.5 seconds of unscaled time, so pausing or slow motion does not
            // stretch it.
            _flashUntil = Time.unscaledTime + 2.5f;
        }

        // ------------------------------------------------------------------
        // Pages
        // ------------------------------------------------------------------

        private void ShowPage(int index)
        {
            // Out-of-range requests snap to the first or last page. For example, index 7 on a
            // 3-page group shows page 2.
            _pageIndex = Mathf.Clamp(index, 0, Group.Pages.Count - 1);
            // The last page and current group are stored only when they actually change, so
            // flipping back to the same page does not mark the data dirty.
            if (Group.LastPage != _pageIndex || Data.CurrentGroup != _groupIndex)
            {
                Group.LastPage = _pageIndex;
                Data.CurrentGroup = _groupIndex;
                MarkDirty();
            }
            // Raising the token invalidates any LoadPage still running and any spawn callback
            // still pending from the previous page. They compare their token and stop or destroy
            // what they made.
            _loadToken++;
            ClearSlots();
            // Every entry shows as loading at once, and LoadPage then replaces each state with
            // loaded, missing parts or error.
            foreach (StashEntry e in Page.Entries) SetSlot(e, SlotState.Loading);
            StartCoroutine(LoadPage(_loadToken));
            UpdateTexts();
        }

        private void HidePage()
        {
            // Raising the token stops a running LoadPage and makes late spawn callbacks discard
            // their objects.
            _loadToken++;
            _loading = false;
            bool changed = false;
            // Items in their cards lose their hand grip when the racks go away.
            foreach (Displayed d in new List<Displayed>(_displayed.Values))
            {
                if (d.Obj == null) continue;
                ReleaseHandsFrom(d.Obj);
                // Lossy items are never rescanned, so a spawn that lost parts cannot overwrite the
                // complete stored data. A save happens only if a rescan reported a change or a
                // delayed save was still pending.
                if (!d.Lossy && Rescan(d)) changed = true;
                DestroyShown(d.Obj);
            }
            _displayed.Clear();
            _displayedByObj.Clear();
            ClearSlots();
            if (changed || _saveAt >= 0f) { _saveAt = -1f; StashBoardPlugin.Store.Save(); }
        }

        private void ReleaseHandsFrom(FVRPhysicalObject o)
        {
            FVRMovementManager m = GM.CurrentMovementManager;
            if (m == null || m.Hands == null) return;
            foreach (FVRViveHand h in m.Hands)
            {
                if (h == null) continue;
                FVRInteractiveObject held = h.CurrentInteractable;
                // Any hand holding the object or anything beneath it in the hierarchy is made to
                // let go, before the object is destroyed.
                if (held != null && held.transform.IsChildOf(o.transform)) h.EndInteractionIfHeld(held);
            }
        }

        // The object IDs of all elements in a vault file, in order.
        private static List<string> ElementIds(VaultFile vf)
        {
            // The IDs are flattened across all objects, and duplicates are kept. Callers treat the
            // list as a multiset and remove IDs one at a time to find what went missing.
            List<string> ids = new List<string>();
            if (vf == null || vf.Objects == null) return ids;
            foreach (VaultObject o in vf.Objects)
            {
                if (o == null || o.Elements == null) continue;
                foreach (VaultElement el in o.Elements)
                    if (el != null) ids.Add(el.ObjectID);
            }
            return ids;
        }

        private IEnumerator LoadPage(int token)
        {
            _loading = true;
            UpdateTexts();
            // Entries are iterated from a copy, because the page may change while the coroutine
            // yields. Entries removed in the meantime are skipped.
            List<StashEntry> entries = new List<StashEntry>(Page.Entries);
            foreach (StashEntry e in entries)
            {
                if (token != _loadToken) yield break;
                if (!Page.Entries.Contains(e)) continue;

                // Wait while the game's vault loader is busy, but only a while - a load
                // that failed earlier may leave it flagged busy, and the board must still load.
                float busy = 0f;
                // The wait is capped at 20 seconds of unscaled time. Each frame the token is
                // rechecked, so leaving the page ends the wait at once.
                while (GM.IsLoadingVaultFile && busy < 20f)
                {
                    yield return null;
                    if (token != _loadToken) yield break;
                    busy += Time.unscaledDeltaTime;
                }
                if (busy >= 20f)
                    StashBoardPlugin.Log.LogWarning("The game's vault loader has been busy for 20 s " +
                        "(probably a load that failed earlier). Loading the page anyway.");

                VaultFile vf = null;
                try { vf = JsonUtility.FromJson<VaultFile>(e.VaultJson); }
                catch (Exception ex) { StashBoardPlugin.Log.LogError("Bad data for " + e.DisplayName + ": " + ex.Message); }
                // Unparsable JSON or a vault with no objects marks the slot as an error. The loop
                // then moves on to the next entry.
                if (vf == null || vf.Objects == null || vf.Objects.Count == 0)
                { SetSlot(e, SlotState.Error); continue; }

                SpawnRequest req = new SpawnRequest();
                req.Entry = e;
                req.Token = token;
                Transform slotT = SlotAnchor(e);
                // A temporary anchor at the slot's world pose gives the spawner a place to put the
                // item. It is destroyed on failure or in OnSpawned.
                req.Anchor = new GameObject("StashBoard_SpawnPoint");
                req.Anchor.transform.position = slotT.position;
                req.Anchor.transform.rotation = slotT.rotation;

                List<string> before = ElementIds(vf);
                // The game drops elements it does not know, such as parts from mods that
                // are not loaded; comparing the element IDs afterwards shows what went.
                req.Shim = SpawnerIdShim.Apply(vf);
                // Each applied shim is tracked in _pendingShims until ReleaseShim reverts it. The
                // shim is released on spawn failure, on timeout or in the spawn callback.
                _pendingShims.Add(req.Shim);
                string err = null;
                bool ok = false;
                try
                {
                    // The spawn runs asynchronously and reports through OnSpawned, which receives
                    // this request so it can check the token. An exception is treated like a false
                    // result, with its message as the error.
                    ok = VaultSystem.SpawnVaultFile(vf, req.Anchor.transform, true, false, false, ref err,
                        new Vector3(0f, 0f, -0.1f),
                        (List<FVRPhysicalObject> objs) => OnSpawned(req, objs), false, -1);
                }
                catch (Exception ex) { err = ex.Message; }

                // Element IDs are read again from the same vault file after the spawn call, so any
                // elements the game dropped from it show up as a shorter list.
                List<string> after = ElementIds(vf);
                if (after.Count < before.Count)
                {
                    // Something in this item came from a mod that is not loaded and was
                    // dropped on the way in. Display and spawn it as it is, but say so.
                    req.Lossy = true;
                    // Each surviving ID is removed once, leaving the dropped ones. For example,
                    // before [A, B, B, C] and after [A, B] leaves [B, C] as missing.
                    foreach (string s in after) before.Remove(s);
                    req.Missing.AddRange(before);
                    StashBoardPlugin.Log.LogWarning(e.DisplayName + ": these parts could not be loaded (mod missing?): " +
                        string.Join(", ", before.ToArray()) + ". The stored data is kept complete.");
                }

                if (!ok)
                {
                    ReleaseShim(req);
                    if (req.Anchor != null) Destroy(req.Anchor);
                    StashBoardPlugin.Log.LogWarning("Could not spawn " + e.DisplayName + " (" + e.ItemID + "): " + err +
                        ". The data is kept.");
                    SetSlot(e, SlotState.Error);
                    continue;
                }

                float waited = 0f;
                // The spawn callback gets up to 30 seconds of unscaled time to arrive. If the page
                // changes first, the request is marked abandoned, so a late callback destroys its
                // objects.
                while (!req.Done && waited < 30f)
                {
                    if (token != _loadToken) { req.Abandoned = true; yield break; }
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                if (!req.Done)
                {
                    req.Abandoned = true;
                    ReleaseShim(req);
                    StashBoardPlugin.Log.LogWarning("Spawning " + e.DisplayName + " timed out. The data is kept.");
                    SetSlot(e, SlotState.Error);
                }
            }
            // Only the load that is still current clears the loading flag. A newer load started
            // meanwhile owns it.
            if (token == _loadToken) { _loading = false; UpdateTexts(); }
        }

        private void ReleaseShim(SpawnRequest req)
        {
            if (req.Shim == null) return;
            SpawnerIdShim.Revert(req.Shim);
            _pendingShims.Remove(req.Shim);
        }

        private void OnSpawned(SpawnRequest req, List<FVRPhysicalObject> objs)
        {
            // The request is marked done before any other check, so LoadPage's wait loop ends even
            // when the objects are then thrown away.
            req.Objs = objs;
            req.Done = true;
            if (req.Anchor != null) Destroy(req.Anchor);
            req.Anchor = null;
            ReleaseShim(req);
            // The spawned objects are discarded if the board was destroyed or is closing, or if
            // the request was abandoned or is from an older load. They are also discarded if the
            // entry has left the page. The check this == null uses Unity's test for a destroyed
            // object.
            bool gone = this == null || _closing || req.Abandoned || req.Token != _loadToken ||
                        !Page.Entries.Contains(req.Entry);
            if (gone) { DestroyAll(objs); return; }

            // Find the root: the first spawned object that is the stored item, else the first one.
            FVRPhysicalObject root = null;
            if (objs != null)
            {
                foreach (FVRPhysicalObject o in objs)
                    if (o != null && root == null && o.ObjectWrapper != null && o.ObjectWrapper.ItemID == req.Entry.ItemID) root = o;
                // With no object matching the stored ItemID, the first spawned object serves as
                // root. A null or empty result marks the slot as an error.
                if (root == null && objs.Count > 0) root = objs[0];
            }
            if (root == null) { SetSlot(req.Entry, SlotState.Error); return; }

            // Objects the spawn produced that are neither part of the root nor inside it.
            bool multi = StoredObjectCount(req.Entry) > 1;
            HashSet<FVRPhysicalObject> inside = new HashSet<FVRPhysicalObject>(ContentsOf(root));
            List<FVRPhysicalObject> extras = new List<FVRPhysicalObject>();
            // Extras are spawned objects that are not the root and not under its transform. They
            // also must not be among the root's contents.
            foreach (FVRPhysicalObject o in objs)
                if (o != null && o != root && !o.transform.IsChildOf(root.transform) && !inside.Contains(o))
                    extras.Add(o);
            // For a single stored object, the root alone is the item: anything else the
            // spawn produced is undesired and goes.
            if (!multi)
            {
                if (extras.Count > 0)
                    StashBoardPlugin.Detail(req.Entry.DisplayName + ": removed spawned parts that did not attach: " + Names(extras) + ".");
                // With at most one stored object, anything besides the root counts as a stray part
                // and is destroyed. An unparsable entry counts as zero objects and is treated the
                // same way.
                foreach (FVRPhysicalObject o in extras) Destroy(o.gameObject);
                extras.Clear();
            }

            List<string> missing = new List<string>(req.Missing);
            // Spawn-time losses take priority. A scan for parts that did not come back is done
            // only for single-object items, because multi-object items are checked after
            // SettleContents has given them time.
            if (missing.Count == 0 && !multi) missing = MissingAfterSpawn(root, req.Entry);
            if (missing.Count > 0) _missingParts[req.Entry.Id] = missing;

            AttachDisplay(root, req.Entry, req.Lossy || missing.Count > 0);
            // Multi-object items keep their extras for a second so they can settle into the root.
            // Single items are instead checked for parts they added to themselves.
            if (multi) StartCoroutine(SettleContents(req.Entry, root, extras));
            else StartCoroutine(RemoveSelfAddedParts(req.Entry, root));
        }

        // Items whose scripts add parts to themselves when they are switched on: those
        // extras may now sit next to the very same stored parts. The script does its work
        // a moment after switch-on, so the item is looked at twice.
        private IEnumerator RemoveSelfAddedParts(StashEntry e, FVRPhysicalObject root)
        {
            // The checks run after 0.4 seconds and then after a further 1.1 seconds, about 1.5
            // seconds in total.
            foreach (float wait in new float[] { 0.4f, 1.1f })
            {
                float t = 0f;
                while (t < wait) { t += Time.unscaledDeltaTime; yield return null; }
                RemoveSelfAddedPartsNow(e, root);
            }
        }

        private void RemoveSelfAddedPartsNow(StashEntry e, FVRPhysicalObject root)
        {
            Displayed d;
            // The check stops if the entry is no longer displayed with this same root, if the item
            // is lossy or if it is being held. It also stops if the board is gone or closing.
            if (root == null || this == null || _closing || !_displayed.TryGetValue(e.Id, out d) ||
                d.Obj != root || d.Lossy || root.IsHeld) return;
            // How often each part occurs in the stored data.
            Dictionary<string, int> stored = new Dictionary<string, int>();
            try
            {
                foreach (string id in ElementIds(JsonUtility.FromJson<VaultFile>(e.VaultJson)))
                { int c; stored.TryGetValue(id, out c); stored[id] = c + 1; }
            }
            catch (Exception) { return; }

            // Only mounted, unheld attachments that carry a wrapper are counted, grouped by their
            // ItemID.
            Dictionary<string, List<FVRFireArmAttachment>> have = new Dictionary<string, List<FVRFireArmAttachment>>();
            foreach (FVRFireArmAttachment a in root.GetComponentsInChildren<FVRFireArmAttachment>(true))
            {
                if (a == null || a.curMount == null || a.ObjectWrapper == null || a.IsHeld) continue;
                List<FVRFireArmAttachment> l;
                if (!have.TryGetValue(a.ObjectWrapper.ItemID, out l)) have[a.ObjectWrapper.ItemID] = l = new List<FVRFireArmAttachment>();
                l.Add(a);
            }
            List<string> removed = new List<string>();
            foreach (KeyValuePair<string, List<FVRFireArmAttachment>> kv in have)
            {
                int n;
                // Attachment IDs that are not in the stored data are left alone. Only IDs mounted
                // more often than they are stored are trimmed.
                if (!stored.TryGetValue(kv.Key, out n) || n <= 0 || kv.Value.Count <= n) continue;
                List<FVRFireArmAttachment> extra = kv.Value;
                // Those carrying the fewest parts of their own are removed first.
                extra.Sort(delegate (FVRFireArmAttachment x, FVRFireArmAttachment y)
                { return x.GetComponentsInChildren<FVRFireArmAttachment>(true).Length.CompareTo(
                      y.GetComponentsInChildren<FVRFireArmAttachment>(true).Length); });
                // With 2 stored and 3 mounted, one is removed: after the ascending sort, it is the
                // one with the fewest attachments under it, itself included.
                for (int i = 0; i < extra.Count - n; i++)
                {
                    try { extra[i].DetachFromMount(); Destroy(extra[i].gameObject); removed.Add(kv.Key); }
                    catch (Exception ex) { StashBoardPlugin.Log.LogWarning("Could not remove a doubled part " + kv.Key + ": " + ex.Message); }
                }
            }
            if (removed.Count > 0)
            {
                StashBoardPlugin.Log.LogInfo(e.DisplayName + ": removed part(s) the item added by itself on top of the stored ones: " +
                    string.Join(", ", removed.ToArray()) + ".");
                // The item's size may have changed.
                StartCoroutine(RefitLater(d, 0.1f, false));
            }
        }

        private static string Names(List<FVRPhysicalObject> l)
        {
            List<string> n = new List<string>();
            foreach (FVRPhysicalObject o in l)
                if (o != null) n.Add(o.ObjectWrapper != null ? o.ObjectWrapper.ItemID : o.name);
            return string.Join(", ", n.ToArray());
        }

        // How many objects are stored together under the one item.
        private static int StoredObjectCount(StashEntry e)
        {
            try
            {
                VaultFile vf = JsonUtility.FromJson<VaultFile>(e.VaultJson);
                // A parse failure or a missing object list gives 0, which OnSpawned treats like a
                // single object.
                return vf != null && vf.Objects != null ? vf.Objects.Count : 0;
            }
            catch (Exception) { return 0; }
        }

        // The other objects get a moment to go into the root. Anything still outside it
        // then never made it into its container; it goes instead of lying in the slot.
        private IEnumerator SettleContents(StashEntry e, FVRPhysicalObject root, List<FVRPhysicalObject> extras)
        {
            float t = 0f;
            // The contents of the root are read only after one second of unscaled time, giving the
            // extras time to go inside it.
            while (t < 1f) { t += Time.unscaledDeltaTime; yield return null; }
            HashSet<FVRPhysicalObject> inside = root != null
                ? new HashSet<FVRPhysicalObject>(ContentsOf(root)) : new HashSet<FVRPhysicalObject>();
            List<FVRPhysicalObject> loose = new List<FVRPhysicalObject>();
            foreach (FVRPhysicalObject o in extras)
                if (o != null && !o.IsHeld && !inside.Contains(o) &&
                    (root == null || !o.transform.IsChildOf(root.transform))) loose.Add(o);
            if (loose.Count > 0)
            {
                StashBoardPlugin.Detail(e.DisplayName + ": removed spawned items that did not go into it: " + Names(loose) + ".");
                foreach (FVRPhysicalObject o in loose) Destroy(o.gameObject);
            }
            Displayed d;
            if (root == null || this == null || _closing || !_displayed.TryGetValue(e.Id, out d) ||
                d.Obj != root) yield break;
            List<string> missing = MissingAfterSpawn(root, e);
            // Finding missing parts here marks the entry lossy, which stops later rescans from
            // overwriting the stored data. It also switches the slot to the missing-parts state.
            if (missing.Count > 0) { _missingParts[e.Id] = missing; d.Lossy = true; SetSlot(e, SlotState.MissingParts); }
            else StashBoardPlugin.Detail(e.DisplayName + ": " + inside.Count + " item(s) inside, all back.");
        }

        // Scans the spawned object and compares what came back with what is stored.
        private static List<string> MissingAfterSpawn(FVRPhysicalObject root, StashEntry e)
        {
            List<string> missing = new List<string>();
            try
            {
                VaultFile stored = JsonUtility.FromJson<VaultFile>(e.VaultJson);
                VaultFile now = new VaultFile();
                // When the scan of the live item fails, nothing is reported missing.
                if (!ScanItem(now, root)) return missing;
                missing = ElementIds(stored);
                // This is the same multiset difference as in LoadPage: each ID found in the live
                // item removes one stored occurrence.
                foreach (string s in ElementIds(now)) missing.Remove(s);
                if (missing.Count > 0)
                    StashBoardPlugin.Log.LogWarning(e.DisplayName + ": these parts did not come back: " +
                        string.Join(", ", missing.ToArray()) + ". The stored data is kept complete.");
            }
            catch (Exception ex) { StashBoardPlugin.Log.LogWarning("Could not verify " + e.DisplayName + ": " + ex.Message); missing.Clear(); }
            return missing;
        }

        private static void DestroyAll(List<FVRPhysicalObject> objs)
        {
            if (objs == null) return;
            foreach (FVRPhysicalObject o in objs)
                if (o != null) Destroy(o.gameObject);
        }

        // ------------------------------------------------------------------
        // Display of a spawned object
        // ------------------------------------------------------------------

        private void AttachDisplay(FVRPhysicalObject o, StashEntry e, bool lossy)
        {
            Displayed d = new Displayed();
            d.Entry = e;
            d.Obj = o;
            // The unscaled original size is kept so that every later fit scales from it rather
            // than from an already board-scaled size.
            d.OrigScale = o.transform.localScale;
            d.Lossy = lossy;
            // Entries whose object has slots are recorded as containers, and others are removed
            // from that set.
            if (o.Slots != null && o.Slots.Length > 0) _containerEntries.Add(e.Id);
            else _containerEntries.Remove(e.Id);

            Rigidbody rb = o.RootRigidbody;
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            // Motion is cleared and the object is locked kinematic, so it hangs in its slot
            // instead of falling.
            o.SetIsKinematicLocked(true);
            int found = ItemState.RestoreParts(o, e.Parts);
            // Parts count as done when the number restored reaches the number applicable.
            // Otherwise ReapplyParts and RefitItem try again later.
            d.PartsDone = found >= ItemState.ApplicableParts(e.Parts);
            // Some parts only take once the object has woken up; try again a few frames later.
            if (ItemState.ApplicableParts(e.Parts) > 0) StartCoroutine(ReapplyParts(d));

            ItemState.RestoreProxies(o, ShownProxies(o, e.Proxies));

            // A round with proxy rounds refreshes how they are shown.
            FVRFireArmRound proxied = o as FVRFireArmRound;
            if (proxied != null && proxied.ProxyRounds != null && proxied.ProxyRounds.Count > 0)
                proxied.UpdateProxyDisplay();

            // Fit to the slot: measure the item, then work out its place and scale on the board.
            Bounds b = ComputeLocalBounds(o.transform);
            Vector3 pos;
            float sc, fz;
            ComputePose(b, e.X, e.Y, e.W, e.H, e.LocalRot, out pos, out sc, out fz);
            d.FrontZ = fz;
            // The object is parented with its world pose kept, and its local rotation, scale and
            // position are then set from the stored rotation and the computed pose.
            o.transform.SetParent(transform, true);
            o.transform.localRotation = e.LocalRot;
            o.transform.localScale = d.OrigScale * sc;
            o.transform.localPosition = pos;

            // Both lookups, by entry ID and by object, are filled before the card hit and text
            // depth are set up for this display.
            _displayed[e.Id] = d;
            _displayedByObj[o] = d;
            AddItemPointables(d);
            PlaceCardHit(d);
            // An item that arrives while a panel is open is locked like the items already shown.
            if (_modal != ModalKind.None) LockItem(o);
            SetSlot(e, lossy ? SlotState.MissingParts : SlotState.Loaded);
            if (o is FVRFireArmRound) RefreshCountText(e);
            SetCardTextDepth(e, d.FrontZ);
            UpdateCaliber(e, o);
            // Refit once the item has settled; the second pass also checks the fit.
            StartCoroutine(RefitLater(d, 0.5f, false));
            StartCoroutine(RefitLater(d, 1.5f, true));
        }

        // Every collider of the item gets a pointing target, so pointing at any part of
        // it selects its slot.
        private void AddItemPointables(Displayed d)
        {
            // Nothing is added when no pointing layer was found.
            if (_pointLayer < 0 || d.Obj == null) return;
            foreach (Collider c in d.Obj.GetComponentsInChildren<Collider>(true))
            {
                // Colliders that already have an FVRPointable are skipped, and each added
                // BoardPointable is kept so RemoveItemPointables can destroy it.
                if (c == null || c.GetComponent<FVRPointable>() != null) continue; // already pointable
                BoardPointable bp = c.gameObject.AddComponent<BoardPointable>();
                bp.Owner = this;
                bp.Kind = BoardPointable.PointKind.Slot;
                bp.Target = d.Entry;
                bp.MaxPointingRange = FarReach;
                d.Pointables.Add(bp);
            }
        }

        private static void RemoveItemPointables(Displayed d)
        {
            foreach (BoardPointable bp in d.Pointables)
                if (bp != null) Destroy(bp);
            d.Pointables.Clear();
            // The card hit area is destroyed along with the pointables.
            if (d.CardHit != null) Destroy(d.CardHit);
            d.CardHit = null;
        }

        // ------------------------------------------------------------------
        // Slot-wide point target for items: centred on the slot and as large as it,
        // parented to the item so it moves with it.
        // ------------------------------------------------------------------

        // The layer for the card hit areas: one that both the grab laser and the pointer
        // of the first hand hit, preferring the board's pointing layer, then layer 0.
        // Worked out once.
        private int CardHitLayer()
        {
            // -2 means not yet worked out. Once set, even to -1 for none, the value is reused
            // without checking the hands again.
            if (_cardHitLayer != -2) return _cardHitLayer;
            _cardHitLayer = -1;
            try
            {
                FVRMovementManager m = GM.CurrentMovementManager;
                FVRViveHand h = m != null && m.Hands != null && m.Hands.Length > 0 ? m.Hands[0] : null;
                if (h != null)
                {
                    int grab = h.GrabLaserMask.value;
                    int ptr = h.PointingLayerMask.value;
                    int common = grab & ptr;
                    // Take the board's layer if both masks include it, else layer 0, else the
                    // lowest layer in both masks, else the lowest layer in the grab mask alone.
                    // For example, with grab 0x5, pointer 0x4 and no board layer, common is 0x4
                    // and the result is layer 2.
                    if (_pointLayer >= 0 && (common & (1 << _pointLayer)) != 0) _cardHitLayer = _pointLayer;
                    else if ((common & 1) != 0) _cardHitLayer = 0;
                    else for (int i = 0; i < 32 && _cardHitLayer < 0; i++)
                            if ((common & (1 << i)) != 0) _cardHitLayer = i;
                    if (_cardHitLayer < 0)
                        for (int i = 0; i < 32 && _cardHitLayer < 0; i++)
                            if ((grab & (1 << i)) != 0) _cardHitLayer = i;
                    StashBoardPlugin.Detail("Grab laser layers 0x" + grab.ToString("X8") +
                        ", pointer layers 0x" + ptr.ToString("X8") + "; card hit areas on layer " + _cardHitLayer + ".");
                }
            }
            catch (Exception e) { StashBoardPlugin.Log.LogWarning("Card hit areas off: " + e.Message); }
            return _cardHitLayer;
        }

        private void PlaceCardHit(Displayed d)
        {
            // Only an item resting directly under the board gets a hit area. One that is held or
            // has been moved elsewhere is left alone.
            if (d == null || d.Obj == null || d.Obj.IsHeld || d.Obj.transform.parent != transform) return;
            int layer = CardHitLayer();
            if (layer < 0) return;
            Slot sl;
            if (!_slots.TryGetValue(d.Entry.Id, out sl)) return;
            if (d.CardHit == null)
            {
                d.CardHit = new GameObject("StashCardHit");
                d.CardHit.layer = layer;
                BoxCollider bc = d.CardHit.AddComponent<BoxCollider>();
                bc.isTrigger = true;
                BoardPointable bp = d.CardHit.AddComponent<BoardPointable>();
                bp.Owner = this;
                bp.Kind = BoardPointable.PointKind.Slot;
                bp.Target = d.Entry;
                bp.MaxPointingRange = FarReach;
            }
            Transform t = d.CardHit.transform;
            // The area is first moved back under the board, so it can be placed in board space
            // even if an earlier call left it parented to the item.
            t.SetParent(transform, false);
            // Centred on the footprint, just behind the item, then parented to the item
            // so it moves with it.
            Vector2 center = FootprintCenter(d.Entry.X, d.Entry.Y, d.Entry.W, d.Entry.H);
            // It sits 0.012 behind the board plane, centred on the footprint, with the slot's
            // width and height and a depth of 0.004.
            t.localPosition = new Vector3(center.x, center.y, -0.012f);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            d.CardHit.GetComponent<BoxCollider>().size = new Vector3(sl.W, sl.H, 0.004f);
            // It is reparented to the item with its world pose kept, so it follows the item when
            // the item moves.
            t.SetParent(d.Obj.transform, true);
        }

        private IEnumerator RefitLater(Displayed d, float delay, bool checkFit)
        {
            float t = 0f;
            while (t < delay) { t += Time.unscaledDeltaTime; yield return null; }
            Refit(d, checkFit);
        }

        private void Refit(Displayed d, bool checkFit)
        {
            // The refit is skipped when this record has been replaced or removed, or when its
            // object is gone.
            if (d == null || d.Obj == null || !_displayed.ContainsKey(d.Entry.Id) || _displayed[d.Entry.Id] != d) return;
            try { RefitItem(d, checkFit); }
            finally
            {
                // The hit area is placed again even if the refit throws, as long as the item is
                // still displayed.
                if (d.Obj != null && _displayed.ContainsKey(d.Entry.Id)) PlaceCardHit(d);
            }
        }

        private IEnumerator ReapplyParts(Displayed d)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // The first retry comes two frames after spawning, and the next two come at
                // intervals of 0.25 seconds.
                if (attempt == 0) { yield return null; yield return null; }
                else { float t = 0f; while (t < 0.25f) { t += Time.unscaledDeltaTime; yield return null; } }
                if (d == null || d.Obj == null || !_displayed.ContainsKey(d.Entry.Id) || _displayed[d.Entry.Id] != d) yield break;
                // Reapplying stops for good once the item is grabbed, so restoring parts does not
                // move it while it is in a hand.
                if (d.Obj.IsHeld || d.Obj.IsAltHeld) yield break; // do not drag it away mid-grab
                int found = ItemState.RestoreParts(d.Obj, d.Entry.Parts);
                if (found >= ItemState.ApplicableParts(d.Entry.Parts)) d.PartsDone = true;
            }
        }

        private void RefitItem(Displayed d, bool checkFit)
        {
            FVRPhysicalObject o = d.Obj;
            if (o.IsHeld || o.IsAltHeld || !o.gameObject.activeInHierarchy) return;
            if (!d.PartsDone)
            {
                int found = ItemState.RestoreParts(o, d.Entry.Parts);
                // On the fit-check pass, parts are marked done whatever was found, which ends
                // further retries.
                d.PartsDone = found >= ItemState.ApplicableParts(d.Entry.Parts) || checkFit;
            }
            // The item is measured at its original scale, undoing the board's scale.
            o.transform.localScale = d.OrigScale / Mathf.Max(0.01f, _scale);

            Bounds b = ComputeLocalBounds(o.transform);
            // The fit is checked at most once per display and never for lossy items, whose shape
            // differs from the stored one.
            if (checkFit && !d.FitChecked && !d.Lossy)
            {
                d.FitChecked = true;
                try { CheckFit(d, b); }
                catch (Exception e) { StashBoardPlugin.Log.LogWarning("Size check failed for " + d.Entry.DisplayName + ": " + e.Message); }
                UpdateCaliber(d.Entry, o);
            }
            Vector3 pos;
            float sc, fz;
            ComputePose(b, d.Entry.X, d.Entry.Y, d.Entry.W, d.Entry.H, d.Entry.LocalRot, out pos, out sc, out fz);
            o.transform.localRotation = d.Entry.LocalRot;
            o.transform.localScale = d.OrigScale * sc;
            o.transform.localPosition = pos;
            // The front depth is refreshed along with the pose, so the card text follows the
            // item's new size.
            d.FrontZ = fz;
            SetCardTextDepth(d.Entry, fz);
        }
    }
}
