using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StashBoard
{
    /// <summary>
    /// Backup-first stash.json handling: write to stash.json.tmp,
    /// copy the old file to stash.json.bak, then replace it.
    /// A corrupt main file is renamed to *.corrupt and the .bak is tried, as it is when there is no
    /// main file.
    /// </summary>
    public class StashStore
    {
        private readonly string _path;

        public static readonly string[] DefaultGroupNames = { "Set1", "Set2", "Set3" };

        public StashData Data { get; private set; }

        public StashStore(string path)
        {
            _path = path;
        }

        public void Load()
        {
            Data = TryRead(_path);
            if (Data == null && File.Exists(_path))
            {
                // The timestamp keeps repeated failures from overwriting each other's .corrupt
                // files.
                string corrupt = _path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                try
                {
                    File.Move(_path, corrupt);
                    StashBoardPlugin.Log.LogError("stash.json could not be read. It was moved to " + corrupt);
                }
                catch (Exception e)
                {
                    StashBoardPlugin.Log.LogError("stash.json could not be read or moved: " + e);
                }
            }
            // The .bak is tried even if the move failed, and also without a main file: a save that
            // failed after deleting stash.json leaves only its .tmp and the .bak, and a .bak loaded
            // instead of a corrupt file stays the only copy until the next save.
            if (Data == null)
            {
                Data = TryRead(_path + ".bak");
                if (Data != null) StashBoardPlugin.Log.LogWarning("Loaded stash from stash.json.bak instead.");
            }
            if (Data == null) Data = new StashData();
            if (Data.Groups == null) Data.Groups = new List<StashGroup>();
            if (Data.Pages == null) Data.Pages = new List<StashPage>();
            // Zero sets means a v1 file (or an empty one). Its flat pages become Set1, and Set2
            // and Set3 are added empty.
            if (Data.Groups.Count == 0)
            {
                if (File.Exists(_path))
                {
                    try { File.Copy(_path, _path + ".v1.bak", true); }
                    catch (Exception) { /* the .bak from before is enough */ }
                }
                Data.Groups.Add(new StashGroup { Name = "Set1", Pages = new List<StashPage>(Data.Pages) });
                foreach (string name in DefaultGroupNames)
                {
                    if (name != "Set1") Data.Groups.Add(new StashGroup { Name = name });
                }
                // After the move, pages live only inside sets; Data.Pages stays as an empty list.
                Data.Pages.Clear();
                Data.CurrentGroup = 0;
                if (Data.Version < 2) StashBoardPlugin.Log.LogInfo("Stash moved to page sets (old pages are in Set1). Old file kept as stash.json.v1.bak");
            }
            if (Data.Version < 3)
            {
                // an empty "Sandbox" set from an early version is removed, unless it is the only set
                StashGroup sandbox = Data.Groups.Find(g => g.Name == "Sandbox");
                int items = 0;
                if (sandbox != null && sandbox.Pages != null) foreach (StashPage p in sandbox.Pages) items += (p.Entries != null ? p.Entries.Count : 0);
                if (sandbox != null && items == 0 && Data.Groups.Count > 1)
                {
                    // The selected index is shifted so the same set stays selected. If the removed
                    // set was the selected one, the first set is selected.
                    int sandboxIndex = Data.Groups.IndexOf(sandbox);
                    Data.Groups.RemoveAt(sandboxIndex);
                    if (Data.CurrentGroup > sandboxIndex) Data.CurrentGroup--;
                    else if (Data.CurrentGroup == sandboxIndex) Data.CurrentGroup = 0;
                    StashBoardPlugin.Log.LogInfo("Removed the empty default set \"Sandbox\".");
                }
            }
            // Set after the Sandbox check, so that check runs only once per file.
            Data.Version = 3;
            foreach (StashGroup g in Data.Groups)
            {
                if (string.IsNullOrEmpty(g.Name)) g.Name = "Set";
                if (g.Pages == null) g.Pages = new List<StashPage>();
                foreach (StashPage p in g.Pages)
                {
                    if (p.Entries == null) p.Entries = new List<StashEntry>();
                    foreach (StashEntry e in p.Entries)
                    {
                        if (e.Proxies == null) e.Proxies = new List<string>();
                        if (e.Parts == null) e.Parts = new List<PartState>();
                    }
                }
                while (g.Pages.Count < 1) g.Pages.Add(new StashPage());
                // Every set has at least one page here, so the upper bound is never negative.
                g.LastPage = Mathf.Clamp(g.LastPage, 0, g.Pages.Count - 1);
            }
            // There is at least one set here, since an empty list was filled above and Sandbox is
            // removed only when another set exists.
            Data.CurrentGroup = Mathf.Clamp(Data.CurrentGroup, 0, Data.Groups.Count - 1);
            int itemCount = 0, pageCount = 0;
            foreach (StashGroup g in Data.Groups)
            {
                foreach (StashPage p in g.Pages) { pageCount++; itemCount += p.Entries.Count; }
            }
            StashBoardPlugin.Log.LogInfo("Stash loaded: " + Data.Groups.Count + " set(s), " + pageCount + " page(s), " + itemCount + " item(s).");
        }

        // moves a profile's own stash into the shared (default) file, so the next save lands there and the
        // other profiles see it when they switch; the first profile moves its file here whole (renamed to .moved,
        // nothing is deleted), the next ones add their sets to it and rename their own file to .merged. Fail-safe: a file that
        // cannot be read or written is left where it is.
        public static void BringInProfileStash(string localPath, string sharedPath, string profile)
        {
            try
            {
                // Full paths are compared, ignoring case, so a profile path that resolves to the
                // shared file is left alone.
                if (!File.Exists(localPath) || string.Equals(Path.GetFullPath(localPath), Path.GetFullPath(sharedPath), StringComparison.OrdinalIgnoreCase)) return;
                // A shared file missing beside its .bak is loaded from the .bak, so it is not
                // replaced by the profile's.
                if (!File.Exists(sharedPath) && !File.Exists(sharedPath + ".bak"))
                {
                    // Copy, then rename: the shared file exists before the profile's own file is
                    // moved aside.
                    File.Copy(localPath, sharedPath);
                    File.Move(localPath, localPath + ".moved");
                    StashBoardPlugin.Log.LogInfo("Stash of profile " + profile + " moved to the shared stash (" + sharedPath + ").");
                    return;
                }
                StashData shared = TryRead(sharedPath), local = TryRead(localPath);
                // If either file cannot be read, neither is changed.
                if (shared == null || local == null) { StashBoardPlugin.Log.LogWarning("Could not add the stash of profile " + profile + " to the shared stash; " + localPath + " was left as it is."); return; }
                if (shared.Groups == null) shared.Groups = new List<StashGroup>();
                List<StashGroup> setsToAdd = local.Groups != null && local.Groups.Count > 0 ? local.Groups : new List<StashGroup>();
                // A v1 profile file with only flat pages is taken as one set named Set1.
                if (setsToAdd.Count == 0 && local.Pages != null && local.Pages.Count > 0) setsToAdd.Add(new StashGroup { Name = "Set1", Pages = local.Pages });
                int addedSets = 0, addedItems = 0;
                foreach (StashGroup g in setsToAdd)
                {
                    int n = 0;
                    if (g.Pages != null) foreach (StashPage p in g.Pages) n += p.Entries != null ? p.Entries.Count : 0;
                    // Sets with no entries are not carried over.
                    if (n == 0) continue;
                    // The profile name is appended, e.g. "Set1 (p2)", so sets from different
                    // profiles can be told apart.
                    g.Name = g.Name + " (" + profile + ")";
                    shared.Groups.Add(g);
                    addedSets++;
                    addedItems += n;
                }
                if (addedSets > 0)
                {
                    // Same order as Save: write the .tmp, keep a .bak, then replace the file.
                    string tmp = sharedPath + ".tmp";
                    File.WriteAllText(tmp, JsonUtility.ToJson(shared, true));
                    File.Copy(sharedPath, sharedPath + ".bak", true);
                    File.Delete(sharedPath);
                    File.Move(tmp, sharedPath);
                }
                // The profile file is renamed even when nothing was added, so it is not merged
                // again. A .merged from an earlier merge is replaced, since File.Move does not
                // overwrite and its items are already in the shared file.
                File.Delete(localPath + ".merged");
                File.Move(localPath, localPath + ".merged");
                StashBoardPlugin.Log.LogInfo("Stash of profile " + profile + ": " + addedSets + " set(s) with " + addedItems + " item(s) added to the shared stash.");
            }
            catch (Exception e) { StashBoardPlugin.Log.LogError("Could not bring in the stash of profile " + profile + ": " + e.Message); }
        }

        private static StashData TryRead(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path);
                // An empty file reads as unreadable, so Load treats it as corrupt.
                if (string.IsNullOrEmpty(json)) return null;
                return JsonUtility.FromJson<StashData>(json);
            }
            catch (Exception e)
            {
                StashBoardPlugin.Log.LogError("Failed to read " + path + ": " + e.Message);
                return null;
            }
        }

        public bool Save()
        {
            string tmp = _path + ".tmp";
            try
            {
                string json = JsonUtility.ToJson(Data, true);
                // The new content is fully written before stash.json is touched, so a failed write
                // leaves the old file as it is.
                File.WriteAllText(tmp, json);
                if (File.Exists(_path))
                {
                    // The old file goes to .bak before it is deleted, so one good copy exists at
                    // every step.
                    File.Copy(_path, _path + ".bak", true);
                    // File.Move does not overwrite an existing file, so the old one has to be
                    // removed first.
                    File.Delete(_path);
                }
                // If this move fails, the new content stays in .tmp and the previous one in .bak,
                // and Save returns false.
                File.Move(tmp, _path);
                return true;
            }
            catch (Exception e)
            {
                StashBoardPlugin.Log.LogError("Failed to save stash: " + e);
                return false;
            }
        }
    }
}
