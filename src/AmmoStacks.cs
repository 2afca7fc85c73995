using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FistVR;
using UnityEngine;

namespace StashBoard
{
    /// <summary>
    /// How many rounds make a full stack, per ammo type.
    ///
    /// Known round types have a fixed stack size tuned to how big the round is (500 for an
    /// air-rifle pellet down to 1 for a rocket). Unknown types are sized from the dimensions
    /// in their caliber name or, failing that, from the size of their model.
    /// </summary>
    internal static class AmmoStacks
    {
        /// <summary>How wide is a round of each type, in mm?  Measured from its model.</summary>
        private static readonly Dictionary<int, float> Diameters = new Dictionary<int, float>();

        /// <summary>Never more in one slot than this, whatever the round's diameter says.</summary>
        public const int MaxPerSlot = 999;

        private static readonly Dictionary<string, int> Table = new Dictionary<string, int>
        {
            { "a177Pellet", 500 },
            { "a22Short", 250 },
            { "a22_LR", 200 }, { "a22Long", 200 },
            { "a22WinchesterMagnum", 150 }, { "a25_ACP", 150 }, { "a32ACP", 150 }, { "a32Rimfire", 150 },
            { "a41_Short", 150 }, { "a545x18mm", 150 }, { "a5mmBergmann", 150 }, { "a7x20mmNambu", 150 },
            { "mf_5mmRivet", 150 },
            { "a380_ACP", 120 }, { "a765x20mmLongue", 120 }, { "a38Rimfire", 120 }, { "a41Volcanic", 120 },
            { "a38ACP", 100 }, { "a9_19_Parabellum", 100 }, { "a9_18_Makarov", 100 },
            { "a9x21mmGyurza", 100 }, { "a9mmSteyr", 100 }, { "a9mmBelgian", 100 },
            { "a762_25_Tokarev", 100 }, { "a763x25mmMauser", 100 }, { "a765x25mmBorchardt", 100 },
            { "a45_ACP", 100 }, { "a455WebleyAuto", 100 }, { "a40_SW", 100 }, { "a10mmAuto", 100 },
            { "a357Sig", 100 }, { "a46x30mm", 100 }, { "a57x28mm", 100 }, { "a65CBJ", 100 },
            { "a7_5FK", 100 }, { "a8x22mmNambu", 100 }, { "a8mmRoth", 100 }, { "a8mmBergmann", 100 },
            { "a44Rimfire", 100 }, { "mf_11mmMannChevski", 100 }, { "mf_10_1mmShhhh", 100 },
            { "a38Special", 60 }, { "a357_Magnum", 60 }, { "a762x38mmR", 60 }, { "a455Webley", 60 },
            { "a44_40Winchester", 60 }, { "a38Tround", 60 },
            { "a44_Magnum", 50 }, { "a45_Colt", 50 }, { "a50ActionExpress", 50 }, { "a50_Remington_BP", 50 },
            { "a454Casull", 40 },
            { "a500SW", 30 },
            { "a545_39_Soviet", 80 }, { "a556_45_Nato", 80 }, { "a58x42mm", 80 }, { "a22_250", 80 },
            { "a17Hornet", 80 }, { "a22Hornet", 80 }, { "a30Carbine", 80 }, { "a47x33mm", 80 },
            { "a762_39_Soviet", 70 }, { "a792x33mmKurz", 70 }, { "a9x39mm", 70 }, { "a300Blackout", 70 },
            { "a762x42mm", 70 }, { "a762x36mm", 70 },
            { "a280British", 60 },
            { "a308_Winchester", 50 }, { "a762_51_Nato", 50 }, { "a243Winchester", 50 }, { "a35Remington", 50 },
            { "a762_54_Mosin", 40 }, { "a3006_Springfield", 40 }, { "a792x57mmMauser", 40 },
            { "a303British", 40 }, { "a75x54mmFrench", 40 }, { "a7_5Swiss", 40 }, { "a6_5Swedish", 40 },
            { "a65x52mmCarcano", 40 }, { "a7_7x58mmAriska", 40 }, { "a8mmLebel", 40 },
            { "a577_450_MH", 30 }, { "a45_70_Govt", 30 },
            { "a45_110Sharps", 20 },
            { "a300_Winchester_Magnum", 30 }, { "a338Lapua", 30 },
            { "a408Cheytac", 20 },
            { "a50_BMG", 15 }, { "a127_108_AntiMaterial", 15 },
            { "a145_114_AntiMaterial", 10 }, { "acal55boys", 10 }, { "a13_2mmTuF", 10 },
            { "a12g_Shotgun", 25 }, { "a12GaugeBelted", 25 }, { "mf_13Gauge", 25 },
            { "a12gaugeShort", 30 }, { "a16Gauge", 30 },
            { "a20g_Shotgun", 35 },
            { "a410", 40 },
            { "a10gauge", 20 },
            { "a8g_Shotgun", 15 }, { "a23x75mmR", 15 }, { "mf_7GaugeStout", 15 },
            { "a3gauge", 5 }, { "a27x90mm", 5 }, { "a35x32mm", 5 }, { "a40_46_Grenade", 5 },
            { "a40x53mmGrenade", 5 }, { "a37mmGrenade", 5 }, { "a40mmCaseless", 5 },
            { "aSturmPistole", 1 }, { "aRPG7Rocket", 1 }, { "aM1A1Rocket", 1 }, { "aPanzerSchreckRocket", 1 },
            { "aM72Rocket", 1 }, { "aPanzerFaust3", 1 }, { "a84mmCG", 1 }, { "a67mmGrocket", 1 },
            { "aPiatBomb", 1 }, { "aRemoteMissile", 1 }, { "a60mmMortar", 1 }, { "a106_25mmR", 1 },
            { "a20x82mm", 1 }, { "aCannon367Inch", 1 }, { "mf_rocket", 1 }, { "mf_42mmNade", 1 },
            { "mf_StickyShell", 1 }, { "mf_50mmFlare", 1 }, { "mf_2Gauge", 1 }, { "aGrappleBolt", 1 },
            { "aPlungerShell", 1 }, { "aRailPotate", 1 }, { "a50mmPotato", 1 }, { "aFlameThrowerFuel", 1 },
            { "aDarkMatterLemon", 1 },
        };

