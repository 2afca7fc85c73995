using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    /// <summary>
    /// Parts whose SpawnedFromId has no ItemSpawnerID entry can be dropped when a vault file is spawned.
    /// While a board row is spawned, a blank SpawnedFromId is filled with the item's own ItemID and a
    /// temporary ItemSpawnerID entry is added for keys that are missing; Revert undoes both.
    /// Switched by FixMissingSpawnerIds.
    /// </summary>
    internal static class SpawnerIdShim
    {
        /// <summary>
        /// The reflected field is cached. A failed lookup is remembered so it is not retried on
        /// every spawn.
        /// </summary>
        private static System.Reflection.FieldInfo _dicField;
        private static bool _dicLookupFailed;

        private static Dictionary<string, ItemSpawnerID> GetDic()
        {
            if (_dicLookupFailed) return null;
            try
            {
                if (_dicField == null)
                {
                    _dicField = typeof(IM).GetField("SpawnerIDDic", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                }
                // A missing IM.Instance is not remembered as a failure, so a later call can still
                // find the dictionary.
                if (_dicField == null || IM.Instance == null) { _dicLookupFailed = _dicField == null; return null; }
                return _dicField.GetValue(IM.Instance) as Dictionary<string, ItemSpawnerID>;
            }
            catch (Exception e)
            {
                _dicLookupFailed = true;
                StashBoardPlugin.Log.LogWarning("Spawner ID fix unavailable: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Call before the vault file is spawned; undo with Revert.
        /// </summary>
        public static Token Apply(VaultFile vf)
        {
            Token t = new Token();
            // With the switch off, an empty token is returned, and Revert on it changes nothing.
            if (!StashBoardPlugin.FixMissingSpawnerIds.Value) return t;
            Dictionary<string, ItemSpawnerID> dic = GetDic();
            if (dic == null || vf == null || vf.Objects == null) return t;
            foreach (VaultObject o in vf.Objects)
            {
                if (o == null || o.Elements == null) continue;
                foreach (VaultElement e in o.Elements)
                {
                    if (e == null || string.IsNullOrEmpty(e.ObjectID)) continue;
                    FVRObject fo;
                    // Only objects found in IM.OD are touched. The FVRObject changed here comes
                    // from that shared dictionary, so the change is seen everywhere until Revert.
                    if (!IM.OD.TryGetValue(e.ObjectID, out fo) || fo == null) continue;
                    string sfid = fo.SpawnedFromId;
                    if (string.IsNullOrEmpty(sfid))
                    {
                        // FilledSpawnedFrom and OriginalSpawnedFrom are kept in step by index, and
                        // the original blank value (null or empty) is restored as is.
                        t.FilledSpawnedFrom.Add(fo);
                        t.OriginalSpawnedFrom.Add(fo.SpawnedFromId);
                        fo.SpawnedFromId = fo.ItemID;
                        sfid = fo.ItemID;
                    }
                    // An existing entry is never replaced. A key added once in this loop also
                    // counts as existing for later elements with the same ID.
                    if (string.IsNullOrEmpty(sfid) || dic.ContainsKey(sfid)) continue;
                    var d = ScriptableObject.CreateInstance<ItemSpawnerID>();
                    d.name = "StashBoardTemp_" + sfid;
                    d.ItemID = sfid;
                    d.DisplayName = fo.DisplayName;
                    d.MainObject = fo;
                    d.IsDisplayedInMainEntry = false;
                    // AddedKeys and Dummies are kept in step by index; Revert relies on this
                    // pairing.
                    dic[sfid] = d;
                    t.AddedKeys.Add(sfid);
                    t.Dummies.Add(d);
                }
            }
            if (t.AddedKeys.Count > 0)
                StashBoardPlugin.Detail("Temporarily added spawner IDs so these parts are not dropped: " + string.Join(", ", t.AddedKeys.ToArray()));
            return t;
        }

        /// <summary>
        /// True if the fix is on and available and the item's ID is known to the object dictionary.
        /// </summary>
        public static bool CanFix(FVRObject fo)
        {
            if (fo == null || !StashBoardPlugin.FixMissingSpawnerIds.Value || string.IsNullOrEmpty(fo.ItemID)) return false;
            FVRObject vo;
            // This calls GetDic, so it is false while IM.Instance is null or the field lookup has
            // failed.
            return GetDic() != null && IM.OD.TryGetValue(fo.ItemID, out vo) && vo != null;
        }

        /// <summary>
        /// Fixes one already spawned object and everything nested into it (children and
        /// quick belt slots). A missing SpawnedFromId is filled with the object's own ItemID,
        /// and a temporary ItemSpawnerID entry is added if the key is not there.
        /// </summary>
        public static Token ApplyForObject(FVRPhysicalObject o)
        {
            Token t = new Token();
            if (o == null || !StashBoardPlugin.FixMissingSpawnerIds.Value) return t;
            Dictionary<string, ItemSpawnerID> dic = GetDic();
            if (dic == null) return t;
            // The true argument includes inactive children; the object itself is also in the list.
            List<FVRPhysicalObject> all = new List<FVRPhysicalObject>(o.GetComponentsInChildren<FVRPhysicalObject>(true));
            // Quick belt contents are added as well. An object found both ways is handled twice,
            // but the second pass finds its ID already filled and its key present.
            foreach (FVRPhysicalObject sc in SlotContents(o))
            {
                if (sc != null) all.AddRange(sc.GetComponentsInChildren<FVRPhysicalObject>(true));
            }
            foreach (FVRPhysicalObject p in all)
            {
                FVRObject fo = p != null ? p.ObjectWrapper : null;
                if (fo == null || string.IsNullOrEmpty(fo.ItemID)) continue;
                FVRObject vo;
                if (!IM.OD.TryGetValue(fo.ItemID, out vo) || vo == null) continue;
                string sfid = fo.SpawnedFromId;
                if (string.IsNullOrEmpty(sfid))
                {
                    t.FilledSpawnedFrom.Add(fo);
                    t.OriginalSpawnedFrom.Add(fo.SpawnedFromId);
                    fo.SpawnedFromId = fo.ItemID;
                    sfid = fo.ItemID;
                }
                // Unlike Apply, there is no blank-ID check here, because fo.ItemID was already
                // checked as non-empty before being used as the fill.
                if (dic.ContainsKey(sfid) || t.AddedKeys.Contains(sfid)) continue;
                var d = ScriptableObject.CreateInstance<ItemSpawnerID>();
                d.name = "StashBoardTemp_" + sfid;
                d.ItemID = sfid;
                d.DisplayName = fo.DisplayName;
                d.MainObject = fo;
                d.IsDisplayedInMainEntry = false;
                dic[sfid] = d;
                t.AddedKeys.Add(sfid);
                t.Dummies.Add(d);
            }
            return t;
        }

        /// <summary>
        /// Objects held in the quick belt slots of a spawned object, also those of
        /// nested slotted objects and of its attachments.
        /// </summary>
        public static List<FVRPhysicalObject> SlotContents(FVRPhysicalObject o)
        {
            List<FVRPhysicalObject> list = new List<FVRPhysicalObject>();
            try
            {
                CollectSlotted(o, list, 0);
            }
            catch (Exception) { /* the board spawn must never break because of this */ }
            return list;
        }

        private static void CollectSlotted(FVRPhysicalObject o, List<FVRPhysicalObject> list, int depth)
        {
            // The depth limit of 8 stops the recursion when slots or attachments lead back to an
            // object already visited.
            if (o == null || depth > 8) return;
            if (o.Slots != null)
            {
                foreach (FVRQuickBeltSlot s in o.Slots)
                {
                    FVRPhysicalObject c = s != null ? s.CurObject : null;
                    // The Contains check keeps each slotted object in the list only once.
                    if (c == null || c == o || list.Contains(c)) continue;
                    list.Add(c);
                    CollectSlotted(c, list, depth + 1);
                }
            }
            if (o.AttachmentMounts != null)
            {
                foreach (FVRFireArmAttachmentMount m in o.AttachmentMounts)
                {
                    if (m == null || m.AttachmentsList == null) continue;
                    foreach (FVRFireArmAttachment a in m.AttachmentsList)
                    {
                        // Attachments are only searched for their own slots; they are not added to
                        // the list themselves.
                        if (a != null && a != o) CollectSlotted(a, list, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the temporary keys again and restores the filled SpawnedFromIds.
        /// Only removes the dictionary entry if it is still the dummy we added.
        /// </summary>
        public static void Revert(Token t)
        {
            if (t == null || t.Reverted) return;
            // Marked first, so a second Revert on the same token does nothing, even if this one
            // throws.
            t.Reverted = true;
            Dictionary<string, ItemSpawnerID> dic = GetDic();
            if (dic != null)
            {
                for (int i = 0; i < t.AddedKeys.Count; i++)
                {
                    ItemSpawnerID cur;
                    // If something else has put its own entry under the key since Apply, that
                    // entry is left in place.
                    if (dic.TryGetValue(t.AddedKeys[i], out cur) && cur == t.Dummies[i])
                    {
                        dic.Remove(t.AddedKeys[i]);
                    }
                }
            }
            // IDs are restored even when the dictionary can no longer be reached.
            for (int i = 0; i < t.FilledSpawnedFrom.Count; i++)
            {
                if (t.FilledSpawnedFrom[i] != null) t.FilledSpawnedFrom[i].SpawnedFromId = t.OriginalSpawnedFrom[i];
            }
        }

        public static int CountElements(VaultFile vf)
        {
            int c = 0;
            if (vf == null || vf.Objects == null) return 0;
            foreach (VaultObject o in vf.Objects)
            {
                if (o != null && o.Elements != null) c += o.Elements.Count;
            }
            return c;
        }

        /// <summary>
        /// Returned by the Apply methods and consumed once by Revert.
        /// </summary>
        public class Token
        {
            public bool Reverted;
            public readonly List<string> AddedKeys = new List<string>();
            public readonly List<ItemSpawnerID> Dummies = new List<ItemSpawnerID>();
            public readonly List<FVRObject> FilledSpawnedFrom = new List<FVRObject>();
            public readonly List<string> OriginalSpawnedFrom = new List<string>();
        }
    }
}
