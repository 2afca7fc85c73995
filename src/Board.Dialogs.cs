/*
 * Builds the board's pop-up UI: the page-set dropdown under the set button, set selection and
 * creation, trash mode, and in-world modal windows (a confirm dialog and a tabbed options window
 * with its own set list). Every view is rebuilt from scratch on each change: the opener first
 * tears down the previous root, then creates new objects and buttons, and each click handler calls
 * the opener again with updated state. Buttons are tagged by layer (1 for the dropdown, 2 for
 * windows), so CloseDropdown and CloseModal can drop exactly their own entries from _buttons.
 * BeginModal must run before DialogText or DialogButton, since both parent to _modalRoot and read
 * _modalScale. Paged lists share ListBackMesh, EnsureListArrows and PageBarMesh.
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
        /// The page-set dropdown under the set button: one row per set, the shown set lit. One click
        /// selects that set. With more than 7 sets the list pages, with up/down arrows and a page bar.
        /// </summary>
        private void OpenDropdown()
        {
            // Tearing down first lets the page arrows call OpenDropdown again to redraw in place,
            // without stacking a second list.
            CloseDropdown();
            _dropdownOpen = true;
            _dropdownRoot = new GameObject("PageSetList");
            _dropdownRoot.transform.SetParent(transform, false);
            float ui = _ui;
            int n = Data.Groups.Count;

            // 7 rows per page; with more than 7 sets the arrows and the page bar sit in a column of their own
            int pages = Mathf.Max(1, (n + SetRowsVisible - 1) / SetRowsVisible);
            // Keeps the remembered page in range if sets were removed since the list was last
            // open.
            _ddPage = Mathf.Clamp(_ddPage, 0, pages - 1);
            bool paging = n > SetRowsVisible;
            // When paging, every page keeps the full row count so the panel height stays fixed,
            // even on a short last page.
            int shown = paging ? SetRowsVisible : n;

            // panel geometry, hung under the set button
            float rowH = 0.05f * ui;
            float gap = 0.004f * ui;
            float pad = 0.008f * ui;
            float barW = 0.05f * ui;
            float arrRowH = paging ? 0.034f * ui : 0f;
            float anchorX = _groupButton.LocalPos.x;
            float anchorW = _groupButton.Size.x;
            // The list column's left edge lines up with the set button's left edge. When paging,
            // the arrow column takes barW plus two gaps from the right.
            float listW = paging ? anchorW - barW - gap * 2f : anchorW;
            float listCx = anchorX - anchorW / 2f + listW / 2f;
            float panelX = anchorX + anchorW / 2f - barW / 2f;
            // The list hangs just under the set button's bottom edge, with a small 0.006*ui drop.
            float topY = _groupButton.LocalPos.y - _groupButton.Size.y / 2f - 0.006f * ui;
            float panelH = shown * rowH + (shown - 1) * gap + arrRowH + pad * 2f;
            Mesh panel = ListBackMesh(anchorW + pad * 2f, panelH);
            // The back panel's top sits pad above topY. It is wider than the button by pad on each
            // side.
            MakeMeshObject("ListBack", _dropdownRoot.transform, new Vector3(anchorX, topY + pad - panelH / 2f, -0.028f), panel, _matDlgInset);
            int first = _ddPage * SetRowsVisible;
            float firstC = topY - rowH / 2f;
            for (int r = 0; r < shown; r++)
            {
                // i is declared inside the loop body, so each row's delegate captures its own
                // index rather than a shared counter.
                int i = first + r;
                // Only reached on the last page when it holds fewer sets than SetRowsVisible. The
                // remaining slots stay empty.
                if (i >= n)
                {
                    break;
                }
                BoardButton b = AddButton(Data.Groups[i].Name, new Vector3(listCx, firstC - r * (rowH + gap), -0.03f),
                    new Vector2(listW, rowH), delegate { SelectGroup(i); },
                    1, _dropdownRoot.transform);
                // Only the currently shown set is lit.
                b.Lit = i == _groupIndex;
            }
            if (!paging)
            {
                return;
            }

            // up/down arrows at the ends of the side column, a page bar between them
            EnsureListArrows();
            float upC = topY - rowH / 2f;
            // Bottom row centre: below all the rows and the extra arrow row, then back up half a
            // row.
            float downC = topY - shown * rowH - (shown - 1) * gap - arrRowH + rowH / 2f;
            bool canUp = _ddPage > 0;
            bool canDown = _ddPage < pages - 1;
            // The click handler rechecks the page bound itself, so a dimmed arrow does nothing.
            BoardButton ub = AddButton(string.Empty, new Vector3(panelX, upC, -0.03f),
                new Vector2(barW, rowH), delegate { if (_ddPage > 0) { _ddPage--; OpenDropdown(); } },
                1, _dropdownRoot.transform);
            AttachIcon(ub, canUp ? _ddUp : _ddUpDim);
            // A dimmed arrow keeps its normal material on hover, so it gives no hover feedback.
            if (!canUp) { ub.HoverMat = ub.Normal; }

            BoardButton db = AddButton(string.Empty, new Vector3(panelX, downC, -0.03f),
                new Vector2(barW, rowH), delegate { if (_ddPage < pages - 1) { _ddPage++; OpenDropdown(); } },
                1, _dropdownRoot.transform);
            AttachIcon(db, canDown ? _ddDown : _ddDownDim);
            if (!canDown) { db.HoverMat = db.Normal; }

            float barTop = upC - rowH / 2f - gap * 1.5f;
            float barBot = downC + rowH / 2f + gap * 1.5f;
            // PageBarMesh builds its vertices at absolute y values between barTop and barBot, so
            // the object is placed at y 0.
            MakeMeshObject("PageBar", _dropdownRoot.transform, new Vector3(panelX, 0f, -0.032f),
                PageBarMesh(barTop, barBot, _ddPage, pages, n), _matDlgIcon);
            float cy = topY - shown * rowH - (shown - 1) * gap - arrRowH / 2f;
            TextMesh cnt = MakeText("ListCount", new Vector3(listCx + listW / 2f, cy, -0.032f), 0.0022f * ui, TextAnchor.MiddleRight);
            cnt.GetComponent<MeshRenderer>().sharedMaterial = _dlgTextMat;
            // Shows the visible range. Example with 15 sets on page index 1: first is 7, so the
            // text reads "8 - 14 of 15".
            cnt.text = (first + 1) + " - " + Mathf.Min(n, first + SetRowsVisible) + " of " + n;
            cnt.color = _pal.Muted;
            ToParent(cnt.gameObject, _dropdownRoot.transform);
        }

        private void CloseDropdown()
        {
            _dropdownOpen = false;
            // Drops the dropdown's buttons (layer 1) from the hit list so their delegates can no
            // longer fire. This is safe to call when nothing is open.
            _buttons.RemoveAll(delegate (BoardButton b) { return b.Layer == 1; });
            if (_dropdownRoot != null)
            {
                // Unity destroys the object at the end of the frame. The root reference is cleared
                // straight away, so a later open builds a fresh one.
                UnityEngine.Object.Destroy(_dropdownRoot);
            }
            _dropdownRoot = null;
        }

        private void SelectGroup(int i)
        {
            // The list closes on every click, including clicking the set that is already shown.
            CloseDropdown();
            // Reselecting the current set and out-of-range indices are ignored after closing.
            if (i == _groupIndex || i < 0 || i >= Data.Groups.Count)
            {
                return;
            }
            StashGroup g = Data.Groups[i];
            // The scale is compared in whole percent: a _scale of 0.85 rounds to 85. Any
            // difference in columns, rows or scale needs a full rebuild.
            if (GroupCols(g) != _cols || GroupRows(g) != _rows || GroupScale(g) != Mathf.RoundToInt(_scale * 100f))
            {
                // The old page is hidden while _groupIndex still names the old set. The new index
                // is saved before Rebuild, which is given the index and the set's last page.
                HidePage();
                _sizeSel = i;
                Data.CurrentGroup = i;
                StashBoardPlugin.Store.Save();
                Rebuild(false, i, g.LastPage);
                return;
            }
            // same footprint: no rebuild, just swap the table and the page
            HidePage();
            _groupIndex = i;
            _sizeSel = i;
            Data.CurrentGroup = i;
            LoadTableSettings();
            BuildTable();
            ShowPage(Group.LastPage);
            StashBoardPlugin.Store.Save();
            Flash(Group.Name);
        }

        private int AddGroup()
        {
            // The first candidate name follows the set count. If it is taken, the number climbs
            // until free. Example: Set1, Set2 and Set4 try Set4 (taken), then Set5.
            int n = Data.Groups.Count + 1;
            while (Data.Groups.Exists(delegate (StashGroup g) { return g.Name == "Set" + n; }))
            {
                n++;
            }
            StashGroup group = new StashGroup();
            group.Name = "Set" + n;
            // A new set starts with one empty page, so it has a page to show.
            group.Pages.Add(new StashPage());
            Data.Groups.Add(group);
            StashBoardPlugin.Store.Save();
            // Returns the new set's index, always the last. The caller decides whether to select
            // it.
            return Data.Groups.Count - 1;
        }

        private void ToggleTrashMode()
        {
            _trashMode = !_trashMode;
            // Each visual is null-checked, so the toggle works even when the trash button, effect
            // or frame material has not been built.
            if (_trashButton != null)
            {
                _trashButton.Lit = _trashMode;
            }
            if (_trashFx != null)
            {
                _trashFx.SetActive(_trashMode);
            }
            // the whole frame goes red in trash mode - there is no way to miss it
            if (_matFrame != null)
            {
                _matFrame.color = _trashMode ? new Color(0.50f, 0.13f, 0.11f) : _pal.Frame;
            }
            Flash(_trashMode ? "TRASH MODE: trigger on an item deletes it" : "Trash mode off");
        }

        private void TrashObject(FVRPhysicalObject o)
        {
            // Prefers the wrapper's display name for the log and flash message, and falls back to
            // the GameObject name when there is no wrapper.
            string name = o.ObjectWrapper != null ? o.ObjectWrapper.DisplayName : o.name;
            StashBoardPlugin.Log.LogInfo("Trash: deleted " + name + " (dropped on the bin).");
            UnityEngine.Object.Destroy(o.gameObject);
            Flash("Deleted " + name);
        }

        // ---------- modals: in-world windows drawn over the board ----------
        private Transform BeginModal(ModalKind kind, float w, float h, string title, Color titleColor)
        {
            // Only one window exists at a time. Opening one closes any other window and the
            // dropdown, and ends drags in progress.
            CloseModal();
            CloseDropdown();
            EndAllDrags();
            _modal = kind;
            _modalRoot = new GameObject("Window");
            _modalRoot.transform.SetParent(transform, false);
            float ui = _ui;
            // fit into the room beside the tray: shrink, don't overhang
            float right = _panelOpen ? _trayPanelR : _trayGridR;
            // The scale is the smallest of 1, height fit and width fit. Example with ui 1, tray
            // height 0.6, 0.5 of width and a 0.72 by 0.4 window: height gives 0.68/0.42 ≈ 1.62 and
            // width gives 0.5/0.74 ≈ 0.68, so s ≈ 0.68.
            float s = Mathf.Min(1f, Mathf.Min((_trayTop - _trayBot + 0.08f * ui) / (h + 0.02f * ui), (right - _trayL) / (w + 0.02f * ui)));
            float cx = (_trayL + right) / 2f;
            // Centred on the tray vertically, unless that would put the window's scaled bottom
            // below _trayBot + 0.012*ui. In that case it is raised.
            float cy = Mathf.Max((_trayTop + _trayBot) / 2f, _trayBot + 0.012f * ui + h * s / 2f);
            _modalScale = s;
            // The negative z places the window in front of the board surface.
            _modalRoot.transform.localPosition = new Vector3(cx, cy, -0.24f);
            _modalRoot.transform.localScale = Vector3.one * s;
            // the veil over the board - a surface the pointer hits, so nothing behind the window is reached
            float x0 = right + 0.08f * ui;
            float x1 = _trayL - 0.08f * ui;
            // The overlay is a child of the scaled root, so its board-space size and offset are
            // divided by s to come out unscaled. It spans the tray plus 0.08*ui left and right
            // and 0.1*ui above and below.
            GameObject overlay = MakeQuad("Overlay", Vector3.zero, new Vector2((x0 - x1) / s, (_trayTop - _trayBot + 0.2f * ui) / s), _matOverlay);
            overlay.transform.SetParent(_modalRoot.transform, false);
            overlay.transform.localPosition = new Vector3(((x0 + x1) / 2f - cx) / s, ((_trayTop + _trayBot) / 2f - cy) / s, 0.004f / s);
            // Registered as a surface with no handler, so pointer hits stop on the veil.
            AddPointable(overlay, BoardPointable.PointKind.Surface, null);

            // the card itself: a solid panel with a bevel, a header band and an accent strip
            GameObject back = new GameObject("WindowBack");
            back.transform.SetParent(_modalRoot.transform, false);
            Mesh bm = new Mesh();
            // Tracked so CloseModal can destroy the mesh along with the window.
            _modalMeshes.Add(bm);
            List<Vector3> vv = new List<Vector3>();
            List<Color> cc = new List<Color>();
            List<int> tt = new List<int>();
            bool confirm = kind == ModalKind.Confirm;
            Color face = confirm ? new Color(0.24f, 0.05f, 0.04f, 0.98f) : Color.Lerp(new Color(0.12f, 0.13f, 0.14f, 0.98f), _pal.Button, 0.35f);
            Color band = confirm ? new Color(0.11f, 0.02f, 0.02f, 0.98f) : new Color(0.06f, 0.065f, 0.07f, 0.98f);
            float edge = 0.003f * ui;
            float hdr = 0.09f * ui;
            AddRoundRect(vv, cc, tt, Vector2.zero, w, h, 0.012f * ui, face, band, true, edge,
                confirm ? new Color(1f, 0.62f, 0.2f, 1f) : Color.Lerp(_pal.Muted, Color.black, 0.25f), 5);
            Color bannerC = confirm ? new Color(0.45f, 0.08f, 0.05f, 0.98f) : new Color(0f, 0f, 0f, 0.35f);
            // The header band stops 0.012*ui below the top edge, the same inset as the card's
            // corner radius.
            AddQuad(vv, cc, tt, -w / 2f + edge, h / 2f - hdr, w / 2f - edge, h / 2f - 0.012f * ui, bannerC, bannerC, bannerC, bannerC);
            Color accentC = confirm ? new Color(1f, 0.70f, 0.15f, 1f) : _pal.Accent;
            // A 0.0035*ui accent strip sits directly under the header band.
            AddQuad(vv, cc, tt, -w / 2f + edge, h / 2f - hdr - 0.0035f * ui, w / 2f - edge, h / 2f - hdr, accentC, accentC, accentC, accentC);
            if (confirm)
            {
                // a yellow warning mark in the header, so the card reads as a warning at a glance
                Color warn = new Color(1f, 0.72f, 0.15f, 1f);
                // Direction 0 is the same value EnsureListArrows uses for the up arrow. The "!"
                // text added below sits over it.
                AddArrow(vv, cc, tt, new Vector2(-w / 2f + 0.06f * ui, h / 2f - hdr / 2f), 0.052f * ui, 0.046f * ui, 0,
                    warn);
            }
            ApplyMesh(bm, vv, cc, tt);
            back.AddComponent<MeshFilter>().sharedMesh = bm;
            MeshRenderer mr = back.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _matDialog;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            TextMesh titleText = DialogText("Title", new Vector3(0f, h / 2f - 0.045f * ui, -0.002f), 0.0045f * ui, TextAnchor.MiddleCenter);
            titleText.text = title;
            titleText.fontStyle = FontStyle.Bold;
            titleText.color = titleColor;
            if (confirm)
            {
                TextMesh warnMark = DialogText("WarnMark", new Vector3(-w / 2f + 0.06f * ui, h / 2f - hdr / 2f - 0.004f * ui, -0.003f), 0.0034f * ui, TextAnchor.MiddleCenter);
                warnMark.text = "!";
                warnMark.fontStyle = FontStyle.Bold;
                warnMark.color = new Color(0.2f, 0.05f, 0.02f, 1f);
            }
            // Locks board items while a window is up. CloseModal undoes this only when a window
            // was actually open.
            SetItemsLocked(true);
            return _modalRoot.transform;
        }

        private TextMesh DialogText(string name, Vector3 pos, float size, TextAnchor anchor)
        {
            // Created at the origin and then parented without keeping world position, so pos is in
            // window coordinates and is scaled with the window.
            TextMesh t = MakeText(name, Vector3.zero, size, anchor);
            t.GetComponent<MeshRenderer>().sharedMaterial = _dlgTextMat;
            t.transform.SetParent(_modalRoot.transform, false);
            t.transform.localPosition = pos;
            return t;
        }

        private BoardButton DialogButton(string label, Vector3 pos, Vector2 size, Action onPress, bool danger)
        {
            float s = _modalScale;
            // buttons are placed in board space: position and size them as the scaled window shows them
            Vector3 boardPos = _modalRoot.transform.localPosition + pos * s;
            Vector2 boardSize = size * s;
            // Layer 2 marks the button as belonging to the window, so CloseModal removes it.
            BoardButton b = AddButton(label, boardPos, boardSize, onPress, 2, _modalRoot.transform);
            b.Label.characterSize = boardSize.y * 0.062f;
            // red material only for the destructive button
            if (danger)
            {
                // Both the stored normal material and the live renderer are set, so the button is
                // red now and returns to red after a hover ends.
                b.Normal = _matDlgDanger;
                b.Renderer.sharedMaterial = _matDlgDanger;
            }
            return b;
        }

        private void CloseModal()
        {
            // Unhooks every window button (layer 2), including those of a window being replaced by
            // BeginModal.
            _buttons.RemoveAll(delegate (BoardButton b) { return b.Layer == 2; });
            if (_modalRoot != null)
            {
                UnityEngine.Object.Destroy(_modalRoot);
            }
            // The window's own meshes go with it; the cached button and icon meshes stay.
            foreach (Mesh m in _modalMeshes) UnityEngine.Object.Destroy(m);
            _modalMeshes.Clear();
            _modalRoot = null;
            // Clears the options text references so they no longer point at the destroyed window's
            // objects.
            _optMsg = _optColsText = _optRowsText = _optScaleText = null;
            // With no window open, such as the call at the start of BeginModal on a fresh open,
            // the item lock is left alone.
            if (_modal != ModalKind.None)
            {
                SetItemsLocked(false);
            }
            _modal = ModalKind.None;
        }

        /// <summary>the two-button confirmation dialog</summary>
        private void OpenConfirm(string title, string body, string okLabel, Action onOk)
        {
            OpenConfirm(title, body, okLabel, onOk, null);
        }

        private void OpenConfirm(string title, string body, string okLabel, Action onOk, Action onCancel)
        {
            float ui = _ui;
            float w = 0.72f * ui;
            float h = 0.4f * ui;
            BeginModal(ModalKind.Confirm, w, h, title, new Color(1f, 0.55f, 0.45f, 1f));
            TextMesh bodyText = DialogText("Body", new Vector3(0f, 0.02f * ui, -0.002f), 0.0032f * ui, TextAnchor.MiddleCenter);
            bodyText.alignment = TextAlignment.Center;
            bodyText.text = body;
            Vector2 bsize = new Vector2(0.22f * ui, 0.065f * ui);
            DialogButton(okLabel, new Vector3(-0.14f * ui, -h / 2f + 0.065f * ui, -0.003f), bsize,
                delegate { CloseModal(); onOk(); }, true);
            DialogButton("CANCEL", new Vector3(0.14f * ui, -h / 2f + 0.065f * ui, -0.003f), bsize,
                delegate { CloseModal(); if (onCancel != null) { onCancel(); } }, false);
        }

        private void OpenOptionsFresh()
        {
            _optDdOpen = false;
            // A fresh open starts both selectors on the set the board is showing.
            _sizeSel = _groupIndex;
            _setSel = _groupIndex;
            // open the page holding the shown set (7 lines a page)
            _setPage = _setSel / SetRowsVisible;
            OpenOptions();
        }

        private void OpenOptions()
        {
            // Another kind of window, such as a confirm, blocks the options window. An open
            // options window may redraw itself.
            if (_modal != ModalKind.None && _modal != ModalKind.Options)
            {
                return;
            }
            _kbOpen = false;
            // Guards against a selection left out of range by a deleted set.
            if (_sizeSel < 0 || _sizeSel >= Data.Groups.Count)
            {
                _sizeSel = _groupIndex;
            }
            LoadSizeEdit();
            ShowOptions(_optTab);
        }

        private void LoadSizeEdit()
        {
            // Copies the selected set's size into the editable fields. _sizeSel must already be
            // valid.
            StashGroup g = Data.Groups[_sizeSel];
            _optCols = GroupCols(g);
            _optRows = GroupRows(g);
            _optScale = GroupScale(g);
        }

        /// <summary>
        /// The options window. Two top tabs: SETTINGS and PAGE SETS. Under SETTINGS a set selector
        /// (a dropdown over the tab) and three sub tabs:<br />
        /// SIZE - the selected set's size.<br />
        /// TABLE - the selected set's table settings.<br />
        /// AMMO - the selected set's ammo settings.
        /// </summary>
        private void ShowOptions(int tab)
        {
            _optTab = tab;
            // Tab ids are 0 SIZE, 1 PAGE SETS, 2 TABLE and 3 AMMO. _setTab remembers the last
            // settings sub tab so the SETTINGS button returns to it.
            if (tab != 1)
            {
                _setTab = tab;
            }
            float ui = _ui;
            float w = OptW * ui;
            float h = OptH * ui;
            // Each redraw replaces the whole window through BeginModal.
            BeginModal(ModalKind.Options, w, h, "OPTIONS", Color.white);
            float top = h / 2f;

            // TOP
            Vector2 tabSize = new Vector2(0.4f * ui, OptBtnH * ui);
            BoardButton stab = DialogButton("SETTINGS", new Vector3(-0.205f * ui, top - 0.135f * ui, -0.003f), tabSize,
                delegate
                {
                    _kbOpen = false;
                    _optDdOpen = false;
                    // Falls back to SIZE if the remembered tab is somehow the page-set tab.
                    ShowOptions(_setTab == 1 ? 0 : _setTab);
                }, false);
            stab.Lit = tab != 1;
            BoardButton pstab = DialogButton("PAGE SETS", new Vector3(0.205f * ui, top - 0.135f * ui, -0.003f), tabSize,
                delegate
                {
                    _kbOpen = false;
                    _optDdOpen = false;
                    ShowOptions(1);
                }, false);
            pstab.Lit = tab == 1;

            // MIDDLE: settings rows, or (page set tab) the set list or the name keyboard
            bool kb = tab == 1 && _kbOpen;
            float mainTop = top - 0.185f * ui;
            float mainBot = -h / 2f + 0.105f * ui;
            if (tab == 1 && !kb)
            {
                // The page-set list view narrows the inset to the right half of the window,
                // centred at w/4 plus a small offset.
                DialogInset(w / 4f + 0.01f * ui, (mainTop + mainBot) / 2f, w / 2f - 0.045f * ui, mainTop - mainBot);
            }
            else
            {
                DialogInset(0f, (mainTop + mainBot) / 2f, w - 0.05f * ui, mainTop - mainBot);
            }
            _optMsg = DialogText("Message", new Vector3(0f, -h / 2f + 0.15f * ui, -0.002f),
                0.0028f * ui, TextAnchor.MiddleCenter);
            _optMsg.alignment = TextAlignment.Center;
            _optMsg.color = new Color(0.85f, 0.88f, 0.92f, 1f);
            // close button - hidden while the name keyboard is up
            if (!kb)
            {
                DialogButton("CLOSE", new Vector3(0f, -h / 2f + 0.06f * ui, -0.003f), new Vector2(0.26f * ui, OptBtnH * ui),
                    delegate { CloseModal(); }, false);
            }

            if (tab == 1)
            {
                if (kb)
                {
                    // The name keyboard replaces the set list. CLOSE is hidden above while it is
                    // up.
                    BuildKeyboard(w, top, h);
                }
                else
                {
                    BuildSetsTab(w, top);
                }
                return;
            }

            string[] names = new string[] { "SIZE", "TABLE", "AMMO" };
            int[] ids = new int[] { 0, 2, 3 };
            Vector2 tsz = new Vector2(0.2f * ui, 0.055f * ui);
            for (int i = 0; i < names.Length; i++)
            {
                int id = ids[i];
                // The three sub tabs sit at x -0.215, 0 and 0.215 times ui.
                BoardButton t = DialogButton(names[i], new Vector3((i - 1) * 0.215f * ui, top - 0.235f * ui, -0.003f),
                    tsz, delegate { _optDdOpen = false; ShowOptions(id); }, false);
                t.Lit = tab == id;
            }
            // a hairline under the sub tabs
            List<Vector3> vv = new List<Vector3>();
            List<Color> cc = new List<Color>();
            List<int> tt = new List<int>();
            Color mark = new Color(1f, 1f, 1f, 0.10f);
            float markHalf = w / 2f - 0.06f * ui;
            // A 0.0024*ui tall line, inset 0.06*ui from each side of the window.
            AddQuad(vv, cc, tt, -markHalf, -0.0012f * ui, markHalf, 0.0012f * ui, mark, mark, mark, mark);
            Mesh markMesh = new Mesh();
            ApplyMesh(markMesh, vv, cc, tt);
            MakeMeshObject("SubTabLine", _modalRoot.transform, new Vector3(0f, top - 0.282f * ui, -0.0015f), markMesh, _matDlgIcon);
            float lx = -w / 2f + 0.06f * ui;
            float sy = top - 0.335f * ui;
            if (_sizeSel < 0 || _sizeSel >= Data.Groups.Count)
            {
                _sizeSel = _groupIndex;
            }

            // the set selector; its list opens as an overlay over the tab
            TextMesh setLabel = DialogText("SetLabel", new Vector3(lx, sy, -0.002f), 0.0034f * ui, TextAnchor.MiddleLeft);
            setLabel.text = "Set";
            float selL = -0.1225f * ui;
            float selR = 0.4325f * ui;
            DialogSetSelector(selL, selR, sy);
            if (_optDdOpen)
            {
                // the set list, drawn over the tab's fields
                _optDdPage = Mathf.Clamp(_optDdPage, 0, Mathf.Max(0, (Data.Groups.Count - 1) / SetRowsVisible));
                DialogSetList((selL + selR) / 2f, sy - OptBtnH * ui / 2f - 0.008f * ui, selR - selL - 0.016f * ui,
                    _sizeSel, _groupIndex, _optDdPage,
                    delegate (int gi) { _sizeSel = gi; _optDdOpen = false; LoadSizeEdit(); ShowOptions(_optTab); },
                    delegate (int p) { _optDdPage = p; ShowOptions(_optTab); });
                // While the list is open, the tab's fields and message are skipped so the list can
                // cover their space.
                _optMsg.text = string.Empty;
                return;
            }

            float fieldBottom = sy - OptRowH * ui * 1.30f;
            if (tab == 0)
            {
                BuildSizeTab(w, fieldBottom);
            }
            else if (tab == 2)
            {
                BuildTableTab(w, fieldBottom);
            }
            else
            {
                BuildAmmoTab(w, fieldBottom);
            }
        }

        // closed-state selector, like a combo box: the selected set's name (coloured when it is the shown
        // set), a triangle and a separator; one click opens or closes the list
        private void DialogSetSelector(float x0, float x1, float y)
        {
            float ui = _ui;
            float h = OptBtnH * ui;
            BoardButton b = DialogButton(Data.Groups[_sizeSel].Name, new Vector3((x0 + x1) / 2f, y, -0.003f),
                new Vector2(x1 - x0, h), delegate { _optDdOpen = !_optDdOpen; if (_optDdOpen) { _optDdPage = _sizeSel / SetRowsVisible; } ShowOptions(_optTab); },
                false);
            b.Lit = _optDdOpen;
            b.Label.anchor = TextAnchor.MiddleLeft;
            // The left-anchored label moves right to clear the triangle and separator at the
            // selector's left end.
            b.Label.transform.localPosition = new Vector3(x0 + 0.075f * ui, y, b.Label.transform.localPosition.z);
            if (_sizeSel == _groupIndex)
            {
                b.Label.color = ShownSetColor;
            }
            MakeMeshObject("SelV", _modalRoot.transform, new Vector3(x0 + 0.032f * ui, y, -0.0045f),
                ArrowMesh(0.024f * ui, 0.016f * ui, _optDdOpen ? 0 : 2, new Color(0.92f, 0.93f, 0.90f, 1f)), _matDlgIcon);
            List<Vector3> vs = new List<Vector3>();
            List<Color> cs = new List<Color>();
            List<int> ts = new List<int>();
            Color mute = new Color(0.92f, 0.93f, 0.90f, 0.55f);
            // The separator is 62% of the selector height: 0.31 of h above and below centre.
            AddQuad(vs, cs, ts, -0.0015f * ui, -h * 0.31f, 0.0015f * ui, h * 0.31f, mute, mute, mute, mute);
            Mesh sepM = new Mesh();
            ApplyMesh(sepM, vs, cs, ts);
            MakeMeshObject("SelSep", _modalRoot.transform, new Vector3(x0 + 0.058f * ui, y, -0.0045f), sepM, _matDlgIcon);
        }

        // the list panel: a dark rounded card with a bevelled edge and an accent strip along the top
        private Mesh ListBackMesh(float bw, float listH)
        {
            float ui = _ui;
            List<Vector3> bv = new List<Vector3>();
            List<Color> bc = new List<Color>();
            List<int> bi = new List<int>();
            AddRoundRect(bv, bc, bi, Vector2.zero, bw, listH, 0.01f * ui,
                new Color(0.05f, 0.055f, 0.06f, 0.96f), new Color(0.03f, 0.03f, 0.035f, 0.96f), true, 0.0022f * ui,
                Color.Lerp(_pal.Muted, Color.black, 0.3f), 5);
            // The accent strip runs 0.0025*ui to 0.0055*ui below the top, inset 0.003*ui from each
            // side to clear the bevel.
            AddQuad(bv, bc, bi, -bw / 2f + 0.003f * ui, listH / 2f - 0.0055f * ui, bw / 2f - 0.003f * ui, listH / 2f - 0.0025f * ui,
                _pal.Accent, _pal.Accent, _pal.Accent, _pal.Accent);
            Mesh bm = new Mesh();
            ApplyMesh(bm, bv, bc, bi);
            return bm;
        }

        // the up/down arrow meshes for list paging, bright and dimmed, built once
        private void EnsureListArrows()
        {
            // The four arrow meshes are built on first use and reused by both lists. Their size
            // comes from _ui at that first call.
            if (_ddUp != null)
            {
                return;
            }
            float g = 0.024f * _ui;
            Color wc = new Color(0.94f, 0.95f, 0.92f, 1f);
            Color dc = new Color(0.4f, 0.42f, 0.4f, 1f);
            _ddUp = ArrowMesh(g * 1.2f, g, 0, wc);
            _ddDown = ArrowMesh(g * 1.2f, g, 2, wc);
            _ddUpDim = ArrowMesh(g * 1.2f, g, 0, dc);
            _ddDownDim = ArrowMesh(g * 1.2f, g, 2, dc);
        }

        // the page bar: a thin track the accent-coloured thumb moves along
        private Mesh PageBarMesh(float t0, float t1, int page, int pages, int n)
        {
            float ui = _ui;
            // The track length is t0 - t1, with a floor of 0.010*ui.
            float track = Mathf.Max(0.010f * ui, t0 - t1);
            // The thumb's share of the track matches the share of sets visible. Example: track 0.3
            // with 14 sets and 7 rows gives a thumb of 0.15. It has a floor of 0.02*ui.
            float thumb = Mathf.Max(0.02f * ui, track * SetRowsVisible / Mathf.Max(1, n));
            // The thumb's top slides from t0 on the first page to t1 + thumb on the last. Example:
            // with 3 pages, on page 1 thumbTop = t0 - (0.3 - 0.105)*1/2 = t0 - 0.0975. With a single
            // page it stays at t0.
            float thumbTop = t0 - (pages > 1 ? (track - thumb) * page / (pages - 1) : 0f);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            List<int> t = new List<int>();
            Color trackColor = new Color(1f, 1f, 1f, 0.18f);
            Color thumbColor = _pal.Accent;
            float trackW = 0.004f * ui;
            float thumbW = 0.012f * ui;
            // Vertices use the given y values directly, so the caller places the mesh at y 0.
            AddQuad(v, c, t, -trackW / 2f, t1, trackW / 2f, t0, trackColor, trackColor, trackColor, trackColor);
            AddQuad(v, c, t, -thumbW / 2f, thumbTop - thumb, thumbW / 2f, thumbTop, thumbColor, thumbColor, thumbColor, thumbColor);
            Mesh m = new Mesh();
            ApplyMesh(m, v, c, t);
            return m;
        }

        /// <summary>
        /// The options-window counterpart of OpenDropdown: the same paging scheme in window
        /// coordinates. It reports picks and page changes through the pick and setPage callbacks
        /// instead of changing state itself.
        /// </summary>
        private void DialogSetList(float cx, float top, float width, int sel, int shown, int page,
            Action<int> pick, Action<int> setPage)
        {
            float ui = _ui;
            int n = Data.Groups.Count;
            int pages = Mathf.Max(1, (n + SetRowsVisible - 1) / SetRowsVisible);
            // Only the local copy is clamped. The caller keeps its own page value.
            page = Mathf.Clamp(page, 0, pages - 1);
            bool paging = n > SetRowsVisible;
            int rowCount = paging ? SetRowsVisible : n;
            float rowH = 0.055f * ui;
            float gap = 0.006f * ui;
            float pad = 0.008f * ui;
            float barW = 0.055f * ui;
            float arrRowH = paging ? 0.036f * ui : 0f;
            float listW = paging ? width - barW - gap * 2f : width;
            float listCx = cx - width / 2f + listW / 2f;
            float panelX = cx + width / 2f - barW / 2f;
            float panelH = rowCount * rowH + (rowCount - 1) * gap + arrRowH + pad * 2f;
            MakeMeshObject("ListBack", _modalRoot.transform, new Vector3(cx, top - panelH / 2f, -0.0015f), ListBackMesh(width + pad * 2f, panelH), _matDlgInset);
            // Unlike the board dropdown, rows start pad below the given top.
            float firstC = top - pad - rowH / 2f;
            int first = page * SetRowsVisible;
            for (int r = 0; r < rowCount; r++)
            {
                int i = first + r;
                if (i >= n)
                {
                    break;
                }
                // The index is captured per row, as in OpenDropdown. sel is lit; shown only
                // recolours the label.
                BoardButton b = DialogButton(Data.Groups[i].Name, new Vector3(listCx, firstC - r * (rowH + gap), -0.003f),
                    new Vector2(listW, rowH), delegate { pick(i); }, false);
                b.Lit = i == sel;
                if (i == shown)
                {
                    b.Label.color = ShownSetColor;
                }
            }
            if (!paging)
            {
                return;
            }
            EnsureListArrows();
            float upC = firstC;
            float downC = top - pad - rowCount * rowH - (rowCount - 1) * gap + rowH / 2f;
            bool canUp = page > 0;
            bool canDown = page < pages - 1;
            // canUp is captured, so a dimmed arrow never calls setPage.
            BoardButton ub = DialogButton(string.Empty, new Vector3(panelX, upC, -0.003f), new Vector2(barW, rowH),
                delegate { if (canUp) { setPage(page - 1); } }, false);
            AttachIcon(ub, canUp ? _ddUp : _ddUpDim);
            if (!canUp) { ub.HoverMat = ub.Normal; }
            BoardButton db = DialogButton(string.Empty, new Vector3(panelX, downC, -0.003f), new Vector2(barW, rowH),
                delegate { if (canDown) { setPage(page + 1); } }, false);
            AttachIcon(db, canDown ? _ddDown : _ddDownDim);
            if (!canDown) { db.HoverMat = db.Normal; }
            float barTop = upC - rowH / 2f - gap * 1.5f;
            float barBot = downC + rowH / 2f + gap * 1.5f;
            MakeMeshObject("PageBar", _modalRoot.transform, new Vector3(panelX, 0f, -0.0035f), PageBarMesh(barTop, barBot, page, pages, n), _matDlgIcon);
            // The count text sits in the extra arrow row beneath the last list row, right-aligned
            // to the list column.
            float cy = top - pad - rowCount * rowH - (rowCount - 1) * gap - arrRowH / 2f;
            TextMesh cnt = DialogText("ListCount", new Vector3(listCx + listW / 2f, cy, -0.0025f), 0.0024f * ui, TextAnchor.MiddleRight);
            cnt.text = (first + 1) + " - " + Mathf.Min(n, first + SetRowsVisible) + " of " + n;
            cnt.color = _pal.Muted;
        }
    }
}
