/*
 * Sets the mod up when the plugin loads. It binds every setting and brings old saved values up to
 * date, then picks the data folder: the game's own data folder when the stash is shared, otherwise
 * this profile's config folder. It loads the stash and sizes.json from that folder and applies
 * each Harmony patch class on its own. Last, it adds a wrist-menu button that opens or closes the
 * board. Other classes use the static fields, for example the patch classes log through Log and
 * Detail. Each frame, Update asks Board to handle a pending open.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Sodalite.Api;
using UnityEngine;

namespace StashBoard
{
    /// <summary>
    /// The GUID, name and version come from the constants below. The hard dependency on Sodalite
    /// means BepInEx loads this plugin only when Sodalite is present, and WristMenuAPI comes from
    /// Sodalite.
    /// </summary>
    [BepInPlugin(Guid, PluginName, Version)]
    [BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.HardDependency)]
    public class StashBoardPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is used as the Harmony instance ID in Awake.
        /// </summary>
        public const string Guid = "zenrotia.StashBoard";
        public const string PluginName = "StashBoard";
        public const string Version = "1.0.0";

        /// <summary>
        /// Log, Store and Sizes are null until Awake runs. ReloadSettings replaces Sizes with a new
        /// object, so code should read the field each time and not keep the instance.
        /// </summary>
        internal static ManualLogSource Log;
        internal static StashStore Store;
        internal static SizeRules Sizes;

        internal static ConfigEntry<int> Columns;
        internal static ConfigEntry<int> Rows;
        internal static ConfigEntry<float> CellSizeCm;
        internal static ConfigEntry<float> FitMargin;
        internal static ConfigEntry<float> SpawnDistance;
        internal static ConfigEntry<float> SpawnHeightOffset;
        internal static ConfigEntry<int> BoardScalePercent;
        internal static ConfigEntry<bool> PanelOpen;
        internal static ConfigEntry<bool> TableEnabled;
        internal static ConfigEntry<int> TableLengthCm;
        internal static ConfigEntry<int> TableDepthCm;
        internal static ConfigEntry<float> TableDrop;
        internal static ConfigEntry<float> TableOffset;
        internal static ConfigEntry<float> GhostAlpha;
        internal static ConfigEntry<string> GhostStyle;
        internal static ConfigEntry<Color> GhostColor;
        internal static ConfigEntry<string> GhostShader;
        internal static ConfigEntry<float> FootprintAlpha;
        internal static ConfigEntry<bool> ShowItemNames;
        internal static ConfigEntry<bool> Haptics;
        internal static ConfigEntry<bool> DetailedLog;
        internal static ConfigEntry<bool> SharedStash;
        internal static ConfigEntry<bool> LaserPointer;
        internal static ConfigEntry<bool> UseGamePointer;
        internal static ConfigEntry<bool> DepthTestedText;
        internal static ConfigEntry<string> PaletteName;
        internal static ConfigEntry<bool> FixMissingSpawnerIds;
        /// <summary>
        /// A new config file gets 8 here, so it skips every migration step. Only a file that
        /// already holds a lower number runs them.
        /// </summary>
        internal static ConfigEntry<int> ConfigVersion;
        internal static ConfigFile Cfg;

        /// <summary>
        /// Set in Awake. While it is null, ReloadSettings leaves the size rules alone.
        /// </summary>
        private static string _sizesPath;
        /// <summary>
        /// The warning for a failed config re-read is logged only once per session, however often
        /// ReloadSettings fails.
        /// </summary>
        private static bool _reloadWarned;
        /// <summary>
        /// Set only by the version 8 migration, and only when the old grid was exactly 12 x 8.
        /// Awake then fills in old page sets that have no size of their own.
        /// </summary>
        private static bool _keepOldGrid;

        /// <summary>Writes a message only when DetailedLog is on (the config must be bound first).</summary>
        internal static void Detail(string message)
        {
            // DetailedLog is still null if this is called before Awake binds it. The null checks
            // then drop the message without failing.
            if (DetailedLog != null && DetailedLog.Value && Log != null) Log.LogInfo(message);
        }

        private void Awake()
        {
            Log = Logger;
            Cfg = Config;

            // Each Bind reads the value stored in the config file, or writes the default when the
            // key is missing.
            Columns = Config.Bind("Grid", "Columns", 8,
                "Cells per row (horizontal). Best changed in the board's OPTIONS, which checks that no stored item is in the way.");
            Rows = Config.Bind("Grid", "Rows", 6,
                "Cells per column (vertical). Best changed in the board's OPTIONS, which checks that no stored item is in the way.");
            CellSizeCm = Config.Bind("Grid", "CellSizeCm", 20f,
                "Size of one cell in centimeters. Items are shown at their real size and take as many cells as they need, so bigger cells = fewer cells per item (and a bigger board).");
            FitMargin = Config.Bind("Grid", "FitMargin", 0.88f,
                "Items must fit inside their card: each footprint loses (1 - FitMargin) of one cell to the gap around the card (0.5 - 1.0).");
            SpawnDistance = Config.Bind("Board", "SpawnDistance", 0.75f,
                "Distance in meters from your head where the board appears. Always the same: moving the board does not change it.");
            SpawnHeightOffset = Config.Bind("Board", "SpawnHeightOffset", 0.05f,
                "Height of the board center relative to your head, in meters. Always the same: moving the board does not change it.");
            PanelOpen = Config.Bind("Board", "PanelOpen", true,
                "Right-hand panel (page sets, options, trash) shown. Toggled with the < / > button at the board's top-right corner.");
            TableEnabled = Config.Bind("Table", "Enabled", true,
                "Show a table under the board's bottom edge (items can be put on it). Set in the board's OPTIONS, tab TABLE.");
            TableLengthCm = Config.Bind("Table", "LengthCm", 0,
                "Length of the table (left to right) in cm. 0 = as long as the board.");
            TableDepthCm = Config.Bind("Table", "DepthCm", 45,
                "Depth of the table (toward you) in cm.");
            TableDrop = Config.Bind("Table", "Drop", 0.14f,
                "How far the table top is below the board's bottom edge, in meters (negative = above it). Changed by dragging the clear box under the table's left front corner.");
            TableOffset = Config.Bind("Table", "Forward", 0.02f,
                "How far the table's back edge is in front of the board, in meters. Changed by dragging the clear bar at the table's left end.");
            BoardScalePercent = Config.Bind("Board", "BoardScalePercent", 100,
                "Size of the whole board including the items on it, in percent (50 - 150, set in steps of 5 in the board's OPTIONS).");
            GhostAlpha = Config.Bind("Board", "GhostAlpha", 0.5f,
                "Opacity of the item's placement ghost (0.05 - 1.0).");
            GhostStyle = Config.Bind("Board", "GhostStyle", "Gray",
                "'Gray' = plain see-through gray. 'Textured' = the item's own look, see-through.");
            GhostColor = Config.Bind("Board", "GhostColor", new Color(0.78f, 0.80f, 0.84f, 1f),
                "Color of the gray ghost (alpha is GhostAlpha).");
            FootprintAlpha = Config.Bind("Board", "FootprintAlpha", 0.03f,
                "Opacity of the green footprint shown while placing (0 - 1). The red one (cannot place) is drawn a bit stronger.");
            ShowItemNames = Config.Bind("Board", "ShowItemNames", true, "Show item names in the corner of each occupied area.");
            SharedStash = Config.Bind("Data", "SharedStash", true,
                "Keep the stash in the game's own data folder, the same for all mod profiles (true), or in this profile's config folder (false). Restart the game to apply.");
            DetailedLog = Config.Bind("Debug", "DetailedLog", false,
                "Write details to the log (sizes, stored parts, ammo per slot, layers ...). Turn on when reporting a problem.");
            Haptics = Config.Bind("Board", "Haptics", true,
                "Vibrate the controller when pointing at / pressing the board's buttons and grabbing its handles.");
            LaserPointer = Config.Bind("Board", "LaserPointer", true,
                "Operate the board from a distance by pointing at it with an empty hand and pulling the trigger.");
            PaletteName = Config.Bind("Board", "Palette", "Field",
                "Color set: Field (navy / coyote / olive drab), Slate (graphite / steel blue), Gunmetal (near monochrome), Midnight (deep navy). Reopen the board to apply.");
            DepthTestedText = Config.Bind("Board", "DepthTestedText", true,
                "Text is hidden behind items (true). If text does not show at all, set false: text is then always drawn on top.");
            UseGamePointer = Config.Bind("Board", "UseGamePointer", true,
                "Use the game's own UI pointer (same as the item spawner). If false, or if it cannot be used, StashBoard draws its own laser.");
            FixMissingSpawnerIds = Config.Bind("Items", "FixMissingSpawnerIds", true,
                "Keep parts that have no spawner ID (for example ModulAK's AK12 stock) when taking items out of the stash. Without this the game's loader drops them.");
            GhostShader = Config.Bind("Board", "GhostShader", "Sprites/Default",
                "Shader for the placement ghost. 'Sprites/Default' = unlit (always easy to see), 'Legacy Shaders/Transparent/Diffuse' = lit by the scene. Falls back automatically if not found.");
            ConfigVersion = Config.Bind("Internal", "ConfigVersion", 8, "Used to update old settings. Do not change.");
            // Must run after every Bind, because the steps read and write nearly all the entries
            // above. It must also run before the stash loads, because step 8 sets _keepOldGrid.
            MigrateConfig();

            string profileCfgDir = Path.Combine(Paths.ConfigPath, PluginName);
            string dataDir = profileCfgDir;
            if (SharedStash.Value)
            {
                // Shared: the game's own data folder is the same for every mod profile.
                string gameDataDir = null;
                try
                {
                    // If persistentDataPath is empty or throws, gameDataDir stays null and the
                    // stash falls back to the profile folder.
                    if (!string.IsNullOrEmpty(Application.persistentDataPath))
                        gameDataDir = Path.Combine(Application.persistentDataPath, PluginName);
                }
                catch (Exception) { }
                if (gameDataDir != null) dataDir = gameDataDir;
            }
            Directory.CreateDirectory(dataDir);
            string stashPath = Path.Combine(dataDir, "stash.json");
            // The paths differ only when SharedStash is on and the game folder could be found.
            // Only then is the profile's own stash.json passed on to the shared location.
            if (dataDir != profileCfgDir)   // shared: bring the profile's own stash along
            {
                string profileName = "profile";
                // The profile name is the folder two levels above the config path. If a parent is
                // missing, the Name access throws, the exception is caught and the name stays
                // "profile".
                try { profileName = new DirectoryInfo(Paths.ConfigPath).Parent.Parent.Name; } catch (Exception) { }
                StashStore.BringInProfileStash(Path.Combine(profileCfgDir, "stash.json"), stashPath, profileName);
            }
            Store = new StashStore(stashPath);
            Store.Load();
            Log.LogInfo("Stash file: " + stashPath);
            // An old page set with no column count gets 12 and counts as fixed. A missing row
            // count becomes 8 but is not counted, so the file is saved only when some set lacked
            // columns. Example: one set with Cols 0 and Rows 0 becomes 12 x 8, fixedSets is 1, and
            // the store is saved.
            if (_keepOldGrid)
            {
                int fixedSets = 0;
                foreach (StashGroup old in Store.Data.Groups)
                {
                    if (old.Cols <= 0)
                    {
                        old.Cols = 12;
                        fixedSets++;
                    }
                    if (old.Rows <= 0) old.Rows = 8;
                }
                if (fixedSets > 0)
                {
                    Store.Save();
                    Log.LogInfo(fixedSets + " page set(s) keep 12 x 8 (the old default size).");
                }
            }

            // sizes.json sits in the same folder as the stash, so a shared stash also shares its
            // size rules.
            _sizesPath = Path.Combine(dataDir, "sizes.json");
            Sizes = SizeRules.LoadOrCreate(_sizesPath);

            Harmony harmony = new Harmony(Guid);
            // Patch one at a time so a single failed patch does not disable the rest.
            TryPatch(harmony, typeof(VaultScanPatches), "Items on an open board may be saved twice by scene saves");
            // Each call's text says what the game keeps doing if that patch fails. A failure is
            // logged and the remaining patches are still applied.
            TryPatch(harmony, typeof(RoundPatches), "Stacks of rounds are split when let go over the board");
            TryPatch(harmony, typeof(MagazinePatches), "B / Y on a magazine over the board ejects rounds as usual");
            TryPatch(harmony, typeof(GrabLaserPatches), "The grab laser (B / Y) reaches the board's items only up to 3 m");
            TryPatch(harmony, typeof(SceneSavePatches), "The board is not saved / loaded with scene saves");

            // The button calls OnWristButton, which opens the board when it is closed and closes
            // it when it is open.
            WristMenuAPI.Buttons.Add(new WristMenuButton("Stash Board", OnWristButton));
            Log.LogInfo(PluginName + " " + Version + " loaded.");
        }

        private void Update()
        {
            // Runs every frame while the plugin is active. Board handles an open that was asked
            // for earlier.
            Board.ProcessPendingOpen();
        }

        /// <summary>Updates settings from older versions. Runs once per config layout (ConfigVersion).</summary>
        private static void MigrateConfig()
        {
            // Each step changes a setting only while it still holds the previous default, so
            // values the player chose survive. The steps chain: CellSizeCm 6 becomes 12 at step 2,
            // 14 at step 5 and 20 at step 6. GhostAlpha 0.3 becomes 0.6, then 0.85, then 0.5. A
            // version 1 file therefore ends on the current defaults.
            if (ConfigVersion.Value < 2)
            {
                if (Mathf.Approximately(CellSizeCm.Value, 6f)) CellSizeCm.Value = 12f;        // board size x2
                if (Mathf.Approximately(SpawnHeightOffset.Value, -0.25f)) SpawnHeightOffset.Value = 0.05f; // +30 cm
                ConfigVersion.Value = 2;
                Log.LogInfo("Settings updated to version 2 (board size x2, spawn height +30 cm).");
            }
            if (ConfigVersion.Value < 3)
            {
                if (Mathf.Approximately(GhostAlpha.Value, 0.3f)) GhostAlpha.Value = 0.6f;
                ConfigVersion.Value = 3;
                Log.LogInfo("Settings updated to version 3 (item ghost opacity 0.6).");
            }
            if (ConfigVersion.Value < 4)
            {
                if (Mathf.Approximately(GhostAlpha.Value, 0.6f)) GhostAlpha.Value = 0.85f;
                if (Mathf.Approximately(FootprintAlpha.Value, 0.07f)) FootprintAlpha.Value = 0.03f;
                if (GhostShader.Value == "Legacy Shaders/Transparent/Diffuse") GhostShader.Value = "Sprites/Default";
                ConfigVersion.Value = 4;
                Log.LogInfo("Settings updated to version 4 (ghost 0.85 unlit, footprint 0.03).");
            }
            if (ConfigVersion.Value < 5)
            {
                if (Mathf.Approximately(CellSizeCm.Value, 12f)) CellSizeCm.Value = 14f;
                if (Mathf.Approximately(GhostAlpha.Value, 0.85f)) GhostAlpha.Value = 0.5f;
                ConfigVersion.Value = 5;
                Log.LogInfo("Settings updated to version 5 (cells 14 cm, gray ghost 0.5).");
            }
            if (ConfigVersion.Value < 6)
            {
                if (Mathf.Approximately(CellSizeCm.Value, 14f)) CellSizeCm.Value = 20f;
                if (Mathf.Approximately(FitMargin.Value, 0.9f)) FitMargin.Value = 0.88f;
                if (PaletteName.Value == "Slate") PaletteName.Value = "Field";
                ConfigVersion.Value = 6;
                Log.LogInfo("Settings updated to version 6 (real-size items, cells 20 cm, Field colors).");
            }
            if (ConfigVersion.Value < 7)
            {
                // Unlike the other steps, step 7 overwrites both spawn values whatever they were.
                SpawnDistance.Value = 0.75f;
                SpawnHeightOffset.Value = 0.05f;
                ConfigVersion.Value = 7;
                Log.LogInfo("Settings updated to version 7 (board opens at a fixed place: 0.75 m in front, 5 cm above eye height).");
            }
            if (ConfigVersion.Value < 8)
            {
                // Only a grid of exactly 12 x 8 changes to 8 x 6, and only then do old page sets
                // keep the 12 x 8 size. Any other custom grid is left as it is.
                if (Columns.Value == 12 && Rows.Value == 8)
                {
                    _keepOldGrid = true;
                    Columns.Value = 8;
                    Rows.Value = 6;
                }
                ConfigVersion.Value = 8;
                Log.LogInfo("Settings updated to version 8 (new page sets are 8 x 6).");
            }
        }

        /// <summary>Re-reads the config file and sizes.json.</summary>
        internal static void ReloadSettings()
        {
            try
            {
                // If the re-read throws, ReloadSettings still reloads sizes.json below.
                ReloadConfigFile();
            }
            catch (Exception e)
            {
                if (!_reloadWarned) Log.LogWarning("Could not re-read the settings file: " + e.Message);
                _reloadWarned = true;
            }
            // Reloading builds a new SizeRules object, which can rewrite sizes.json if its format
            // is old, and then swaps it into Sizes.
            if (_sizesPath != null) Sizes = SizeRules.LoadOrCreate(_sizesPath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReloadConfigFile()
        {
            Cfg.Reload();
        }

        private static void TryPatch(Harmony h, Type t, string effect)
        {
            // PatchAll with a type applies only the Harmony attributes on that one class. The
            // exception is logged with its full text, not just the message.
            try { h.PatchAll(t); }
            catch (Exception e) { Log.LogError("Harmony patch " + t.Name + " failed (" + effect + "): " + e); }
        }

        private static void OnWristButton(object sender, ButtonClickEventArgs args)
        {
            try
            {
                // Catching here keeps a failing toggle from passing an exception out of the
                // wrist-menu callback; it is logged in full.
                Board.Toggle();
            }
            catch (Exception e)
            {
                Log.LogError("Board toggle failed: " + e);
            }
        }
    }
}
