/*
 * Builds the board's options dialog tabs and carries out what their buttons ask for. The Size,
 * Ammo, Table and Sets tabs lay out rows of text and buttons whose closures edit either pending
 * values (_optCols, _optRows, _optScale) or the set chosen through _sizeSel and OptSet. Every
 * change is written through StashBoardPlugin.Store.Save(). When the edited set is the one now
 * shown, the live board is also rebuilt or re-posed, while other sets are only saved. Most buttons
 * finish by calling ShowOptions, which redraws the tab from current state. The file also holds the
 * round-stacking rules used when merging ammo into a slot, the upright reset and control lock, and
 * a small on-board keyboard for renaming sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        /// <summary>
        /// Lays out three option rows, each with its own reset target (8 columns, 6 rows, 100 %).
        /// StepSize clamps each target afterward, so a reset beyond MaxCols or MaxRows stops at the
        /// limit. Nothing is saved until APPLY calls ApplySize.
        /// </summary>
        private void BuildSizeTab(float w, float top)
        {
            float u = _ui;
            Vector2 pm = new Vector2(0.085f * u, OptBtnH * u);
            float lx = -w / 2f + 0.06f * u;
            float y = top;
            OptionRow("Columns", lx, y, pm, out _optColsText,
                () => StepSize(-1, 0, 0), () => StepSize(1, 0, 0), () => StepSize(8 - _optCols, 0, 0));
            y -= OptRowH * u;
            OptionRow("Rows", lx, y, pm, out _optRowsText,
                () => StepSize(0, -1, 0), () => StepSize(0, 1, 0), () => StepSize(0, 6 - _optRows, 0));
            y -= OptRowH * u;
            OptionRow("Board size", lx, y, pm, out _optScaleText,
                () => StepSize(0, 0, -5), () => StepSize(0, 0, 5), () => StepSize(0, 0, 100 - _optScale));
            y -= OptRowH * u * 1.25f;
            DialogButton("APPLY", new Vector3(OptValX * u, y, -0.003f),
                new Vector2(0.405f * u, OptBtnH * u), ApplySize, false);
            _optMsg.text = "Columns 4-" + MaxCols + ", rows 3-" + MaxRows
                + ", size " + MinScale + "-" + MaxScale + " %. Press APPLY.";
            UpdateOptionTexts();
        }

        /// <summary>
        /// Builds one row: a label, "-" and "+" buttons, and a centred value text returned through
        /// value so the caller can refresh it later. When reset is non-null, a thin separator quad
        /// and an icon-only reset button are added as well. The reset icon mesh is built once and
        /// then shared by every row and every rebuild.
        /// </summary>
        private void OptionRow(string label, float lx, float y, Vector2 pm, out TextMesh value, Action minus, Action plus, Action reset)
        {
            float u = _ui;
            TextMesh l = DialogText("Opt_" + label, new Vector3(lx, y, -0.002f), 0.0034f * u, TextAnchor.MiddleLeft);
            l.text = label;
            DialogButton("-", new Vector3(OptMinusX * u, y, -0.003f), pm, minus, false);
            value = DialogText("OptValue_" + label, new Vector3(OptValX * u, y, -0.002f), 0.0038f * u, TextAnchor.MiddleCenter);
            DialogButton("+", new Vector3(OptPlusX * u, y, -0.003f), pm, plus, false);
            if (reset != null)
            {
                var rv = new List<Vector3>();
                var rc = new List<Color>();
                var ri = new List<int>();
                Color sepColor = new Color(_pal.Muted.r, _pal.Muted.g, _pal.Muted.b, 0.6f);
                AddQuad(rv, rc, ri, -0.0012f * u, -pm.y * 0.45f, 0.0012f * u, pm.y * 0.45f, sepColor, sepColor, sepColor, sepColor);
                var rm = new Mesh();
                ApplyMesh(rm, rv, rc, ri);
                MakeMeshObject("OptSep_" + label, _modalRoot.transform, new Vector3(OptSepX * u, y, -0.003f), rm, _matDlgIcon);
                if (_resetIconDlg == null)
                    _resetIconDlg = ResetIconMesh(0.017f * u, 0.0042f * u, new Color(0.93f, 0.94f, 0.91f, 1f));
                BoardButton rb = DialogButton("", new Vector3(OptResetX * u, y, -0.003f),
                    new Vector2(OptBtnH * u, OptBtnH * u), reset, false);
                AttachIcon(rb, _resetIconDlg);
            }
        }

        /// <summary>
        /// Shows the pending values and appends " *" to any that differ from what is saved for the
        /// selected set. If _sizeSel is out of range, the shown Group is compared instead. For
        /// example, pending 6 columns against a saved 5 reads "6 *".
        /// </summary>
        private void UpdateOptionTexts()
        {
            StashGroup g = _sizeSel >= 0 && _sizeSel < Data.Groups.Count ? Data.Groups[_sizeSel] : Group;
            if (_optColsText != null)
                _optColsText.text = _optCols + (_optCols != GroupCols(g) ? " *" : "");
            if (_optRowsText != null)
                _optRowsText.text = _optRows + (_optRows != GroupRows(g) ? " *" : "");
            if (_optScaleText != null)
                _optScaleText.text = _optScale + " %" + (_optScale != GroupScale(g) ? " *" : "");
        }

        /// <summary>
        /// Applies the deltas and clamps them: columns to 4..MaxCols, rows to 3..MaxRows. Scale is
        /// snapped to a multiple of 5 before clamping, so 97 + 5 = 102 becomes 102/5 = 20.4, which
        /// rounds to 20 and gives 100. This only changes pending state; nothing is stored.
        /// </summary>
        private void StepSize(int dc, int dr, int ds)
        {
            _optCols = Mathf.Clamp(_optCols + dc, 4, MaxCols);
            _optRows = Mathf.Clamp(_optRows + dr, 3, MaxRows);
            _optScale = Mathf.Clamp(Mathf.RoundToInt((_optScale + ds) / 5f) * 5, MinScale, MaxScale);
            if (_optMsg != null) _optMsg.text = _optCols + " x " + _optRows + ", " + _optScale + " %: press APPLY.";
            UpdateOptionTexts();
        }

        /// <summary>
        /// Refuses the new size while any entry on any page of the set would reach past the new
        /// grid. It stops at the first such entry and names it with a one-based page number. An
        /// entry at X 3 with W 2 blocks 4 columns, because 5 &gt; 4.
        /// </summary>
        private void ApplySize()
        {
            StashGroup g = Data.Groups[_sizeSel];
            for (int pi = 0; pi < g.Pages.Count; pi++)
            foreach (StashEntry e in g.Pages[pi].Entries)
            {
                if (e.X + e.W > _optCols || e.Y + e.H > _optRows)
                {
                    if (_optMsg != null) _optMsg.text = "In the way: " + e.DisplayName + " (page " + (pi + 1) + "). Move it first.";
                    return;
                }
            }
            g.Cols = _optCols;
            g.Rows = _optRows;
            g.ScalePercent = _optScale;
            StashBoardPlugin.Store.Save();
            StashBoardPlugin.Log.LogInfo("Size of " + g.Name + ": " + _optCols + " x " + _optRows + " at " + _optScale + " %.");
            // A resize of the shown set changes the live grid, so the board is rebuilt. For any
            // other set, only the message and the markers are refreshed.
            if (_sizeSel == _groupIndex) Rebuild(true);
            else
            {
                if (_optMsg != null) _optMsg.text = "Saved.";
                UpdateOptionTexts();
            }
        }

        /// <summary>
        /// Turns the board back upright around a fixed point, which is the pitch handle's root if
        /// there is one and otherwise the bottom centre. The anchor's world position is recorded
        /// before the rotation, and the board is then shifted by the difference so the anchor stays
        /// where it was. Does nothing while controls are locked.
        /// </summary>
        private void ResetAngle()
        {
            if (_controlsLocked) { Flash("Locked"); return; }
            Vector3 anchor = BottomCenterLocal();
            foreach (BoardButton h in _handles)
                if (h.Mode == HandleMode.Pitch && h.Root != null)
                { anchor = h.Root.localPosition; break; }
            Vector3 keep = transform.TransformPoint(anchor);
            transform.rotation = Quaternion.LookRotation(FlatForward(), Vector3.up);
            transform.position += keep - transform.TransformPoint(anchor);
            SaveBoardPlace();
            UpdateTablePose();
            Flash("Upright");
        }

        private void ToggleControlLock()
        {
            SetControlLock(!_controlsLocked);
            Flash(_controlsLocked ? "Locked" : "Unlocked");
        }

        /// <summary>
        /// Locking ends any drag already under way, so a board held mid-move is not left moving
        /// once locked. The button's lit state, its hint and the lock icon all follow the new
        /// state.
        /// </summary>
        private void SetControlLock(bool on)
        {
            _controlsLocked = on;
            if (on) EndAllDrags();
            if (_lockButton != null)
            {
                _lockButton.Lit = on;
                _lockButton.Hint = on ? "UNLOCK|allow moving / turning" : "LOCK|no moving / turning";
            }
            if (_lockIcon != null) _lockIcon.sharedMesh = on ? _lockClosed : _lockOpen;
        }

        /// <summary>
        /// Follows the collider's attached rigidbody to its FVRPhysicalObject and reports whether
        /// that object is one the board now displays. A null collider, or a board that is closing,
        /// gives false.
        /// </summary>
        public bool IsShownItem(Collider c)
        {
            if (c == null || _closing) return false;
            Rigidbody rb = c.attachedRigidbody;
            FVRPhysicalObject o = rb != null ? rb.GetComponent<FVRPhysicalObject>() : null;
            return o != null && _displayedByObj.ContainsKey(o);
        }

        /// <summary>
        /// Local point midway between the tray's left edge and its right edge, at the tray bottom.
        /// Which right edge is used depends on whether the side panel is open.
        /// </summary>
        private Vector3 BottomCenterLocal()
        {
            float outer = _panelOpen ? _trayPanelR : _trayGridR;
            return new Vector3((_trayL + outer) / 2f, _trayBot, 0f);
        }

        /// <summary>
        /// Per-slot round limit by ammo mode. Mode 2 gives MaxPerSlot for any round. Modes other
        /// than 1 use the round's own stack maximum, capped at MaxPerSlot. Mode 1 asks
        /// AmmoStacks.For with the round's name and its scale relative to its original. For
        /// example, a lossy scale of 0.5 against an original of 1.0 passes rs = 0.5. If no original
        /// is on record, the raw lossy scale is passed instead.
        /// </summary>
        private int SlotMaxRounds(FVRFireArmRound shown)
        {
            if (Group.AmmoMode == 2) return AmmoStacks.MaxPerSlot;
            if (Group.AmmoMode != 1) return Mathf.Min(AmmoStacks.MaxPerSlot, ItemState.StackMax(shown));
            Displayed d;
            float rs = 1f;
            if (shown != null && _displayedByObj.TryGetValue(shown, out d) && d.OrigScale.x > 0.0001f)
                rs = shown.transform.lossyScale.x / d.OrigScale.x;
            else if (shown != null) rs = shown.transform.lossyScale.x;
            return Mathf.Min(AmmoStacks.MaxPerSlot, AmmoStacks.For(shown, rs, shown != null ? RoundName(shown.RoundType) : null));
        }

        /// <summary>
        /// Counts the displayed round itself plus its stored proxies, so an entry with 3 proxies
        /// holds 4 rounds.
        /// </summary>
        private static int StoredRoundCount(StashEntry e)
        {
            return 1 + (e.Proxies != null ? e.Proxies.Count : 0);
        }

        private int SlotFree(StashEntry e, FVRFireArmRound r) { return SlotMaxRounds(r) - StoredRoundCount(e); }

        /// <summary>
        /// Limits which proxies are drawn on a displayed round. Objects that are not rounds, and a
        /// null list, are returned unchanged. Otherwise only the first ShownProxyCap entries are
        /// kept, and the full list is left as it is.
        /// </summary>
        private static List<string> ShownProxies(FVRPhysicalObject o, List<string> all)
        {
            FVRFireArmRound r = o as FVRFireArmRound;
            if (r == null || all == null) return all;
            int cap = ShownProxyCap(r);
            if (all.Count <= cap) return all;
            return all.GetRange(0, cap);
        }

        /// <summary>
        /// The visible limit depends on the round's diameter: rounds at or above BigRoundMm use the
        /// smaller big-round maximum. One is subtracted because the displayed round counts as one
        /// of the visible ones. For example, a stack maximum of 10 with a visible limit of 6 allows
        /// 5 proxies. The result is never below 0.
        /// </summary>
        private static int ShownProxyCap(FVRFireArmRound r)
        {
            int visibleMax = AmmoStacks.DiameterMm(r) >= BigRoundMm ? ShownBigRoundsMax : ShownRoundsMax;
            return Mathf.Max(0, Mathf.Min(ItemState.StackMax(r), visibleMax) - 1);
        }

        /// <summary>
        /// Decides whether the held round may join the slot's round. A null input, the same object,
        /// or a different round type fails with no reason given. Stackability uses the slot limit
        /// when the set's ammo mode is nonzero, and the game's palming rule in mode 0. Spent rounds
        /// and a full slot fail with a message the caller can show.
        /// </summary>
        private bool CanMergeInto(StashEntry t, FVRFireArmRound tr, FVRFireArmRound held, out string reason)
        {
            reason = null;
            if (t == null || tr == null || held == null || tr == held) return false;
            if (tr.RoundType != held.RoundType) return false;
            bool stackable = Group.AmmoMode != 0
                ? SlotMaxRounds(tr) > 1
                : (tr.isPalmable && tr.MaxPalmedAmount > 1);
            if (!stackable)
            {
                reason = "These rounds cannot be stacked";
                return false;
            }
            if (tr.IsSpent || held.IsSpent) { reason = "Spent rounds are not stacked"; return false; }
            if (SlotFree(t, tr) <= 0)
            {
                reason = "Stack is full (" + StoredRoundCount(t) + "/" + SlotMaxRounds(tr) + ")";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records the round in the entry as "ItemID|class", with the class written as an
        /// invariant-culture integer. A visible proxy is added to the displayed round only while it
        /// is under its shown cap, so the stored count can go beyond what is drawn.
        /// </summary>
        private void AddRoundToEntry(StashEntry e, FVRFireArmRound shown, FireArmRoundClass cls, FVRObject fo)
        {
            if (e.Proxies == null) e.Proxies = new List<string>();
            e.Proxies.Add(fo.ItemID + "|" + ((int)cls).ToString(CultureInfo.InvariantCulture));
            if (shown != null && (shown.ProxyRounds == null || shown.ProxyRounds.Count < ShownProxyCap(shown)))
                shown.AddProxy(cls, fo);
        }

        /// <summary>
        /// Each mode button lights up if it matches the selected set's mode. The mode is clamped to
        /// 0..2, so an out-of-range saved value still lights one button.
        /// </summary>
        private void BuildAmmoTab(float w, float top)
        {
            float u = _ui;
            float lx = -w / 2f + 0.06f * u;
            float y = top;
            TextMesh h = DialogText("Opt_Ammo", new Vector3(lx, y, -0.002f), 0.0034f * u, TextAnchor.MiddleLeft);
            h.text = "Per slot";
            int cur = Mathf.Clamp(OptSet.AmmoMode, 0, 2);
            string[] modeNames = new string[] { "H3VR", "EFT LIKE", "ALL " + AmmoStacks.MaxPerSlot };
            float bw = 0.19f * u;
            for (int i = 0; i < 3; i++)
            {
                // A per-iteration copy, because the for loop's own i is a single variable shared
                // by all the closures. Without it, every button would set the mode the loop ended
                // on.
                int mi = i;
                BoardButton b = DialogButton(modeNames[i], new Vector3((-0.07f + 0.205f * i) * u, y, -0.003f),
                    new Vector2(bw, OptBtnH * u), () => SetAmmoMode(mi), false);
                b.Lit = (cur == i);
            }
            TextMesh info = DialogText("AmmoInfo", new Vector3(lx, y - OptRowH * u, -0.002f), 0.0028f * u, TextAnchor.UpperLeft);
            info.alignment = TextAlignment.Left;
            info.color = new Color(0.8f, 0.83f, 0.87f, 1f);
            info.text = "H3VR: as many as you can palm.\n"
                + "EFT like: per caliber (.22LR 200, 9x19 100, 5.56 80"
                + ", 12ga 25, rockets 1).\n"
                + "ALL " + AmmoStacks.MaxPerSlot + ": any round, " + AmmoStacks.MaxPerSlot + " per slot.\nTaking out gives a palmful; the rest stays.";
            _optMsg.text = "Per set.";
        }

        /// <summary>
        /// The set the options tabs edit: the _sizeSel selection, or the shown set when _sizeSel is
        /// negative. The index is clamped into the list.
        /// </summary>
        private StashGroup OptSet
        {
            get { return Data.Groups[Mathf.Clamp(_sizeSel < 0 ? _groupIndex : _sizeSel, 0, Data.Groups.Count - 1)]; }
        }

        /// <summary>
        /// Saves the mode for the selected set. When that set is on show, the count text of each
        /// displayed round is refreshed so the new limits are visible right away. The tab is then
        /// redrawn.
        /// </summary>
        private void SetAmmoMode(int mode)
        {
            OptSet.AmmoMode = mode;
            StashBoardPlugin.Store.Save();
            if (OptSet == Group)
            {
                foreach (Displayed d in _displayed.Values)
                    if (d.Obj is FVRFireArmRound) RefreshCountText(d.Entry);
            }
            ShowOptions(3);
        }

        /// <summary>
        /// Every row reads and writes OptSet at press time, not the g captured here, so it follows
        /// the selection current when the button is pressed.
        /// </summary>
        private void BuildTableTab(float w, float top)
        {
            float u = _ui;
            Vector2 pm = new Vector2(0.085f * u, OptBtnH * u);
            float lx = -w / 2f + 0.06f * u;
            float y = top;
            StashGroup g = OptSet;
            TextMesh th = DialogText("Opt_Table", new Vector3(lx, y, -0.002f), 0.0034f * u, TextAnchor.MiddleLeft);
            th.text = "Table";
            bool on = TableEnabledSetting(g);
            BoardButton tb = DialogButton(on ? "ON" : "OFF", new Vector3(OptValX * u, y, -0.003f),
                new Vector2(0.405f * u, OptBtnH * u), () =>
                {
                    StashGroup sg = OptSet;
                    // Stores an explicit 1 or -1 based on the effective setting, flipping the
                    // table on or off. The live table is rebuilt only when the set is shown.
                    sg.TableOn = TableEnabledSetting(sg) ? -1 : 1;
                    StashBoardPlugin.Store.Save();
                    if (sg == Group) BuildTable();
                    ShowOptions(2);
                }, false);
            tb.Lit = on;
            y -= OptRowH * u * 1.25f;
            OptionRow("Length", lx, y, pm, out _optTblLen,
                () => StepTableLength(-1), () => StepTableLength(1),
                () => { OptSet.TableLengthCm = -1; TableSetChanged(OptSet); });
            y -= OptRowH * u;
            OptionRow("Depth", lx, y, pm, out _optTblDepth,
                () => StepTableDepth(-5), () => StepTableDepth(5),
                () => { OptSet.TableDepthCm = DefaultTableDepthCm; TableSetChanged(OptSet); });
            y -= OptRowH * u;
            OptionRow("Height", lx, y, pm, out _optTblDrop,
                () => StepTableDrop(0.05f), () => StepTableDrop(-0.05f),
                () => SetTableDrop(OptSet, DefaultTableDrop));
            y -= OptRowH * u;
            OptionRow("Forward", lx, y, pm, out _optTblFwd,
                () => StepTableOffset(-0.05f), () => StepTableOffset(0.05f),
                () => SetTableForward(OptSet, DefaultTableForward));
            _optMsg.text = "Per set. Height + = above the board.";
            UpdateTableTexts();
        }

        /// <summary>
        /// For the shown set, the live table is saved through SaveTable and rebuilt. For other
        /// sets, the data is saved as it is.
        /// </summary>
        private void TableSetChanged(StashGroup g)
        {
            if (g == Group) { SaveTable(); BuildTable(); }
            else StashBoardPlugin.Store.Save();
            UpdateTableTexts();
        }

        /// <summary>
        /// The shown set keeps its drop in the live _tableDrop. Other sets store it negated in
        /// TableHeight, with a flag marking it as set. Drop and height therefore have opposite
        /// signs.
        /// </summary>
        private void SetTableDrop(StashGroup g, float drop)
        {
            drop = Mathf.Clamp(drop, TableDropMin, TableDropMax);
            if (g == Group) { _tableDrop = drop; SaveTable(); UpdateTablePose(); }
            else { g.TableHeightSet = true; g.TableHeight = -drop; StashBoardPlugin.Store.Save(); }
            UpdateTableTexts();
        }

        private void SetTableForward(StashGroup g, float fwd)
        {
            fwd = Mathf.Clamp(fwd, TableOffsetMin, TableOffsetMax);
            if (g == Group) { _tableOffset = fwd; SaveTable(); UpdateTablePose(); }
            else { g.TableForwardSet = true; g.TableForward = fwd; StashBoardPlugin.Store.Save(); }
            UpdateTableTexts();
        }

        /// <summary>
        /// Length shows a fixed value in cm or AUTO, and AUTO also shows the live width when the
        /// set is shown. Height is printed as the negated drop, so a drop of -0.10 reads "+10 cm"
        /// and a drop of 0.05 reads "-5 cm".
        /// </summary>
        private void UpdateTableTexts()
        {
            StashGroup g = OptSet;
            int len = TableLengthSetting(g);
            if (_optTblLen != null)
                _optTblLen.text = len > 0 ? len + " cm"
                    : (g == Group ? "AUTO (" + Mathf.RoundToInt(TableWidth() * 100f) + " cm)" : "AUTO");
            if (_optTblDepth != null) _optTblDepth.text = Mathf.RoundToInt(TableDepth(g) * 100f) + " cm";
            int dcm = -Mathf.RoundToInt(TableDropSetting(g) * 100f);
            if (_optTblDrop != null) _optTblDrop.text = (dcm > 0 ? "+" : "") + dcm + " cm";
            if (_optTblFwd != null) _optTblFwd.text = Mathf.RoundToInt(TableForwardSetting(g) * 100f) + " cm";
        }

        private void StepTableLength(int dir)
        {
            StashGroup g = OptSet;
            int cur = TableLengthSetting(g);
            if (cur <= 0)
            {
                // Leaving AUTO starts from the live table width for the shown set, or from 100 for
                // others, then takes one step of 10 cm.
                int startCm = g == Group ? Mathf.RoundToInt(TableWidth() * 10f) * 10 : 100;
                cur = startCm + dir * 10;
            }
            else cur += dir * 10;
            // Stepping below 40 cm falls back to AUTO (stored as -1). The length never goes above
            // 600.
            if (cur < 40) cur = 0;
            cur = Mathf.Min(cur, 600);
            g.TableLengthCm = cur > 0 ? cur : -1;
            TableSetChanged(g);
        }

        private void StepTableDepth(int dcm)
        {
            StashGroup g = OptSet;
            // Starts from the effective depth rounded to whole centimetres, then clamps the result
            // to 20..100 cm.
            g.TableDepthCm = Mathf.Clamp(Mathf.RoundToInt(TableDepth(g) * 100f) + dcm, 20, 100);
            TableSetChanged(g);
        }

        private void StepTableOffset(float d)
        {
            StashGroup g = OptSet;
            // Rounding to the centimetre keeps repeated 0.05 steps from piling up float error. For
            // example, 0.1 + 0.05 is stored as exactly 0.15.
            SetTableForward(g, Mathf.Round((TableForwardSetting(g) + d) * 100f) / 100f);
        }

        private void StepTableDrop(float d)
        {
            StashGroup g = OptSet;
            SetTableDrop(g, Mathf.Round((TableDropSetting(g) + d) * 100f) / 100f);
        }

        /// <summary>
        /// The selection and list page are clamped first, because sets may have been deleted since
        /// they were last set. The page count is a ceiling division: 7 sets at 5 rows per page
        /// gives (7 + 4) / 5 = 2 pages.
        /// </summary>
        private void BuildSetsTab(float w, float top)
        {
            float u = _ui;
            int setCount = Data.Groups.Count;
            _setSel = Mathf.Clamp(_setSel, 0, setCount - 1);
            int pages = (setCount + SetRowsVisible - 1) / SetRowsVisible;
            _setPage = Mathf.Clamp(_setPage, 0, Mathf.Max(0, pages - 1));
            float px = -w / 2f + 0.03f * u;
            float pw = 0.46f * u;
            DialogSetList(px + pw / 2f, top - 0.205f * u, pw - 0.016f * u, _setSel, _groupIndex, _setPage,
                gi => { _setSel = gi; ShowOptions(1); },
                p => { _setPage = p; ShowOptions(1); });
            float y = top - 0.255f * u;
            Vector2 arrowBtnSize = new Vector2(OptBtnH * u, OptBtnH * u);
            float cx = 0.10f * u;
            float rx = cx + arrowBtnSize.x / 2f + 0.02f * u + 0.13f * u;
            float row = y;
            // The up arrow is enabled only when the set is not already first; the down arrow below
            // is enabled only when it is not last.
            TriButton(new Vector3(cx, row, -0.003f), arrowBtnSize, true, _setSel > 0, () => MoveGroup(_setSel, -1));
            DialogButton("ADD SET", new Vector3(rx, row, -0.003f),
                new Vector2(0.26f * u, OptBtnH * u), () => { _setSel = AddGroup(); _setPage = _setSel / SetRowsVisible; ShowOptions(1); }, false);
            row -= OptRowH * u;
            TriButton(new Vector3(cx, row, -0.003f), arrowBtnSize, false, _setSel < setCount - 1, () => MoveGroup(_setSel, 1));
            DialogButton("RENAME", new Vector3(rx, row, -0.003f),
                new Vector2(0.26f * u, OptBtnH * u), () => { _kbText = Data.Groups[_setSel].Name; _kbShift = false; _kbOpen = true; ShowOptions(1); }, false);
            row -= OptRowH * u * 1.35f;
            float dl = cx - arrowBtnSize.x / 2f;
            float dr = rx + 0.26f * u / 2f;
            DialogButton("DELETE", new Vector3((dl + dr) / 2f, row, -0.003f),
                new Vector2(dr - dl, OptBtnH * u), () => AskDeleteGroup(_setSel), true);
            StashGroup g = Data.Groups[_setSel];
            int n = 0;
            foreach (StashPage p in g.Pages) n += p.Entries.Count;
            // The message text is moved below DELETE and left-aligned here to hold a summary of
            // the selected set: its name, how many pages and items it has, its grid and scale.
            _optMsg.transform.localPosition = new Vector3(dl, row - OptBtnH * u / 2f - 0.04f * u, -0.002f);
            _optMsg.anchor = TextAnchor.UpperLeft;
            _optMsg.alignment = TextAlignment.Left;
            _optMsg.text = g.Name + "\n" + g.Pages.Count + " page(s), " + n + " item(s)\n"
                + GroupCols(g) + " x " + GroupRows(g) + ", " + GroupScale(g) + " %"
                + (_setSel == _groupIndex ? "\nshown now" : "");
        }

        /// <summary>
        /// Disabled arrows get a no-op action, a dimmed icon and a hover material equal to the
        /// normal one, so they show no hover change. The four arrow meshes are built on first use
        /// at the current _ui scale and reused afterward.
        /// </summary>
        private BoardButton TriButton(Vector3 pos, Vector2 size, bool up, bool enabled, Action onPress)
        {
            BoardButton b = DialogButton("", pos, size,
                enabled ? onPress : (Action)(() => { }), false);
            b.Name = up ? "TriUp" : "TriDown";
            if (_triUp == null)
            {
                float arrowH = 0.032f * _ui;
                Color white = new Color(0.94f, 0.95f, 0.92f, 1f);
                _triUp = ArrowMesh(arrowH * 1.2f, arrowH, 0, white);
                _triDown = ArrowMesh(arrowH * 1.2f, arrowH, 2, white);
                _triUpDim = ArrowMesh(arrowH * 1.2f, arrowH, 0, new Color(0.4f, 0.42f, 0.4f, 1f));
                _triDownDim = ArrowMesh(arrowH * 1.2f, arrowH, 2, new Color(0.4f, 0.42f, 0.4f, 1f));
            }
            AttachIcon(b, up ? (enabled ? _triUp : _triUpDim) : (enabled ? _triDown : _triDownDim));
            if (!enabled) b.HoverMat = b.Normal;
            return b;
        }

        /// <summary>
        /// Swaps the two sets, then finds the shown set again by reference so _groupIndex still
        /// points at it. If the shown set at 2 is moved up, it becomes index 1. The selection
        /// follows the moved set.
        /// </summary>
        private void MoveGroup(int i, int delta)
        {
            int j = i + delta;
            if (j < 0 || j >= Data.Groups.Count) return;
            StashGroup cur = Group;
            StashGroup a = Data.Groups[i];
            Data.Groups[i] = Data.Groups[j];
            Data.Groups[j] = a;
            _groupIndex = Data.Groups.IndexOf(cur);
            Data.CurrentGroup = _groupIndex;
            _setSel = j;
            _setPage = j / SetRowsVisible;
            _sizeSel = _groupIndex;
            StashBoardPlugin.Store.Save();
            ShowOptions(1);
        }

        /// <summary>
        /// The last remaining set is never deleted. A set with no items is deleted straight away.
        /// Otherwise a confirmation is shown, and its callback redraws only if the board did not
        /// start closing during the delete.
        /// </summary>
        private void AskDeleteGroup(int i)
        {
            if (Data.Groups.Count <= 1) { _optMsg.text = "The last set cannot be deleted."; return; }
            StashGroup g = Data.Groups[i];
            int n = 0;
            foreach (StashPage p in g.Pages) n += p.Entries.Count;
            if (n == 0) { DeleteGroup(i); return; }
            OpenConfirm("DELETE SET", "Delete \"" + g.Name + "\"? (" + g.Pages.Count + " page(s), " + n + " item(s))\nCannot be undone.",
                "DELETE", () => { DeleteGroup(i); if (!_closing) ShowOptions(1); }, () => ShowOptions(1));
        }

        /// <summary>
        /// If the deleted set was shown, its items are discarded and the set that slid into index
        /// i, or the new last set, is shown at its last page. The options modal stays open if it
        /// was. Otherwise the shown set is found again, since deleting an earlier index moves it
        /// down by one. For example, shown 3 becomes 2 after deleting 1.
        /// </summary>
        private void DeleteGroup(int i)
        {
            if (Data.Groups.Count <= 1 || i < 0 || i >= Data.Groups.Count) return;
            StashGroup g = Data.Groups[i];
            bool wasShown = (i == _groupIndex);
            StashGroup cur = Group;
            Data.Groups.RemoveAt(i);
            StashBoardPlugin.Log.LogInfo("Deleted page set " + g.Name + ".");
            _setSel = Mathf.Clamp(i, 0, Data.Groups.Count - 1);
            _setPage = _setSel / SetRowsVisible;
            if (wasShown)
            {
                DiscardShownItems();
                int ni = Mathf.Clamp(i, 0, Data.Groups.Count - 1);
                Data.CurrentGroup = ni;
                _sizeSel = ni;
                StashBoardPlugin.Store.Save();
                _groupIndex = ni;
                Rebuild(_modal == ModalKind.Options, ni, Data.Groups[ni].LastPage);
            }
            else
            {
                _groupIndex = Data.Groups.IndexOf(cur);
                Data.CurrentGroup = _groupIndex;
                _sizeSel = _groupIndex;
                StashBoardPlugin.Store.Save();
                UpdateTexts();
                if (_modal == ModalKind.Options) ShowOptions(1);
            }
        }

        /// <summary>
        /// Builds a screen keyboard over the rename dialog. Each row of KeyRows is centred: its
        /// first key sits at minus half the row's total width (keys plus gaps) plus half a key. A
        /// row of four special keys is added below in the same way.
        /// </summary>
        private void BuildKeyboard(float w, float top, float h)
        {
            float u = _ui;
            float lx = -w / 2f + 0.06f * u;
            TextMesh cap = DialogText("KbCaption", new Vector3(lx, top - 0.225f * u, -0.002f),
                0.0026f * u, TextAnchor.MiddleLeft);
            cap.text = "New name for " + Data.Groups[_setSel].Name + ":";
            cap.color = new Color(0.7f, 0.73f, 0.78f, 1f);
            _kbField = DialogText("KbField", new Vector3(lx, top - 0.285f * u, -0.002f),
                0.0042f * u, TextAnchor.MiddleLeft);
            float kw = 0.068f * u, gap = 0.008f * u, kh = 0.058f * u;
            float y = top - 0.36f * u;
            foreach (string row in KeyRows)
            {
                float x = -(row.Length * kw + (row.Length - 1) * gap) / 2f + kw / 2f;
                foreach (char ch in row)
                {
                    // Per-key copy, as for the ammo buttons: each key's closure must type its own
                    // character.
                    char cc = ch;
                    DialogButton(KeyLabel(cc), new Vector3(x, y, -0.003f),
                        new Vector2(kw, kh), () => TypeKey(cc), false);
                    x += kw + gap;
                }
                y -= kh + gap;
            }
            float[] keyWidths = new float[] { 0.15f * u, 0.30f * u, 0.12f * u, 0.15f * u };
            string[] keyLabels = new string[] { "SHIFT", "SPACE", "DEL", "CLEAR" };
            float total = gap * (keyWidths.Length - 1);
            foreach (float keyWidth in keyWidths) total += keyWidth;
            float x2 = -total / 2f;
            for (int i = 0; i < keyWidths.Length; i++)
            {
                float cx = x2 + keyWidths[i] / 2f;
                // SHIFT redraws the dialog so every key label changes case. DEL removes the last
                // character, and CLEAR empties the field.
                Action act = i == 0 ? (Action)(() => { _kbShift = !_kbShift; ShowOptions(1); })
                    : i == 1 ? (Action)(() => TypeKey(' '))
                    : i == 2 ? (Action)(() => { if (_kbText.Length > 0) _kbText = _kbText.Substring(0, _kbText.Length - 1); UpdateKbField(); })
                    : (Action)(() => { _kbText = ""; UpdateKbField(); });
                BoardButton b = DialogButton(keyLabels[i], new Vector3(cx, y, -0.003f), new Vector2(keyWidths[i], kh), act, false);
                if (i == 0) b.Lit = _kbShift;
                x2 += keyWidths[i] + gap;
            }
            // OK hands the typed text to ApplyRename. CANCEL only closes the keyboard and returns
            // to the Sets tab.
            DialogButton("OK", new Vector3(-0.15f * u, -h / 2f + 0.06f * u, -0.003f),
                new Vector2(0.26f * u, OptBtnH * u), ApplyRename, false);
            DialogButton("CANCEL", new Vector3(0.15f * u, -h / 2f + 0.06f * u, -0.003f),
                new Vector2(0.26f * u, OptBtnH * u), () => { _kbOpen = false; ShowOptions(1); }, false);
            _optMsg.text = "";
            UpdateKbField();
        }

        /// <summary>
        /// Letters are shown in lower case unless shift is on. Other characters are shown as they
        /// are.
        /// </summary>
        private string KeyLabel(char c)
        {
            return char.IsLetter(c) && !_kbShift ? char.ToLowerInvariant(c).ToString() : c.ToString();
        }

        /// <summary>
        /// Ignores keys once the name reaches 16 characters. Letters are typed in lower case unless
        /// shift is on.
        /// </summary>
        private void TypeKey(char c)
        {
            if (_kbText.Length >= 16) return;
            _kbText += (char.IsLetter(c) && !_kbShift) ? char.ToLowerInvariant(c) : c;
            UpdateKbField();
        }

        private void UpdateKbField()
        {
            // The trailing underscore marks the insertion point at the end of the text.
            if (_kbField != null) _kbField.text = _kbText + "_";
        }
    }
}
