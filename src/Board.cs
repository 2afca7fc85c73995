/*
 * Keeps at most one board open, reached through Current, and carries its placement across a scene
 * save and load. Toggle opens or closes the board. When the scene is saved, AddSaveMarker appends
 * a marker object holding the board's pose, group, page and lock state. When a scene loads,
 * ReadSaveMarker turns that marker into a static pending request and may take the marker out of
 * the file. ProcessPendingOpen must be called repeatedly until the scene is ready; it then puts
 * the marker back and opens a new board at the saved pose through OpenAt, Setup, Rebuild,
 * CloseBoard and OnDestroy.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    public partial class Board : MonoBehaviour
    {
        /// <summary>
        /// The open board, or null. Open, OpenAt and Setup set it to themselves; OnDestroy clears
        /// it only if it still points at the board being destroyed, so a replacement board created
        /// in the same frame keeps it.
        /// </summary>
        public static Board? Current;

        /// <summary>
        /// AddSaveMarker and ReadSaveMarker both recognise the marker as a vault object whose first
        /// element has this ObjectID.
        /// </summary>
        public const string SaveMarkerId = "StashBoard.Board";
        /// <summary>
        /// Static so it can hold a board to open while no Board instance exists; ProcessPendingOpen
        /// consumes it.
        /// </summary>
        private static PendingOpen? _pendingOpen;
        /// <summary>
        /// With _lastMarkerFrame, lets ReadSaveMarker ignore a second read of the same VaultFile
        /// object in the same or the next frame.
        /// </summary>
        private static VaultFile? _lastMarkerFile;
        private static int _lastMarkerFrame;
        private const int QScreenFx = 3000;
        private const int QCells = 3001;
        private const int QCards = 3002;
        private const int QFootprint = 3003;
        private const int QButton = 3004;
        private const int QTextShadow = 3005;
        private const int QText = 3006;
        private const int QGhost = 3010;
        private const int QOverlay = 3090;
        private const int QDialog = 3091;
        private const int QDialogInset = 3092;
        private const int QDialogButton = 3093;
        private const int QDialogText = 3094;
        private const int QTooltip = 3100;
        private const int QTooltipText = 3101;
        private const int QLaser = 3110;

        private Palette? _pal;
        private int _cols;
        private int _rows;
        /// <summary>
        /// One cell's side in meters: CellSizeCm clamped to 1..50, then divided by 100. _bw and _bh
        /// are the grid's width and height, columns or rows times this.
        /// </summary>
        private float _cs;
        private float _bw;
        private float _bh;
        private float _scale = 1f;
        /// <summary>
        /// FitMargin clamped to 0.5..1. _edge is _cs * (1 - _fit); for example, 0.06 m cells at 0.9
        /// give 0.006 m.
        /// </summary>
        private float _fit;
        private float _edge;
        /// <summary>
        /// _gu and _ui are glyph and UI size factors computed in Setup from the cell size and the
        /// grid's cell counts.
        /// </summary>
        private float _ui;
        private float _gu;
        private float _tooltipW = -1f;
        private float _tooltipH = -1f;
        private float _textUnit = -1f;

        /// <summary>
        /// Indices into Data.Groups and Group.Pages that the Group and Page properties read without
        /// checks, so Setup clamps both.
        /// </summary>
        private int _groupIndex;
        private int _pageIndex;
        private float _saveAt = -1f;

        /// <summary>
        /// SetDisplayedActive walks the values of this dictionary to hide or show every shown
        /// object along with its contents.
        /// </summary>
        private readonly Dictionary<string, Displayed> _displayed = new Dictionary<string, Displayed>();
        private readonly Dictionary<FVRPhysicalObject, Displayed> _displayedByObj = new Dictionary<FVRPhysicalObject, Displayed>();
        private readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>();
        private readonly Dictionary<string, List<string>> _missingParts = new Dictionary<string, List<string>>();
        private static readonly HashSet<string> _loggedNotStorable = new HashSet<string>();
        private readonly HashSet<string> _errorEntries = new HashSet<string>();
        private readonly HashSet<string> _lossyEntries = new HashSet<string>();
        private readonly HashSet<string> _containerEntries = new HashSet<string>();
        private readonly HashSet<FVRPhysicalObject> _lockedByUs = new HashSet<FVRPhysicalObject>();
        private readonly List<Remainder> _remainders = new List<Remainder>();
        // the spawner-id patches undone when the board is destroyed
        private readonly List<SpawnerIdShim.Token> _pendingShims = new List<SpawnerIdShim.Token>();
        /// <summary>
        /// Two hand states; OnDestroy destroys the ghost of each.
        /// </summary>
        private readonly HandState[] _hands = { new HandState(), new HandState() };
        /// <summary>
        /// The head position and flattened head facing captured when the board opens. Rebuild
        /// copies them to the replacement board, so they keep the first opening's frame.
        /// </summary>
        private Vector3 _openPos;
        private Quaternion _openRot = Quaternion.identity;

        private int _loadToken;
        private bool _loading;
        /// <summary>
        /// Set once by CloseBoard. It makes CloseBoard a no-op on later calls and makes
        /// AddSaveMarker write nothing. ReadSaveMarker also will not close a board that is already
        /// closing.
        /// </summary>
        private bool _closing;
        private float _nextLoadedCheck;

        private Mesh? _cellMesh;
        private bool _cellsDirty;
        private Material? _matCells;
        private Material? _matCards;
        private Material? _matFootprint;
        private Material? _matTooltipVtx;
        private Material? _matTray;
        private Material? _matFrame;
        private Material? _matScreen;
        private Material? _matHandle;
        private Material? _matHandleHover;
        private Material? _matButton;
        private Material? _matButtonHover;
        private Material? _matLaser;
        private Material? _matLaserOn;
        private Material? _matLaserDot;
        private Mesh? _tooltipMesh;
        private TextMesh? _pageText;
        private string? _idleSub;
        private int _idleSubPage = -1;
        private int _idleSubCount = -1;
        private GameObject? _pageBarRoot;
        private TextMesh? _infoText;
        private TextMesh? _headTitle;
        private TextMesh? _headSub;
        private Font? _font;
        private Material? _textMat;
        private Material? _textShadowMat;
        private Material? _tooltipTextMat;
        private bool _textHidden;
        private Texture2D? _dotTexture;
        private GameObject? _tooltipRoot;
        private GameObject? _tooltipBack;
        private TextMesh? _tooltipText;
        private StashEntry? _tooltipEntry;
        private Vector3 _tooltipLocal;
        private int _tooltipFrame = -10;
        private int _lastPressFrame = -1;
        private readonly List<BoardButton> _buttons = new List<BoardButton>();
        private readonly List<BoardButton> _handles = new List<BoardButton>();
        private readonly List<BoardButton> _pageBarButtons = new List<BoardButton>();
        private readonly List<Renderer> _textRenderers = new List<Renderer>();
        private int _pointLayer = -1;
        private BoardButton? _dragButton;
        private bool _dragRemote;
        private int _dragHand = -1;
        private Vector3 _dragStartPos;
        private Vector3 _dragStartHand;
        private Vector3 _dragStartHit;
        private Vector3 _dragRight;
        private Vector3 _dragUp;
        private Quaternion _dragStartRot;
        private Quaternion _dragStartHandRot;
        private Plane _dragPlane;
        private readonly List<BoardButton> _rightHandle = new List<BoardButton>();
        /// <summary>
        /// Open uses this to choose between _trayPanelR and _trayGridR as the right edge when
        /// centring the board on the spawn point.
        /// </summary>
        private bool _panelOpen = true;
        private float _trayGridR;
        private float _trayPanelR;
        private float _trayL;
        private float _trayTop;
        private float _trayBot;
        private float _headMidY;
        private float _headH;
        private GameObject? _panelRoot;
        private int _trashHoverW = -1;
        private int _trashHoverH = -1;
        private BoardButton? _panelButton;
        private Material? _matIcon;
        private Material? _matHandleKnob;
        private Material? _matHandleKnobHover;
        private Material? _matGear;
        private Material? _matTrashOutline;
        private GameObject? _trashHover;
        private Mesh? _trashHoverMesh;
        private bool _trashHoverRed;
        private int _optTab;
        private int _setTab;
        private bool _optDdOpen;
        private int _optDdPage;
        private int _sizeSel = -1;
        private int _setSel;
        private int _optScale;
        private int _setPage;
        private int _cardHitLayer = -2;
        private float _modalScale = 1f;
        private float _barSeg = 0.1f;
        private readonly Dictionary<long, Mesh> _buttonMeshes = new Dictionary<long, Mesh>();
        private BoardButton? _resetButton;
        private BoardButton? _hintButton;
        private BoardButton? _lockButton;
        /// <summary>
        /// Stored as the third GenericInt of the save marker. OpenAt and Rebuild restore it before
        /// Setup, which applies it through SetControlLock.
        /// </summary>
        private bool _controlsLocked;
        private MeshFilter? _lockIcon;
        private Mesh? _lockClosed;
        private Mesh? _lockOpen;
        private Material? _matHandleLocked;
        private Material? _matTableKnobLocked;
        private int _tableLayer = -1;
        private readonly List<BoardButton> _bottomHandle = new List<BoardButton>();
        private readonly List<float> _bottomHandleOff = new List<float>();
        private float _tableOffset;
        private BoardButton? _tableSlide;
        private Vector3 _dragTableStartPos;

        private GameObject? _table;
        private BoardButton? _tableHeightBoxL;
        private BoardButton? _tableHeightBoxR;
        private float _tableDrop;
        private const float TableThick = 0.03f;
        private float _tableW;
        private float _tableD;
        private float _dragTableStartDrop;
        private float _dragTableStartY;
        private Plane _dragTablePlane;
        private Material? _matTableTop;
        private Material? _matTableKnob;
        private Material? _matTableKnobHover;
        private Material? _matTableIcon;
        private TextMesh? _optTblFwd;
        private TextMesh? _optTblLen;
        private TextMesh? _optTblDepth;
        private TextMesh? _optTblDrop;
        private Mesh? _triUp;
        private Mesh? _triDown;
        private Mesh? _triUpDim;
        private Mesh? _triDownDim;
        private bool _kbOpen;
        private TextMesh? _kbField;
        private string _kbText = string.Empty;
        private bool _kbShift = true;
        private BoardButton? _groupButton;
        private GameObject? _dropdownRoot;
        private bool _dropdownOpen;
        private int _ddPage;
        private Mesh? _ddUp;
        private Mesh? _ddDown;
        private Mesh? _ddUpDim;
        private Mesh? _ddDownDim;
        private Mesh? _resetIconDlg;
        private Material? _matDlgIcon;
        private float _panelCx;
        private float _panelW;
        private Vector3 _binCenter;
        private Vector2 _binSize;
        private MeshRenderer? _binRenderer;
        private Material? _matBin;
        private Material? _matBinHot;
        private bool _trashMode;
        private BoardButton? _trashButton;
        private GameObject? _trashFx;
        private Material? _matVignette;
        private bool _tooltipTrash;
        private Material? _matDlgInset;
        private Material? _matDlgButtonLit;
        private Material? _matButtonLit;
        private Material? _matScreenFx;
        private Material? _matBolt;
        private TextMesh? _optColsText;
        private TextMesh? _optRowsText;
        private TextMesh? _optScaleText;
        private TextMesh? _optMsg;
        private Material? _matButtonDanger;
        private Material? _matDlgDanger;

        // confirmation dialog
        private ModalKind _modal;
        private GameObject? _modalRoot;
        // Meshes built for the open window alone. Destroying the window does not free them.
        private readonly List<Mesh> _modalMeshes = new List<Mesh>();
        private Material? _matOverlay;
        private Material? _matDialog;
        private Material? _matDlgButton;
        private Material? _matDlgButtonHover;
        private Material? _dlgTextMat;
        private GameObject? _boltsGridRight;

        private MeshFilter? _panelIcon;
        private Mesh? _arrowLeft;
        private Mesh? _arrowRight;
        private Vector3 _dragPivot;
        private string? _tooltipMeshId;
        private string? _flashText;
        private float _flashUntil;
        private int _tooltipTextFrame;

        private int _optCols;
        private int _optRows;
        private FVRViveHand? _retrieveHand;
        private StashEntry? _retrieveEntry;
        private static FVRHapticBuzzProfile? _hapLight;
        private static FVRHapticBuzzProfile? _hapItem;
        private static FVRHapticBuzzProfile? _hapGrab;
        private static readonly Color CapacityColor = new Color(1f, 0.55f, 0f);
        private const string CaliberFitRef = "5.56x45mm";
        private const string Cut = "…";
        private const float WellDepth = 0.2f;
        private const float HousingDepth = 0.22f;
        private const float FrameMidZ = -0.006f;
        private static readonly string[] FaceOrder = { "+Z", "-Z", "+X", "-X", "+Y", "-Y" };
        private static Shader? _ghostShader;
        private static readonly HashSet<string> _loggedSizes = new HashSet<string>();
        private static readonly HashSet<string> _loggedNested = new HashSet<string>();
        private static MethodInfo? _writeVault;
        private static bool _writeVaultLooked;
        private const int MaxGhostMeshes = 96;
        private const float LaserMaxDistance = 25f;
        public const float FarReach = 25f;
        /// <summary>
        /// Static and shared by all boards. OnDestroy restores the reach only once no board is
        /// current.
        /// </summary>
        private static FVRSceneSettings? _reachScene;
        private static float _reachOrig;
        private static Quaternion[]? _axisRots;
        private const float LabelCharSize = 0.00124f;
        private const float CaliberCharSize = 0.00106f;
        /// <summary>
        /// Upper limits used by GroupCols and GroupRows. MinScale and MaxScale bound the board
        /// scale percent in GroupScale.
        /// </summary>
        public const int MaxCols = 50;
        public const int MaxRows = 35;
        public const int MinScale = 10;
        public const int MaxScale = 150;
        private const int DefaultTableDepthCm = 45;
        private const float DefaultTableDrop = 0.14f;
        private const float DefaultTableForward = 0.02f;
        private const float Fillet = 0.05f;
        private const float TableKnobSize = 0.14f;
        private const float TableDropMin = -2f;
        private const float TableDropMax = 2f;
        private const float TableOffsetMin = -1.5f;
        private const float TableOffsetMax = 2f;

        private const float OptW = 0.96f;
        private const float OptH = 1f;
        private const float OptRowH = 0.075f;
        private const float OptBtnH = 0.065f;
        private const int SetRowsVisible = 7;
        private static readonly Color ShownSetColor = new Color(0.45f, 0.85f, 1f, 1f);
        private const float OptMinusX = -0.08f;
        private const float OptValX = 0.08f;
        private const float OptPlusX = 0.24f;
        private const float OptSepX = 0.33f;
        private const float OptResetX = 0.4f;
        private const int ShownRoundsMax = 5;
        private const int ShownBigRoundsMax = 3;
        private const float BigRoundMm = 24f;
        /// <summary>
        /// Four key rows of ten characters each.
        /// </summary>
        private static readonly string[] KeyRows = { "1234567890", "QWERTYUIOP", "ASDFGHJKL-", "ZXCVBNM_.#" };
        private static readonly Dictionary<string, string> PrettyCalibers = new Dictionary<string, string>
        {
            { "a22_LR", ".22 LR" }, { "a380_ACP", ".380 ACP" }, { "a9_19_Parabellum", "9x19mm Parabellum" },
            { "a9_18_Makarov", "9x18mm Makarov" }, { "a45_ACP", ".45 ACP" }, { "a40_SW", ".40 S&W" },
            { "a10mmAuto", "10mm Auto" }, { "a357_Magnum", ".357 Magnum" }, { "a44_Magnum", ".44 Magnum" },
            { "a762_25_Tokarev", "7.62x25mm Tokarev" }, { "a545_39_Soviet", "5.45x39mm" },
            { "a556_45_Nato", "5.56x45mm NATO" }, { "a762_39_Soviet", "7.62x39mm" }, { "a300Blackout", ".300 Blackout" },
            { "a308_Winchester", ".308 Winchester" }, { "a762_51_Nato", "7.62x51mm NATO" },
            { "a762_54_Mosin", "7.62x54mmR" }, { "a3006_Springfield", ".30-06 Springfield" }, { "a338Lapua", ".338 Lapua" },
            { "a50_BMG", ".50 BMG" }, { "a127_108_AntiMaterial", "12.7x108mm" }, { "a145_114_AntiMaterial", "14.5x114mm" },
            { "a12g_Shotgun", "12 Gauge" }, { "a20g_Shotgun", "20 Gauge" }, { "a40_46_Grenade", "40x46mm" },
        };

        /// <summary>
        /// Each call flips between open and closed. A new board is only made when a player body and
        /// movement manager exist, because Open reads the head pose.
        /// </summary>
        public static void Toggle()
        {
            if (Current != null)
            {
                Current.CloseBoard();
                return;
            }
            if (GM.CurrentPlayerBody == null || GM.CurrentMovementManager == null)
            {
                StashBoardPlugin.Log.LogWarning("No player body in this scene; cannot open the board.");
                return;
            }
            var go = new GameObject("StashBoard");
            var b = go.AddComponent<Board>();
            b.Open();
        }

        /// <summary>
        /// Appends one marker object describing this board to a vault file that is being saved. It
        /// does nothing while closing or when the file has no object list.
        /// </summary>
        public void AddSaveMarker(VaultFile file)
        {
            if (_closing || file.Objects == null) return;
            // If the file already has a marker, it returns. This keeps repeated calls on the same
            // file from adding duplicates.
            foreach (VaultObject obj in file.Objects)
            {
                if (obj != null && obj.Elements != null && obj.Elements.Count > 0 && obj.Elements[0] != null
                    && obj.Elements[0].ObjectID == SaveMarkerId)
                    return;
            }

            // The pose is written three ways: as PosOffset plus forward and up, as GenericVector3s
            // and GenericRotations, and as text. ReadSaveMarker prefers the generic lists and
            // falls back to the others.
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            CultureInfo inv = CultureInfo.InvariantCulture;
            var element = new VaultElement
            {
                Index = 0,
                ObjectID = SaveMarkerId,
                Type = "StashBoard",
                PosOffset = pos,
                OrientationForward = transform.forward,
                OrientationUp = transform.up,
                ObjectAttachedTo = -1,
                MountAttachedTo = -1,
                LoadedRoundsInChambers = new List<FireArmRoundClass>(),
                LoadedRoundsInMag = new List<FireArmRoundClass>()
            };
            // ReadSaveMarker reads these by position: 0 is the group index, 1 is the page index,
            // and 2 is the lock flag as 1 or 0.
            element.GenericInts = new List<int> { _groupIndex, _pageIndex, _controlsLocked ? 1 : 0 };
            // Entry 1 is the group name, which OpenAt matches before the index. Entry 2 holds the
            // seven pose numbers joined by commas. The round-trip "R" format and invariant culture
            // keep a comma-decimal locale from adding commas that would break the seven-way split
            // on reading.
            element.GenericStrings = new List<string>
            {
                "StashBoard 1",
                Group.Name,
                string.Join(",", new[] { pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w }
                    .Select(f => f.ToString("R", inv)).ToArray())
            };
            element.GenericVector3s = new List<Vector3> { pos };
            element.GenericRotations = new List<Quaternion> { rot };

            // Index is taken before the Add, so it equals the marker's own position in
            // file.Objects.
            var marker = new VaultObject
            {
                Index = file.Objects.Count,
                IsContainedIn = -1,
                QuickbeltSlotIndex = -1,
                InSlotOfRootObjectIndex = -1,
                InSlotOfElementIndex = -1
            };
            marker.Elements = new List<VaultElement> { element };
            file.Objects.Add(marker);
            StashBoardPlugin.Log.LogInfo("Scene save: the board is saved with it (" + Group.Name + ", page " + (_pageIndex + 1) + ").");
        }

        /// <summary>
        /// Reads the board marker from a loaded vault file into _pendingOpen. With takeOut set, it
        /// also removes the marker from the file until PutBackMarker re-adds it.
        /// </summary>
        public static void ReadSaveMarker(VaultFile f, bool takeOut, bool clearScene)
        {
            if (f == null || f.Objects == null) return;
            // Skips a repeated read of the same file object within one frame of the previous read.
            if (ReferenceEquals(f, _lastMarkerFile) && Time.frameCount - _lastMarkerFrame <= 1) return;

            int index = -1;
            // Only the first object whose first element carries SaveMarkerId counts.
            for (int i = 0; i < f.Objects.Count; i++)
            {
                VaultObject obj = f.Objects[i];
                if (obj != null && obj.Elements != null && obj.Elements.Count > 0 && obj.Elements[0] != null
                    && obj.Elements[0].ObjectID == SaveMarkerId)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
            {
                // No marker was found. If this load clears the scene from a scenario save and a
                // board is open, the save was made with no board, so the open board is closed.
                if (takeOut && clearScene && f.Type == VaultFileType.Scenario && Current != null && !Current._closing)
                {
                    StashBoardPlugin.Log.LogInfo("Scene load: this save was made with the board closed; closing it.");
                    Current.CloseBoard();
                }
                return;
            }

            // Recorded only when a marker is found, so a file without one is never deduplicated.
            _lastMarkerFile = f;
            _lastMarkerFrame = Time.frameCount;
            VaultElement el = f.Objects[index].Elements[0];
            var pending = new PendingOpen { Pos = el.PosOffset, Since = Time.unscaledTime };
            // The orientation vectors are used only if neither is near zero, since LookRotation
            // needs usable directions. Otherwise Rot stays at the PendingOpen default unless a
            // later source sets it.
            if (el.OrientationForward.sqrMagnitude > 1e-06f && el.OrientationUp.sqrMagnitude > 1e-06f)
                pending.Rot = Quaternion.LookRotation(el.OrientationForward, el.OrientationUp);
            if (el.GenericVector3s != null && el.GenericVector3s.Count > 0)
                pending.Pos = el.GenericVector3s[0];
            if (el.GenericRotations != null && el.GenericRotations.Count > 0)
            {
                pending.Rot = el.GenericRotations[0];
            }
            else if (el.GenericStrings != null && el.GenericStrings.Count > 2)
            {
                string[] parts = el.GenericStrings[2].Split(',');
                var v = new float[7];
                bool ok = parts.Length == 7;
                // The loop stops at the first part that fails to parse. A wrong count or any bad
                // number leaves the pending pose untouched.
                for (int i = 0; ok && i < 7; i++)
                    ok = float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                if (ok)
                {
                    pending.Pos = new Vector3(v[0], v[1], v[2]);
                    pending.Rot = new Quaternion(v[3], v[4], v[5], v[6]);
                }
            }
            // Entries are read only where present, so a shorter list leaves the remaining
            // PendingOpen fields at their defaults.
            if (el.GenericInts != null)
            {
                if (el.GenericInts.Count > 0) pending.Group = el.GenericInts[0];
                if (el.GenericInts.Count > 1) pending.Page = el.GenericInts[1];
                if (el.GenericInts.Count > 2) pending.Locked = el.GenericInts[2] != 0;
            }
            if (el.GenericStrings != null && el.GenericStrings.Count > 1)
                pending.GroupName = el.GenericStrings[1];
            if (takeOut)
            {
                pending.File = f;
                pending.Marker = f.Objects[index];
                // The removed marker object is kept in pending so that PutBackMarker can return it
                // to the same file later.
                f.Objects.RemoveAt(index);
            }
            // An earlier pending request is replaced here. Its marker is put back into its own
            // file first, or that file would lose it.
            PutBackMarker(_pendingOpen);
            _pendingOpen = pending;
            StashBoardPlugin.Log.LogInfo("Scene load: the board was saved with this scene; it opens where it was once the scene's items are out.");
        }

        /// <summary>
        /// Adds the marker back only if the file no longer contains it. It then drops both
        /// references, so a second call for the same request does nothing.
        /// </summary>
        private static void PutBackMarker(PendingOpen? p)
        {
            if (p == null || p.File == null || p.Marker == null || p.File.Objects == null) return;
            if (!p.File.Objects.Contains(p.Marker)) p.File.Objects.Add(p.Marker);
            p.File = null;
            p.Marker = null;
        }

        /// <summary>
        /// Drops any waiting open request and returns its marker to its file.
        /// </summary>
        public static void CancelPendingOpen()
        {
            PutBackMarker(_pendingOpen);
            _pendingOpen = null;
        }

        /// <summary>
        /// It gives up after 120 seconds of unscaled time and waits at least 0.5 seconds. It also
        /// waits while a level or vault file is loading and while there is no player head or
        /// movement manager. On success it returns the marker to its file and opens a fresh board.
        /// </summary>
        public static void ProcessPendingOpen()
        {
            PendingOpen? pending = _pendingOpen;
            if (pending == null) return;
            float waited = Time.unscaledTime - pending.Since;
            if (waited > 120f)
            {
                PutBackMarker(pending);
                _pendingOpen = null;
                StashBoardPlugin.Log.LogWarning("Gave up opening the board from the save (the scene never got ready).");
                return;
            }
            if (waited < 0.5f || SteamVR_LoadLevel.loading || GM.IsLoadingVaultFile) return;
            if (GM.CurrentPlayerBody == null || GM.CurrentPlayerBody.Head == null || GM.CurrentMovementManager == null) return;

            PutBackMarker(pending);
            _pendingOpen = null;
            // The old board's OnDestroy runs after OpenAt has made the new board current, so it
            // neither clears Current nor restores pointer reach.
            if (Current != null) Current.CloseBoard();
            var go = new GameObject("StashBoard");
            var b = go.AddComponent<Board>();
            b.OpenAt(pending);
        }

        /// <summary>
        /// Like Open, but it takes the pose from the save instead of placing the board in front of
        /// the player. _openPos and _openRot still come from the current head.
        /// </summary>
        private void OpenAt(PendingOpen p)
        {
            Current = this;
            StashBoardPlugin.ReloadSettings();
            Transform head = GM.CurrentPlayerBody.Head;
            Vector3 fwd = head.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves almost no horizontal forward. World forward is
            // used then so LookRotation stays valid.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            _openPos = head.position;
            _openRot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            transform.position = p.Pos;
            transform.rotation = p.Rot;

            // The saved group name wins over the saved index, so a group that has moved in the
            // list is still found. If the name is absent and the index is out of range (say 5 with
            // three groups), Data.CurrentGroup is used.
            int group = -1;
            if (!string.IsNullOrEmpty(p.GroupName))
                group = Data.Groups.FindIndex(x => x.Name == p.GroupName);
            if (group < 0 && p.Group >= 0 && p.Group < Data.Groups.Count) group = p.Group;
            if (group < 0) group = Data.CurrentGroup;
            Data.CurrentGroup = group;
            // Set before Setup, because Setup passes _controlsLocked to SetControlLock.
            _controlsLocked = p.Locked;
            Setup(group, p.Page);
            UpdateTablePose();
            StashBoardPlugin.Log.LogInfo("Board opened from the save (" + Group.Name + ").");
        }

        /// <summary>
        /// Hides or shows every displayed object of the open board. When hiding, it first records
        /// each object's contents from ContentsOf and deactivates them with the object. When
        /// showing, it reactivates that recorded list and then forgets it. A show without an
        /// earlier hide activates only the objects themselves.
        /// </summary>
        public static void SetDisplayedActive(bool active)
        {
            if (Current == null) return;
            foreach (Displayed d in Current._displayed.Values)
            {
                if (d.Obj == null) continue;
                if (!active) d.HiddenContents = ContentsOf(d.Obj);
                if (d.HiddenContents != null)
                {
                    foreach (FVRPhysicalObject content in d.HiddenContents)
                    {
                        if (content != null) content.gameObject.SetActive(active);
                    }
                }
                if (active) d.HiddenContents = null;
                d.Obj.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Group and Page index without bounds checks. They are valid only once Setup has clamped
        /// _groupIndex and _pageIndex.
        /// </summary>
        private StashData Data => StashBoardPlugin.Store.Data;
        private StashGroup Group => Data.Groups[_groupIndex];
        private StashPage Page => Group.Pages[_pageIndex];

        /// <summary>
        /// Places a new board in front of the player at the configured spawn distance (clamped to
        /// 0.3..4 m) and height offset. The position is measured along the flattened head facing.
        /// </summary>
        private void Open()
        {
            Current = this;
            StashBoardPlugin.ReloadSettings();
            Transform head = GM.CurrentPlayerBody.Head;
            Vector3 fwd = head.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            _openPos = head.position;
            _openRot = Quaternion.LookRotation(fwd, Vector3.up);

            float d = Mathf.Clamp(StashBoardPlugin.SpawnDistance.Value, 0.3f, 4f);
            transform.position = _openPos + _openRot * new Vector3(0f, StashBoardPlugin.SpawnHeightOffset.Value, d);
            transform.rotation = _openRot;

            Setup(Data.CurrentGroup, -1);

            // This shift moves the midpoint of _trayL and the right edge onto the spawn point. For
            // example, _trayL -0.2 and a right edge of 1.0 give 0.4, which is moved in local -x.
            // TransformVector applies the board scale to that distance.
            float rMax = _panelOpen ? _trayPanelR : _trayGridR;
            transform.position -= transform.TransformVector(new Vector3((_trayL + rMax) / 2f, 0f, 0f));
            UpdateTablePose();
        }
        /// <summary>
        /// Derives every size from the group and the settings, builds the visuals and table,
        /// applies the lock, and shows a page. The group index is clamped first because every later
        /// lookup goes through Group.
        /// </summary>
        private void Setup(int group, int page)
        {
            Current = this;
            // Group, Page and the size lookups all index with _groupIndex, so it is clamped into
            // the group list first.
            _groupIndex = Mathf.Clamp(group, 0, Data.Groups.Count - 1);
            _cols = GroupCols(Group);
            _rows = GroupRows(Group);
            _cs = Mathf.Clamp(StashBoardPlugin.CellSizeCm.Value, 1f, 50f) / 100f;
            _fit = Mathf.Clamp(StashBoardPlugin.FitMargin.Value, 0.5f, 1f);
            _edge = _cs * (1f - _fit);
            _bw = _cols * _cs;
            _bh = _rows * _cs;
            _scale = GroupScale(Group) / 100f;
            transform.localScale = Vector3.one * _scale;

            // For example, a 0.06 m cell gives 1. Cells over 0.14 m stop growing it, so 0.2 m
            // gives 0.14 / 0.06, about 2.33.
            _gu = Mathf.Min(_cs, 0.14f) / 0.06f; // glyph-unit world size (0.06 = the stock cell)
            // Shrinks the UI on small grids. For example, 6 columns and 8 rows give min(1, 0.5, 1)
            // = 0.5 times _gu.
            _ui = _gu * Mathf.Min(1f, Mathf.Min(_cols / 12f, _rows / 8f));

            _pal = Palette.Get(StashBoardPlugin.PaletteName.Value);
            ChoosePointLayer();
            ExtendPointerReach();
            BuildVisuals();

            LoadTableSettings();
            BuildTable();
            SetControlLock(_controlsLocked);
            // A negative page means the group's LastPage. Either way the result is clamped into
            // the group's page range.
            _pageIndex = Mathf.Clamp(page >= 0 ? page : Group.LastPage, 0, Group.Pages.Count - 1);
            ShowPage(_pageIndex);
        }
        /// <summary>
        /// A group's own positive column count is clamped to 4..MaxCols. Otherwise the Columns
        /// setting is clamped to 1..MaxCols; for example, g.Cols of 2 becomes 4.
        /// </summary>
        private static int GroupCols(StashGroup? g) => g != null && g.Cols > 0
            ? Mathf.Clamp(g.Cols, 4, MaxCols)
            : Mathf.Clamp(StashBoardPlugin.Columns.Value, 1, MaxCols);
        /// <summary>
        /// The same rule for rows: a group's own value is clamped to 3..MaxRows, and the setting to
        /// 1..MaxRows.
        /// </summary>
        private static int GroupRows(StashGroup? g) => g != null && g.Rows > 0
            ? Mathf.Clamp(g.Rows, 3, MaxRows)
            : Mathf.Clamp(StashBoardPlugin.Rows.Value, 1, MaxRows);
        /// <summary>
        /// A percent clamped to 10..150. Setup divides it by 100, so the board scale ranges from
        /// 0.1 to 1.5.
        /// </summary>
        private static int GroupScale(StashGroup? g) => Mathf.Clamp(
            g != null && g.ScalePercent > 0 ? g.ScalePercent : StashBoardPlugin.BoardScalePercent.Value,
            MinScale, MaxScale);
        private void Rebuild(bool reopenOptions) { Rebuild(reopenOptions, _groupIndex, _pageIndex); }
        /// <summary>
        /// Replaces this board with a new one built for group g and page pg. The new board keeps
        /// the world pose, open frame, options and settings selections, and lock state. Everything
        /// is read before CloseBoard starts tearing this board down.
        /// </summary>
        private void Rebuild(bool reopenOptions, int g, int pg)
        {
            var posBefore = transform.position;
            var rotBefore = transform.rotation;
            // The world point of the bottom centre. After the new Setup, the new board is shifted
            // so its own bottom centre lands here, so a size or scale change grows the board
            // around that point.
            var bottomCenter = transform.TransformPoint(BottomCenterLocal());
            var openPos = _openPos;
            var openRot = _openRot;
            var optTab = _optTab;
            var sizeSel = _sizeSel;
            var setSel = _setSel;
            var setPage = _setPage;
            var setTab = _setTab;
            var locked = _controlsLocked;
            // Destroy is deferred, so this board's OnDestroy runs after the new board has become
            // Current and leaves Current and pointer reach alone.
            CloseBoard();
            StashBoardPlugin.ReloadSettings();

            var go = new GameObject("StashBoard");
            go.transform.position = posBefore;
            go.transform.rotation = rotBefore;
            var b = go.AddComponent<Board>();
            // Open() would re-place the board in front of the player; Setup keeps it in place.
            b._openPos = openPos;
            b._openRot = openRot;
            b._optTab = optTab;
            b._setTab = setTab;
            b._sizeSel = sizeSel;
            b._setSel = setSel;
            b._setPage = setPage;
            b._controlsLocked = locked;
            b.Setup(g, pg);
            b.transform.position += bottomCenter - b.transform.TransformPoint(b.BottomCenterLocal());
            b.UpdateTablePose();
            if (reopenOptions) b.OpenOptions();
        }
        /// <summary>
        /// Unlocks the items, hides the page, then destroys the board object. The rest of the
        /// teardown happens in OnDestroy.
        /// </summary>
        public void CloseBoard()
        {
            // idempotent: CloseBoard can be reached twice
            if (_closing) return;
            _closing = true;
            SetItemsLocked(false);
            HidePage();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (Current == this) Current = null;
            // Pointer reach is restored only when no other board is current. A replacement made by
            // Rebuild or ProcessPendingOpen therefore keeps the extended reach.
            if (Current == null) RestorePointerReach();
            _loadToken++;
            FlushSave();
            // Unsubscribes from Font.textureRebuilt. The event is static and would otherwise keep
            // calling into a destroyed board.
            Font.textureRebuilt -= OnFontTextureRebuilt;
            foreach (HandState hand in _hands) DestroyGhost(hand);
            if (_table != null) Destroy(_table);
            // Each shim is reverted once and the list is emptied, so nothing is reverted twice.
            foreach (SpawnerIdShim.Token token in _pendingShims) SpawnerIdShim.Revert(token);
            _pendingShims.Clear();
        }
    }
}
