// Stand-in for the game's (FistVR) vault: the saved-item file format and VaultSystem, which scans
// items into files and spawns files back (the real game assembly is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public enum VaultFileType
    {
        Misc,
        Scenario,
    }

    /// <summary>A saved set of items: one VaultObject per item.</summary>
    [Serializable]
    public class VaultFile
    {
        public string FileName = string.Empty;
        public VaultFileType Type;
        public List<VaultObject> Objects = new List<VaultObject>();
    }

    /// <summary>One item with what is attached to it: element 0 is the item itself.</summary>
    [Serializable]
    public class VaultObject
    {
        public int Index;
        public int IsContainedIn = -1;
        public int QuickbeltSlotIndex = -1;
        public int InSlotOfRootObjectIndex = -1;
        public int InSlotOfElementIndex = -1;
        public List<VaultElement> Elements = new List<VaultElement>();
    }

    /// <summary>One part of an item, by ItemID and pose.</summary>
    [Serializable]
    public class VaultElement
    {
        public string ObjectID;
        public int Index;
        public string Type;
        public Vector3 PosOffset;
        public Vector3 OrientationForward;
        public Vector3 OrientationUp;
        /// <summary>The Index of the element this one is attached to, or -1.</summary>
        public int ObjectAttachedTo = -1;
        /// <summary>The index of the mount in that element's AttachmentMounts, or -1.</summary>
        public int MountAttachedTo = -1;
        public List<FireArmRoundClass> LoadedRoundsInChambers = new List<FireArmRoundClass>();
        public List<FireArmRoundClass> LoadedRoundsInMag = new List<FireArmRoundClass>();
        public List<string> GenericStrings = new List<string>();
        public List<int> GenericInts = new List<int>();
        public List<Vector3> GenericVector3s = new List<Vector3>();
        public List<Quaternion> GenericRotations = new List<Quaternion>();
    }

    /// <summary>
    /// Scans items into vault files and spawns files back. Elements whose ObjectID the object
    /// dictionary does not know (or whose item has no spawner ID) are dropped on spawning.
    /// Spawning runs as a coroutine: the objects come out on the next frame, then the callback.
    /// </summary>
    public static class VaultSystem
    {
        private static VaultSystemRunner s_runner;
        private static int s_loading;

        /// <summary>Writes the item and its registered attachments as one VaultObject, posed
        /// relative to the item.</summary>
        public static bool ScanObjectToVaultFile(VaultFile f, FVRPhysicalObject obj)
        {
            if (f == null || obj == null || obj.ObjectWrapper == null || !obj.GetIsSaveLoadable()) return false;
            if (f.Objects == null) f.Objects = new List<VaultObject>();
            WriteToVaultFileObject(new List<FVRPhysicalObject> { obj }, f, false, false, false, obj.transform);
            return true;
        }

        /// <summary>What a scene save does: writes the scene's loose items into the file.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FindAndScanObjectsInScene(VaultFile file)
        {
            if (file == null) return false;
            if (file.Objects == null) file.Objects = new List<VaultObject>();
            file.Type = VaultFileType.Scenario;
            WriteToVaultFileObject(LooseItems(), file, true, false, true, null);
            return true;
        }

        /// <summary>
        /// Spawns the file at the spawn point (or at its own world poses without spawnRelative). Drops
        /// the elements it does not know from the file at once; the objects come out on the next frame
        /// and the callback gets them. clearScene first removes the scene's loose items.
        /// lockOnSpawn holds the spawned items still; onlyObjectIndex >= 0 spawns only that object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SpawnVaultFile(VaultFile f, Transform currentSpawnPoint, bool spawnRelative, bool lockOnSpawn,
            bool clearScene, ref string errorMessage, Vector3 spawnOffset,
            Action<List<FVRPhysicalObject>> callback = null, bool logLoad = false, int onlyObjectIndex = -1)
        {
            if (f == null || f.Objects == null)
            {
                errorMessage = "No vault file to spawn.";
                return false;
            }
            if (spawnRelative && currentSpawnPoint == null)
            {
                errorMessage = "No spawn point.";
                return false;
            }
            foreach (VaultObject o in f.Objects)
            {
                if (o == null || o.Elements == null) continue;
                o.Elements.RemoveAll(e => e == null || !Known(e.ObjectID));
            }
            if (clearScene)
            {
                foreach (FVRPhysicalObject o in LooseItems()) UnityEngine.Object.Destroy(o.gameObject);
            }
            if (logLoad) Debug.Log("Loading vault file " + f.FileName + " (" + f.Objects.Count + " object(s)).");
            Runner.StartCoroutine(SpawnVaultFileRoutine(f, currentSpawnPoint, spawnRelative, lockOnSpawn, spawnOffset, callback, onlyObjectIndex));
            return true;
        }

        /// <summary>Loads a file (an item or a scene) as a coroutine the caller starts; the game's
        /// loader is busy from its first step until the objects are out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator SpawnVaultFileRoutine(VaultFile f, Transform currentSpawnPoint, bool spawnRelative,
            bool lockOnSpawn, Vector3 spawnOffset, Action<List<FVRPhysicalObject>> callback, int onlyObjectIndex)
        {
            List<FVRPhysicalObject> spawned = new List<FVRPhysicalObject>();
            s_loading++;
            GM.IsLoadingVaultFile = true;
            try
            {
                yield return null;
                if (f != null && f.Objects != null) SpawnNow(f, currentSpawnPoint, spawnRelative, lockOnSpawn, spawnOffset, onlyObjectIndex, spawned);
            }
            finally
            {
                s_loading = Math.Max(0, s_loading - 1);
                GM.IsLoadingVaultFile = s_loading > 0;
            }
            if (callback != null) callback(spawned);
        }

        private static void SpawnNow(VaultFile f, Transform spawnPoint, bool spawnRelative, bool lockOnSpawn,
            Vector3 spawnOffset, int onlyObjectIndex, List<FVRPhysicalObject> spawned)
        {
            Vector3 at = spawnRelative && spawnPoint != null ? spawnPoint.position : Vector3.zero;
            Quaternion turn = spawnRelative && spawnPoint != null ? spawnPoint.rotation : Quaternion.identity;
            // Spawned parts by the VaultObject's Index, then by the element's Index.
            var byObject = new Dictionary<int, Dictionary<int, FVRPhysicalObject>>();
            foreach (VaultObject vo in f.Objects)
            {
                if (vo == null || vo.Elements == null) continue;
                if (onlyObjectIndex >= 0 && vo.Index != onlyObjectIndex) continue;
                var parts = new Dictionary<int, FVRPhysicalObject>();
                byObject[vo.Index] = parts;
                foreach (VaultElement el in vo.Elements)
                {
                    FVRObject fo;
                    if (el == null || !Known(el.ObjectID, out fo) || parts.ContainsKey(el.Index)) continue;
                    Vector3 pos = at + turn * (el.PosOffset + spawnOffset);
                    Quaternion rot = turn * Orientation(el);
                    GameObject go = UnityEngine.Object.Instantiate(fo.GetGameObject(), pos, rot);
                    go.SetActive(true);
                    FVRPhysicalObject p = go.GetComponent<FVRPhysicalObject>();
                    if (p == null)
                    {
                        UnityEngine.Object.Destroy(go);
                        continue;
                    }
                    if (p.ObjectWrapper == null) p.ObjectWrapper = fo;
                    LoadRounds(p, el);
                    if (lockOnSpawn) p.SetIsKinematicLocked(true);
                    parts[el.Index] = p;
                    spawned.Add(p);
                }
                // Attachments go back onto their mounts, keeping the poses just set.
                foreach (VaultElement el in vo.Elements)
                {
                    FVRPhysicalObject part, host;
                    if (el == null || el.ObjectAttachedTo < 0 || !parts.TryGetValue(el.Index, out part)) continue;
                    FVRFireArmAttachment a = part as FVRFireArmAttachment;
                    if (a == null || !parts.TryGetValue(el.ObjectAttachedTo, out host)) continue;
                    if (el.MountAttachedTo < 0 || el.MountAttachedTo >= host.AttachmentMounts.Count) continue;
                    a.AttachToMount(host.AttachmentMounts[el.MountAttachedTo], false);
                }
            }
            // Items that were in a container's slots go back into them.
            foreach (VaultObject vo in f.Objects)
            {
                Dictionary<int, FVRPhysicalObject> parts, owner;
                FVRPhysicalObject item, container;
                if (vo == null || vo.InSlotOfRootObjectIndex < 0 || !byObject.TryGetValue(vo.Index, out parts)) continue;
                if (!parts.TryGetValue(0, out item) || !byObject.TryGetValue(vo.InSlotOfRootObjectIndex, out owner)) continue;
                if (!owner.TryGetValue(Math.Max(0, vo.InSlotOfElementIndex), out container) || container.Slots == null) continue;
                if (vo.QuickbeltSlotIndex >= 0 && vo.QuickbeltSlotIndex < container.Slots.Length && container.Slots[vo.QuickbeltSlotIndex] != null)
                    item.SetQuickBeltSlot(container.Slots[vo.QuickbeltSlotIndex]);
            }
        }

        /// <summary>
        /// Writes each item (with its registered attachments) as one VaultObject. linkSlots records
        /// which listed item's slot an item sits in; clearFirst empties the file first; worldSpace
        /// writes world poses, otherwise poses relative to origin.
        /// </summary>
        private static void WriteToVaultFileObject(List<FVRPhysicalObject> objs, VaultFile f, bool linkSlots, bool clearFirst,
            bool worldSpace, Transform origin)
        {
            if (f.Objects == null) f.Objects = new List<VaultObject>();
            if (clearFirst) f.Objects.Clear();
            Vector3 basePos = Vector3.zero;
            Quaternion inv = Quaternion.identity;
            if (!worldSpace && origin != null)
            {
                basePos = origin.position;
                inv = Quaternion.Inverse(origin.rotation);
            }
            var written = new List<KeyValuePair<VaultObject, List<FVRPhysicalObject>>>();
            foreach (FVRPhysicalObject o in objs)
            {
                if (o == null || o.ObjectWrapper == null) continue;
                List<FVRPhysicalObject> parts = PartsOf(o);
                var vo = new VaultObject { Index = f.Objects.Count };
                for (int i = 0; i < parts.Count; i++)
                {
                    FVRPhysicalObject p = parts[i];
                    Transform t = p.transform;
                    var el = new VaultElement
                    {
                        ObjectID = p.ObjectWrapper.ItemID,
                        Index = i,
                        Type = p.GetType().Name,
                        PosOffset = inv * (t.position - basePos),
                        OrientationForward = inv * t.forward,
                        OrientationUp = inv * t.up,
                    };
                    FVRFireArmAttachment a = p as FVRFireArmAttachment;
                    if (a != null && a.curMount != null)
                    {
                        el.ObjectAttachedTo = parts.IndexOf(a.curMount.MyObject);
                        el.MountAttachedTo = a.curMount.MyObject.AttachmentMounts.IndexOf(a.curMount);
                    }
                    SaveRounds(p, el);
                    vo.Elements.Add(el);
                }
                f.Objects.Add(vo);
                written.Add(new KeyValuePair<VaultObject, List<FVRPhysicalObject>>(vo, parts));
            }
            if (!linkSlots) return;
            foreach (var item in written)
            {
                FVRQuickBeltSlot slot = item.Value[0].QuickbeltSlot;
                if (slot == null) continue;
                foreach (var owner in written)
                {
                    int slotIndex = -1, elementIndex = -1;
                    for (int e = 0; e < owner.Value.Count && slotIndex < 0; e++)
                    {
                        FVRQuickBeltSlot[] slots = owner.Value[e].Slots;
                        slotIndex = slots != null ? Array.IndexOf(slots, slot) : -1;
                        elementIndex = e;
                    }
                    if (slotIndex < 0 || owner.Key == item.Key) continue;
                    item.Key.IsContainedIn = owner.Key.Index;
                    item.Key.InSlotOfRootObjectIndex = owner.Key.Index;
                    item.Key.InSlotOfElementIndex = elementIndex;
                    item.Key.QuickbeltSlotIndex = slotIndex;
                    break;
                }
            }
        }

        /// <summary>The item and its registered attachments whose mount's item is written before them.</summary>
        private static List<FVRPhysicalObject> PartsOf(FVRPhysicalObject o)
        {
            var parts = new List<FVRPhysicalObject> { o };
            var pending = new List<FVRFireArmAttachment>();
            if (o.Attachments != null)
                foreach (FVRFireArmAttachment a in o.Attachments)
                    if (a != null && a.ObjectWrapper != null && a.curMount != null && !pending.Contains(a)) pending.Add(a);
            bool progress = true;
            while (progress && pending.Count > 0)
            {
                progress = false;
                for (int i = 0; i < pending.Count; i++)
                {
                    FVRPhysicalObject host = pending[i].curMount.MyObject;
                    if (host == null || !parts.Contains(host)) continue;
                    parts.Add(pending[i]);
                    pending.RemoveAt(i);
                    progress = true;
                    break;
                }
            }
            return parts;
        }

        private static void SaveRounds(FVRPhysicalObject p, VaultElement el)
        {
            FVRFireArmMagazine mag = p as FVRFireArmMagazine;
            if (mag != null)
            {
                for (int i = 0; i < mag.m_numRounds; i++)
                {
                    FVRLoadedRound r = mag.LoadedRounds != null && i < mag.LoadedRounds.Length ? mag.LoadedRounds[i] : null;
                    el.LoadedRoundsInMag.Add(r != null ? r.LR_Class : default(FireArmRoundClass));
                }
                return;
            }
            FVRFireArmClip clip = p as FVRFireArmClip;
            if (clip != null)
                for (int i = 0; i < clip.m_numRounds; i++) el.LoadedRoundsInMag.Add(default(FireArmRoundClass));
        }

        private static void LoadRounds(FVRPhysicalObject p, VaultElement el)
        {
            List<FireArmRoundClass> rounds = el.LoadedRoundsInMag ?? new List<FireArmRoundClass>();
            FVRFireArmMagazine mag = p as FVRFireArmMagazine;
            if (mag != null)
            {
                if (mag.LoadedRounds != null) Array.Clear(mag.LoadedRounds, 0, mag.LoadedRounds.Length);
                mag.m_numRounds = 0;
                foreach (FireArmRoundClass c in rounds) mag.AddRound(c);
                return;
            }
            FVRFireArmClip clip = p as FVRFireArmClip;
            if (clip != null) clip.m_numRounds = Math.Min(rounds.Count, clip.m_capacity);
        }

        private static Quaternion Orientation(VaultElement el)
        {
            if (el.OrientationForward.sqrMagnitude < 1e-8f) return Quaternion.identity;
            Vector3 up = el.OrientationUp.sqrMagnitude < 1e-8f ? Vector3.up : el.OrientationUp;
            return Quaternion.LookRotation(el.OrientationForward, up);
        }

        private static bool Known(string id)
        {
            FVRObject fo;
            return Known(id, out fo);
        }

        /// <summary>An element can spawn when its item is in the dictionary with a prefab and a spawner ID.</summary>
        private static bool Known(string id, out FVRObject fo)
        {
            fo = null;
            if (string.IsNullOrEmpty(id) || !IM.OD.TryGetValue(id, out fo) || fo == null) return false;
            return fo.GetGameObject() != null && IM.HasSpawnedID(fo.SpawnedFromId);
        }

        /// <summary>The scene's loose items: active, saveable, not held, not attached and not part of another item.</summary>
        private static List<FVRPhysicalObject> LooseItems()
        {
            var list = new List<FVRPhysicalObject>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go == null || !go.activeInHierarchy) continue;
                foreach (FVRPhysicalObject o in go.GetComponents<FVRPhysicalObject>())
                {
                    if (o.ObjectWrapper == null || !o.GetIsSaveLoadable() || o.IsHeld) continue;
                    FVRFireArmAttachment a = o as FVRFireArmAttachment;
                    if (a != null && a.curMount != null) continue;
                    Transform parent = o.transform.parent;
                    if (parent != null && parent.GetComponentInParent<FVRPhysicalObject>() != null) continue;
                    list.Add(o);
                }
            }
            return list;
        }

        private static VaultSystemRunner Runner
        {
            get
            {
                if (s_runner == null) s_runner = new GameObject("VaultSystem").AddComponent<VaultSystemRunner>();
                return s_runner;
            }
        }

        internal static void ResetStatics()
        {
            s_runner = null;
            s_loading = 0;
        }
    }

    /// <summary>Runs the vault's coroutines.</summary>
    internal sealed class VaultSystemRunner : MonoBehaviour
    {
    }
}
