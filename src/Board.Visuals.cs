/*
 * Builds the board's visible parts and sets up how pointers reach them. ExtendPointerReach and
 * RestorePointerReach bracket the board's open time: they raise the current scene's
 * MaxPointingDistance and later put it back, keeping the scene and its original value in the
 * static fields _reachScene and _reachOrig. ChoosePointLayer picks one layer from the game hand's
 * pointing mask into _pointLayer, and AddPointable reads it, so it must run before BuildVisuals
 * for any part to be pointable. BuildVisuals makes the materials and font, then lays out the tray,
 * header, side panel, page bar, corner buttons and tooltip from the _ui scale and the grid size
 * _bw by _bh. BuildHandles then places the move, tilt and turn grips from tray edges that
 * BuildVisuals has just stored.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        // Pointer setup and reach restoration.

        // Raises the scene's pointing distance while the board is open.
        private static void ExtendPointerReach()
        {
            // Any failure is only logged as a warning, and the board goes on opening.
            try
            {
                FVRSceneSettings scene = GM.CurrentSceneSettings;
                if (scene == null)
                {
                    return;
                }
                // The original distance is captured once per scene, so a second call while already
                // extended does not record FarReach as the original.
                if (_reachScene != scene)
                {
                    _reachScene = scene;
                    _reachOrig = scene.MaxPointingDistance;
                }
                // The reach is only ever raised; a scene already at or beyond FarReach keeps its
                // value, though its scene and original are still remembered.
                if (scene.MaxPointingDistance < FarReach)
                {
                    StashBoardPlugin.Detail("Pointer reach " + _reachOrig.ToString("0.0") + " m -> " + FarReach + " m while the board is open.");
                    scene.MaxPointingDistance = FarReach;
                }
            }
            catch (Exception ex)
            {
                StashBoardPlugin.Log.LogWarning("Could not extend the pointer's reach: " + ex.Message);
            }
        }

        private static void RestorePointerReach()
        {
            try
            {
                // A _reachOrig of -1 marks "nothing captured". The value is written back only if
                // it was captured and the same scene is still current, so a scene loaded since
                // opening is left alone.
                if (_reachScene != null && _reachOrig >= 0f && GM.CurrentSceneSettings == _reachScene)
                {
                    _reachScene.MaxPointingDistance = _reachOrig;
                }
            }
            catch (Exception)
            {
            }
            // These resets run even when the restore throws, so the next ExtendPointerReach
            // captures afresh.
            _reachScene = null;
            _reachOrig = -1f;
        }

        private void ChoosePointLayer()
        {
            // -1 means no game pointer layer, which turns AddPointable into a no-op; it is set
            // first so every early return leaves that state.
            _pointLayer = -1;
            // Both the laser option and the game-pointer option must be on to use the game's
            // pointer.
            if (!StashBoardPlugin.LaserPointer.Value || !StashBoardPlugin.UseGamePointer.Value)
            {
                return;
            }
            try
            {
                FVRMovementManager move = GM.CurrentMovementManager;
                if (move == null || move.Hands == null || move.Hands.Length == 0 || move.Hands[0] == null)
                {
                    return;
                }
                // Only the first hand's mask is read; each of its 32 bits is one layer the pointer
                // can hit.
                int mask = move.Hands[0].PointingLayerMask.value;
                int chosen = -1;
                int score = -1;
                List<string> seen = new List<string>();
                for (int i = 0; i < 32; i++)
                {
                    if ((mask & (1 << i)) == 0)
                    {
                        continue;
                    }
                    string name = LayerMask.LayerToName(i) ?? string.Empty;
                    seen.Add(i + ":" + name);
                    string low = name.ToLowerInvariant();
                    // Scoring starts at 1; layer 0 or a layer named default gets 0, a name
                    // containing "point" adds 4, "ui" adds 3 and "interact" takes 1. A layer
                    // named, say, "PointUI" scores 1 + 4 + 3 = 8, while "Interactable" scores 1 -
                    // 1 = 0.
                    int s = 1;
                    if (i == 0 || low == "default")
                    {
                        s = 0;
                    }
                    if (low.Contains("point"))
                    {
                        s += 4;
                    }
                    if (low.Contains("ui"))
                    {
                        s += 3;
                    }
                    if (low.Contains("interact"))
                    {
                        s -= 1;
                    }
                    // Since score starts at -1, the first set bit always wins; the strict
                    // comparison keeps the lower index on a tie, so chosen stays -1 only when the
                    // mask is empty.
                    if (s > score)
                    {
                        score = s;
                        chosen = i;
                    }
                }
                // Lists every layer in the mask as index:name for the detail log.
                StashBoardPlugin.Detail("Game pointer layers: " + string.Join(", ", seen.ToArray()));
                _pointLayer = chosen;
                StashBoardPlugin.Detail(chosen >= 0 ? ("Using the game's pointer on layer " + chosen + " (" + LayerMask.LayerToName(chosen) + ")") : "The game's pointer has no layers; using StashBoard's own laser.");
            }
            catch (Exception ex)
            {
                // A failure falls back to the board's own laser.
                _pointLayer = -1;
                StashBoardPlugin.Log.LogWarning("Could not set up the game's pointer, using own laser: " + ex.Message);
            }
        }

        private void AddPointable(GameObject go, BoardPointable.PointKind kind, object target)
        {
            // A depth of 0.02 is divided by the object's world z scale, so the box is
            // 0.02 deep in world units whatever the scale. For example, a lossy z
            // of 0.5 gives a local depth of twice that. The 0.001 floor avoids dividing by a zero
            // scale. An x and y of 1 span the object's own local unit square.
            AddPointable(go, kind, target, new Vector3(1f, 1f, 0.02f / Mathf.Max(0.001f, go.transform.lossyScale.z)));
        }

        private void AddPointable(GameObject go, BoardPointable.PointKind kind, object target, Vector3 size)
        {
            // Without a chosen layer nothing is added and the object keeps its layer, so only the
            // board's own laser can reach it.
            if (_pointLayer < 0)
            {
                return;
            }
            go.layer = _pointLayer;
            BoxCollider box = go.AddComponent<BoxCollider>();
            // A trigger, so the box has no physical collision with hands or items.
            box.isTrigger = true;
            box.size = size;       // local units of the collider's own object
            // The BoardPointable ties the hit back to this board with a kind and target, and its
            // range matches the reach set by ExtendPointerReach.
            BoardPointable pointable = go.AddComponent<BoardPointable>();
            pointable.Owner = this;
            pointable.Kind = kind;
            pointable.Target = target;
            pointable.MaxPointingRange = FarReach;
        }

        private void BuildVisuals()
        {
            // Materials come first because the cube, quad, button and text helpers below are
            // handed them.
            _matCells = MakeMat(Color.white, QCells);
            _matCards = MakeMat(Color.white, QCards);
            _matFootprint = MakeMat(Color.white, QFootprint);
            _matTooltipVtx = MakeMat(Color.white, QTooltip);
            _matTray = MakeSolidMat(_pal.Tray);
            _matFrame = MakeSolidMat(_pal.Frame);
            _matScreen = MakeSolidMat(_pal.Screen);
            // Handle colours are blends of the palette, e.g. the resting handle is the frame
            // colour moved 45% toward black.
            _matHandle = MakeSolidMat(Color.Lerp(_pal.Frame, Color.black, 0.45f));
            _matHandleHover = MakeSolidMat(_pal.Accent);
            _matHandleKnob = MakeSolidMat(Color.Lerp(_pal.Frame, Color.white, 0.22f));
            _matHandleKnobHover = MakeSolidMat(Color.Lerp(_pal.Accent, Color.white, 0.15f));
            _matBolt = MakeSolidMat(_pal.Bolt);
            _matButton = MakeMat(Tint(_pal.Button), QButton);
            _matButtonHover = MakeMat(Tint(_pal.Accent * 0.66f), QButton);
            _matButtonLit = MakeMat(Tint(_pal.Accent * 0.56f), QButton);
            _matButtonDanger = MakeMat(Tint(new Color(0.6f, 0.12f, 0.1f)), QButton);
            _matGear = MakeMat(Tint(Color.Lerp(_pal.Button, Color.white, 0.16f)), QButton);
            _matScreenFx = MakeMat(Color.white, QScreenFx);
            _matIcon = MakeMat(Color.white, QTextShadow);
            _matLaser = MakeMat(new Color(0.6f, 0.8f, 1f, 0.35f), QLaser);
            _matLaserOn = MakeMat(new Color(0.4f, 0.9f, 1f, 0.9f), QLaser);
            _matLaserDot = MakeMat(new Color(0.6f, 0.95f, 1f, 1f), 3111);
            _matLaserDot.mainTexture = DotTexture();
            _matBin = MakeMat(Tint(new Color(0.28f, 0.07f, 0.06f)), QButton);
            _matBinHot = MakeMat(Tint(new Color(0.8f, 0.16f, 0.1f)), QButton);
            _matVignette = MakeMat(Color.white, QFootprint);
            _matTrashOutline = MakeMat(Color.white, QFootprint);
            _matOverlay = MakeMat(new Color(0f, 0f, 0f, 0.62f), QOverlay);
            _matDialog = MakeMat(Color.white, QDialog);
            _matDlgButton = MakeMat(Tint(Color.Lerp(_pal.Button, Color.white, 0.07f)), QDialogButton);
            _matDlgButtonHover = MakeMat(Tint(_pal.Accent * 0.66f), QDialogButton);
            _matDlgButtonLit = MakeMat(Tint(_pal.Accent * 0.56f), QDialogButton);
            _matDlgDanger = MakeMat(Tint(new Color(0.62f, 0.12f, 0.09f)), QDialogButton);
            _matDlgIcon = MakeMat(Color.white, QDialogText);
            _matDlgInset = MakeMat(Color.white, QDialogInset);
            _font = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");
            // Builds the 95 printable ASCII characters, codes 32 to 126, and asks the font to
            // place them at size 64 in plain and bold so the glyphs are in its texture before any
            // label draws.
            string prewarm = string.Empty;
            for (int ch = 32; ch < 127; ch++)
            {
                prewarm += (char)ch;
            }
            _font.RequestCharactersInTexture(prewarm, 64);
            _font.RequestCharactersInTexture(prewarm, 64, FontStyle.Bold);
            _textMat = MakeTextMaterial(QText);
            _textShadowMat = MakeTextMaterial(QTextShadow);
            _tooltipTextMat = MakeTextMaterial(QTooltipText);
            _dlgTextMat = MakeTextMaterial(QDialogText);
            // Font.textureRebuilt is a static event, so the handler is called when any font's
            // texture is rebuilt.
            Font.textureRebuilt += OnFontTextureRebuilt;
            // Every layout size below scales by _ui. halfW is half the grid width plus a 0.006 * s
            // margin; with s = 1 and _bw = 0.8, halfW = 0.406.
            float s = _ui;
            float halfW = _bw / 2f + 0.006f * s;
            float baseTop = _bh / 2f + 0.006f * s;
            float baseBot = -_bh / 2f - 0.006f * s;
            // The header and page bar are at least 0.4 * s wide on each side of centre, even for a
            // narrow grid.
            float trayrX = Mathf.Max(halfW, 0.4f * s);
            float frameW = 0.012f * s;
            _headH = 0.075f * s;
            // The header sits above the grid top by one frame width plus a 0.014 * s gap and is
            // _headH tall.
            float headB = baseTop + frameW + 0.014f * s;
            float headT = headB + _headH;
            _headMidY = (headB + headT) / 2f;
            _panelW = 0.56f * s;
            float panelL = trayrX + frameW + 0.03f * s;
            _panelCx = panelL + _panelW / 2f;
            // The side panel ends at whichever is lower, the grid bottom or 0.44 * s below the
            // grid top, so it is always at least 0.44 * s tall. With s = 1 and a 0.3 high grid,
            // baseTop = 0.156 and baseBot = -0.156, so listEnd = 0.156 - 0.44 = -0.284.
            float listEnd = Mathf.Min(baseBot, baseTop - 0.44f * s);
            _trayTop = headT + frameW + 0.02f * s;
            // The tray bottom clears the lower of the grid bottom and the panel bottom, with a
            // frame width and 0.02 * s to spare.
            _trayBot = Mathf.Min(baseBot - frameW - 0.02f * s, listEnd - frameW - 0.02f * s);
            _trayL = -trayrX - 0.029f * s;
            _trayGridR = trayrX + frameW + 0.02f * s;
            _trayPanelR = panelL + _panelW + frameW + 0.02f * s;
            // Bolts sit boltOff in from each tray corner.
            float boltOff = 0.009f * s;
            AddBolt(new Vector3(_trayL + boltOff, _trayTop - boltOff, 0f), null, 0);                 // tray left side bolts
            AddBolt(new Vector3(_trayL + boltOff, _trayBot + boltOff, 0f), null, 1);
            // The right grid bolts get their own child object, while the left bolts go straight
            // under the board.
            _boltsGridRight = new GameObject("BoltsGridRight");
            _boltsGridRight.transform.SetParent(transform, false);
            AddBolt(new Vector3(_trayGridR - boltOff, _trayTop - boltOff, 0f), _boltsGridRight.transform, 2);  // tray right side bolts
            AddBolt(new Vector3(_trayGridR - boltOff, _trayBot + boltOff, 0f), _boltsGridRight.transform, 3);
            float z = 0.111f;
            float tl = _trayL;
            float tr = _trayGridR;
            float tT = _trayTop;
            float tB = _trayBot;
            // Four cubes ring the grid: top and bottom span the full tray width, left and right
            // fill only the grid's height between them.
            MakeCube("TrayTop", new Vector3((tl + tr) / 2f, (baseTop + tT) / 2f, z), new Vector3(tr - tl, tT - baseTop, HousingDepth), _matTray);
            MakeCube("TrayBottom", new Vector3((tl + tr) / 2f, (tB + baseBot) / 2f, z), new Vector3(tr - tl, baseBot - tB, HousingDepth), _matTray);
            MakeCube("TrayLeft", new Vector3((tl - halfW) / 2f, (baseTop + baseBot) / 2f, z), new Vector3(-halfW - tl, baseTop - baseBot, HousingDepth), _matTray);
            MakeCube("TrayRight", new Vector3((halfW + tr) / 2f, (baseTop + baseBot) / 2f, z), new Vector3(tr - halfW, baseTop - baseBot, HousingDepth), _matTray);
            // The well behind the grid.
            MakeCube("WellBack", new Vector3(0f, (baseTop + baseBot) / 2f, 0.211f), new Vector3(halfW * 2f, baseTop - baseBot, HousingDepth - WellDepth), _matScreen);
            MakeFrame("Frame", 0f, halfW, baseTop, baseBot, frameW, 0.014f, FrameMidZ, null);
            // The grid's back quad carries the surface box that pointers hit.
            GameObject screen = MakeQuad("Screen", new Vector3(0f, (baseTop + baseBot) / 2f, 0.0005f), new Vector2(halfW * 2f, baseTop - baseBot), _matScreen);
            screen.GetComponent<MeshRenderer>().enabled = false;     // the tray's own back wall draws the same material
            AddPointable(screen, BoardPointable.PointKind.Surface, null);
            GameObject trayFx = BuildScreenFx("ScreenFx", null, -halfW, baseBot, halfW, baseTop, 0.045f * s, null);
            trayFx.transform.localPosition = new Vector3(0f, 0f, 0.2006f);
            MakeFrame("HeadFrame", 0f, trayrX, headT, headB, frameW, 0.014f, FrameMidZ, null);
            MakeQuad("HeadScreen", new Vector3(0f, _headMidY, 0.0005f), new Vector2(trayrX * 2f, _headH), _matScreen);
            {
                // The stripe is 0.0035 * s wide, 0.01 * s in from the header's left edge, and
                // leaves 18% of the header height free at top and bottom.
                float ax0 = -trayrX + 0.01f * s;
                float ay0 = headB + _headH * 0.18f;
                float ay1 = headT - _headH * 0.18f;
                Color ac = _pal.Accent;
                // Accent stripe at the header's left edge.
                BuildScreenFx("HeadFx", null, -trayrX, headB, trayrX, headT, 0.016f * s, delegate(List<Vector3> v, List<Color> c, List<int> t)
                {
                    AddQuad(v, c, t, ax0, ay0, ax0 + 0.0035f * s, ay1, ac, ac, ac, ac);
                });
            }
            float txt = -trayrX + 0.024f * s;
            // The title sits at 66% of the header's height, the subtitle and the right-aligned
            // info text at 27%.
            _headTitle = MakeText("HeadTitle", new Vector3(txt, headB + _headH * 0.66f, -0.003f), 0.003f * s, TextAnchor.MiddleLeft);
            _headTitle.fontStyle = FontStyle.Bold;
            _headSub = MakeText("HeadSub", new Vector3(txt, headB + _headH * 0.27f, -0.003f), 0.0022f * s, TextAnchor.MiddleLeft);
            _headSub.color = new Color(0.8f, 0.84f, 0.9f, 1f);
            _infoText = MakeText("InfoText", new Vector3(trayrX - 0.022f * s, headB + _headH * 0.27f, -0.003f), 0.002f * s, TextAnchor.MiddleRight);
            _infoText.color = new Color(0.72f, 0.75f, 0.8f, 1f);
            // Panel parts are built under the board and then moved under this root; ToParent keeps
            // their world pose, so their board-local positions still hold.
            _panelRoot = new GameObject("Panel");
            _panelRoot.transform.SetParent(transform, false);
            Transform panel = _panelRoot.transform;
            ToParent(MakeCube("TrayPanel", new Vector3((_trayGridR + _trayPanelR) / 2f, (_trayTop + _trayBot) / 2f, 0.111f), new Vector3(_trayPanelR - _trayGridR, _trayTop - _trayBot, HousingDepth), _matTray), panel);
            float btn = _headH;
            // The set button takes the panel width less a square gear button as wide as the header
            // is tall and a 0.012 * s gap; with s = 1 that is 0.56 - 0.075 - 0.012 = 0.473.
            float setW = _panelW - btn - 0.012f * s;
            MakeFrame("SetFrame", _panelCx, _panelW / 2f, headT, headB, frameW, 0.014f, FrameMidZ, panel);
            _groupButton = AddButton(GroupLabel(), new Vector3(panelL + setW / 2f, _headMidY, -0.002f), new Vector2(setW, _headH), ToggleDropdown, 0, panel);
            SetHitPad(_groupButton, frameW + 0.006f * s);
            _groupButton.Label.anchor = TextAnchor.MiddleLeft;
            _groupButton.Label.characterSize = 0.003f * s;
            // The label is moved right of the dropdown arrow and separator drawn just below at
            // fixed offsets from the panel's left edge.
            _groupButton.Label.transform.localPosition = new Vector3(panelL + 0.075f * s, _headMidY, -0.004f);
            MakeMeshObject("SetV", panel, new Vector3(panelL + 0.032f * s, _headMidY, -0.004f), ArrowMesh(0.024f * s, 0.016f * s, 2, new Color(0.92f, 0.93f, 0.9f, 1f)), _matIcon);
            ToParent(MakeQuad("SetSeparator", new Vector3(panelL + 0.058f * s, _headMidY, -0.0035f), new Vector2(0.003f * s, _headH * 0.62f), _matIcon), panel);
            // The gear button has no label; its icon is a separate mesh. Normal and the renderer
            // both get _matGear so it shows the lighter tint at rest as well.
            BoardButton gear = AddButton(string.Empty, new Vector3(panelL + _panelW - btn / 2f, _headMidY, -0.002f), new Vector2(btn, btn), OpenOptionsFresh, 0, panel);
            gear.Hint = "OPTIONS|size, sets, table, ammo";
            SetHitPad(gear, frameW * 0.5f);
            gear.Normal = _matGear;
            gear.Renderer.sharedMaterial = _matGear;
            GameObject gearIcon = new GameObject("GearIcon");
            gearIcon.transform.SetParent(panel, false);
            gearIcon.transform.localPosition = new Vector3(panelL + _panelW - btn / 2f, _headMidY, -0.004f);
            gearIcon.AddComponent<MeshFilter>().sharedMesh = GearMesh(btn * 0.36f, btn * 0.27f, btn * 0.11f, 8, new Color(0.88f, 0.89f, 0.91f, 1f));
            MeshRenderer gearMr = gearIcon.AddComponent<MeshRenderer>();
            gearMr.sharedMaterial = _matIcon;
            gearMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            gearMr.receiveShadows = false;
            // The panel frame runs from the grid top down to listEnd.
            MakeFrame("PanelFrame", _panelCx, _panelW / 2f, baseTop, listEnd, frameW, 0.014f, FrameMidZ, panel);
            GameObject panelScreen = MakeQuad("PanelScreen", new Vector3(_panelCx, (baseTop + listEnd) / 2f, 0.0005f), new Vector2(_panelW, baseTop - listEnd), _matScreen);
            ToParent(panelScreen, panel);
            AddPointable(panelScreen, BoardPointable.PointKind.Surface, null);
            BuildScreenFx("PanelFx", panel, panelL, listEnd, panelL + _panelW, baseTop, 0.03f * s, null);
            AddBolt(new Vector3(_trayPanelR - boltOff, _trayTop - boltOff, 0f), panel, 4);                 // panel's right side bolts
            AddBolt(new Vector3(_trayPanelR - boltOff, _trayBot + boltOff, 0f), panel, 5);
            // The bin fills the panel's lower left corner, inset 0.012 * s, and the trash-mode
            // button sits above it: its centre is the bin top plus a 0.012 * s gap plus half its
            // own 0.045 * s height.
            float btnW = 0.17f * s;
            float innerH = 0.12f * s;
            float binH = 0.045f * s;
            _binSize = new Vector2(btnW, innerH);
            // Bin size and centre are kept in fields as well as used here.
            _binCenter = new Vector3(panelL + 0.012f * s + btnW / 2f, listEnd + 0.012f * s + innerH / 2f, -0.002f);
            GameObject bin = MakeButtonBody("Bin", _binCenter, _binSize, _matBin);
            ToParent(bin, panel);
            _binRenderer = bin.GetComponent<MeshRenderer>();
            MakeMeshObject("BinIcon", panel, _binCenter + new Vector3(0f, 0.027f * s, -0.003f), TrashIconMesh(0.042f * s, new Color(1f, 0.88f, 0.85f, 0.95f), new Color(0.35f, 0.05f, 0.04f, 0.9f)), _matIcon);
            TextMesh binText = MakeText("BinLabel", _binCenter + new Vector3(0f, -0.014f * s, -0.003f), 0.0026f * s, TextAnchor.MiddleCenter);
            binText.text = "TRASH";
            binText.fontStyle = FontStyle.Bold;
            ToParent(binText.gameObject, panel);
            TextMesh binHelp = MakeText("BinHelp", _binCenter + new Vector3(0f, -0.04f * s, -0.003f), 0.0013f * s, TextAnchor.MiddleCenter);
            binHelp.text = "drop here to delete";
            binHelp.alignment = TextAlignment.Center;
            binHelp.color = new Color(1f, 0.82f, 0.78f, 1f);
            ToParent(binHelp.gameObject, panel);
            _trashButton = AddButton("TRASH MODE", new Vector3(_binCenter.x, _binCenter.y + innerH / 2f + 0.012f * s + binH / 2f, -0.002f), new Vector2(btnW, binH), ToggleTrashMode, 0, panel);
            // Trash mode uses the danger red when lit.
            _trashButton.LitMat = _matButtonDanger;
            // All grid cells share one mesh, filled by RebuildCells. The z of -0.0005 puts it on
            // the same side of the back quad (at +0.0005) as the text and buttons.
            GameObject cells = new GameObject("Cells");
            cells.transform.SetParent(transform, false);
            cells.transform.localPosition = new Vector3(0f, 0f, -0.0005f);
            _cellMesh = new Mesh();
            _cellMesh.name = "StashBoardCells";
            cells.AddComponent<MeshFilter>().sharedMesh = _cellMesh;
            MeshRenderer cellMr = cells.AddComponent<MeshRenderer>();
            cellMr.sharedMaterial = _matCells;
            cellMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cellMr.receiveShadows = false;
            // RebuildCells runs only after _cellMesh and its renderer exist.
            RebuildCells();
            _pageBarRoot = new GameObject("PageBar");
            _pageBarRoot.transform.SetParent(transform, false);
            Transform pageBar = _pageBarRoot.transform;
            // The list is cleared before refilling, so building again does not leave stale buttons
            // in it.
            _pageBarButtons.Clear();
            float barH = 0.078f * s;
            // The bar's centre is half its height above _trayTop, so its lower edge meets the tray
            // top.
            float barMid = _trayTop + barH / 2f;
            ToParent(MakeCube("PageBarTray", new Vector3(0f, barMid, 0.111f), new Vector3(trayrX * 2f + 0.05f * s, barH, HousingDepth), _matTray), pageBar);
            List<Vector3> pbVerts = new List<Vector3>();
            List<Color> pbColors = new List<Color>();
            List<int> pbTris = new List<int>();
            float channelW = trayrX * 2f + 0.012f * s;
            float channelH = 0.062f * s;
            AddRoundRect(pbVerts, pbColors, pbTris, Vector2.zero, channelW, channelH, 0.012f * s, new Color(0f, 0f, 0f, 0.42f), new Color(0f, 0f, 0f, 0.22f), true, 0.0018f * s, new Color(1f, 1f, 1f, 0.06f), 5);
            Mesh pbMesh = new Mesh();
            ApplyMesh(pbMesh, pbVerts, pbColors, pbTris);
            MakeMeshObject("ButtonChannel", pageBar, new Vector3(0f, barMid, -0.0005f), pbMesh, _matScreenFx);
            Vector2 pbSize = new Vector2(0.11f * s, 0.045f * s);
            Vector2 arrowSize = new Vector2(0.07f * s, 0.045f * s);
            // Left to right: +PAGE at the left edge, -PAGE one button width plus 0.008 * s
            // further, the arrows at ±0.115 * s, the page text at the centre and CLOSE at the
            // right edge.
            BoardButton pbAdd = AddButton("+PAGE", new Vector3(-trayrX + pbSize.x / 2f, barMid, -0.002f), pbSize, AddPage, 0, pageBar);
            // The label is replaced with rich text so the plus sign draws larger than the word.
            pbAdd.Label.text = "<size=104>+</size>  PAGE";
            BoardButton pbDel = AddButton("-PAGE", new Vector3(-trayrX + pbSize.x * 1.5f + 0.008f * s, barMid, -0.002f), pbSize, DeletePage, 0, pageBar);
            pbDel.Label.text = "<size=104>−</size>  PAGE";
            Color arrowCol = new Color(0.93f, 0.94f, 0.91f, 1f);
            _arrowLeft = ArrowMesh(0.024f * s, 0.019f * s, 3, arrowCol);
            _arrowRight = ArrowMesh(0.024f * s, 0.019f * s, 1, arrowCol);
            BoardButton pbLeft = AddButton(string.Empty, new Vector3(-0.115f * s, barMid, -0.002f), arrowSize, delegate { ChangePage(-1); }, 0, pageBar);
            AttachIcon(pbLeft, _arrowLeft);
            BoardButton pbRight = AddButton(string.Empty, new Vector3(0.115f * s, barMid, -0.002f), arrowSize, delegate { ChangePage(1); }, 0, pageBar);
            AttachIcon(pbRight, _arrowRight);
            BoardButton pbClose = AddButton("CLOSE", new Vector3(trayrX - pbSize.x / 2f, barMid, -0.002f), pbSize, CloseBoard, 0, pageBar);
            _pageBarButtons.AddRange(new BoardButton[] { pbAdd, pbDel, pbLeft, pbRight, pbClose });
            _pageText = MakeText("PageText", new Vector3(0f, barMid, -0.003f), 0.003f * s, TextAnchor.MiddleCenter);
            _pageText.fontStyle = FontStyle.Bold;
            ToParent(_pageText.gameObject, pageBar);
            // These three corner buttons are made at the origin with no parent given; this method
            // does not move them.
            _panelButton = AddButton(string.Empty, Vector3.zero, new Vector2(0.065f * s, 0.065f * s), TogglePanel);
            _panelIcon = AttachIcon(_panelButton, _arrowLeft);
            SetHitPad(_panelButton, 0.03f * s);
            _panelButton.Hint = "FOLD|side panel";
            _resetButton = AddButton(string.Empty, Vector3.zero, new Vector2(0.065f * s, 0.065f * s), ResetAngle);
            AttachIcon(_resetButton, ResetIconMesh(0.019f * s, 0.0045f * s, new Color(0.93f, 0.94f, 0.91f, 1f)));
            SetHitPad(_resetButton, 0.02f * s);
            _resetButton.Hint = "RESET TILT|stand upright";
            _lockButton = AddButton(string.Empty, Vector3.zero, new Vector2(0.065f * s, 0.065f * s), ToggleControlLock);
            // Both padlock meshes are built once; the button starts with the open one.
            _lockClosed = PadlockMesh(0.042f * s, true, new Color(0.93f, 0.94f, 0.91f, 1f));
            _lockOpen = PadlockMesh(0.042f * s, false, new Color(0.93f, 0.94f, 0.91f, 1f));
            _lockIcon = AttachIcon(_lockButton, _lockOpen);
            SetHitPad(_lockButton, 0.02f * s);
            _matHandleLocked = MakeSolidMat(Color.Lerp(_pal.Frame, Color.black, 0.65f));
            _matTableKnobLocked = MakeMat(new Color(0.5f, 0.5f, 0.5f, 0.1f), 3007);
            // BuildHandles reads _trayTop, _trayBot, _trayL, _trayGridR and _headMidY, so it must
            // follow their assignment above.
            BuildHandles();
            BuildTrashEffects(halfW, baseTop, baseBot);
            // The tooltip has an empty back mesh and its own text material, and starts hidden.
            _tooltipRoot = new GameObject("Tooltip");
            _tooltipRoot.transform.SetParent(transform, false);
            _tooltipBack = new GameObject("TooltipBack");
            _tooltipBack.transform.SetParent(_tooltipRoot.transform, false);
            _tooltipMesh = new Mesh();
            _tooltipBack.AddComponent<MeshFilter>().sharedMesh = _tooltipMesh;
            MeshRenderer tMr = _tooltipBack.AddComponent<MeshRenderer>();
            tMr.sharedMaterial = _matTooltipVtx;
            tMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tMr.receiveShadows = false;
            _tooltipText = MakeText("TooltipText", Vector3.zero, 0.0024f * s, TextAnchor.MiddleLeft);
            _tooltipText.GetComponent<MeshRenderer>().sharedMaterial = _tooltipTextMat;
            _tooltipText.transform.SetParent(_tooltipRoot.transform, false);
            _tooltipRoot.SetActive(false);
            // The panel's fold state comes from the saved setting, and ApplyPanelLayout runs last,
            // once every part it may touch exists.
            _panelOpen = StashBoardPlugin.PanelOpen.Value;
            ApplyPanelLayout();
        }

        /// <summary>
        /// Does nothing if either argument is null; otherwise the object keeps its world pose under
        /// the new parent.
        /// </summary>
        private static void ToParent(GameObject go, Transform parent)
        {
            if (go != null && parent != null)
            {
                go.transform.SetParent(parent, true);
            }
        }

        /// <summary>
        /// Builds two grip columns, one left of the tray and one at x 0 collected into
        /// _rightHandle, each a move bar, a tilt grip and a move bar; then a bottom row of move,
        /// turn and move collected into _bottomHandle.
        /// </summary>
        private void BuildHandles()
        {
            float s = _ui;
            float barT = 0.03f * s;
            float barL = 0.05f * s;
            float foot = 0.008f * s;
            float leftMid = (_trayTop + _trayBot) / 2f;
            // Leave room for the button rows under the header.
            float span = Mathf.Min(Mathf.Max(_trayTop - _trayBot, 0.3f * s) * 0.6f, 0.44f * s);
            // rowTop lies 2.5 rows of 0.065 * s buttons, two 0.014 * s gaps and a 0.02 * s margin
            // below the header middle; with s = 1 that is _headMidY - 0.2105.
            float rowTop = _headMidY - 0.065f * s * 2.5f - 0.014f * s * 2f - 0.02f * s;
            // The stack is centred on leftMid, so a span of twice (rowTop - leftMid) puts its top
            // at rowTop. 0.2 * s is the shortest span allowed, even if that crosses rowTop.
            span = Mathf.Max(0.2f * s, Mathf.Min(span, 2f * (rowTop - leftMid)));
            // Two move bars, one tilt grip and two foot gaps add up to span, so bar = (span - barL
            // - 2 * foot) / 2. The bar never gets shorter than 0.05 * s.
            float bar = Mathf.Max(0.05f * s, (span - barL - foot * 2f) / 2f);
            // barOff is the distance from the tilt grip's centre to each bar's centre. With s = 1
            // and span 0.44: bar = (0.44 - 0.05 - 0.016) / 2 = 0.187 and barOff = 0.025 + 0.008 +
            // 0.0935 = 0.1265.
            float barOff = barL / 2f + foot + bar / 2f;
            _barSeg = bar;
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? _trayL - barT / 2f - 0.006f * s : 0f;
                List<BoardButton> collector = side == 1 ? _rightHandle : null;
                AddHandlePart("HandleUp", new Vector3(x, leftMid + barOff, 0.012f), new Vector3(barT, bar, 0.03f), HandleMode.MoveY, 0, collector, 0f);
                AddHandlePart("HandleTilt", new Vector3(x, leftMid, 0.012f), new Vector3(barT, barL, 0.03f), HandleMode.Pitch, 0, collector, 0f);
                AddHandlePart("HandleDown", new Vector3(x, leftMid - barOff, 0.012f), new Vector3(barT, bar, 0.03f), HandleMode.MoveY, 2, collector, 0f);
            }
            // The bottom row uses 60% of the tray width, from a width no less than 0.6 * s, capped
            // at 0.58 * s. With s = 1 and a tray 1.0 wide, botSpan = 0.58, yawBar = (0.58 - 0.05 -
            // 0.016) / 2 = 0.257 and yawOff = 0.025 + 0.008 + 0.1285 = 0.1615.
            float botSpan = Mathf.Min(Mathf.Max(_trayGridR - _trayL, 0.6f * s) * 0.6f, 0.58f * s);
            float yawBar = Mathf.Max(0.05f * s, (botSpan - barL - foot * 2f) / 2f);
            float yawOff = barL / 2f + foot + yawBar / 2f;
            // The row sits just under the tray bottom, half a bar thickness plus 0.006 * s below
            // it.
            float botMid = _trayBot - barT / 2f - 0.006f * s;
            AddHandlePart("HandleLeft", new Vector3(-yawOff, botMid, 0.012f), new Vector3(yawBar, barT, 0.03f), HandleMode.MoveX, 3, _bottomHandle, -yawOff);
            AddHandlePart("HandleTurn", new Vector3(0f, botMid, 0.012f), new Vector3(barL, barT, 0.03f), HandleMode.Yaw, 0, _bottomHandle, 0f);
            AddHandlePart("HandleRight", new Vector3(yawOff, botMid, 0.012f), new Vector3(yawBar, barT, 0.03f), HandleMode.MoveX, 1, _bottomHandle, yawOff);
        }
    }
}
