using System;
using System.Collections.Generic;
using System.IO;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    /// <summary>
    /// How big an item takes on the board, read from sizes.json next to the plugin.
    /// Size order: per-item override, then category / firearm size, then length buckets.
    /// The file is created on first start (copy of the built-in defaults).
    /// </summary>
    public class SizeRules
    {
        private SizeRuleFile _file;
        private string _path;
        /// <summary>
        /// Lookup by ItemID over the same objects as _file.Overrides, so a Face set through SetFace
        /// changes both and is written out with the file.
        /// </summary>
        private readonly Dictionary<string, SizeOverride> _overrides = new Dictionary<string, SizeOverride>();

        /// <summary>
        /// A file with a lower FormatVersion is migrated or replaced on load.
        /// </summary>
        public const int CurrentFormat = 6;

        // the file has its own mode switch: Model (default) sizes by the model's measured box, Category uses the rules
        public bool ModelMode { get { return !string.Equals(_file.Mode, "Category", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Reads the file, migrates older formats step by step, and fills any missing list with its
        /// default. Any read or write error falls back to the built-in table in memory.
        /// </summary>
        public static SizeRules LoadOrCreate(string path)
        {
            SizeRules s = new SizeRules();
            s._path = path;
            try
            {
                if (File.Exists(path))
                {
                    s._file = JsonUtility.FromJson<SizeRuleFile>(File.ReadAllText(path));
                    // format 4 shipped a 12 cm minimum long side and a fixed Sako85 override;
                    // once, remove those two defaults
                    if (s._file != null && s._file.FormatVersion == 4)
                    {
                        // The backup is taken before anything is changed and replaces an older
                        // .v4.bak.
                        File.Copy(path, path + ".v4.bak", true);
                        // Only the exact shipped value, a single 12 cm entry, is removed; a list
                        // the user edited is kept.
                        if (s._file.MinLongCm != null && s._file.MinLongCm.Count == 1 && Mathf.Approximately(s._file.MinLongCm[0], 12f))
                        {
                            s._file.MinLongCm.Clear();
                        }
                        if (s._file.Overrides != null)
                        {
                            // Only the shipped Sako85 entry (6x2, no face) is removed. A user's
                            // own Sako85 override with other values or a face stays.
                            s._file.Overrides.RemoveAll(o => o != null && o.ItemID == "Sako85" && o.W == 6 && o.H == 2 && string.IsNullOrEmpty(o.Face));
                        }
                        // The version is set to 5 so the next check moves the file straight on to
                        // 6; a format 4 file never reaches the overwrite below.
                        s._file.FormatVersion = 5;
                        File.WriteAllText(path, JsonUtility.ToJson(s._file, true));
                        StashBoardPlugin.Log.LogInfo("sizes.json updated (small items 1x1, long rifles may shrink a little). Old file kept as sizes.json.v4.bak");
                    }
                    if (s._file != null && s._file.FormatVersion == 5)
                    {
                        // format 6 only adds the drum magazine minimum
                        s._file.FormatVersion = 6;
                        File.WriteAllText(path, JsonUtility.ToJson(s._file, true));
                        StashBoardPlugin.Log.LogInfo("sizes.json updated (drum magazines at least 1x2).");
                    }
                    // Reached only by formats below 4, including files with no FormatVersion.
                    if (s._file != null && s._file.FormatVersion < CurrentFormat)
                    {
                        // any older file is overwritten by the built-in defaults;
                        // kept next to it as a backup, and the per-item overrides are carried over
                        string bak = path + ".v" + s._file.FormatVersion + ".bak";
                        File.Copy(path, bak, true);
                        List<SizeOverride> carry = s._file.Overrides;
                        s._file = CreateDefault();
                        if (carry != null)
                        {
                            foreach (SizeOverride o in carry)
                            {
                                // The placeholder is skipped because the fresh defaults already
                                // hold one copy of it.
                                if (o == null || string.IsNullOrEmpty(o.ItemID) || o.ItemID == "ExampleItemID_ReplaceMe") continue;
                                // Removing first means a carried override replaces any default
                                // entry with the same ItemID instead of adding a duplicate.
                                s._file.Overrides.RemoveAll(x => x.ItemID == o.ItemID);
                                s._file.Overrides.Add(o);
                            }
                        }
                        File.WriteAllText(path, JsonUtility.ToJson(s._file, true));
                        StashBoardPlugin.Log.LogInfo("sizes.json updated (items are now shown at real size). Old file kept as " + Path.GetFileName(bak));
                    }
                }
                else
                {
                    s._file = CreateDefault();
                    File.WriteAllText(path, JsonUtility.ToJson(s._file, true));
                }
            }
            catch (Exception e)
            {
                StashBoardPlugin.Log.LogError("Failed to load sizes.json, using the built-in table: " + e.Message);
                // On error the defaults are used in memory only; sizes.json is not rewritten, so
                // the broken file stays for the user to inspect.
                s._file = null;
            }
            if (s._file == null) s._file = CreateDefault();
            if (s._file.Rules == null) s._file.Rules = new List<SizeRule>();
            // An empty bucket list is replaced too, because the length step needs at least one
            // bucket.
            if (s._file.AutoByLength == null || s._file.AutoByLength.Count == 0) s._file.AutoByLength = DefaultBuckets();
            // A present but empty MinLongCm list is kept, because empty is its default.
            if (s._file.MinLongCm == null) s._file.MinLongCm = DefaultMinLong();
            if (s._file.MinShortCm == null) s._file.MinShortCm = DefaultMinShort();
            if (s._file.Overrides == null) s._file.Overrides = new List<SizeOverride>();
            if (string.IsNullOrEmpty(s._file.Mode)) s._file.Mode = "Model";
            foreach (SizeOverride o in s._file.Overrides)
            {
                // If an ItemID appears twice, the later entry wins the lookup, but both stay in
                // the file.
                if (!string.IsNullOrEmpty(o.ItemID)) s._overrides[o.ItemID] = o;
            }
            return s;
        }

        // no automatic enlarging of the long side by default
        private static List<float> DefaultMinLong() { return new List<float>(); }

        /// <summary>
        /// A side longer than 16 cm takes at least 2 cells (see CellsFor).
        /// </summary>
        private static List<float> DefaultMinShort() { return new List<float> { 16f }; }

        private static SizeRuleFile CreateDefault()
        {
            SizeRuleFile f = new SizeRuleFile();
            f.FormatVersion = CurrentFormat;
            f.Mode = "Model";
            f.MinLongCm = DefaultMinLong();
            f.MinShortCm = DefaultMinShort();
            f.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "Pocket", W = 2, H = 1 });
            f.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "Pistol", W = 2, H = 1 });
            f.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "Compact", W = 3, H = 2 });
            f.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "Carbine", W = 6, H = 2 });
            f.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "FullSize", W = 6, H = 2 });
            f.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "Bulky", W = 7, H = 2 });
            f.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "Oversize", W = 8, H = 3 });
            // This catch-all firearm rule is 0x0, so firearms of any other size fall through to
            // the length buckets.
            f.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "*", W = 0, H = 0 });
            f.AutoByLength = DefaultBuckets();
            // A placeholder entry; it is never carried over by the migration.
            f.Overrides.Add(new SizeOverride { ItemID = "ExampleItemID_ReplaceMe", W = 1, H = 1 });
            return f;
        }

        // order: first bucket whose MaxLengthCm the item length is not above; last should be a big number
        private static List<LengthBucket> DefaultBuckets()
        {
            return new List<LengthBucket>
            {
                new LengthBucket { MaxLengthCm = 30f, W = 2, H = 1 },
                new LengthBucket { MaxLengthCm = 55f, W = 3, H = 2 },
                new LengthBucket { MaxLengthCm = 105f, W = 6, H = 2 },
                new LengthBucket { MaxLengthCm = 140f, W = 7, H = 2 },
                new LengthBucket { MaxLengthCm = 100000f, W = 8, H = 3 }
            };
        }

        // the saved face (orientation) of an item; null if none was set
        public string GetFace(string itemId)
        {
            SizeOverride o;
            if (itemId != null && _overrides.TryGetValue(itemId, out o) && !string.IsNullOrEmpty(o.Face)) return o.Face;
            return null;
        }

        public void SetFace(string itemId, string face)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            SizeOverride o;
            if (!_overrides.TryGetValue(itemId, out o))
            {
                // W and H of 0 mean the entry holds only the face, because sizing uses an override
                // only when both are positive.
                o = new SizeOverride { ItemID = itemId, W = 0, H = 0 };
                _file.Overrides.Add(o);
                _overrides[itemId] = o;
            }
            o.Face = face;
            try
            {
                // The whole file is rewritten on every call. If the write fails, the face still
                // holds in memory until the next start.
                if (_path != null) File.WriteAllText(_path, JsonUtility.ToJson(_file, true));
            }
            catch (Exception e) { StashBoardPlugin.Log.LogWarning("Could not save sizes.json: " + e.Message); }
        }

        // cells along one length, with the edge added to it;
        // a length above mins[i] is enlarged to at least (i + 2) cells
        private static int CellsFor(float cm, float cellCm, float edgeCm, List<float> mins)
        {
            // Example: 45 cm with a 2 cm edge in 10 cm cells gives 47 / 10 = 4.7, so 5 cells. The
            // -0.0001 keeps an exact 40 / 10 from rounding up to 5 through float error. Cells are
            // at least 1 cm and the result at least 1.
            int n = Mathf.Max(1, Mathf.CeilToInt((cm + edgeCm) / Mathf.Max(1f, cellCm) - 0.0001f));
            if (mins != null)
            {
                for (int i = 0; i < mins.Count; i++)
                {
                    // With mins { 16 }, a 17 cm side in 20 cm cells would give 1 cell but is
                    // raised to 2.
                    if (cm > mins[i]) n = Mathf.Max(n, i + 2);
                }
            }
            return n;
        }

        // the footprint from the measured box: long and short side in cells, the short side never more than the long one;
        // a per-item override wins
        public void GetFootprint(FVRObject obj, float a, float b, bool longAlongX, int magCapacity, float cell, float edge,
                                 out int w, out int h, out string source)
        {
            int longCells, shortCells;
            SizeOverride o;
            // a and b are in metres. Everything below is in cm, which is why the cell and edge
            // sizes are multiplied by 100 too.
            float longCm = Mathf.Max(a, b) * 100f, shortCm = Mathf.Min(a, b) * 100f;
            source = $"{Mathf.RoundToInt(longCm)} x {Mathf.RoundToInt(shortCm)} cm";
            if (obj != null && obj.ItemID != null && _overrides.TryGetValue(obj.ItemID, out o) && o.W > 0 && o.H > 0)
            {
                // The order of W and H in the override does not matter: the larger value becomes
                // the long side.
                longCells = Mathf.Max(1, Mathf.Max(o.W, o.H));
                shortCells = Mathf.Max(1, Mathf.Min(o.W, o.H));
                source += " (fixed)";
            }
            else
            {
                longCells = CellsFor(longCm, cell * 100f, edge * 100f, _file.MinLongCm);
                // above LongShrinkFromCells cells, an item that fits one cell less when shrunk by up to LongShrinkPercent (max 30) loses that cell
                if (longCells > Mathf.Max(1, _file.LongShrinkFromCells) && _file.LongShrinkPercent > 0f)
                {
                    // Example: 7 cells of 10 cm with a 2 cm edge give room = 6 * 10 - 2 = 58 cm. A
                    // 62 cm item shrunk by 10% is 55.8 cm, which fits, so it gets 6 cells and the
                    // label reads "6% smaller".
                    float room = (longCells - 1) * cell * 100f - edge * 100f;
                    if (longCm * (1f - Mathf.Clamp(_file.LongShrinkPercent, 0f, 30f) / 100f) <= room)
                    {
                        longCells--;
                        source += $" ({Mathf.RoundToInt((1f - room / longCm) * 100f)}% smaller)";
                    }
                }
                // This comes before the short side, so the short-side cap below sees the raised
                // length.
                if (_file.DrumMinCapacity > 0 && magCapacity >= _file.DrumMinCapacity)
                {
                    // drum magazines are at least two cells long
                    longCells = Mathf.Max(longCells, 2);
                }
                // Capping at longCells keeps the short side from ever exceeding the long one.
                shortCells = Mathf.Min(longCells, CellsFor(shortCm, cell * 100f, edge * 100f, _file.MinShortCm));
            }
            // longAlongX only decides which axis gets the long side; the cell counts themselves do
            // not change.
            w = longAlongX ? longCells : shortCells;
            h = longAlongX ? shortCells : longCells;
        }

        /// <summary>
        /// Size by override, category rule or length bucket: W and H in cells, and a short label for the log.
        /// </summary>
        public void Get(FVRObject obj, float lengthMeters, int maxW, int maxH, out int w, out int h, out string source)
        {
            // If DefaultW or DefaultH is not positive and no rule or override applies, the length
            // buckets decide.
            w = _file.DefaultW;
            h = _file.DefaultH;
            source = "default";

            // 1) per item
            if (obj != null)
            {
                SizeOverride o;
                if (obj.ItemID != null && _overrides.TryGetValue(obj.ItemID, out o) && o.W > 0 && o.H > 0)
                {
                    w = o.W;
                    h = o.H;
                    source = "override";
                }
                else
                {
                    // 2) a rule matching the item category and firearm size
                    string cat = obj.Category.ToString();
                    string size = obj.TagFirearmSize.ToString();
                    foreach (SizeRule r in _file.Rules)
                    {
                        if (!Match(r.Category, cat)) continue;
                        if (!Match(r.FirearmSize, size)) continue;
                        w = r.W;
                        h = r.H;
                        // A matching rule with 0x0 still sets this label; the length in cm is then
                        // appended.
                        source = cat == "Firearm" ? size : cat;
                        break;
                    }
                }
            }

            // 3) by the long side of the model, first matching bucket wins
            if (w <= 0 || h <= 0)
            {
                float cm = lengthMeters * 100f;
                // When no bucket's MaxLengthCm is reached, last ends as the final bucket, so the
                // list's last entry takes all longer items.
                LengthBucket last = null;
                foreach (LengthBucket b in _file.AutoByLength)
                {
                    last = b;
                    if (cm <= b.MaxLengthCm) break;
                }
                if (last != null)
                {
                    w = last.W;
                    h = last.H;
                }
                else
                {
                    w = 1;
                    h = 1;
                }
                source += $", {Mathf.RoundToInt(cm)}cm";
            }

            // clamped to the board: the width to the bigger limit, the height to the smaller one
            w = Mathf.Clamp(w, 1, Mathf.Max(1, Mathf.Max(maxW, maxH)));
            // Example: on a 10x6 board an 8x3 size stays 8x3, and a width of 12 becomes 10. A
            // board of 0 or less still allows 1x1.
            h = Mathf.Clamp(h, 1, Mathf.Max(1, Mathf.Min(maxW, maxH)));
        }

        private static bool Match(string pattern, string value)
        {
            // An empty, null or "*" pattern matches everything; other patterns must match exactly,
            // ignoring case.
            if (string.IsNullOrEmpty(pattern) || pattern == "*") return true;
            return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
