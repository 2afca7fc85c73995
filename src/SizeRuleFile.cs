using System;
using System.Collections.Generic;

namespace StashBoard
{
    /// <summary>
    /// Contents of sizes.json: the footprint rules for stored items.
    /// </summary>
    [Serializable]
    public class SizeRuleFile
    {
        public int FormatVersion;
        public string Mode = "Model";
        /// <summary>
        /// The lists start empty, not null.
        /// </summary>
        public List<float> MinLongCm = new List<float>();
        public float LongShrinkPercent = 6f;
        public int LongShrinkFromCells = 6;
        public int DrumMinCapacity = 40;
        public List<float> MinShortCm = new List<float>();
        /// <summary>
        /// Footprint in cells for items no rule matches, 1 x 1 by default.
        /// </summary>
        public int DefaultW = 1;
        public int DefaultH = 1;
        public List<SizeRule> Rules = new List<SizeRule>();
        public List<LengthBucket> AutoByLength = new List<LengthBucket>();
        public List<SizeOverride> Overrides = new List<SizeOverride>();
    }

    /// <summary>
    /// Footprint for the items of a category and firearm size; "*" matches any.
    /// </summary>
    [Serializable]
    public class SizeRule
    {
        /// <summary>
        /// "*" in either field matches any value. The default rule matches everything with a 1 x 1
        /// footprint.
        /// </summary>
        public string Category = "*";
        public string FirearmSize = "*";
        public int W = 1;
        public int H = 1;
    }

    /// <summary>
    /// Footprint for items up to a length in cm.
    /// </summary>
    [Serializable]
    public class LengthBucket
    {
        /// <summary>
        /// A new bucket covers items up to 25 cm with a 1 x 1 footprint.
        /// </summary>
        public float MaxLengthCm = 25f;
        public int W = 1;
        public int H = 1;
    }

    /// <summary>
    /// Exact footprint for one item ID, with an optional face.
    /// </summary>
    [Serializable]
    public class SizeOverride
    {
        public string ItemID;
        /// <summary>
        /// May be left unset.
        /// </summary>
        public string Face;
        public int W = 1;
        public int H = 1;
    }
}