        private static readonly Dictionary<int, int> Measured = new Dictionary<int, int>();

        /// <summary>"20x102mm" -> 20 x 102.  Cases put their diameter first, so this reads it off the name.</summary>
        private static readonly Regex Dims = new Regex(@"(\d+(?:[.,]\d+)?)\s*[xX×]\s*(\d+(?:[.,]\d+)?)");

        /// <summary>The diameter of a round in mm, measured from its model and cached per round type.</summary>
        public static float DiameterMm(FVRFireArmRound r)
        {
            // A null round gives 0, and that is not cached.
            if (r == null) return 0f;
            int key = (int)r.RoundType;
            if (Diameters.TryGetValue(key, out float cached)) return cached;

            float result = 0f;
            try
            {
                // Proxy rounds are extra copies shown by the round; they are left out of the measurement.
                HashSet<Transform> proxies = new HashSet<Transform>();
                if (r.ProxyRounds != null)
                    foreach (FVRFireArmRound.ProxyRound p in r.ProxyRounds)
                        if (p != null && p.GO != null) proxies.Add(p.GO.transform);

                Transform root = r.transform;
                // Measured in the round's own space.
                Bounds b = new Bounds(Vector3.zero, Vector3.zero);
                bool any = false;
                foreach (MeshFilter mf in r.GetComponentsInChildren<MeshFilter>())
                {
                    if (mf.sharedMesh == null) continue;
                    bool inProxy = false;
                    for (Transform t = mf.transform; t != null && t != root; t = t.parent)
                        if (proxies.Contains(t)) { inProxy = true; break; }
                    if (inProxy) continue;
                    Bounds m = mf.sharedMesh.bounds;
                    // The eight corners of each mesh box go through that mesh's transform so that
                    // rotated or offset child meshes are bounded correctly. Bits 0..2 of i pick
                    // the sign per axis, so i = 5 is (+, -, +).
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = m.center + Vector3.Scale(m.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        // InverseTransformPoint also undoes the root's scale, so this diameter is
                        // in the round's unscaled model space.
                        Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                        if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                        else b.Encapsulate(p);
                    }
                }
                if (any)
                {
                    float[] e = { b.size.x, b.size.y, b.size.z };
                    Array.Sort(e);
                    // The sorted spans are smallest, middle and longest, and the middle one is
                    // taken as the diameter. For spans 0.009, 0.009 and 0.029 m this gives 9 mm.
                    result = e[1] * 1000f;
                }
            }
            catch (Exception) { result = 0f; }

            // Only a positive result is cached, so a round that failed to measure or had no meshes
            // is measured again on the next call.
            if (result > 0f) Diameters[key] = result;
            return result;
        }

        /// <summary>Gives every named round type the same stack size.</summary>
        private static void Set(int n, params string[] names)
        {
            // A name that is already listed gets the new count.
            foreach (string s in names) Table[s] = n;
        }

        /// <summary>
        /// Rounds per slot for a round: the fixed table first, then the dimensions in its
        /// caliber name, then the size of its model.
        /// </summary>
        public static int For(FVRFireArmRound r, float realScale, string caliberName)
        {
            if (r == null) return 1;
            // The table is keyed by the enum member's name. A listed type always wins over the
            // name and size rules.
            if (Table.TryGetValue(r.RoundType.ToString(), out int capacity)) return capacity;

            int key = (int)r.RoundType;
            // A derived count is stored per type, so FromName/FromSize and the log below run once
            // per type.
            if (Measured.TryGetValue(key, out capacity)) return capacity;

            string why;
            if (FromName(caliberName, out capacity)) why = "from its caliber (" + caliberName + ")";
            else { capacity = FromSize(r, realScale); why = "from its size"; }
            // The fallback count of 1 from a failed measurement is cached too.
            Measured[key] = capacity;
            // Once per type per session, so this costs nothing to leave on.
            StashBoardPlugin.Detail("Ammo: " + r.RoundType + " (" + caliberName + ") is not in the EFT list; " + capacity + " per slot " + why + ".");
            return capacity;
        }

