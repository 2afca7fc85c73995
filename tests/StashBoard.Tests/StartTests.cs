/*
 * Tests start-up. A first start writes the config at version 8 and sizes.json, creates three empty
 * sets, adds the wrist button and logs the load. Each stepped config version changes only the
 * values that still hold old defaults. A corrupt stash is moved aside and the .bak is loaded in
 * its place. Older stash and sizes.json formats are migrated, each keeping a .bak copy. A
 * per-profile stash is moved into the shared file, and later ones are merged into it under the
 * profile's name. Tests that need files on disk write them before calling host.Start.
 */
using System.IO;
using System.Linq;
using Sodalite.Api;
using StashBoard;
using UnityEngine;
using Xunit;

namespace StashBoard.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_WritesSettingsAndSizes_LoadsThreeEmptySets_AddsWristButton()
        {
            using (var host = new TestHost())
            {
                Assert.True(File.Exists(host.ConfigFile));
                Assert.Contains("ConfigVersion = 8", File.ReadAllText(host.ConfigFile));
                Assert.True(File.Exists(Path.Combine(host.DataDir, "sizes.json")));
                Assert.Equal(new[] { "Set1", "Set2", "Set3" }, host.Data.Groups.Select(g => g.Name));
                Assert.All(host.Data.Groups, g => Assert.Empty(g.Pages.Single().Entries));
                Assert.Contains(WristMenuAPI.Buttons, b => b.Text == "Stash Board");
                Assert.True(host.Logged("Stash loaded: 3 set(s), 3 page(s), 0 item(s)."));
                Assert.True(host.Logged("StashBoard 1.0.0 loaded."));
                // Neither log prefix may appear, so this start logged nothing from those two
                // checks.
                Assert.False(host.Logged("Harmony patch"));
                Assert.False(host.Logged("Grab laser: expected"));
            }
        }

        [Fact]
        public void ConfigVersionSteps_ChangeOnlyOldDefaults_And12x8KeepsOldSets()
        {
            using (var host = new TestHost(false))
            {
                // A version-1 config. FitMargin 0.95 is read as the user's own value, while the
                // other values are treated as old defaults to be stepped up.
                File.WriteAllText(host.ConfigFile, "[Grid]\nColumns = 12\nRows = 8\nCellSizeCm = 6\nFitMargin = 0.95\n"
                    + "[Board]\nGhostAlpha = 0.3\nSpawnDistance = 2\n[Internal]\nConfigVersion = 1\n");
                // "Old" has no size of its own and "Sized" has 5 x 4.
                host.WriteData("stash.json", "{\"Version\":3,\"Groups\":[{\"Name\":\"Old\"},{\"Name\":\"Sized\",\"Cols\":5,\"Rows\":4}]}");
                host.Start();

                Assert.Equal(20f, StashBoardPlugin.CellSizeCm.Value);   // 6 -> 12 -> 14 -> 20
                Assert.Equal(0.5f, StashBoardPlugin.GhostAlpha.Value);  // 0.3 -> 0.6 -> 0.85 -> 0.5
                Assert.Equal(0.95f, StashBoardPlugin.FitMargin.Value);  // set by the user: stays
                Assert.Equal(0.75f, StashBoardPlugin.SpawnDistance.Value); // step 7 always sets it
                Assert.Equal(8, StashBoardPlugin.Columns.Value);
                Assert.Equal(6, StashBoardPlugin.Rows.Value);
                Assert.Equal(8, StashBoardPlugin.ConfigVersion.Value);
                Assert.Contains("ConfigVersion = 8", File.ReadAllText(host.ConfigFile));
                StashData saved = host.Saved;
                Assert.Equal(new[] { 12, 5 }, saved.Groups.Select(g => g.Cols));
                Assert.Equal(new[] { 8, 4 }, saved.Groups.Select(g => g.Rows));
            }
        }

        [Fact]
        public void CorruptStash_IsMovedAside_AndTheBackupLoaded()
        {
            using (var host = new TestHost(false))
            {
                host.WriteData("stash.json", "{ this is not json");
                host.WriteData("stash.json.bak", "{\"Version\":3,\"Groups\":[{\"Name\":\"Kept\"}]}");
                host.Start();

                // The corrupt file is renamed with a "corrupt-" suffix rather than deleted.
                Assert.Single(Directory.GetFiles(host.DataDir, "stash.json.corrupt-*"));
                Assert.Equal("Kept", host.Data.Groups.Single().Name);
                Assert.True(host.Logged("Loaded stash from stash.json.bak instead."));

                // A save cut off after deleting stash.json leaves its .tmp: the .bak is loaded again.
                File.Delete(host.StashPath);
                host.WriteData("stash.json.tmp", "{\"Version\":3,\"Groups\":[{\"Name\":\"New\"}]}");
                StashBoardPlugin.Store.Load();
                Assert.Equal("Kept", host.Data.Groups.Single().Name);
            }
        }

        [Fact]
        public void OldPageList_BecomesSet1_WithSet2AndSet3Added()
        {
            using (var host = new TestHost(false))
            {
                // Version 1 kept pages at the top level. They become Set1's pages, the top-level
                // list is emptied and a .v1.bak copy is kept.
                host.WriteData("stash.json", "{\"Version\":1,\"Pages\":[{\"Entries\":[{\"Id\":\"a\",\"ItemID\":\"X\",\"W\":1,\"H\":1}]},{\"Entries\":[]}]}");
                host.Start();

                Assert.Equal(new[] { "Set1", "Set2", "Set3" }, host.Data.Groups.Select(g => g.Name));
                Assert.Equal(2, host.Data.Groups[0].Pages.Count);
                Assert.Equal("X", host.Data.Groups[0].Pages[0].Entries.Single().ItemID);
                Assert.Empty(host.Data.Pages);
                Assert.True(File.Exists(host.StashPath + ".v1.bak"));
            }
        }

        [Fact]
        public void EmptySandboxSet_IsRemoved_AndTheSelectedSetStaysSelected()
        {
            using (var host = new TestHost(false))
            {
                // CurrentGroup 2 points at B. Once the empty Sandbox set is removed, B is at index
                // 1, which is the value checked below.
                host.WriteData("stash.json", "{\"Version\":2,\"CurrentGroup\":2,\"Groups\":[{\"Name\":\"Sandbox\"},{\"Name\":\"A\"},{\"Name\":\"B\"}]}");
                host.Start();

                Assert.Equal(new[] { "A", "B" }, host.Data.Groups.Select(g => g.Name));
                Assert.Equal(1, host.Data.CurrentGroup);
            }
        }

        [Fact]
        public void SharedStash_MovesTheFirstProfileStash_AndMergesLaterOnes()
        {
            using (var host = new TestHost(false))
            {
                // The per-profile stash sits in a StashBoard folder under the BepInEx config path.
                string profileDir = Path.Combine(BepInEx.Paths.ConfigPath, "StashBoard");
                Directory.CreateDirectory(profileDir);
                string own = Path.Combine(profileDir, "stash.json");
                File.WriteAllText(own, "{\"Version\":3,\"Groups\":[{\"Name\":\"Mine\",\"Pages\":[{\"Entries\":[{\"Id\":\"a\",\"ItemID\":\"X\"}]}]}]}");
                host.Start();

                // The first profile stash becomes the shared stash, and the profile's file is
                // renamed with a .moved suffix.
                Assert.True(File.Exists(own + ".moved"));
                Assert.Equal("Mine", host.Data.Groups.Single().Name);

                // A second profile's stash: its sets with items are added under its name.
                string other = Path.Combine(host.Folder, "other.json");
                File.WriteAllText(other, "{\"Version\":3,\"Groups\":[{\"Name\":\"Set1\",\"Pages\":[{\"Entries\":[{\"Id\":\"b\",\"ItemID\":\"Y\"}]}]},{\"Name\":\"Empty\"}]}");
                // Only sets with items are merged, so "Empty" is dropped and Set1 is renamed with
                // the profile's name. The shared file gets a .bak and the source is renamed with a
                // .merged suffix.
                StashStore.BringInProfileStash(other, host.StashPath, "p2");

                Assert.True(File.Exists(other + ".merged"));
                Assert.True(File.Exists(host.StashPath + ".bak"));
                StashData shared = host.Saved;
                Assert.Equal(new[] { "Mine", "Set1 (p2)" }, shared.Groups.Select(g => g.Name));

                // No shared file but its .bak: the profile's file does not take its place and is left.
                File.Delete(host.StashPath);
                File.WriteAllText(other, "{\"Version\":3}");
                StashStore.BringInProfileStash(other, host.StashPath, "p3");
                Assert.True(File.Exists(other));
                Assert.False(File.Exists(host.StashPath));
            }
        }

        [Fact]
        public void SizesJson_Format4And5AndOlderFiles_AreMigrated()
        {
            using (var host = new TestHost())
            {
                string v4 = Path.Combine(host.Folder, "v4.json"), v5 = Path.Combine(host.Folder, "v5.json"), v2 = Path.Combine(host.Folder, "v2.json");
                File.WriteAllText(v4, "{\"FormatVersion\":4,\"MinLongCm\":[12],\"Overrides\":[{\"ItemID\":\"Sako85\",\"W\":6,\"H\":2},{\"ItemID\":\"Mine\",\"W\":3,\"H\":1}]}");
                File.WriteAllText(v5, "{\"FormatVersion\":5,\"Mode\":\"Category\",\"MinLongCm\":[30]}");
                File.WriteAllText(v2, "{\"FormatVersion\":2,\"Mode\":\"Category\",\"Overrides\":[{\"ItemID\":\"Mine\",\"W\":4,\"H\":2}]}");
                // Each file is migrated in place to SizeRules.CurrentFormat. Formats 4 and 2 keep
                // a .bak copy named after their old version.
                SizeRules.LoadOrCreate(v4);
                SizeRules.LoadOrCreate(v5);
                SizeRules.LoadOrCreate(v2);

                SizeRuleFile f4 = JsonUtility.FromJson<SizeRuleFile>(File.ReadAllText(v4));
                Assert.Equal(SizeRules.CurrentFormat, f4.FormatVersion);
                // From format 4, MinLongCm is emptied and only the "Mine" override is kept.
                Assert.Empty(f4.MinLongCm);
                Assert.Equal("Mine", f4.Overrides.Single().ItemID);
                Assert.True(File.Exists(v4 + ".v4.bak"));

                SizeRuleFile f5 = JsonUtility.FromJson<SizeRuleFile>(File.ReadAllText(v5));
                Assert.Equal(SizeRules.CurrentFormat, f5.FormatVersion);
                Assert.Equal(new[] { 30f }, f5.MinLongCm);   // format 5 only steps up
                Assert.Equal("Category", f5.Mode);

                SizeRuleFile f2 = JsonUtility.FromJson<SizeRuleFile>(File.ReadAllText(v2));
                Assert.Equal(SizeRules.CurrentFormat, f2.FormatVersion);
                // From format 2, the mode is reset to the default "Model", while the user's own
                // override for "Mine" stays.
                Assert.Equal("Model", f2.Mode);               // replaced by the defaults
                Assert.Contains(f2.Overrides, o => o.ItemID == "Mine" && o.W == 4);
                Assert.True(File.Exists(v2 + ".v2.bak"));
            }
        }
    }
}
