/*
 * Manages the entries stored on a board page and the items shown for them. TryPlace scans a placed
 * item into an entry and saves it before attaching its display, and Detach removes the entry,
 * saves and frees the item. Rounds that did not fit back into a taken-out stack are queued in
 * _remainders, and ProcessRemainders later turns each batch into a spawned round or a stored
 * entry. CheckFit resizes an entry's footprint through FindSpotNear and IsFreeExcept. The caliber,
 * capacity and loaded-round labels are kept current in the _slots texts, and pointer input reaches
 * slots and buttons through OnPointed and Press, with haptic feedback.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        /// <summary>
        /// Pushes every label of an entry's slot to a depth taken from the card's front. Example:
        /// frontZ -0.01 gives -0.0025 + (-0.0095 * 0.5) = -0.00725, and Min keeps that since it is
        /// below -0.0025. With frontZ 0 the Min clamps z to -0.0025. At scale 1 the offset makes
        /// -0.0325 from that.
        /// </summary>
        void SetCardTextDepth(StashEntry e, float frontZ)
        {
            Slot s;
            // An entry with no slot has no labels to move.
            if (!_slots.TryGetValue(e.Id, out s)) return;
            float z = Mathf.Min(-0.0025f, -0.0025f + (frontZ - 0.002f + 0.0025f) * 0.5f);
            // 0.03 is divided by the board scale to turn it into local units; the 0.01 floor
            // keeps a zero scale from dividing by zero.
            z -= 0.03f / Mathf.Max(0.01f, _scale);
            // Stored on the slot so that labels created later, such as the loaded-rounds label,
            // are placed at the same depth.
            s.TextZ = z;
            foreach (SlotText t in s.Texts)
            {
                if (t.Go == null) continue;
                Vector3 lp = t.Go.transform.localPosition;
                t.Go.transform.localPosition = new Vector3(lp.x, lp.y, z);
            }
        }

        // Corrects a stored entry's cell footprint and facing to the item's measured size and moves
        // it to the nearest free spot. An entry that does not fit the board or the page is left as it was.
        void CheckFit(Displayed d, Bounds lb)
        {
            StashEntry e = d.Entry;
            // Runs only in model mode and only when the item object still exists.
            if (!StashBoardPlugin.Sizes.ModelMode || d.Obj == null) return;
            Bounds b = SizeBounds(d.Obj, lb);
            Quaternion orient = OrientForBoard(e.LocalRot, b, StashBoardPlugin.Sizes.GetFace(e.ItemID), IsLongGun(d.Obj, b));
            int dw, dh;
            string src;
            float longCm, shortCm, depth;
            Footprint(d.Obj, b, orient, out dw, out dh, out src, out longCm, out shortCm, out depth);
            // Measured lengths are saved only when one differs by more than half a centimetre, so
            // small differences do not mark the store dirty.
            if (Mathf.Abs(e.LongCm - longCm) > 0.5f || Mathf.Abs(e.ShortCm - shortCm) > 0.5f)
            {
                e.LongCm = longCm; e.ShortCm = shortCm; MarkDirty();
            }
            LogSize(e, src, depth, dw, dh, false);
            // The facing counts as changed only when the new orientation is more than one degree
            // from the stored one.
            bool turned = Quaternion.Angle(orient, e.LocalRot) > 1f;
            // Nothing moves when the facing and the cell size already match.
            if (!turned && dw == e.W && dh == e.H) return;
            string what = e.DisplayName + " " + e.W + "x" + e.H + " -> " + dw + "x" + dh
                        + (turned ? " (turned: " + FaceName(FacingSide(orient)) + " to the front)" : string.Empty);
            // A footprint wider or taller than the whole board can never be placed, so the stored
            // size stays.
            if (dw > _cols || dh > _rows)
            {
                StashBoardPlugin.Detail("Size: " + what + " does not fit the board; kept as it was (shown smaller).");
                return;
            }
            int nx, ny;
            if (!FindSpotNear(e, dw, dh, out nx, out ny))
            {
                StashBoardPlugin.Detail("Size: " + what + ": no room on this page; kept as it was (shown smaller). Make room and open the page again.");
                return;
            }
            Slot old;
            // The slot's current state carries over to the rebuilt slot. Loaded is used when the
            // entry has no slot.
            SlotState state = _slots.TryGetValue(e.Id, out old) ? old.State : SlotState.Loaded;
            // Whether the tooltip showed this entry is checked before RemoveSlot, so it can be
            // pointed back at the entry after SetSlot.
            bool keepTip = ReferenceEquals(_tooltipEntry, e);
            RemoveSlot(e);
            // Position, size and rotation change between removing and re-adding the slot, so the
            // new slot is built at the new place and size.
            e.X = nx; e.Y = ny; e.W = dw; e.H = dh; e.LocalRot = orient;
            SetSlot(e, state);
            if (keepTip) _tooltipEntry = e;
            MarkDirty();
            StashBoardPlugin.Detail("Size: " + what + " at " + nx + "," + ny);
        }

        // The closest free spot for a resized entry. The four spots that keep one of its corners
        // are tried first, then the free spot whose center is closest to the old one.
        bool FindSpotNear(StashEntry e, int w, int h, out int x, out int y)
        {
            // Each candidate keeps one corner of the old footprint. Example: an entry at (2,3)
            // sized 4x2, resized to 2x3, tries (2,3), (4,3), (2,2) and (4,2) in that order.
            int[,] trial = new int[,]
            {
                { e.X, e.Y }, { e.X + e.W - w, e.Y }, { e.X, e.Y + e.H - h }, { e.X + e.W - w, e.Y + e.H - h }
            };
            // The first free corner candidate wins, even if a full scan would find a closer one.
            for (int i = 0; i < 4; i++)
                if (IsFreeExcept(trial[i, 0], trial[i, 1], w, h, e)) { x = trial[i, 0]; y = trial[i, 1]; return true; }
            // Center of the old footprint in cell units. A half-cell center is allowed since W and
            // H may be odd.
            float cx = e.X + e.W / 2f, cy = e.Y + e.H / 2f;
            float best = float.MaxValue;
            x = y = -1;
            // Scans every position where the new size fits, row by row. The distance is squared,
            // and because the test is strict, a tie keeps the first spot found.
            for (int ty = 0; ty + h <= _rows; ty++)
                for (int tx = 0; tx + w <= _cols; tx++)
                {
                    float dx = tx + w / 2f - cx, dy = ty + h / 2f - cy;
                    float d = dx * dx + dy * dy;
                    // The cheap distance test runs before the overlap test, so IsFreeExcept is
                    // called only for spots that would improve the result.
                    if (d < best && IsFreeExcept(tx, ty, w, h, e)) { best = d; x = tx; y = ty; }
                }
            // x stays -1 when no free spot was found.
            return x >= 0;
        }

        /// <summary>
        /// True when the rectangle lies inside the board and overlaps no entry on the current page.
        /// The excepted entry is skipped, so an entry can move onto its own old cells.
        /// </summary>
        bool IsFreeExcept(int x, int y, int w, int h, StashEntry except)
        {
            if (x < 0 || y < 0 || x + w > _cols || y + h > _rows) return false;
            foreach (StashEntry o in Page.Entries)
            {
                if (ReferenceEquals(o, except)) continue;
                // Overlap test for half-open cell ranges. Example: x 2 with w 2 covers columns 2
                // and 3, so an entry starting at column 4 does not overlap.
                if (x < o.X + o.W && o.X < x + w && y < o.Y + o.H && o.Y < y + h) return false;
            }
            return true;
        }

        // How an entry's cell size was found; once per entry unless asked for.
        static void LogSize(StashEntry e, string src, float depthM, int w, int h, bool always)
        {
            // _loggedSizes.Add returns false for an id already logged, so each entry is logged
            // once unless always is set.
            if (!always && !_loggedSizes.Add(e.Id)) return;
            StashBoardPlugin.Detail("Size: " + e.DisplayName + " (" + e.ItemID + "): " + src + ", depth "
                + Mathf.RoundToInt(depthM * 100f) + " cm -> " + w + "x" + h
                + (string.IsNullOrEmpty(e.Caliber) ? string.Empty : ", " + e.Caliber));
        }

        /// <summary>
        /// Brings a shown item's capacity and caliber into its entry. When the caliber changes, the
        /// slot's caliber and name labels are updated in place.
        /// </summary>
        void UpdateCaliber(StashEntry e, FVRPhysicalObject o)
        {
            // Capacity is updated first. A changed value is saved and the count text is refreshed.
            int cap = CapacityOf(o);
            if (cap != e.Capacity)
            {
                e.Capacity = cap;
                MarkDirty();
                RefreshCountText(e);
            }
            string cal = CaliberOf(o);
            // An empty or unknown caliber never erases a stored one.
            if (string.IsNullOrEmpty(cal) || cal == e.Caliber) return;
            e.Caliber = cal;
            MarkDirty();
            Slot s;
            if (!_slots.TryGetValue(e.Id, out s)) return;
            bool hadCaliber = false;
            foreach (SlotText t in s.Texts)
            {
                if (t.Go == null) continue;
                string want;
                // Labels are found by game object name. The name label is also recomputed with
                // NameOf when the caliber changes.
                if (t.Go.name == "SlotCaliber") { want = cal; hadCaliber = true; }
                else if (t.Go.name == "SlotName") { want = NameOf(e); }
                else continue;
                if (want == t.Full) continue;
                t.Full = want;
                // The label starts from a first-guess fit of the new text. FitPass and FitFrame
                // are reset in the same way SetLoadedText resets them after changing a label.
                t.SetText(FirstGuess(want, t.MaxW, t.Main.characterSize));
                t.FitPass = 0;
                t.FitFrame = Time.frameCount;
            }
            // A slot built without a caliber label gets one now that a caliber is known.
            if (!hadCaliber) AddCaliberText(s, e);
        }

        // Rounds the item holds when full: the magazine's, clip's or speedloader's, the inserted
        // magazine's for a gun, or the chamber count for a gun that takes no magazines.
        static int CapacityOf(FVRPhysicalObject o)
        {
            // Type checks run in order: magazine, clip, speedloader, then firearm. A gun with a
            // magazine inserted reports that magazine's capacity. A gun that uses magazines but
            // has none reports 0. Negative capacities are clamped to 0, and any exception also
            // gives 0.
            try
            {
                FVRFireArmMagazine mag = o as FVRFireArmMagazine;
                if (mag != null) return Mathf.Max(0, mag.m_capacity);
                FVRFireArmClip clip = o as FVRFireArmClip;
                if (clip != null) return Mathf.Max(0, clip.m_capacity);
                Speedloader sl = o as Speedloader;
                if (sl != null && sl.Chambers != null) return sl.Chambers.Count;
                FVRFireArm g = o as FVRFireArm;
                if (g != null)
                {
                    if (g.Magazine != null) return Mathf.Max(0, g.Magazine.m_capacity);
                    if (!g.UsesMagazines)
                    {
                        List<FVRFireArmChamber> cs = g.GetChambers();
                        return cs != null ? cs.Count : 0;
                    }
                }
            }
            catch (Exception) { }
            return 0;
        }

        // Rounds loaded right now; null for an item that has none.
        static string LoadedOf(FVRPhysicalObject o)
        {
            // Builds the label text. A magazine gives its round count, or ∞ when it is infinite. A
            // speedloader counts loaded, unspent chambers. A gun gives chambered rounds plus the
            // magazine count: 1 chambered with 30 in the magazine shows "1+30". A magazine gun
            // with no magazine shows "1+0" when one round is chambered, or null when none is.
            try
            {
                FVRFireArmMagazine mag = o as FVRFireArmMagazine;
                if (mag != null) return mag.IsInfinite ? "∞" : mag.m_numRounds.ToString();
                FVRFireArmClip clip = o as FVRFireArmClip;
                if (clip != null) return clip.m_numRounds.ToString();
                Speedloader sl = o as Speedloader;
                if (sl != null && sl.Chambers != null)
                {
                    int n = 0;
                    foreach (SpeedloaderChamber c in sl.Chambers)
                        if (c != null && c.IsLoaded && !c.IsSpent) n++;
                    return n.ToString();
                }
                FVRFireArm g = o as FVRFireArm;
                if (g != null)
                {
                    int inChamber = 0;
                    List<FVRFireArmChamber> chs = g.GetChambers();
                    if (chs != null)
                        foreach (FVRFireArmChamber c in chs)
                            if (c != null && c.IsFull && !c.IsSpent) inChamber++;
                    if (g.Magazine != null)
                    {
                        string m = g.Magazine.IsInfinite ? "∞" : g.Magazine.m_numRounds.ToString();
                        return inChamber > 0 ? inChamber + "+" + m : m;
                    }
                    if (g.UsesMagazines) return inChamber > 0 ? inChamber + "+0" : null;
                    // A gun without magazines shows just its chambered count, even when that is 0,
                    // as long as it has chambers.
                    if (chs != null && chs.Count > 0) return inChamber.ToString();
                }
            }
            catch (Exception) { }
            return null;
        }

        // Twice a second: capacity and loaded rounds of the shown items.
        void RefreshLoaded()
        {
            // Unscaled time is used, so the check interval is half a second of real time whatever
            // the game's time scale.
            if (Time.unscaledTime < _nextLoadedCheck) return;
            _nextLoadedCheck = Time.unscaledTime + 0.5f;
            // The capacity and loaded label of each displayed item with both an object and an
            // entry are refreshed.
            foreach (Displayed d in _displayed.Values)
            {
                if (d.Obj == null || d.Entry == null) continue;
                int cap = CapacityOf(d.Obj);
                if (cap != d.Entry.Capacity)
                {
                    d.Entry.Capacity = cap;
                    MarkDirty();
                    RefreshCountText(d.Entry);
                }
                SetLoadedText(d.Entry, LoadedOf(d.Obj));
            }
        }

        /// <summary>
        /// Sets or clears the loaded-rounds label. The label is found by its object name. An empty
        /// text blanks an existing label rather than removing it. A missing label is created only
        /// when there is text to show.
        /// </summary>
        void SetLoadedText(StashEntry e, string text)
        {
            Slot s;
            if (!_slots.TryGetValue(e.Id, out s)) return;
            SlotText have = null;
            foreach (SlotText t in s.Texts)
                if (t.Go != null && t.Go.name == "SlotLoaded") { have = t; break; }
            if (string.IsNullOrEmpty(text))
            {
                if (have != null && have.Full != string.Empty) { have.Full = string.Empty; have.SetText(string.Empty); }
                return;
            }
            if (have != null)
            {
                // Unchanged text leaves the label alone, so the twice-a-second refresh does not
                // restart fitting.
                if (have.Full == text) return;
                have.Full = text; have.SetText(text);
                have.FitPass = 0; have.FitFrame = Time.frameCount;
                return;
            }
            Vector2 c = FootprintCenter(e.X, e.Y, e.W, e.H);
            // The slot's own padding is used when set. Otherwise the inset is half the board edge
            // plus a corner-radius share, at least 0.012.
            float inset = s.Pad > 0f ? s.Pad : _edge / 2f + Mathf.Max(CardRadius * 0.45f, 0.012f);
            // One label line height. It lifts the label by one line from the footprint's bottom
            // edge.
            float lineH = LabelCharSize * _gu * 64f * TextUnit() * 1.05f;
            // Anchored at the lower right, inside the footprint's right and bottom edges by the
            // inset, at the slot's stored text depth, in white.
            s.Texts.Add(MakeSlotText("SlotLoaded",
                new Vector3(c.x + e.W * _cs / 2f - inset, c.y - e.H * _cs / 2f + inset + lineH, s.TextZ),
                LabelCharSize * _gu, TextAnchor.LowerRight, text, s.W - inset * 1.5f, Color.white, true));
        }

        // The item's caliber name from its round type; null for an item without one.
        static string CaliberOf(FVRPhysicalObject o)
        {
            // The round type comes from the first match in this order: gun, magazine, clip, single
            // round, then a speedloader's first chamber. Any other item, or an exception, gives
            // null.
            if (o == null) return null;
            try
            {
                FireArmRoundType t;
                FVRFireArm gun = o as FVRFireArm;
                FVRFireArmMagazine mag = o as FVRFireArmMagazine;
                FVRFireArmClip clip = o as FVRFireArmClip;
                FVRFireArmRound round = o as FVRFireArmRound;
                Speedloader sl = o as Speedloader;
                if (gun != null) t = gun.RoundType;
                else if (mag != null) t = mag.RoundType;
                else if (clip != null) t = clip.RoundType;
                else if (round != null) t = round.RoundType;
                else if (sl != null && sl.Chambers != null && sl.Chambers.Count > 0 && sl.Chambers[0] != null)
                    t = sl.Chambers[0].Type;
                else return null;
                return RoundName(t);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a round type into a caliber label. The game's round display data comes first,
        /// trimmed and stripped of trailing dots, then checked by FixCaliberName.
        /// </summary>
        static string RoundName(FireArmRoundType t)
        {
            try
            {
                Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData> dict = AM.SRoundDisplayDataDic;
                FVRFireArmRoundDisplayData data;
                if (dict != null && dict.TryGetValue(t, out data) && data != null && !string.IsNullOrEmpty(data.DisplayName))
                    return FixCaliberName(t, data.DisplayName.Trim().TrimEnd('.'));
            }
            catch (Exception) { }
            // Without display data, the enum name is used: a PrettyCalibers entry if there is one,
            // otherwise a leading 'a' before a digit is dropped and underscores become spaces, so
            // a name like a45_X becomes "45 X".
            string s = t.ToString();
            string pretty;
            if (PrettyCalibers.TryGetValue(s, out pretty)) return pretty;
            if (s.Length > 1 && s[0] == 'a' && char.IsDigit(s[1])) s = s.Substring(1);
            return s.Replace('_', ' ');
        }

        // A display name that matches the known caliber name except for a missing decimal point is
        // replaced by the known name.
        static string FixCaliberName(FireArmRoundType t, string name)
        {
            // Only types with a PrettyCalibers entry are compared.
            string pretty;
            if (name == null || !PrettyCalibers.TryGetValue(t.ToString(), out pretty)) return name;
            string a = name.Replace(".", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            string b = pretty.Replace(".", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            // Both names are compared without dots or spaces, ignoring case. Example: "45 ACP"
            // against ".45 ACP" gives "45acp" for both, the display name has no dot, so ".45 ACP"
            // is returned. A prefix match on either side also counts.
            bool missingDot = name.IndexOf('.') < 0 && pretty.IndexOf('.') >= 0 && (a == b || b.StartsWith(a) || a.StartsWith(b));
            return missingDot ? pretty : name;
        }

        // Takes a stored item off the board and lets it go.
        void Detach(Displayed d)
        {
            // A round stack gets its stored rounds back up to the stack's max; the rest go back to
            // the page as a remainder.
            FVRFireArmRound round = d.Obj as FVRFireArmRound;
            // Only a round stack whose entry holds stored rounds goes through this step.
            if (round != null && d.Entry.Proxies != null)
            {
                int have = round.ProxyRounds != null ? round.ProxyRounds.Count : 0;
                // The round itself is one of the stack, so at most StackMax minus one proxies fit.
                // Example: stack max 10, 15 stored, 3 shown: want is min(15, 9) = 9, rounds 3 to 8
                // are added, and rounds 9 to 14 become a remainder.
                int want = Mathf.Min(d.Entry.Proxies.Count, Mathf.Max(0, ItemState.StackMax(round) - 1));
                if (want > have)
                {
                    ItemState.AddProxies(round, d.Entry.Proxies.GetRange(have, want - have));
                    // The count is read again after adding, so the remainder starts after what the
                    // round actually accepted.
                    have = round.ProxyRounds != null ? round.ProxyRounds.Count : have;
                }
                if (d.Entry.Proxies.Count > have)
                    _remainders.Add(new Remainder { Page = Page, From = d.Entry, Rounds = d.Entry.Proxies.GetRange(have, d.Entry.Proxies.Count - have) });
            }
            if (d.Lossy) StashBoardPlugin.Log.LogWarning(d.Entry.DisplayName + " was taken out with parts missing (mod missing?).");
            // The entry leaves the page and the store is saved before the item is released. The
            // display maps, slot and pointables are then cleared, so nothing refers to the item
            // afterward.
            Page.Entries.Remove(d.Entry);
            StashBoardPlugin.Store.Save();
            _displayed.Remove(d.Entry.Id);
            _displayedByObj.Remove(d.Obj);
            _missingParts.Remove(d.Entry.Id);
            RemoveSlot(d.Entry);
            RemoveItemPointables(d);
            FVRPhysicalObject o = d.Obj;
            // Unparenting keeps the world pose. The original scale is restored and the kinematic
            // lock lifted, so the item behaves as a normal loose object.
            o.transform.SetParent(null, true);
            o.transform.localScale = d.OrigScale;
            o.SetIsKinematicLocked(false);
        }

        // What did not fit into a taken-out stack goes back to its page: as a new round in the slot,
        // or else as a stored entry.
        void ProcessRemainders()
        {
            // Remainders are copied and the queue cleared before processing, so the loop does not
            // iterate a list that changes while it runs.
            if (_remainders.Count == 0) return;
            List<Remainder> now = new List<Remainder>(_remainders);
            _remainders.Clear();
            foreach (Remainder r in now)
            {
                if (r.Rounds == null || r.Rounds.Count == 0) continue;
                StashEntry f = r.From;
                // Still on the same page: spawn a round in the slot and store the rest with it.
                bool spawned = false;
                if (ReferenceEquals(r.Page, Page) && !_loading)
                {
                    string first = r.Rounds[0];
                    // The item id is the part of the first stored round's text before its last
                    // '|', looked up in the object dictionary.
                    int bar = first.LastIndexOf('|');
                    FVRObject od;
                    if (bar > 0 && IM.OD.TryGetValue(first.Substring(0, bar), out od) && od != null)
                    {
                        Vector2 c = FootprintCenter(f.X, f.Y, f.W, f.H);
                        // The round spawns in front of the source slot's center, with the offset
                        // divided by the board scale.
                        FVRFireArmRound round = ItemState.SpawnLoose(od, transform.TransformPoint(new Vector3(c.x, c.y, -0.05f / _scale)), transform.rotation);
                        if (round != null && StoreRoundAt(round, f.X, f.Y))
                        {
                            Displayed d2;
                            if (_displayedByObj.TryGetValue(round, out d2))
                            {
                                // The spawned round is the first of the remainder, so the entry
                                // keeps the rest as proxies and shows as many as ShownProxies
                                // allows.
                                d2.Entry.Proxies = r.Rounds.GetRange(1, r.Rounds.Count - 1);
                                ItemState.RestoreProxies(round, ShownProxies(round, d2.Entry.Proxies));
                                StashBoardPlugin.Store.Save();
                                RefreshCountText(d2.Entry);
                                spawned = true;
                            }
                        }
                        else if (round != null)
                            UnityEngine.Object.Destroy(round.gameObject);
                    }
                }
                if (spawned) continue;
                // Fallback: a new entry with a new id copies the source entry's place, size and
                // data and keeps the remainder after its first round as proxies.
                StashEntry e = new StashEntry
                {
                    Id = Guid.NewGuid().ToString("N"),
                    X = f.X, Y = f.Y, W = f.W, H = f.H, LocalRot = f.LocalRot,
                    ItemID = f.ItemID, DisplayName = f.DisplayName, VaultJson = f.VaultJson,
                    Caliber = f.Caliber, LongCm = f.LongCm, ShortCm = f.ShortCm,
                    Proxies = r.Rounds.GetRange(1, r.Rounds.Count - 1)
                };
                r.Page.Entries.Add(e);
                StashBoardPlugin.Store.Save();
                StashBoardPlugin.Log.LogWarning((object)("The rest of a stack (" + r.Rounds.Count +
                    " rounds) was kept as data; it shows the next time the page is shown."));
                // Reloading the page shows the new entry right away. The items on show are hidden
                // first, as on a page change, so the reload does not show them twice.
                if (ReferenceEquals(r.Page, Page)) { HidePage(); ShowPage(_pageIndex); }
            }
        }

        /// <summary>
        /// Rescans a shown item into its entry. Held items and items in a quickbelt slot are
        /// skipped and give false.
        /// </summary>
        bool Rescan(Displayed d)
        {
            FVRPhysicalObject o = d.Obj;
            if (o == null || o.IsHeld || o.IsAltHeld || o.QuickbeltSlot != null) return false;
            Vector3 lp = o.transform.localPosition;
            Quaternion lr = o.transform.localRotation;
            Vector3 ls = o.transform.localScale;
            bool ok = false;
            try
            {
                // The item is unparented at its original scale for the scan. The finally block
                // puts it back under the board at its saved local pose, even when the scan throws.
                o.transform.SetParent(null, true);
                o.transform.localScale = d.OrigScale;
                VaultFile fresh = new VaultFile();
                // Entry data is replaced only when the scan succeeds and yields at least one
                // object. Otherwise the previous data stays.
                if (ScanItem(fresh, o) && fresh.Objects.Count >= 1)
                {
                    LogElementChange(d.Entry, fresh);
                    d.Entry.VaultJson = JsonUtility.ToJson(fresh);
                    d.Entry.Parts = ItemState.CaptureParts(o);
                    List<string> now = ItemState.CaptureProxies(o);
                    // A round stack shows only part of its stored rounds; the rest must not be lost.
                    List<string> kept = d.Entry.Proxies;
                    // Example: 20 stored and 10 shown gives a capture of 10, and rounds 10 to 19
                    // of the old list are appended.
                    if (o is FVRFireArmRound && kept != null && kept.Count > now.Count)
                        now.AddRange(kept.GetRange(now.Count, kept.Count - now.Count));
                    d.Entry.Proxies = now;
                    ok = true;
                }
            }
            catch (Exception e) { StashBoardPlugin.Log.LogWarning("Re-scan failed for " + d.Entry.DisplayName + ", keeping previous data: " + e.Message); }
            finally
            {
                o.transform.SetParent(transform, true);
                o.transform.localPosition = lp;
                o.transform.localRotation = lr;
                o.transform.localScale = ls;
            }
            return ok;
        }

        /// <summary>
        /// Logs the element ids added or removed since the last save. List.Remove drops one
        /// occurrence at a time, so duplicates count: was [A,B,B] and got [A,B,C] gives + C and -
        /// B. Errors only skip the log.
        /// </summary>
        static void LogElementChange(StashEntry e, VaultFile now)
        {
            try
            {
                List<string> was = ElementIds(JsonUtility.FromJson<VaultFile>(e.VaultJson));
                List<string> got = ElementIds(now);
                List<string> plus = new List<string>(got), minus = new List<string>(was);
                foreach (string s in was) plus.Remove(s);
                foreach (string s in got) minus.Remove(s);
                if (plus.Count > 0 || minus.Count > 0)
                    StashBoardPlugin.Detail("Re-saved " + e.DisplayName + ":" + (plus.Count > 0 ? " + " + string.Join(", ", plus.ToArray()) : string.Empty)
                        + (minus.Count > 0 ? " - " + string.Join(", ", minus.ToArray()) : string.Empty));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Stores a released item in the hand's chosen cells. It does nothing while loading, for an
        /// item that cannot be stored, for cells that are not free, or for an item that already has
        /// a parent.
        /// </summary>
        void TryPlace(FVRPhysicalObject o, HandState hs)
        {
            if (_loading) return;
            if (CheckStorable(o) != null) return;
            if (!IsFree(hs.X, hs.Y, hs.W, hs.H)) return;
            if (o.transform.parent != null) return;
            // A round stack bigger than the slot holds: the rounds over its max are spawned loose
            // above the slot.
            FVRFireArmRound round = o as FVRFireArmRound;
            if (round != null && round.ProxyRounds != null && round.ProxyRounds.Count > 0)
            {
                // The cap is at least 1, and had counts the held round plus its proxies.
                int cap = Mathf.Max(1, SlotMaxRounds(round));
                int had = 1 + round.ProxyRounds.Count;
                if (had > cap)
                {
                    Vector2 c = FootprintCenter(hs.X, hs.Y, hs.W, hs.H);
                    Vector3 eject = transform.TransformPoint(new Vector3(c.x, c.y, -0.12f / _scale));
                    // Example: cap 10 and 14 proxies (15 rounds) spawns proxies 13 down to 9, five
                    // rounds, loose above the slot and trims the stack to 9 proxies.
                    for (int i = round.ProxyRounds.Count - 1; i >= cap - 1; i--)
                    {
                        FVRFireArmRound.ProxyRound p = round.ProxyRounds[i];
                        if (p != null && p.ObjectWrapper != null)
                            ItemState.SpawnLoose(p.ObjectWrapper, eject + UnityEngine.Random.insideUnitSphere * 0.03f, transform.rotation);
                    }
                    ItemState.TrimProxies(round, cap - 1);
                    Flash(round.ObjectWrapper != null
                        ? round.ObjectWrapper.DisplayName + ":  " + cap + "  (" + (had - cap) + " over)"
                        : (had - cap) + " over");
                }
            }
            VaultFile file = new VaultFile();
            bool ok = false;
            try { ok = ScanItem(file, o); }
            catch (Exception e) { StashBoardPlugin.Log.LogError("Scan failed: " + e); }
            // A failed or empty scan leaves the item in the world and stores nothing.
            if (!ok || file.Objects == null || file.Objects.Count < 1)
            {
                StashBoardPlugin.Log.LogWarning("Could not store " + o.name + " (scan failed).");
                return;
            }
            StashEntry entry = new StashEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                X = hs.X, Y = hs.Y, W = hs.W, H = hs.H, LocalRot = hs.LocalRot,
                ItemID = o.ObjectWrapper.ItemID,
                DisplayName = o.ObjectWrapper.DisplayName,
                VaultJson = JsonUtility.ToJson(file),
                Caliber = CaliberOf(o),
                LongCm = hs.LongCm, ShortCm = hs.ShortCm,
                Parts = ItemState.CaptureParts(o),
                Proxies = ItemState.CaptureProxies(o)
            };
            // The part count comes from the captured parts.
            ItemState.LogScripts(o, entry.Parts.Count);
            List<string> partIds = ElementIds(file);
            StashBoardPlugin.Detail("Stored " + entry.DisplayName + ": " + partIds.Count + " part(s)"
                + (file.Objects.Count > 1 ? ", " + (file.Objects.Count - 1) + " item(s) inside" : string.Empty)
                + " (" + string.Join(", ", partIds.ToArray()) + ").");
            // The entry is added before saving. If the save fails it is taken out again, so the
            // page and the file stay the same.
            Page.Entries.Add(entry);
            if (!StashBoardPlugin.Store.Save()) { Page.Entries.Remove(entry); return; }
            // The full proxy list is already in the entry, so the round in the world is trimmed
            // only to the number shown.
            if (round != null) ItemState.TrimProxies(round, ShownProxyCap(round));
            AttachDisplay(o, entry, false);
            Displayed fresh;
            // FitChecked is set on the new display right away.
            if (_displayed.TryGetValue(entry.Id, out fresh)) fresh.FitChecked = true;
            // Marking the id as logged stops a later LogSize call from repeating what is logged
            // here.
            _loggedSizes.Add(entry.Id);
            LogSize(entry, hs.SizeSource, hs.DepthM, entry.W, entry.H, true);
        }

        // A hand's pointer is on a slot, the surface or a button. While a dialog is open only its
        // buttons answer.
        public void OnPointed(BoardPointable p, FVRViveHand hand)
        {
            // Nothing answers while the board is closing or when the pointable or hand is missing.
            if (_closing || p == null || hand == null) return;
            int handIndex = HandIndex(hand);
            Vector3 world, local;
            bool hit = PointerRay(hand, out local, out world);
            BoardButton button = p.Target as BoardButton;
            // While a dialog is open, only usable buttons hover and take trigger presses.
            if (_modal != ModalKind.None)
            {
                if (button != null && Usable(button))
                {
                    button.Hover = true;
                    HoverBuzz(handIndex, hand, button);
                    if (hand.Input.TriggerDown) Press(button, hand);
                }
                return;
            }
            bool onBoard = p.Kind == BoardPointable.PointKind.Slot || p.Kind == BoardPointable.PointKind.Surface;
            if (onBoard && hit) SlotHoverBuzz(handIndex, hand, local);
            // A slot pointable names its entry directly. On the surface the entry under the hit
            // point is used, which needs a ray hit.
            StashEntry e = p.Kind == BoardPointable.PointKind.Slot ? p.Target as StashEntry
                : onBoard && hit ? EntryAt(local) : null;
            if (e != null && _slots.ContainsKey(e.Id))
            {
                _tooltipEntry = e;
                // Without a ray hit the tooltip keeps its last position.
                _tooltipLocal = hit ? local : _tooltipLocal;
                _tooltipFrame = Time.frameCount;
                // In trash mode a trigger press deletes the entry and ends the handling.
                if (_trashMode && hand.Input.TriggerDown)
                {
                    DeleteEntry(e);
                    return;
                }
                // Grip on a shown entry only records the hand and entry for retrieval.
                if (hand.Input.GripDown && _displayed.ContainsKey(e.Id))
                {
                    _retrieveHand = hand;
                    _retrieveEntry = e;
                }
            }
            // Buttons get no hover or press while any hand is dragging.
            if (_dragHand >= 0 || button == null || !Usable(button)) return;
            button.Hover = true;
            HoverBuzz(handIndex, hand, button);
            // A handle starts a drag on grip and needs a known hand index. Other buttons act on
            // trigger.
            if (button.IsHandle)
            {
                if (hand.Input.GripDown && handIndex >= 0) StartDrag(handIndex, hand, true, world, button);
            }
            else if (hand.Input.TriggerDown) Press(button, hand);
        }

        // At most one press per frame, even when the first press rebuilds the window and another path
        // finds the new button at the same spot; a press elsewhere on the main layer closes the dropdown.
        void Press(BoardButton b, FVRViveHand hand)
        {
            // Two hands, the touch and the pointer, or several pointables in the same frame give a single press.
            if (_lastPressFrame == Time.frameCount) return;
            // The frame is stored before the handler runs, so a press from a button created by
            // that handler in the same frame is ignored.
            _lastPressFrame = Time.frameCount;
            // Any main-layer button other than the group button closes the open dropdown before
            // its action runs.
            if (_dropdownOpen && b.Layer == 0 && !ReferenceEquals(b, _groupButton)) CloseDropdown();
            try { b.OnPress.Invoke(); }
            catch (Exception ex) { StashBoardPlugin.Log.LogError("Button " + b.Name + " failed: " + ex); }
        }

        static void Buzz(FVRViveHand hand, bool grab)
        {
            // Grab maps to profile 2 and anything else to the light profile 0.
            Buzz(hand, grab ? 2 : 0);
        }

        // kind: 0 light, 1 item, 2 grab. The profiles are quieter copies of the game's own.
        static void Buzz(FVRViveHand hand, int kind)
        {
            // Nothing buzzes when the haptics setting is off.
            if (hand == null || !StashBoardPlugin.Haptics.Value) return;
            try
            {
                FVRHaptics haptics = hand.Buzzer;
                if (haptics == null) return;
                // Each profile is created once and kept in a static field. Instantiate makes a
                // copy, so lowering AmpMult leaves the game's own profile unchanged. The light
                // copy is at 0.45 and the item and grab copies at 0.6.
                if (_hapLight == null)
                {
                    FVRHapticBuzzProfile src = haptics.Buzz_OnHoverInventorySlot != null ? haptics.Buzz_OnHoverInventorySlot : haptics.Buzz_OnHoverInteractive;
                    if (src != null)
                    {
                        _hapLight = UnityEngine.Object.Instantiate(src);
                        _hapLight.AmpMult = src.AmpMult * 0.45f;
                    }
                }
                if (_hapItem == null)
                {
                    FVRHapticBuzzProfile src = haptics.Buzz_OnHoverInventorySlot != null ? haptics.Buzz_OnHoverInventorySlot : haptics.Buzz_OnHoverInteractive;
                    if (src != null)
                    {
                        _hapItem = UnityEngine.Object.Instantiate(src);
                        _hapItem.AmpMult = src.AmpMult * 0.6f;
                    }
                }
                if (_hapGrab == null)
                {
                    FVRHapticBuzzProfile src = haptics.Buzz_OnHoverInteractive != null ? haptics.Buzz_OnHoverInteractive : haptics.Buzz_BeginInteraction;
                    if (src != null)
                    {
                        _hapGrab = UnityEngine.Object.Instantiate(src);
                        _hapGrab.AmpMult = src.AmpMult * 0.6f;
                    }
                }
                // An unknown kind falls back to the light profile. A profile that could not be
                // made skips the buzz.
                FVRHapticBuzzProfile profile = kind == 2 ? _hapGrab : kind == 1 ? _hapItem : _hapLight;
                if (profile != null) hand.Buzz(profile);
            }
            catch (Exception) { }
        }
    }
}
