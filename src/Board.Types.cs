/*
 * Declares the shapes of data the board works with. Nested classes inside the partial Board hold
 * per-hand, per-slot, per-spawn and per-displayed-item state. Serializable save classes nest from
 * StashData through groups, pages and entries down to PartState. BoardPointable passes pointer
 * begin and end events to its owning Board. MakeGhostMaterial and DestroyGhost create and release
 * the translucent preview a hand shows, and they share the static cached ghost shader.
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
        /// Group and Page default to -1 rather than 0, so a fresh instance never names the first
        /// group or page by accident.
        /// </summary>
        private class PendingOpen
        {
            public int Group = -1, Page = -1;
            public Vector3 Pos;
            public Quaternion Rot;
            public string GroupName;
            public bool Locked;
            public float Since;
            public VaultFile File;
            public VaultObject Marker;
        }

        /// <summary>
        /// State for one entry whose object is shown on the board. Pointables starts as an empty
        /// list, so code can add to it without a null check.
        /// </summary>
        private class Displayed
        {
            public StashEntry Entry;
            public FVRPhysicalObject Obj;
            public Vector3 OrigScale;
            public List<FVRPhysicalObject> HiddenContents;
            public float FrontZ = -0.006f;
            public bool Lossy;
            public bool FitChecked, PartsDone;
            public List<BoardPointable> Pointables = new List<BoardPointable>();
            public GameObject CardHit;
        }

        /// <summary>
        /// Tracks one entry's spawn. Missing starts empty and Objs starts null until something
        /// assigns it.
        /// </summary>
        private class SpawnRequest
        {
            public StashEntry Entry;
            public int Token;
            public bool Done, Abandoned, Lossy;
            public SpawnerIdShim.Token Shim;
            public List<FVRPhysicalObject> Objs;
            public GameObject Anchor;
            public List<string> Missing = new List<string>();
        }

        private class GhostMesh
        {
            public Mesh Mesh;
            public Vector3 Pos;
            public Quaternion Rot;
            public Vector3 Scale;
            public Material[] Materials;
        }

        /// <summary>
        /// Returns a new Material on each call, and the caller owns it; DestroyGhost destroys the
        /// ones kept in a hand's GhostMaterials. The shader is looked up once and cached in a
        /// static field, so the log line below normally appears only once.
        /// </summary>
        private static Material MakeGhostMaterial(Material src)
        {
            if (_ghostShader == null)
            {
                // The configured shader name is tried first, then three built-in fallbacks in
                // order. Empty names are skipped.
                string[] names = { StashBoardPlugin.GhostShader.Value, "Sprites/Default", "Legacy Shaders/Transparent/Diffuse", "UI/Default" };
                foreach (string name in names)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    Shader s = Shader.Find(name);
                    // A shader is taken only if it is found and also supported on this device.
                    if (s != null && s.isSupported)
                    {
                        _ghostShader = s;
                        break;
                    }
                }
                if (_ghostShader == null)
                {
                    // If no candidate was supported, Sprites/Default is accepted even when
                    // unsupported, and it may still be null here.
                    _ghostShader = Shader.Find("Sprites/Default");
                }
                StashBoardPlugin.Detail("Ghost shader: " + (_ghostShader != null ? _ghostShader.name : "none"));
            }
            Material m = new Material(_ghostShader);
            Color col = Color.white;
            Texture tex = null;
            // Any style other than exactly "Textured" gives a flat tinted material, and src is
            // ignored.
            if (StashBoardPlugin.GhostStyle.Value != "Textured")
            {
                Color tint = StashBoardPlugin.GhostColor.Value;
                // Alpha is held between 0.05 and 1, so a bad config value can neither hide the
                // ghost nor make it opaque.
                tint.a = Mathf.Clamp(StashBoardPlugin.GhostAlpha.Value, 0.05f, 1f);
                m.color = tint;
                m.renderQueue = QGhost;
                return m;
            }
            if (src != null)
            {
                // Any failure while reading the source material is swallowed. Colour then stays
                // white and no texture is used.
                try
                {
                    if (src.HasProperty("_MainTex"))
                    {
                        tex = src.GetTexture("_MainTex");
                    }
                    if (src.HasProperty("_Color"))
                    {
                        col = src.GetColor("_Color");
                    }
                }
                catch (Exception)
                {
                }
            }
            // Textured mode keeps the source colour but replaces its alpha with the same clamped
            // value as the tinted path.
            col.a = Mathf.Clamp(StashBoardPlugin.GhostAlpha.Value, 0.05f, 1f);
            m.color = col;
            if (tex != null)
            {
                m.mainTexture = tex;
            }
            // Both paths put the material in the QGhost render queue, so tinted and textured
            // ghosts sort alike.
            m.renderQueue = QGhost;
            return m;
        }

        // A hand's ghost owns its root object, its materials and its rect mesh;
        // release all of them together.
        private static void DestroyGhost(HandState hs)
        {
            if (hs.GhostRoot != null)
            {
                Destroy(hs.GhostRoot);
            }
            // These materials were created per ghost, so they must be destroyed one by one;
            // destroying the root object does not free them.
            foreach (Material m in hs.GhostMaterials)
            {
                if (m != null)
                {
                    Destroy(m);
                }
            }
            hs.GhostMaterials.Clear();
            hs.GhostRoot = null;
            // The rect mesh is a separate asset, so it is released on its own. GhostRect itself is
            // only cleared here.
            if (hs.GhostRectMesh != null)
            {
                Destroy(hs.GhostRectMesh);
            }
            hs.GhostRect = null;
            hs.GhostRectMesh = null;
            hs.GhostMeshRoot = null;
            hs.GhostMeshRenderers.Clear();
            // Afterwards the hand holds no ghost for any object and is neither visible nor valid,
            // so a ghost must be built again before it can show.
            hs.GhostFor = null;
            hs.Visible = false;
            hs.Valid = false;
        }

        // ---- per-hand state ----
        private class HandState
        {
            /// <summary>
            /// HoverFrame and SlotFrame start at -10, below any real frame count.
            /// </summary>
            public int HoverFrame = -10;
            public FVRPhysicalObject LastHeld;
            public int SlotFrame = -10;
            public BoardButton HoverButton;
            public StashEntry SlotEntry;
            /// <summary>
            /// PlaceKind, RectW and RectH start at -1 as their unset value.
            /// </summary>
            public int PlaceKind = -1;
            public int PlaceX, PlaceY, PlaceW, PlaceH;
            public StashEntry PlaceStack;
            public int RectW = -1, RectH = -1;
            public FVRPhysicalObject GhostFor;
            public Bounds GhostBounds;
            public Bounds SizeBounds;
            public int BaseW, BaseH;
            public string StorableReason; // why the held object can't be stashed, if so
            public GameObject GhostRoot, GhostRect;
            public Mesh GhostRectMesh;
            public bool RectValid;
            public List<MeshRenderer> GhostMeshRenderers = new List<MeshRenderer>();
            public GameObject GhostMeshRoot;
            public List<Material> GhostMaterials = new List<Material>();
            public string SizeSource;
            public float LongCm, ShortCm, DepthM;
            public string HeadTitle, HeadSub;
            public bool Visible, Valid;
            public bool OverBin;
            public StashEntry MergeTarget;
            public int X, Y, W, H;
            public Quaternion LocalRot;
            public LineRenderer Laser;
            public GameObject LaserDot;
        }

        /// <summary>
        /// Sets how a handle button moves the board or its table when dragged.
        /// </summary>
        public enum HandleMode { MoveY, MoveX, Yaw, Pitch, TableHeight, TableSlide }

        /// <summary>
        /// A pressable panel or drag handle. It has separate Normal, HoverMat, LitMat and LockedMat
        /// materials to swap between, and OnPress runs on activation.
        /// </summary>
        public class BoardButton
        {
            public string Name;
            public Vector3 LocalPos;
            public Vector2 Size;
            public MeshRenderer Renderer;
            public Material Normal, HoverMat, LitMat;
            public TextMesh Label;
            public Action OnPress;
            public bool IsHandle;
            public Transform Root;
            public string Hint;
            public Vector3 Extent;
            public float Pad;
            public HandleMode Mode;
            public Material LockedMat;
            public bool Hover, Lit;
            public int Layer;
        }

        private class SlotText
        {
            public GameObject Go;
            public TextMesh Main, Shadow;
            public string Full;
            public float MaxW;
            public int FitPass, FitFrame;
            /// <summary>
            /// Writes the same text to the shadow copy so both stay in step. A slot text may have
            /// no shadow.
            /// </summary>
            public void SetText(string t)
            {
                Main.text = t;
                if (Shadow != null) { Shadow.text = t; }
            }
        }

        /// <summary>
        /// Visual state of one grid cell: its text lines, fill object, mesh and loading state.
        /// Texts starts as an empty list.
        /// </summary>
        private class Slot
        {
            public List<SlotText> Texts = new List<SlotText>();
            public float TextZ = -0.0025f;
            public GameObject Fill;
            public Mesh Mesh;
            public SlotState State;
            public float W, H;
            public float CaliberMax;
            public float Pad;
        }

        /// <summary>
        /// Holds rounds left over from entry From that belong to Page.
        /// </summary>
        private class Remainder
        {
            public StashPage Page;
            public StashEntry From;
            public List<string> Rounds;
        }

        private enum ModalKind { None, Confirm, Options }

        private enum SlotState { Loading, Loaded, Error, MissingParts, NotShown }
    }

    // ---------------- save data ----------------

    [Serializable]
    public class StashData
    {
        /// <summary>
        /// New save data starts at version 2 with empty group and page lists.
        /// </summary>
        public int Version = 2;
        public List<StashGroup> Groups = new List<StashGroup>();
        public int CurrentGroup;
        public List<StashPage> Pages = new List<StashPage>();
    }

    [Serializable]
    public class StashGroup
    {
        public string Name;
        public List<StashPage> Pages = new List<StashPage>();
        public int LastPage;
        /// <summary>
        /// Grid and table sizes are kept per group, so each group can have its own layout.
        /// </summary>
        public int Cols, Rows;
        public int ScalePercent;
        public int TableLengthCm, TableDepthCm;
        public int TableOn;
        public bool TableHeightSet;
        public float TableHeight;
        public bool TableForwardSet;
        public float TableForward;
        public int AmmoMode;
    }

    [Serializable]
    public class StashPage
    {
        public List<StashEntry> Entries = new List<StashEntry>();
    }

    [Serializable]
    public class StashEntry
    {
        public string Id;
        public int X, Y, W, H;
        public string ItemID;
        public string DisplayName;
        public string VaultJson;
        public string Caliber;
        public int Capacity;
        public float LongCm, ShortCm;
        /// <summary>
        /// Defaults to identity because a default Quaternion is all zeros and is not a valid
        /// rotation.
        /// </summary>
        public Quaternion LocalRot = Quaternion.identity;
        /// <summary>
        /// Proxies and Parts start empty, never null, for newly created entries.
        /// </summary>
        public List<string> Proxies = new List<string>();
        public List<PartState> Parts = new List<PartState>();
    }

    [Serializable]
    public class PartState
    {
        /// <summary>
        /// Path, Type and Index locate a part, and Values holds its saved settings as strings.
        /// </summary>
        public string Path;
        public string Type;
        public int Index;
        public List<string> Values = new List<string>();
    }

    /// <summary>
    /// A pointer target on the board. Kind and Target say which surface, button, handle or slot it
    /// stands for.
    /// </summary>
    public class BoardPointable : FVRPointable
    {
        public enum PointKind { Surface, Button, Handle, Slot }
        public Board Owner;
        public PointKind Kind;
        public object Target;

        public override void OnPoint(FVRViveHand hand)
        {
            // The base handling runs first. The event is passed to Owner only when one is set.
            base.OnPoint(hand);
            if (Owner != null) { Owner.OnPointed(this, hand); }
        }

        public override void EndPoint(FVRViveHand hand)
        {
            // Point-end follows the same order: base first, then Owner if it is set.
            base.EndPoint(hand);
            if (Owner != null) { Owner.OnPointEnded(this, hand); }
        }
    }
}
