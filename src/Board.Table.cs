using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StashBoard {

	public partial class Board : MonoBehaviour {

		private void AddHandlePart(string name, Vector3 pos, Vector3 size, HandleMode mode, int dir,
									List<BoardButton> collector, float offX) {
			float u = _ui;
			bool knob = mode == HandleMode.Yaw || mode == HandleMode.Pitch;

			GameObject housing = new GameObject(name);
			housing.transform.SetParent(transform, false);
			housing.transform.localPosition = pos;

			GameObject go;
			Mesh faceMesh;
			if (knob) {
				// Knob: a cube with a dark square inset at the centre of its face
				go = GameObject.CreatePrimitive(PrimitiveType.Cube);
				go.name = name + "Knob";
				Collider col = go.GetComponent<Collider>();
				// The cube's own collider is removed; pointing is handled through AddPointable.
				if (col != null) DestroyImmediate(col);
				go.transform.SetParent(housing.transform, false);
				go.transform.localPosition = Vector3.zero;
				go.transform.localScale = size;
				// The inset square spans half the smaller side of the knob.
				float half = Mathf.Min(size.x, size.y) * 0.25f;
				Color insetColor = new Color(0.1f, 0.11f, 0.1f, 0.92f);
				List<Vector3> kVerts = new List<Vector3>();
				List<Color> kCols = new List<Color>();
				List<int> kTris = new List<int>();
				AddQuad(kVerts, kCols, kTris, -half, -half, half, half,
					insetColor, insetColor, insetColor, insetColor);
				faceMesh = new Mesh();
				ApplyMesh(faceMesh, kVerts, kCols, kTris);
			} else {
				// Bar: one arrow in the handle's direction, with detent dashes near one end
				go = GameObject.CreatePrimitive(PrimitiveType.Cube);
				go.name = name + "Bar";
				Collider col = go.GetComponent<Collider>();
				if (col != null) DestroyImmediate(col);
				go.transform.SetParent(housing.transform, false);
				go.transform.localPosition = Vector3.zero;
				go.transform.localScale = size;
				List<Vector3> verts = new List<Vector3>();
				List<Color> cols = new List<Color>();
				List<int> tris = new List<int>();
				bool vert = size.y > size.x;
				float major = vert ? size.y : size.x;
				float minor = vert ? size.x : size.y;

				// Body: a single arrow at the centre of the bar
				AddArrow(verts, cols, tris, Vector2.zero, minor * 0.55f, minor * 0.42f, dir,
					new Color(0.9f, 0.91f, 0.88f, 0.95f));

				// Directions 0 and 1 put the dashes at the positive end, the others at the
				// negative end.
				float capSign = dir == 0 || dir == 1 ? 1f : -1f;
				Color tick = new Color(0f, 0f, 0f, 0.45f);

				// Three detent dashes just inside one end cap, only on bars long enough to hold them
				for (int i = 0; i < (major > 0.08f * u ? 3 : 0); i++) {
					// Example: the dashes lie 0.012u, 0.020u and 0.028u in from the end.
					float dashPos = capSign * (major / 2f - 0.012f * u - i * 0.008f * u);
					float halfW = minor * 0.3f;
					float th = 0.0022f * u;
					if (vert) {
						AddQuad(verts, cols, tris, -halfW, dashPos - th / 2, halfW, dashPos + th / 2,
							tick, tick, tick, tick);
					} else {
						AddQuad(verts, cols, tris, dashPos - th / 2, -halfW, dashPos + th / 2, halfW,
							tick, tick, tick, tick);
					}
				}
				faceMesh = new Mesh();
				ApplyMesh(faceMesh, verts, cols, tris);
			}

			MeshRenderer r = go.GetComponent<MeshRenderer>();
			r.sharedMaterial = knob ? _matHandleKnob : _matHandle;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			MakeMeshObject(name + "Face", housing.transform,
				new Vector3(0f, 0f, -size.z / 2f - 0.0015f), faceMesh, _matIcon);

			BoardButton b = new BoardButton {
				Name = name,
				LocalPos = new Vector3(pos.x, pos.y, -0.002f),
				Size = new Vector2(size.x, size.y),
				Renderer = r,
				IsHandle = true,
				Mode = mode,
				Root = housing.transform,
				Normal = knob ? _matHandleKnob : _matHandle,
				HoverMat = knob ? _matHandleKnobHover : _matHandleHover,
				LockedMat = _matHandleLocked
			};
			_handles.Add(b);
			if (collector != null) collector.Add(b);
			// _bottomHandleOff runs parallel to _bottomHandle, and ApplyPanelLayout pairs them by
			// index. Add to both together or neither.
			if (collector == _bottomHandle) _bottomHandleOff.Add(offX);

			AddPointable(go, BoardPointable.PointKind.Handle, b, Vector3.one);
		}

		private Vector3 FlatForward() {
			Vector3 f = transform.forward;
			f.y = 0f;
			// If the board faces straight up or down, its up axis gives the heading instead. World
			// forward is the last resort.
			if (f.sqrMagnitude < 1e-6f) { f = transform.up; f.y = 0f; }
			if (f.sqrMagnitude < 1e-6f) f = Vector3.forward;
			return f.normalized;
		}

		// Where the hand's pointing ray meets the plane, if within 12 m ahead; otherwise the fallback
		private static float PointerPlaneY(FVRViveHand hand, Plane plane, float fallback) {
			Ray r = new Ray(hand.Input.OneEuroPointingPos, hand.Input.OneEuroPointRotation * Vector3.forward);
			float hit;
			// hit > 0 rejects planes behind the hand. Hits beyond 12 m fall back as well.
			if (plane.Raycast(r, out hit) && hit > 0f && hit < 12f) return r.GetPoint(hit).y;
			return fallback;
		}

		/// <summary>
		/// Same ray and 12 m limit as PointerPlaneY, but this returns the whole hit point.
		/// </summary>
		private static Vector3 PointerPlanePoint(FVRViveHand hand, Plane plane, Vector3 fallback) {
			Ray r = new Ray(hand.Input.OneEuroPointingPos, hand.Input.OneEuroPointRotation * Vector3.forward);
			float hit;
			if (plane.Raycast(r, out hit) && hit > 0f && hit < 12f) return r.GetPoint(hit);
			return fallback;
		}

		private bool TableEnabledSetting() {
			return TableEnabledSetting(Group);
		}

		private static bool TableEnabledSetting(StashGroup g) {
			// TableOn above 0 forces the table on, below 0 forces it off, and 0 defers to the
			// BepInEx setting.
			return g.TableOn > 0 || (g.TableOn == 0 && StashBoardPlugin.TableEnabled.Value);
		}

		private float TableDropSetting(StashGroup g) {
			// The current group uses the live fields, so adjustments not yet saved are seen.
			if (g == Group) return _tableDrop;
			return Mathf.Clamp(g.TableHeightSet ? -g.TableHeight
				: StashBoardPlugin.TableDrop.Value, TableDropMin, TableDropMax);
		}

		private float TableForwardSetting(StashGroup g) {
			if (g == Group) return _tableOffset;
			return Mathf.Clamp(g.TableForwardSet ? g.TableForward
				: StashBoardPlugin.TableOffset.Value, TableOffsetMin, TableOffsetMax);
		}

		private void LoadTableSettings() {
			StashGroup g = Group;
			_tableDrop = Mathf.Clamp(g.TableHeightSet ? -g.TableHeight
				: StashBoardPlugin.TableDrop.Value, TableDropMin, TableDropMax);
			_tableOffset = Mathf.Clamp(g.TableForwardSet ? g.TableForward
				: StashBoardPlugin.TableOffset.Value, TableOffsetMin, TableOffsetMax);
		}

		private void SaveTable() {
			StashGroup g = Group;
			g.TableHeightSet = true;
			// The stored height is the negated drop. TableDropSetting and LoadTableSettings negate it back
			// and clamp it to ±2 m.
			g.TableHeight = -_tableDrop;
			g.TableForwardSet = true;
			g.TableForward = _tableOffset;
			StashBoardPlugin.Store.Save();
		}

		/// <summary>The effective length setting: a per-group value, else the BepInEx setting.
		/// Zero means "fit the board".</summary>
		private int TableLengthSetting() {
			return TableLengthSetting(Group);
		}

		private static int TableLengthSetting(StashGroup set) {
			int s = set.TableLengthCm;
			// Positive is a per-group length in cm. Negative forces "fit the board" (0). Zero
			// defers to the BepInEx setting, floored at 0.
			return s > 0 ? s : (s < 0 ? 0 : Mathf.Max(0, StashBoardPlugin.TableLengthCm.Value));
		}

		private float TableWidth() {
			int l = TableLengthSetting();
			// Example: 150 gives 1.5 m. Settings outside 20–600 cm are pinned to those bounds.
			if (l > 0) return Mathf.Clamp(l, 20, 600) / 100f;
			float r = _panelOpen ? _trayPanelR : _trayGridR;
			// Example: a tray span of 0.8 at scale 1 gives 0.86 m, 3 cm spare at each side.
			return (r - _trayL) * _scale + 0.06f;
		}

		private float TableDepth() {
			return TableDepth(Group);
		}

		private static float TableDepth(StashGroup g) {
			int s = g.TableDepthCm > 0 ? g.TableDepthCm : StashBoardPlugin.TableDepthCm.Value;
			// A per-group depth above 0 wins over the BepInEx setting. The value is clamped
			// between 15 and 150 cm.
			return Mathf.Clamp(s, 15, 150) / 100f;
		}

		private int ChooseTableLayer() {
			int movement = 0;
			try {
				FVRMovementManager mm = GM.CurrentMovementManager;
				// Any failure here leaves the movement mask at 0, so no layer is excluded for
				// movement.
				if (mm != null) movement = mm.LM_TeleCast.value | mm.LM_PointSearch.value;
			} catch (Exception) { }

			// Candidates: layers 1 and 2, then the user layers. Skip any layer the player's movement
			// casts hit, the pointer layer, and layers that do not collide with Default.
			List<int> order = new List<int> { 1, 2 };
			for (int l = 8; l < 32; l++) order.Add(l);
			foreach (int layer in order) {
				// Skip layers that the teleport or point-search casts hit, so the player cannot
				// teleport onto the table or have pointing stopped by it.
				if ((movement & (1 << layer)) != 0 || layer == _pointLayer) continue;
				// A layer that ignores Default collisions would let items on Default fall through
				// the top.
				if (Physics.GetIgnoreLayerCollision(0, layer)) continue;
				// Unnamed layers give an empty name, which passes every name test below.
				string ln = (LayerMask.LayerToName(layer) ?? string.Empty).ToLowerInvariant();
				// Skip layers whose names suggest players, hands, UI or non-colliding scenery
				if (ln.Contains("player") || ln.Contains("agent") || ln.Contains("interact")
					|| ln.Contains("environment") || ln.Contains("hand") || ln.Contains("head")
					|| ln.Contains("nocol") || ln.Contains("water") || ln.Contains("ui")) continue;
				StashBoardPlugin.Detail("Table on layer " + layer + " (" + LayerMask.LayerToName(layer)
					+ "); player movement layers 0x" + movement.ToString("X8") + ".");
				return layer;
			}
			StashBoardPlugin.Log.LogWarning("No layer found that items use but player movement does not"
				+ " (movement layers 0x" + movement.ToString("X8") + "); the table uses Default.");
			// Default is the fallback when every candidate is rejected.
			return 0;
		}

		/// <summary>One scenery piece: a cube with its collider removed unless it is solid.</summary>
		private GameObject TablePart(string name, Transform parent, Vector3 localPos, Vector3 size,
									  Material mat, bool solid) {
			GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
			p.name = name;
			Collider c = p.GetComponent<Collider>();
			// Only solid parts keep their collider, and only they move to the table layer.
			if (!solid && c != null) DestroyImmediate(c);
			p.transform.SetParent(parent, false);
			p.transform.localPosition = localPos;
			p.transform.localRotation = Quaternion.identity;
			p.transform.localScale = size;
			if (solid) p.layer = _tableLayer;
			Renderer r = p.GetComponent<Renderer>();
			r.sharedMaterial = mat;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			return p;
		}

		private void BuildTable() {
			// Old handles are removed before the old table is destroyed, so _handles never keeps
			// controls whose objects are gone.
			if (_tableHeightBoxL != null) _handles.Remove(_tableHeightBoxL);
			if (_tableHeightBoxR != null) _handles.Remove(_tableHeightBoxR);
			if (_tableSlide != null) _handles.Remove(_tableSlide);
			_tableHeightBoxL = null;
			_tableHeightBoxR = null;
			_tableSlide = null;
			if (_table != null) Destroy(_table);
			_table = null;
			if (!TableEnabledSetting()) return;
			// A negative _tableLayer means no layer has been chosen yet. After the first build the
			// choice is reused.
			if (_tableLayer < 0) _tableLayer = ChooseTableLayer();
			if (_matTableTop == null) {
				_matTableTop = MakeSolidMat(Color.Lerp(_pal.Tray, Color.white, 0.06f));
				Color a = _pal.Accent;
				_matTableKnob = MakeMat(new Color(a.r, a.g, a.b, 0.26f), 3007);
				_matTableKnobHover = MakeMat(new Color(a.r, a.g, a.b, 0.55f), 3007);
				_matTableIcon = MakeMat(Color.white, 3008);
			}
			// The top's upper face sits at the table's origin, the rims stand on it
			float w = TableWidth();
			float d = TableDepth();
			_tableW = w;
			_tableD = d;
			_table = new GameObject("StashBoardTable");
			Transform t = _table.transform;
			// The top is centred half its thickness down, so its upper face lies at y = 0.
			TablePart("Top", t, new Vector3(0f, -TableThick / 2f, 0f), new Vector3(w, TableThick, d),
				_matTableTop, true);
			// Rims span y 0 to 0.016 and stand on the top.
			float rimHalfH = 0.008f;
			const float rim = 0.012f;
			TablePart("RimFront", t, new Vector3(0f, rimHalfH, -d / 2f + rim / 2f),
				new Vector3(w, rimHalfH * 2f, rim), _matFrame, true);
			TablePart("RimBack", t, new Vector3(0f, rimHalfH, d / 2f - rim / 2f),
				new Vector3(w, rimHalfH * 2f, rim), _matFrame, true);
			TablePart("RimLeft", t, new Vector3(-w / 2f + rim / 2f, rimHalfH, 0f),
				new Vector3(rim, rimHalfH * 2f, d - rim * 2f), _matFrame, true);
			TablePart("RimRight", t, new Vector3(w / 2f - rim / 2f, rimHalfH, 0f),
				new Vector3(rim, rimHalfH * 2f, d - rim * 2f), _matFrame, true);
			// A strip in the handle hover colour along the front edge
			TablePart("AccentStrip", t, new Vector3(0f, -TableThick / 2f - 0.0015f, -d / 2f - 0.0012f),
				new Vector3(w - TableThick, 0.005f, 0.002f), _matHandleHover, false);

			// A height box under each front corner, so a hand on either side of the table can reach one
			_tableHeightBoxL = TableHeightBox("TableHeightBoxL", t, new Vector3(-w / 2f + 0.07f, -0.1f, -d / 2f + 0.07f));
			// Each box sits 7 cm in from its side and the front edge, 10 cm below the top face.
			_tableHeightBoxR = TableHeightBox("TableHeightBoxR", t, new Vector3(w / 2f - 0.07f, -0.1f, -d / 2f + 0.07f));

			List<Vector3> verts = new List<Vector3>();
			List<Color> cols = new List<Color>();
			List<int> tris = new List<int>();
			float handleThick = 0.03f * _ui * _scale;
			Vector3 hSize = new Vector3(handleThick, 0.03f * _scale, _barSeg * _scale);
			GameObject holder = new GameObject("BoardMoveBar");
			holder.transform.SetParent(t, false);
			// The bar hangs off the table's left edge with a 1 cm gap, level with the top's
			// middle.
			holder.transform.localPosition = new Vector3(-w / 2f - hSize.x / 2f - 0.010f, -TableThick / 2f, 0f);
			GameObject barGo = TablePart("Bar", holder.transform, Vector3.zero, hSize, _matHandle, false);

			Color cCol = new Color(0.9f, 0.91f, 0.88f, 0.95f);
			Color tick = new Color(0f, 0f, 0f, 0.45f);
			float brL = hSize.x * 0.55f;
			float brW = hSize.x * 0.42f;
			// The two arrows sit at ±off along the bar's length and point in opposite directions.
			float off = hSize.z * 0.22f;
			AddArrow(verts, cols, tris, new Vector2(0f, off), brL, brW, 0, cCol);
			AddArrow(verts, cols, tris, new Vector2(0f, -off), brL, brW, 2, cCol);
			for (int side = -1; side <= 1; side += 2) {
				for (int i = 0; i < 3; i++) {
					// Three dashes sit near each end, the first 7% of the length in from the end
					// and each next one 4.5% further in.
					float pos = side * (hSize.z / 2 - hSize.z * 0.07f - i * hSize.z * 0.045f);
					float thick = hSize.x * 0.07f;
					AddQuad(verts, cols, tris, -hSize.x * 0.3f, pos - thick / 2,
						hSize.x * 0.3f, pos + thick / 2, tick, tick, tick, tick);
				}
			}

			Mesh arrows = new Mesh();
			ApplyMesh(arrows, verts, cols, tris);
			// The arrow mesh lies in the XY plane; turned to lie flat on top of the bar
			GameObject face = new GameObject("BarFace");
			face.transform.SetParent(holder.transform, false);
			face.transform.localPosition = new Vector3(0f, hSize.y / 2f + 0.001f, 0f);
			// A 90 degree turn about X lays the XY arrow mesh onto the bar's upper face.
			face.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
			face.AddComponent<MeshFilter>().sharedMesh = arrows;
			MeshRenderer fr = face.AddComponent<MeshRenderer>();
			fr.sharedMaterial = _matTableIcon; // baked vertex colours
			fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			fr.receiveShadows = false;
			_tableSlide = new BoardButton {
				Name = "BoardMoveZ",
				Size = new Vector2(hSize.x, hSize.z),
				Renderer = barGo.GetComponent<MeshRenderer>(),
				IsHandle = true,
				Mode = HandleMode.TableSlide,
				Root = holder.transform,
				Normal = _matHandle,
				HoverMat = _matHandleHover,
				LockedMat = _matHandleLocked,
				Extent = hSize / 2f
			};
			_handles.Add(_tableSlide);
			AddPointable(barGo, BoardPointable.PointKind.Handle, _tableSlide, Vector3.one);

			UpdateTablePose();
		}

		private BoardButton TableHeightBox(string name, Transform table, Vector3 pos) {
			GameObject housing = new GameObject(name);
			housing.transform.SetParent(table, false);
			housing.transform.localPosition = pos;
			const float side = TableKnobSize;
			GameObject go = TablePart("Box", housing.transform, Vector3.zero,
				new Vector3(side, side, side), _matTableKnob, false);

			// An up and a down arrow on the box's front face
			List<Vector3> verts = new List<Vector3>();
			List<Color> cols = new List<Color>();
			List<int> tris = new List<int>();
			Color cCol = new Color(1f, 1f, 1f, 0.9f);
			AddArrow(verts, cols, tris, new Vector2(0f, side * 0.2f), side * 0.36f, side * 0.22f, 0, cCol);
			AddArrow(verts, cols, tris, new Vector2(0f, -side * 0.2f), side * 0.36f, side * 0.22f, 2, cCol);
			Mesh arrows = new Mesh();
			ApplyMesh(arrows, verts, cols, tris);
			GameObject af = new GameObject("BoxArrows");
			af.transform.SetParent(housing.transform, false);
			af.transform.localPosition = new Vector3(0f, 0f, -side / 2f - 0.001f);
			af.AddComponent<MeshFilter>().sharedMesh = arrows;
			MeshRenderer afr = af.AddComponent<MeshRenderer>();
			afr.sharedMaterial = _matTableIcon; // per-vertex colours carry the contrast
			afr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			afr.receiveShadows = false;

			BoardButton btn = new BoardButton {
				Name = "TableHeight",
				Size = new Vector2(side, side),
				Renderer = go.GetComponent<MeshRenderer>(),
				IsHandle = true,
				Mode = HandleMode.TableHeight,
				Root = housing.transform,
				Normal = _matTableKnob,
				HoverMat = _matTableKnobHover,
				LockedMat = _matTableKnobLocked,
				Extent = Vector3.one * side / 2f
			};
			_handles.Add(btn);
			AddPointable(go, BoardPointable.PointKind.Handle, btn, Vector3.one);
			return btn;
		}

		// Rebuilds the table when its fitted width changed, otherwise keeps it placed below and
		// in front of the board
		private void UpdateTablePose() {
			if (_table == null) return;
			// Only a fitted table (length setting 0) follows the tray's width. BuildTable stores
			// the new width in _tableW and calls back here, so the difference is then zero and the
			// rebuild cannot repeat.
			if (TableLengthSetting() <= 0 && Mathf.Abs(TableWidth() - _tableW) > 0.005f) { BuildTable(); return; }
			float trayR = _panelOpen ? _trayPanelR : _trayGridR;
			float cx = (_trayL + trayR) / 2f;
			// From the centre of the tray's bottom edge: down by the drop, and along the board's flat
			// facing by half the table's depth plus the chosen offset
			Vector3 p = transform.TransformPoint(new Vector3(cx, _trayBot, 0f));
			Vector3 fwd = FlatForward();
			// Example: drop 0.9, depth 0.4 and offset 0.1 put the table centre 0.9 m down and 0.3
			// m along the negative flat forward from p.
			Vector3 want = p + Vector3.down * _tableDrop - fwd * (_tableD / 2f + _tableOffset);
			Quaternion wantRot = Quaternion.LookRotation(fwd, Vector3.up);
			Transform tr = _table.transform;
			// An unchanged pose is not rewritten on every call; the tolerances are 0.1 mm and 0.01
			// degrees.
			if ((tr.position - want).sqrMagnitude > 1e-8f || Quaternion.Angle(tr.rotation, wantRot) > 0.01f) {
				tr.position = want;
				tr.rotation = wantRot;
			}
		}

		/// <summary>The table control whose box, grown by 0.03 on every axis, holds the point.
		/// Where several do, the one the point is relatively nearest the centre of wins.</summary>
		private BoardButton TouchedTableControl(Vector3 world) {
			BoardButton best = null;
			float bestFrac = float.MaxValue;
			foreach (BoardButton b in new[] { _tableHeightBoxL, _tableHeightBoxR, _tableSlide }) {
				// Controls that are missing, destroyed or inactive are skipped. If none remain,
				// the result is null.
				if (b == null || b.Root == null || !b.Root.gameObject.activeInHierarchy) continue;
				Vector3 local = b.Root.InverseTransformPoint(world);
				Vector3 zone = b.Extent + Vector3.one * 0.03f;
				if (Mathf.Abs(local.x) > zone.x || Mathf.Abs(local.y) > zone.y || Mathf.Abs(local.z) > zone.z) {
					continue;
				}
				// This is the largest per-axis ratio of the point's offset to the zone half-size.
				// A point halfway out on x and at the centre on y and z scores 0.5.
				float frac = Mathf.Max(Mathf.Abs(local.x) / zone.x,
					Mathf.Max(Mathf.Abs(local.y) / zone.y, Mathf.Abs(local.z) / zone.z));
				if (frac < bestFrac) {
					bestFrac = frac;
					best = b;
				}
			}
			return best;
		}

		private void ApplyPanelLayout() {
			if (_panelRoot != null) _panelRoot.SetActive(_panelOpen);
			float u = _ui;
			float x = _panelOpen ? _trayPanelR : _trayGridR;
			// The right handles stand just outside the tray's right edge
			float rightX = x + 0.03f * u / 2f + 0.006f * u;
			foreach (BoardButton b in _rightHandle) SetHandleX(b, rightX);
			// The bottom handles keep their offsets from the tray's centre
			float cx = (_trayL + x) / 2f;
			for (int i = 0; i < _bottomHandle.Count; i++) SetHandleX(_bottomHandle[i], cx + _bottomHandleOff[i]);
			// The page bar follows the tray's centre
			if (_pageBarRoot != null) {
				// The page bar and its buttons' LocalPos shift by the same dx, so button positions
				// match what is drawn.
				float dx = cx - _pageBarRoot.transform.localPosition.x;
				if (Mathf.Abs(dx) > 1e-6f) {
					_pageBarRoot.transform.localPosition += new Vector3(dx, 0f, 0f);
					foreach (BoardButton b in _pageBarButtons) b.LocalPos += new Vector3(dx, 0f, 0f);
				}
			}
			if (_panelButton != null) {
				// The panel button sits just right of the tray, at head height
				float face = _panelButton.Size.x;
				Vector3 p = new Vector3(x + 0.006f * u + face / 2f, _headMidY, -0.002f);
				_panelButton.LocalPos = p;
				_panelButton.Renderer.transform.localPosition = p;
				_panelButton.Label.transform.localPosition = p + new Vector3(0f, 0f, -0.002f);
				// Arrow direction: closed means press to open it, open means press to close it
				if (_panelIcon != null) _panelIcon.sharedMesh = _panelOpen ? _arrowLeft : _arrowRight;
				// Reset and lock stack below it
				BoardButton[] bs = new[] { _resetButton, _lockButton };
				for (int i = 0; i < bs.Length; i++) {
					if (bs[i] == null) continue;
					// The i-th button drops by (face + 0.014u) × (i + 1), so a missing reset
					// button leaves its slot empty.
					Vector3 p2 = p + new Vector3(0f, -(face + 0.014f * u) * (i + 1), 0f);
					bs[i].LocalPos = p2;
					bs[i].Renderer.transform.localPosition = p2;
					bs[i].Label.transform.localPosition = p2 + new Vector3(0f, 0f, -0.002f);
				}
			}
			if (_boltsGridRight != null) _boltsGridRight.SetActive(!_panelOpen);
			// Closing the panel closes any open dropdown
			if (!_panelOpen) CloseDropdown();
		}

		private static void SetHandleX(BoardButton b, float x) {
			b.LocalPos = new Vector3(x, b.LocalPos.y, b.LocalPos.z);
			// A handle without a housing is moved through its renderer.
			Transform root = b.Root != null ? b.Root : b.Renderer.transform;
			root.localPosition = new Vector3(x, root.localPosition.y, root.localPosition.z);
			if (b.Label != null) {
				b.Label.transform.localPosition = new Vector3(x, b.Label.transform.localPosition.y,
					b.Label.transform.localPosition.z);
			}
		}

		private void TogglePanel() {
			_panelOpen = !_panelOpen;
			// The panel state is written to the setting, so it carries over.
			StashBoardPlugin.PanelOpen.Value = _panelOpen;
			ApplyPanelLayout();
		}

		/// <summary>A flat toothed ring: each tooth rises from rInner to rOuter, holds, falls back and
		/// rests at rInner; the inner edge lies at rHole.</summary>
		private static Mesh GearMesh(float rOuter, float rInner, float rHole, int teeth, Color color) {
			int seg = 16;
			int n = teeth * seg;
			List<Vector3> verts = new List<Vector3>();
			List<Color> cols = new List<Color>();
			List<int> tris = new List<int>();
			for (int i = 0; i < n; i++) {
				float a = i / (float)n * Mathf.PI * 2f;
				float t = (i % seg) / (float)seg;
				// Of 16 samples per tooth: the first 8% rise, then the tooth holds to 42%, falls
				// by 50% and rests at rInner for the rest.
				float r = t < 0.08f ? Mathf.Lerp(rInner, rOuter, t / 0.08f)
					: t < 0.42f ? rOuter
					: t < 0.50f ? Mathf.Lerp(rOuter, rInner, (t - 0.42f) / 0.08f)
					: rInner;
				Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
				// Vertices come in pairs: even indices lie on the hole, odd ones on the toothed
				// edge.
				verts.Add(new Vector3(d.x * rHole, d.y * rHole, 0f));
				cols.Add(color);
				verts.Add(new Vector3(d.x * r, d.y * r, 0f));
				cols.Add(color);
			}
			for (int i = 0; i < n; i++) {
				// Wrapping j to 0 joins the last sample to the first and closes the ring. Example:
				// 12 teeth give 192 samples, 384 vertices and 384 triangles.
				int j = (i + 1) % n;
				int ih = i * 2, io = i * 2 + 1, jh = j * 2, jo = j * 2 + 1;
				tris.Add(ih); tris.Add(io); tris.Add(jo);
				tris.Add(ih); tris.Add(jo); tris.Add(jh);
			}
			Mesh m = new Mesh();
			ApplyMesh(m, verts, cols, tris);
			return m;
		}

		private void BuildTrashEffects(float sx, float syTop, float syBot) {
			_trashFx = new GameObject("TrashModeEffects");
			_trashFx.transform.SetParent(transform, false);
			List<Vector3> verts = new List<Vector3>();
			List<Color> cols = new List<Color>();
			List<int> tris = new List<int>();
			// The glow band is at most 0.05 * _ui wide, and never more than half the board's
			// smaller half-extent.
			float rd = Mathf.Min(0.05f * _ui, Mathf.Min(sx, (syTop - syBot) / 2f) * 0.5f);
			Color red = new Color(1f, 0.1f, 0.06f, 0.3f);
			Color clear = new Color(1f, 0.1f, 0.06f, 0f);
			// Each band is red at the outer edge and fades to clear inward.
			AddQuad(verts, cols, tris, -sx, syTop - rd, sx, syTop, red, red, clear, clear);
			AddQuad(verts, cols, tris, -sx, syBot, sx, syBot + rd, clear, clear, red, red);
			AddQuad(verts, cols, tris, -sx, syBot, -sx + rd, syTop, red, clear, clear, red);
			AddQuad(verts, cols, tris, sx - rd, syBot, sx, syTop, clear, red, red, clear);
			Mesh mesh = new Mesh();
			ApplyMesh(mesh, verts, cols, tris);
			GameObject edge = new GameObject("RedEdge");
			edge.transform.SetParent(_trashFx.transform, false);
			edge.transform.localPosition = new Vector3(0f, 0f, -0.002f);
			edge.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer r = edge.AddComponent<MeshRenderer>();
			r.sharedMaterial = _matVignette;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			r.receiveShadows = false;
			// The effects start hidden.
			_trashFx.SetActive(false);
			_trashHover = new GameObject("TrashTarget");
			_trashHover.transform.SetParent(transform, false);
			_trashHoverMesh = new Mesh();
			_trashHover.AddComponent<MeshFilter>().sharedMesh = _trashHoverMesh;
			MeshRenderer tr = _trashHover.AddComponent<MeshRenderer>();
			tr.sharedMaterial = _matTrashOutline;
			tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			tr.receiveShadows = false;
			_trashHover.SetActive(false);
		}
	}
}