        /// <summary>
        /// Reads the diameter and length from the caliber name ("20x102mm", "40x53mm").
        /// Only rounds of 20mm and more are sized this way.
        /// </summary>
        private static bool FromName(string name, out int n)
        {
            n = 0;
            if (string.IsNullOrEmpty(name)) return false;
            Match dims = Dims.Match(name);
            // A comma is read as a decimal point and parsing uses the invariant culture, so "12,7"
            // means 12.7 in every locale. Only the first WxL match in the name is used.
            if (dims.Success &&
                float.TryParse(dims.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float d) &&
                float.TryParse(dims.Groups[2].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float len))
            {
                // Below 20mm the name gives no count and the caller falls through to the model
                // size.
                if (d < 20f) return false; // 4.6, 5.45, 5.56, 5.7, 7.62 ... not cannon
                // Rounds 30mm and wider get 5 if they are short (45mm or less wide, 60mm or less
                // long) and 1 otherwise. Rounds from 20mm up to 30mm get 5 if they are 80mm or
                // longer and 10 otherwise. So "40x53mm" gives 5, "20x102mm" gives 5 and "25x59mm"
                // gives 10.
                n = d >= 30f ? (d <= 45f && len <= 60f ? 5 : 1) : (len >= 80f ? 5 : 10);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A count from the round's measured size: small rounds fill ~300000 cubic mm,
        /// bigger ones fall into fixed buckets.
        /// </summary>
        private static int FromSize(FVRFireArmRound r, float realScale)
        {
            try
            {
                // Measured in the round's own space, not the mag's.
                Bounds b = new Bounds(Vector3.zero, Vector3.zero);
                bool any = false;
                HashSet<Transform> proxies = new HashSet<Transform>();
                if (r.ProxyRounds != null)
                    foreach (FVRFireArmRound.ProxyRound p in r.ProxyRounds)
                        if (p != null && p.GO != null) proxies.Add(p.GO.transform);

                // Scale is left as one here, so the round's own scale stays in the measurement and
                // is divided out later through realScale.
                Matrix4x4 toRoundSpace = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one).inverse;
                foreach (MeshFilter mf in r.GetComponentsInChildren<MeshFilter>())
                {
                    if (mf.sharedMesh == null) continue;
                    bool inProxy = false;
                    for (Transform t = mf.transform; t != null && t != r.transform; t = t.parent)
                        if (proxies.Contains(t)) { inProxy = true; break; }
                    if (inProxy) continue;

                    Bounds m = mf.sharedMesh.bounds;
                    Matrix4x4 toRound = toRoundSpace * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = m.center + Vector3.Scale(m.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 p = toRound.MultiplyPoint3x4(corner);
                        if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                        else b.Encapsulate(p);
                    }
                }
                // A round with no usable mesh gets one per slot.
                if (!any) return 1;

                float[] e = { b.size.x, b.size.y, b.size.z };
                Array.Sort(e);
                // The middle span is the diameter, the longest the length.
                // Metres -> millimetres, undoing the round's scale.
                float toMm = realScale > 0.0001f ? 1000f / realScale : 1000f;
                float len = e[2] * toMm;
                float mm = e[1] * toMm;
                // Too long or too wide: one per slot.
                if (len > 150f || mm > 30f) return 1;

                // The volume is length times diameter squared, a box rather than a cylinder. The
                // buckets below are sized against this.
                float volume = len * mm * mm;
                // Anything under 2600 cubic mm gets 300000 divided by its volume, rounded to a
                // multiple of 5 and held within 100..999. For a 9x19 round, 19*9*9 = 1539,
                // 300000/1539 = 194.9, and 194.9/5 = 39 after rounding, so 195 per slot.
                // Max(volume, 1) stops a division by zero on a flat mesh.
                if (volume < 2600f) return Mathf.Clamp(Mathf.RoundToInt(300000f / Mathf.Max(volume, 1f) / 5f) * 5, 100, MaxPerSlot);
                if (volume < 4500f) return 100;
                if (volume < 6500f) return 80;
                if (volume < 9000f) return 70;
                if (volume < 12000f) return 50;
                if (volume < 18000f) return 40;
                if (volume < 26000f) return 30;
                if (volume < 40000f) return 25;
                if (volume < 70000f) return 15;
                return 1;
            }
            catch (Exception) { return 1; }
        }
    }
}
