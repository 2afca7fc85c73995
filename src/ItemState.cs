/*
 * Saves and restores the state of an item's moving-part scripts, and manages the proxy rounds that
 * make up a palmed round stack. CaptureParts walks the item's hierarchy and picks scripts whose
 * type name passes IsMovingPartName. For each one it records writable fields of supported types
 * and transform poses as "kind:name=value" strings. RestoreParts finds the same script again by
 * relative path, type name and index, and writes the values back by field name. The proxy helpers
 * store a stack as "itemID|class" strings and rebuild, trim, merge or split stacks through the
 * round's AddProxy and UpdateProxyDisplay. Numbers are written and parsed with the invariant
 * culture, so saved text reads back the same in any locale.
 */
using FistVR;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace StashBoard
{
    public static class ItemState
    {
        // whether a script type counts as a moving part, judged by its name
        private static bool IsMovingPart(Type t)
        {
            return IsMovingPartName(t.Name);
        }
        // Matches a script name against a fixed list and a "Fold" catch-all. Shared so the board can count parts.
        public static bool IsMovingPartName(string n)
        {
            // "Folder" is rejected before the "Fold" test because it contains "Fold".
            // "FVRFoldingStockYAxis" passes the last line, while any name containing "folder" in
            // any case returns false; both tests ignore case.
            if (string.IsNullOrEmpty(n)) return false;
            // vanilla fixed list
            if (n == "MovableWeaponPart" || n == "MovableObjectPart" || n == "ShotgunMoveableStock" ||
                n == "FlipSight" || n == "AR15HandleSightFlipper") return true;
            // catch-all: anything containing "Fold" (e.g. FVRFoldingStockYAxis), but not "Folder"
            if (n.IndexOf("Folder", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return n.IndexOf("Fold", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // How many of a list's parts are moving parts that get restored.
        public static int ApplicableParts(List<PartState> parts)
        {
            // Uses the same name test as RestoreParts, so this is how many entries a restore will
            // try, not how many will find a live script; a null list or null entries count as
            // zero.
            int n = 0;
            if (parts != null)
                foreach (var p in parts)
                    if (p != null && IsMovingPartName(p.Type)) n++;
            return n;
        }
        // every writable instance field of a type's inheritance chain, stopping at the FVR/Unity base classes.
        private static IEnumerable<FieldInfo> PartFields(Type t)
        {
            // Climbs BaseType from the concrete type and reads each level with DeclaredOnly, so a
            // field comes once per declaring class. The walk ends at the first listed game or
            // Unity base, so fields declared there are never captured or restored.
            Type cur = t;
            while (cur != null &&
                   cur != typeof(FVRInteractiveObject) && cur != typeof(FVRPhysicalObject) &&
                   cur != typeof(FVRFireArmAttachment) && cur != typeof(FVRFireArmAttachmentInterface) &&
                   cur != typeof(MonoBehaviour) && cur != typeof(Behaviour) && cur != typeof(Component) &&
                   cur != typeof(UnityEngine.Object))
            {
                foreach (var f in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue; // readonly/const are not settable meaningfully
                    yield return f;
                }
                cur = cur.BaseType;
            }
        }

        // path of t below root, joined with "/"; empty for root itself.
        private static string RelPath(Transform root, Transform t)
        {
            // Example: a script on "Stock" under "Body" under the root gives a stack of Stock,
            // Body, reversed to "Body/Stock", which Transform.Find in RestoreParts resolves back
            // to the same child.
            if (t == root) return string.Empty;
            var stack = new List<string>();
            for (Transform n = t; n != null && n != root; n = n.parent) stack.Add(n.name);
            stack.Reverse();
            return string.Join("/", stack.ToArray());
        }

        /// <summary>
        /// Returns one PartState per moving-part script that yielded at least one value; a null
        /// root gives an empty list.
        /// </summary>
        public static List<PartState> CaptureParts(FVRPhysicalObject root)
        {
            var result = new List<PartState>();
            if (root == null) return result;
            try
            {
                // Walk the whole hierarchy so parts on child objects are found too.
                // Try/catch around the whole walk so a weird hierarchy degrades to "state not saved" instead of failing the store.
                foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    Type t = mb.GetType();
                    if (!IsMovingPart(t)) continue;

                    // Type keeps only the short type name, and RestoreParts matches scripts by
                    // that name alone.
                    var ps = new PartState { Path = RelPath(root.transform, mb.transform), Type = t.Name };
                    // index among scripts of the same type on the same object
                    var sameScripts = mb.GetComponents(t);
                    // With two scripts of one type on an object, the second gets Index 1;
                    // RestoreParts counts same-named scripts in component order to find it again.
                    ps.Index = Array.IndexOf(sameScripts, mb);

                    // The transform is part of the state for parts that animate by moving it.
                    if (mb.transform != root.transform)
                    {
                        // "@self" holds seven numbers: local position x,y,z then rotation x,y,z,w.
                        // A script on the root is skipped, since the root's transform is the
                        // item's own placement.
                        var lp = mb.transform.localPosition; var lr = mb.transform.localRotation;
                        ps.Values.Add("t:@self=" + F(lp.x) + "," + F(lp.y) + "," + F(lp.z) + "," +
                                                       F(lr.x) + "," + F(lr.y) + "," + F(lr.z) + "," + F(lr.w));
                    }

                    // every supported field, regardless of name
                    foreach (var fi in PartFields(t))
                    {
                        // The kind letters b, i, f, e, v, q and t written here are the ones the
                        // RestoreParts switch reads; fields of any other type are not saved.
                        object v = fi.GetValue(mb);
                        Type ft = fi.FieldType;
                        if (ft == typeof(bool)) ps.Values.Add("b:" + fi.Name + "=" + ((bool)v ? "1" : "0"));
                        else if (ft == typeof(int)) ps.Values.Add("i:" + fi.Name + "=" + ((int)v).ToString(Inv));
                        else if (ft == typeof(float)) ps.Values.Add("f:" + fi.Name + "=" + ((float)v).ToString("R", Inv));
                        else if (ft.IsEnum) ps.Values.Add("e:" + fi.Name + "=" + Convert.ToInt32(v, Inv).ToString(Inv));
                        else if (ft == typeof(Vector3))
                        { var vec = (Vector3)v; ps.Values.Add("v:" + fi.Name + "=" + F(vec.x) + "," + F(vec.y) + "," + F(vec.z)); }
                        else if (ft == typeof(Quaternion))
                        { var q = (Quaternion)v; ps.Values.Add("q:" + fi.Name + "=" + F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w)); }
                        else if (ft == typeof(GameObject) || ft == typeof(Transform))
                        {
                            // GameObject/Transform references: store the local pose of the referenced child
                            var go = v as GameObject; Transform tf = go != null ? go.transform : v as Transform;
                            // Null references, the root and objects outside the root's hierarchy
                            // are skipped, so a restore never moves the item itself or anything it
                            // is not parent of.
                            if (tf == null || tf == root.transform || !tf.IsChildOf(root.transform)) continue; // only children below the root
                            var lp = tf.localPosition; var lr = tf.localRotation;
                            ps.Values.Add("t:" + fi.Name + "=" + F(lp.x) + "," + F(lp.y) + "," + F(lp.z) + "," + F(lr.x) + "," + F(lr.y) + "," + F(lr.z) + "," + F(lr.w));
                        }
                    }
                    // Scripts that yielded no values are left out, so the list can be shorter than
                    // the number of moving-part scripts.
                    if (ps.Values.Count > 0) result.Add(ps);
                }
            }
            catch (Exception e)
            {
                // Parts captured before the exception stay in the returned list.
                StashBoardPlugin.Log.LogWarning("Could not read moving parts of " + root.name + ": " + e.Message);
            }
            return result;
        }
        private static string F(float v) { return v.ToString("R", Inv); }

        /// <summary>
        /// Returns how many entries were matched to a live script; a part is counted before its
        /// values are written, so a part whose values fail to parse still counts.
        /// </summary>
        public static int RestoreParts(FVRPhysicalObject root, List<PartState> parts)
        {
            if (root == null || parts == null || parts.Count == 0) return 0;
            int n = 0;
            foreach (var p in parts)
            {
                // same filter as ApplicableParts
                if (p == null || !IsMovingPartName(p.Type)) continue;
                try
                {
                    // An empty path means the root itself, matching RelPath's result for the root.
                    Transform at = string.IsNullOrEmpty(p.Path) ? root.transform : root.transform.Find(p.Path);
                    if (at == null) continue;
                    MonoBehaviour mb = null; int seen = 0;
                    // Index picks one of several scripts with the same name
                    foreach (var c in at.GetComponents<MonoBehaviour>())
                    {
                        if (c == null || c.GetType().Name != p.Type) continue;
                        // The post-increment compares before counting up, so Index 0 picks the
                        // first script with that name.
                        if (seen++ == p.Index) { mb = c; break; }
                    }
                    if (mb == null) continue;
                    n++; // matched and assigned.

                    // Keeps the first field seen for a name; PartFields starts at the concrete
                    // type, so the most derived declaration wins.
                    var byName = new Dictionary<string, FieldInfo>();
                    //Restore field values to parts that are movable
                    foreach (var fi in PartFields(mb.GetType())) if (!byName.ContainsKey(fi.Name)) byName[fi.Name] = fi;

                    foreach (var raw in p.Values)
                    {
                        int colon = raw.IndexOf(':'), eq = raw.IndexOf('=');
                        // Only entries with a one-letter kind, a colon at index 1 and an '=' are
                        // read. Example: "f:m_angle=12.5" gives kind f, name "m_angle", value
                        // "12.5".
                        if (colon != 1 || eq < 0) continue;
                        char kind = raw[0]; string name = raw.Substring(2, eq - 2), val = raw.Substring(eq + 1);
                        if (name == "@self")
                        {
                            var cc = val.Split(',');
                            // Needs exactly seven numbers and is skipped for a script on the root,
                            // the same rule as capture.
                            if (cc.Length == 7 && mb.transform != root.transform)
                            {
                                mb.transform.localPosition = new Vector3(float.Parse(cc[0], Inv), float.Parse(cc[1], Inv), float.Parse(cc[2], Inv));
                                mb.transform.localRotation = new Quaternion(float.Parse(cc[3], Inv), float.Parse(cc[4], Inv), float.Parse(cc[5], Inv), float.Parse(cc[6], Inv));
                            }
                            continue;
                        }
                        FieldInfo fi;
                        if (!byName.TryGetValue(name, out fi)) continue; // renamed/removed field: skip
                        switch (kind)
                        {
                            // Each case writes only when the field's current type fits the saved
                            // kind, so a field that changed type is left alone. A parse error
                            // throws and skips the rest of this part's values.
                            case 'b': if (fi.FieldType == typeof(bool)) fi.SetValue(mb, val == "1"); break;
                            case 'i': if (fi.FieldType == typeof(int)) fi.SetValue(mb, int.Parse(val, Inv)); break;
                            case 'f': if (fi.FieldType == typeof(float)) fi.SetValue(mb, float.Parse(val, Inv)); break;
                            case 'e': if (fi.FieldType.IsEnum) fi.SetValue(mb, Enum.ToObject(fi.FieldType, int.Parse(val, Inv))); break;
                            case 'v':
                                var vc = val.Split(',');
                                if (fi.FieldType == typeof(Vector3) && vc.Length == 3)
                                    fi.SetValue(mb, new Vector3(float.Parse(vc[0], Inv), float.Parse(vc[1], Inv), float.Parse(vc[2], Inv)));
                                break;
                            case 'q':
                                var qc = val.Split(',');
                                if (fi.FieldType == typeof(Quaternion) && qc.Length == 4)
                                    fi.SetValue(mb, new Quaternion(float.Parse(qc[0], Inv), float.Parse(qc[1], Inv), float.Parse(qc[2], Inv), float.Parse(qc[3], Inv)));
                                break;
                            case 't': // Transform references: write the child's pose, keep the reference so it still points at the live object
                                {
                                    // The pose is written to whatever the field references now,
                                    // not the object it pointed at when captured.
                                    object referenced = fi.GetValue(mb);
                                    GameObject go = referenced as GameObject; Transform target = go != null ? go.transform : referenced as Transform;
                                    var tc = val.Split(',');
                                    if (target == null || tc.Length != 7) break;
                                    target.localPosition = new Vector3(float.Parse(tc[0], Inv), float.Parse(tc[1], Inv), float.Parse(tc[2], Inv));
                                    target.localRotation = new Quaternion(float.Parse(tc[3], Inv), float.Parse(tc[4], Inv), float.Parse(tc[5], Inv), float.Parse(tc[6], Inv));
                                }
                                break;
                            // Kinds r, s and u, and any kind not listed, are ignored; the
                            // switch has no default.
                            case 'r':
                            case 's':
                            case 'u':
                                break;
                        }
                    }

                    // Folding stocks: the firearm's shoulder-stock flag follows the restored stock position.
                    if (mb is FVRFoldingStockYAxis sy && sy.FireArm != null)
                        sy.FireArm.HasActiveShoulderStock = (sy.m_curPos == FVRFoldingStockYAxis.StockPos.Open);
                    // Runs after the value loop, so m_curPos holds the restored position; X-axis
                    // stocks follow the same rule as Y-axis ones.
                    if (mb is FVRFoldingStockXAxis sx && sx.FireArm != null)
                        sx.FireArm.HasActiveShoulderStock = (sx.m_curPos == FVRFoldingStockXAxis.StockPos.Open);
                }
                catch (Exception e)
                {
                    // A failing part is logged and the loop goes on with the next one; it stays
                    // counted in n if it was matched.
                    StashBoardPlugin.Log.LogWarning("Could not restore " + p.Type + " on " + root.name + ": " + e.Message);
                }
            }
            return n;
        }        
        
        // snapshot the proxy rounds of a round stack as "objectWrapperID|proxyRoundClass" entries - returns an empty list for other objects.
        public static List<string> CaptureProxies(FVRPhysicalObject o)
        {
            // Only ProxyRounds are read, so the stack's own round is not part of the list; the
            // round class is stored as an integer.
            var result = new List<string>();
            var r = o as FVRFireArmRound;
            if (r == null || r.ProxyRounds == null) return result;
            foreach (var pr in r.ProxyRounds)
            {
                if (pr == null || pr.ObjectWrapper == null || string.IsNullOrEmpty(pr.ObjectWrapper.ItemID)) continue;
                result.Add(pr.ObjectWrapper.ItemID + "|" + ((int)pr.Class).ToString(Inv));
            }
            return result;
        }
        // add saved proxy rounds back onto a round stack via "AddProxy".
        // A stack that already holds proxy rounds is left untouched so rounds are not doubled.
        public static int RestoreProxies(FVRPhysicalObject o, List<string> proxies)
        {
            var r = o as FVRFireArmRound;
            if (r == null || proxies == null || proxies.Count == 0) return 0;
            if (r.ProxyRounds != null && r.ProxyRounds.Count > 0) return 0;
            int added = 0;
            foreach (string s in proxies)
            {
                // LastIndexOf splits at the final '|', so an ID containing '|' still parses; sep
                // <= 0 rejects a missing separator or an empty ID.
                int sep = s.LastIndexOf('|');
                if (sep <= 0) continue;
                FVRObject fo;
                // Entries whose ID is not found in IM.OD are skipped without counting.
                if (!IM.OD.TryGetValue(s.Substring(0, sep), out fo) || fo == null) continue;
                int cls;
                if (!int.TryParse(s.Substring(sep + 1), System.Globalization.NumberStyles.Integer, Inv, out cls)) continue;
                // The first AddProxy exception ends the loop; rounds already added stay on the
                // stack.
                try { r.AddProxy((FireArmRoundClass)cls, fo); added++; }
                catch (Exception e)
                {
                    StashBoardPlugin.Log.LogWarning("Could not add a round to the stack: " + e.Message);
                    break;
                }
            }
            // The display is refreshed only when at least one round was added.
            if (added > 0) r.UpdateProxyDisplay();
            return added;
        }        
        // removes and destroys the proxy rounds past `keep` on a stack.
        public static void TrimProxies(FVRFireArmRound r, int keep)
        {
            if (r == null || r.ProxyRounds == null || r.ProxyRounds.Count <= keep) return;
            // Removes from the end down to index keep. Example: five proxies with keep 2 removes
            // indexes 4, 3 and 2. A negative keep removes all of them.
            for (int i = r.ProxyRounds.Count - 1; i >= Mathf.Max(0, keep); i--)
            {
                var pr = r.ProxyRounds[i];
                if (pr != null && pr.GO != null)
                {
                    // Object.Destroy takes effect at the end of the frame, so the round is hidden
                    // and detached first to leave the stack at once.
                    pr.GO.SetActive(false);
                    pr.GO.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(pr.GO);
                }
                r.ProxyRounds.RemoveAt(i);
            }
            r.UpdateProxyDisplay();
        }

        //Adds saved proxy rounds onto a round stack
        public static int AddProxies(FVRFireArmRound r, List<string> proxies)
        {
            // Unlike RestoreProxies, this does not check for existing proxies, so it appends onto
            // a stack that already holds rounds.
            if (r == null || proxies == null || proxies.Count == 0) return 0;
            int added = 0;
            foreach (string s in proxies)
            {
                int sep = s.LastIndexOf('|');
                if (sep <= 0) continue;
                FVRObject fo;
                if (!IM.OD.TryGetValue(s.Substring(0, sep), out fo) || fo == null) continue;
                int cls;
                if (!int.TryParse(s.Substring(sep + 1), System.Globalization.NumberStyles.Integer, Inv, out cls)) continue;
                try { r.AddProxy((FireArmRoundClass)cls, fo); added++; }
                catch (Exception e)
                {
                    StashBoardPlugin.Log.LogWarning("Could not add a round to the stack: " + e.Message);
                    break;
                }
            }
            if (added > 0) r.UpdateProxyDisplay();
            return added;
        }
        //How many rounds does the stack have total and the max size
        public static int StackCount(FVRFireArmRound r)
        {
            // Counts the round itself plus its proxies: one round with four proxies gives 5.
            return r == null ? 0 : 1 + (r.ProxyRounds != null ? r.ProxyRounds.Count : 0);
        }
        public static int StackMax(FVRFireArmRound r)
        {
            // MaxPalmedAmount 10 gives 11; the result is at least 1.
            return r == null ? 0 : Mathf.Max(1, r.MaxPalmedAmount + 1);
        }
        public static int FreeSpace(FVRFireArmRound target)
        {
            // Goes negative if a stack holds more than StackMax.
            return StackMax(target) - StackCount(target);
        }
        //checks if the held round can be stacked onto the target
        public static bool CanMerge(FVRFireArmRound target, FVRFireArmRound held, out string reason)
        {
            reason = null;
            // These cases return false with a null reason, so the caller gets no message for them.
            if (target == null || held == null || target == held) return false;
            if (target.RoundType != held.RoundType) return false;
            if (!target.isPalmable || target.MaxPalmedAmount <= 1)
            {
                reason = "These rounds cannot be stacked";
                return false;
            }
            if (target.IsSpent || held.IsSpent)
            {
                reason = "Spent rounds are not stacked";
                return false;
            }
            if (FreeSpace(target) <= 0)
            {
                // Example: 11 of 11 gives "Stack is full (11/11)".
                reason = "Stack is full (" + StackCount(target) + "/" + StackMax(target) + ")";
                return false;
            }
            return true;
        }

        //Snapshot of the round being held and its proxies then each is added to the target
        public static int Merge(FVRFireArmRound target, FVRFireArmRound held, Vector3 spillPos, Quaternion spillRot)
        {
            // There are no null checks here, so target and held must be non-null. The held round
            // comes first, then its proxies. Example: with space 3 and a held stack of 5, three
            // are added, two spawn loose within 0.03 of spillPos, and 3 is returned.
            var rounds = new List<KeyValuePair<FireArmRoundClass, FVRObject>>();
            rounds.Add(new KeyValuePair<FireArmRoundClass, FVRObject>(held.RoundClass, held.ObjectWrapper));
            if (held.ProxyRounds != null)
                foreach (var pr in held.ProxyRounds)
                    if (pr != null && pr.ObjectWrapper != null)
                        rounds.Add(new KeyValuePair<FireArmRoundClass, FVRObject>(pr.Class, pr.ObjectWrapper));

            int space = FreeSpace(target), added = 0;
            for (int i = 0; i < rounds.Count; i++)
            {
                if (added < space) { target.AddProxy(rounds[i].Key, rounds[i].Value); added++; }
                else SpawnLoose(rounds[i].Value, spillPos + UnityEngine.Random.insideUnitSphere * 0.03f, spillRot); // Stack full the remainder falls out next to you.
            }
            target.UpdateProxyDisplay();
            // Destroyed only after the snapshot, so its rounds live on as proxies or loose copies.
            UnityEngine.Object.Destroy(held.gameObject);
            return added;
        }

        // Removes the last proxy round from a stack and reports its class and object.
        public static bool TakeProxy(FVRFireArmRound r, out FireArmRoundClass cls, out FVRObject fo)
        {
            // The last proxy is removed even when its wrapper is null; the result is then false.
            cls = 0; fo = null;
            if (r == null || r.ProxyRounds == null || r.ProxyRounds.Count == 0) return false;
            int i = r.ProxyRounds.Count - 1;
            var pr = r.ProxyRounds[i];
            cls = pr.Class; fo = pr.ObjectWrapper;
            if (pr.GO != null) UnityEngine.Object.Destroy(pr.GO);
            r.ProxyRounds.RemoveAt(i);
            r.UpdateProxyDisplay();
            return fo != null;
        }

        //Spawns a loose round at the given position and rotation
        public static FVRFireArmRound SpawnLoose(FVRObject fo, Vector3 pos, Quaternion rot)
        {
            // Returns null for a null object, a failed instantiate, or a prefab without
            // FVRFireArmRound.
            if (fo == null) return null;
            try
            {
                var go = UnityEngine.Object.Instantiate(fo.GetGameObject(), pos, rot);
                return go != null ? go.GetComponent<FVRFireArmRound>() : null;
            }
            catch (Exception e)
            {
                StashBoardPlugin.Log.LogWarning("Could not drop a round: " + e.Message);
                return null;
            }
        }

        readonly static System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Item IDs already described by LogScripts; HashSet.Add checks and records an ID in one
        /// step, so each ID is logged once while it stays in this set.
        /// </summary>
        readonly static HashSet<string> _loggedItemIds = new HashSet<string>();

        public static void LogScripts(FVRPhysicalObject root, int partCount)
        {
            if (root == null || root.ObjectWrapper == null || !_loggedItemIds.Add(root.ObjectWrapper.ItemID)) return;
            try
            {
                var names = new HashSet<string>();
                // Includes inactive children; names are deduplicated and sorted. Any exception is
                // ignored, and the ID stays marked as logged.
                foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null) names.Add(mb.GetType().Name);
                var sorted = new List<string>(names); sorted.Sort();
                StashBoardPlugin.Detail("Parts: " + root.ObjectWrapper.ItemID + ": " + partCount + " moving part(s) kept. Scripts: " + string.Join(", ", sorted.ToArray()));
            }
            catch (Exception) {}
        }
    }
}
