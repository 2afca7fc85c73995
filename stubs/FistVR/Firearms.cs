// Stand-in for the game's (FistVR) firearms and ammunition: guns and chambers, magazines, clips,
// speedloaders, rounds with their proxy rounds, folding stocks, attachments and mounts (the real game
// assembly is not available here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class FVRFireArm : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FVRFireArmMagazine Magazine;
        public bool UsesMagazines = true;
        public bool HasActiveShoulderStock = true;
        public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();

        public virtual List<FVRFireArmChamber> GetChambers()
        {
            return FChambers;
        }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public bool IsFull;
        public bool IsSpent;
    }

    /// <summary>One round in a magazine.</summary>
    [Serializable]
    public class FVRLoadedRound
    {
        public FireArmRoundClass LR_Class;
        public FVRObject LR_ObjectWrapper;
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public int m_capacity;
        public int m_numRounds;
        public bool IsInfinite;

        /// <summary>The rounds, bottom first: the top round is LoadedRounds[m_numRounds - 1].</summary>
        public FVRLoadedRound[] LoadedRounds = new FVRLoadedRound[0];

        protected virtual void Awake()
        {
            Fit(Math.Max(m_capacity, m_numRounds));
        }

        private void Fit(int length)
        {
            if (LoadedRounds == null) LoadedRounds = new FVRLoadedRound[0];
            if (LoadedRounds.Length < length) Array.Resize(ref LoadedRounds, length);
        }

        public bool HasARound()
        {
            return m_numRounds > 0;
        }

        /// <summary>Host side (and the vault): puts a round of the class on top; false when full.</summary>
        public bool AddRound(FireArmRoundClass rClass)
        {
            if (m_numRounds >= m_capacity) return false;
            Fit(m_capacity);
            LoadedRounds[m_numRounds] = new FVRLoadedRound { LR_Class = rClass, LR_ObjectWrapper = AM.GetRoundSelfPrefab(RoundType, rClass) };
            m_numRounds++;
            return true;
        }

        /// <summary>Takes the top round out and returns its prefab (an infinite magazine keeps it).</summary>
        public GameObject RemoveRound()
        {
            if (m_numRounds <= 0) return null;
            int top = m_numRounds - 1;
            FVRLoadedRound r = LoadedRounds != null && top < LoadedRounds.Length ? LoadedRounds[top] : null;
            FVRObject fo = r != null ? r.LR_ObjectWrapper : null;
            if (fo == null && r != null) fo = AM.GetRoundSelfPrefab(RoundType, r.LR_Class);
            if (!IsInfinite)
            {
                if (r != null) LoadedRounds[top] = null;
                m_numRounds--;
            }
            return fo != null ? fo.GetGameObject() : null;
        }

        /// <summary>Held: follows the hand, and the one-round press thumbs the top round out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (hand == null || !hand.OneRoundPressed() || !HasARound()) return;
            GameObject prefab = RemoveRound();
            if (prefab != null) FVRFireArmRound.SpawnLoose(prefab, transform.position + transform.up * 0.05f, transform.rotation);
        }
    }

    public class FVRFireArmClip : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public int m_capacity;
        public int m_numRounds;
    }

    public class Speedloader : FVRPhysicalObject
    {
        public List<SpeedloaderChamber> Chambers = new List<SpeedloaderChamber>();
    }

    public class SpeedloaderChamber : MonoBehaviour
    {
        public FireArmRoundType Type;
        public bool IsLoaded;
        public bool IsSpent;
    }

    /// <summary>
    /// A round. Rounds palmed onto it are kept as ProxyRounds, each shown by a child object. When a
    /// held stack is let go with m_proxyDumpFlag set (armed when it is taken), its proxies drop as
    /// loose rounds.
    /// </summary>
    public class FVRFireArmRound : FVRPhysicalObject
    {
        [Serializable]
        public class ProxyRound
        {
            public GameObject GO;
            public FireArmRoundClass Class;
            public FVRObject ObjectWrapper;
        }

        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public bool isPalmable = true;
        public int MaxPalmedAmount = 9;
        public List<ProxyRound> ProxyRounds = new List<ProxyRound>();

        private bool m_proxyDumpFlag;

        public void AddProxy(FireArmRoundClass roundClass, FVRObject prefabWrapper)
        {
            var go = new GameObject("ProxyRound");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            ProxyRounds.Add(new ProxyRound { GO = go, Class = roundClass, ObjectWrapper = prefabWrapper });
        }

        /// <summary>Shows the proxies in a row beside the round, each with the round's own model.</summary>
        public void UpdateProxyDisplay()
        {
            MeshFilter own = OwnMesh();
            Vector3 basePos = Vector3.zero, baseScale = Vector3.one;
            Quaternion baseRot = Quaternion.identity;
            Vector3 step = new Vector3(0.01f, 0f, 0f);
            Material mat = null;
            if (own != null)
            {
                if (own.transform != transform)
                {
                    basePos = transform.InverseTransformPoint(own.transform.position);
                    baseRot = Quaternion.Inverse(transform.rotation) * own.transform.rotation;
                    Vector3 ls = transform.lossyScale, os = own.transform.lossyScale;
                    baseScale = new Vector3(os.x / Nz(ls.x), os.y / Nz(ls.y), os.z / Nz(ls.z));
                }
                MeshRenderer mr = own.GetComponent<MeshRenderer>();
                if (mr != null) mat = mr.sharedMaterial;
                // The row runs along the model's thinnest side, one diameter apart.
                Vector3 size = baseRot * Vector3.Scale(own.sharedMesh.bounds.size, baseScale);
                size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                if (size.x <= size.y && size.x <= size.z) step = new Vector3(size.x * 1.1f, 0f, 0f);
                else if (size.y <= size.z) step = new Vector3(0f, size.y * 1.1f, 0f);
                else step = new Vector3(0f, 0f, size.z * 1.1f);
            }
            for (int i = 0; i < ProxyRounds.Count; i++)
            {
                ProxyRound p = ProxyRounds[i];
                if (p == null || p.GO == null) continue;
                Transform t = p.GO.transform;
                if (t.parent != transform) t.SetParent(transform, false);
                t.localPosition = basePos + step * (i + 1);
                t.localRotation = baseRot;
                t.localScale = baseScale;
                MeshFilter mf = p.GO.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = own != null ? own.sharedMesh : null;
                MeshRenderer r = p.GO.GetComponent<MeshRenderer>();
                if (r != null && mat != null) r.sharedMaterial = mat;
                p.GO.SetActive(true);
            }
        }

        private static float Nz(float f) { return Mathf.Abs(f) < 1e-6f ? 1f : f; }

        /// <summary>The round's own model: the first mesh that is not a proxy's.</summary>
        private MeshFilter OwnMesh()
        {
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                bool proxy = false;
                foreach (ProxyRound p in ProxyRounds)
                    if (p != null && p.GO != null && mf.transform.IsChildOf(p.GO.transform)) { proxy = true; break; }
                if (!proxy) return mf;
            }
            return null;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            m_proxyDumpFlag = true;
        }

        /// <summary>Held: follows the hand, and the one-round press drops the last palmed round.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (hand == null || !hand.OneRoundPressed() || ProxyRounds.Count == 0) return;
            ProxyRound last = ProxyRounds[ProxyRounds.Count - 1];
            ProxyRounds.RemoveAt(ProxyRounds.Count - 1);
            DropProxy(last);
            UpdateProxyDisplay();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void EndInteraction(FVRViveHand hand)
        {
            bool dump = m_proxyDumpFlag;
            m_proxyDumpFlag = false;
            if (dump && ProxyRounds.Count > 0)
            {
                List<ProxyRound> all = new List<ProxyRound>(ProxyRounds);
                ProxyRounds.Clear();
                foreach (ProxyRound p in all) DropProxy(p);
            }
            base.EndInteraction(hand);
        }

        private void DropProxy(ProxyRound p)
        {
            if (p == null) return;
            Vector3 pos = p.GO != null ? p.GO.transform.position : transform.position;
            if (p.GO != null)
            {
                p.GO.SetActive(false);
                p.GO.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(p.GO);
            }
            if (p.ObjectWrapper != null) SpawnLoose(p.ObjectWrapper.GetGameObject(), pos, transform.rotation);
        }

        /// <summary>A live copy of a round prefab.</summary>
        internal static GameObject SpawnLoose(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            go.SetActive(true);
            return go;
        }
    }

    public class FVRFoldingStockXAxis : FVRInteractiveObject
    {
        public enum StockPos { Closed, Mid, Open }

        public FVRFireArm FireArm;
        public StockPos m_curPos = StockPos.Open;
    }

    public class FVRFoldingStockYAxis : FVRInteractiveObject
    {
        public enum StockPos { Closed, Mid, Open }

        public FVRFireArm FireArm;
        public StockPos m_curPos = StockPos.Open;
    }

    /// <summary>A part that sits on an item's mount.</summary>
    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;

        /// <summary>Puts this on the mount (keeping its pose) and registers it with the mount's item.</summary>
        public void AttachToMount(FVRFireArmAttachmentMount m, bool playSound)
        {
            if (m == null) return;
            if (curMount != null) DetachFromMount();
            curMount = m;
            if (!m.AttachmentsList.Contains(this)) m.AttachmentsList.Add(this);
            transform.SetParent(m.transform, true);
            if (m.MyObject != null) m.MyObject.RegisterAttachment(this);
        }

        public void DetachFromMount()
        {
            FVRFireArmAttachmentMount m = curMount;
            if (m == null) return;
            curMount = null;
            m.AttachmentsList.Remove(this);
            if (m.MyObject != null) m.MyObject.DeRegisterAttachment(this);
            transform.SetParent(null, true);
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (curMount != null) DetachFromMount();
            base.BeginInteraction(hand);
        }
    }

    /// <summary>A place on an item where attachments go.</summary>
    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
        public List<FVRFireArmAttachment> AttachmentsList = new List<FVRFireArmAttachment>();

        /// <summary>The item the mount belongs to (it lists the mount in its AttachmentMounts).</summary>
        public FVRPhysicalObject MyObject;
    }

    /// <summary>The part of an attachment that meets the mount.</summary>
    public class FVRFireArmAttachmentInterface : FVRInteractiveObject
    {
        public FVRFireArmAttachment Attachment;
    }
}
