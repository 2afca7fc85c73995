/*
 * Tests storing items on the board grid and showing them again. Letting go of an item over free
 * cells writes an entry holding the item's vault JSON, saves the stash, and parents the item to
 * the board with kinematic lock. Closing and reopening the board, or a fresh start from the saved
 * file, spawns items back with folded stocks, magazine rounds and proxy rounds intact, and
 * grabbing or gripping takes one out. Other tests cover refusals and their header reasons, the
 * spawner-ID shim, pages that only partly load, both sizing modes and the fit check that moves
 * entries. Helpers read the live and saved first page, the board's text meshes and ghost
 * footprint, and build vault JSON and stash files by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using FistVR;
using StashBoard;
using UnityEngine;
using Xunit;

namespace StashBoard.Tests
{
    public class StoreTests
    {
        private static readonly Vector3 KnifeSize = new Vector3(0.25f, 0.03f, 0.05f);   // 2 x 1 cells of 20 cm
        private static readonly Vector3 Box = Vector3.one * 0.1f;

        [Fact]
        public void Store_LettingGoOverAFreeCell_WritesTheEntryAndShowsTheItemInItsCard()
        {
            using (var host = new TestHost(false))
            {
                Host.AddItem("Knife", "Camp Knife", KnifeSize, FVRObject.ObjectCategory.MeleeWeapon);
                host.Start();
                Driver.Open();
                FVRPhysicalObject item = Driver.Spawn("Knife");
                FVRViveHand hand = host.Hand(1);
                // The last argument is 2 for the knife and 1 for one-cell items throughout these
                // tests.
                Driver.HoldOver(hand, item, 1, 1, 2);

                Assert.Equal("Camp Knife", Host.BoardText("HeadTitle"));
                Assert.Equal("2 x 1   25 x 5 cm", Host.BoardText("HeadSub"));
                Transform ghost = Driver.Board.transform.Find("Ghost");
                Assert.True(ghost.gameObject.activeSelf);
                Assert.NotNull(ghost.Find("GhostMeshes"));
                // The ghost footprint counts as green while the spot under the held item is free.
                Assert.True(FootprintGreen());

                hand.Release();
                // Moves the hand off the board after letting go, then waits three frames for the
                // store to run.
                Driver.MoveHandAway(hand);
                Driver.Frames(3);

                StashEntry e = Page(host).Single();
                // The entry keeps the cell (1, 1) the item was held over and its 2 x 1 footprint.
                Assert.Equal((1, 1, 2, 1, "Knife"), (e.X, e.Y, e.W, e.H, e.ItemID));
                StashEntry saved = SavedPage(host).Single();
                Assert.Equal(e.Id, saved.Id);
                // The stored VaultJson is a complete vault file, and its first element is the
                // knife itself.
                Assert.Equal("Knife", JsonUtility.FromJson<VaultFile>(saved.VaultJson).Objects[0].Elements[0].ObjectID);
                Assert.Same(item, Shown().Single());
                // The stored item stays in the scene as a kinematically locked child of the board.
                Assert.Same(Driver.Board.transform, item.transform.parent);
                Assert.True(item.IsKinematicLocked);
                Assert.Equal("Camp Knife", Host.BoardText("SlotName"));
                Assert.Equal("1 item(s) on this page", Host.BoardText("InfoText"));
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void ShowAgain_ReopeningOrANewStart_SpawnsTheItemsBack_StockFolded_RoundsLoaded()
        {
            string stash;
            using (var host = new TestHost(false))
            {
                AddAmmoAndGun();
                host.Start();
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                FVRFireArm gun = (FVRFireArm)Driver.Spawn("Gun");
                FVRFoldingStockYAxis stock = gun.GetComponentInChildren<FVRFoldingStockYAxis>();
                // Folds the stock: closed position, turned 180 degrees, shoulder stock off. All
                // three are checked again when the item is shown.
                stock.m_curPos = FVRFoldingStockYAxis.StockPos.Closed;
                stock.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                gun.HasActiveShoulderStock = false;
                Driver.PutOnCells(hand, gun, 0, 0, 4, 1);
                var mag = (FVRFireArmMagazine)Driver.Spawn("Mag");
                // 12 of the magazine's 30 rounds, so the loaded count can be told apart from the
                // capacity.
                for (int i = 0; i < 12; i++) mag.AddRound(FireArmRoundClass.FMJ);
                Driver.PutOnCells(hand, mag, 0, 2);
                var round = (FVRFireArmRound)Driver.Spawn("R9");
                // Two proxies on one round. SlotCount then shows 3 for the round.
                round.AddProxy(FireArmRoundClass.FMJ, round.ObjectWrapper);
                round.AddProxy(FireArmRoundClass.AP, round.ObjectWrapper);
                Driver.PutOnCells(hand, round, 2, 2);

                List<StashEntry> page = Page(host);
                Assert.All(page, e => Assert.Equal("9x19mm Parabellum", e.Caliber));
                PartState part = page[0].Parts.Single();
                Assert.Equal(("Stock", "FVRFoldingStockYAxis"), (part.Path, part.Type));
                // The stock is saved as a part, with m_curPos among its typed values.
                Assert.Contains("e:m_curPos=0", part.Values);
                Assert.Equal(30, page[1].Capacity);
                Assert.Equal(new[] { "R9|0", "R9|2" }, page[2].Proxies);

                Host.ClickWristButton();
                Driver.Frames(2);
                Assert.Null(Driver.Board);
                // The board's shown items are destroyed when it closes, so the old gun reference
                // compares as false.
                Assert.False(gun);   // the shown items went with the board
                Driver.Open();
                AssertShownAgain();
                stash = File.ReadAllText(host.StashPath);
            }
            // A second host is started from the file the first one wrote, so the same checks must
            // pass after a full reload.
            using (var host = new TestHost(false))
            {
                AddAmmoAndGun();
                host.WriteData("stash.json", stash);
                host.Start();
                Driver.Open();
                AssertShownAgain();
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void TakeOut_GrabbingAShownItemFreesIt_AndGripWhilePointingPutsOneIntoTheEmptyHand()
        {
            using (var host = new TestHost(false))
            {
                Host.AddItem("Knife", "Camp Knife", KnifeSize, FVRObject.ObjectCategory.MeleeWeapon);
                host.Start();
                // Set after Start. At 50% the shown items are half size, and taking one out
                // restores its own scale.
                StashBoardPlugin.BoardScalePercent.Value = 50;   // shown items are half size
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                Driver.PutOnCells(hand, Driver.Spawn("Knife"), 0, 0, 2, 1);
                Driver.PutOnCells(hand, Driver.Spawn("Knife"), 4, 3, 2, 1);
                // Picks the item stored at row 0. The later assert that the remaining entry has X
                // 4 shows it is the first knife.
                FVRPhysicalObject first = Shown().Single(o => o.transform.localPosition.y > 0f);
                Assert.Equal(KnifeSize.x / 2f, first.transform.lossyScale.x, 3);

                // Grabbing a shown item unparents it, restores its scale and removes its entry
                // from both the live and the saved page.
                hand.Grab(first);
                Driver.Frames(1);
                Assert.Null(first.transform.parent);
                Assert.Equal(KnifeSize, first.transform.localScale);
                Assert.False(first.IsKinematicLocked);
                Assert.Equal(4, Page(host).Single().X);
                Assert.Equal(4, SavedPage(host).Single().X);
                Vector3 was = first.transform.position;
                // The freed item follows the hand like any held item.
                hand.transform.position += new Vector3(0.3f, 0f, 0f);
                Driver.Frames(1);
                Assert.Equal(was.x + 0.3f, first.transform.position.x, 3);
                hand.Release();
                Driver.MoveHandAway(hand);
                Driver.Frames(2);
                Assert.Single(Page(host));   // let go away from the board: not stored again

                FVRViveHand left = host.Hand(0);
                FVRPhysicalObject second = Shown().Single();
                // Puts the empty left hand 0.4 m off the second knife's cells. One frame of grip
                // then pulls that knife into the hand.
                Driver.MoveHand(left, Driver.CellsCenter(4, 3, 2, 1) + new Vector3(0f, 0f, -0.4f));
                Driver.Frames(1);
                left.Input.GripDown = true;
                Driver.Frames(1);
                left.Input.GripDown = false;
                Assert.Same(second, left.CurrentInteractable);
                Assert.Null(second.transform.parent);
                Assert.Equal(KnifeSize, second.transform.localScale);
                Assert.Empty(Page(host));
                Assert.Empty(SavedPage(host));
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void OccupiedSpotAndUnstorableItems_AreRefused_WithTheReasonInTheHeader()
        {
            using (var host = new TestHost(false))
            {
                Host.AddItem("Knife", "Camp Knife", KnifeSize, FVRObject.ObjectCategory.MeleeWeapon);
                // Removes the rigidbody from the registered NoBody item.
                UnityEngine.Object.DestroyImmediate(Host.AddItem("NoBody", "NoBody", Box, FVRObject.ObjectCategory.Prop).GetGameObject().GetComponent<Rigidbody>());
                Host.AddItem("Prop", "Prop", Box, FVRObject.ObjectCategory.Prop).GetGameObject().GetComponent<FVRPhysicalObject>().IsSaveLoadable = false;
                // Clears Modded's spawner ID and its SpawnerIDDic entry. With FixMissingSpawnerIds
                // off below, it cannot be stored.
                Host.AddItem("Modded", "Modded", Box, FVRObject.ObjectCategory.Prop).SpawnedFromId = null;
                IM.Instance.SpawnerIDDic.Remove("Modded");
                host.Start();
                // Set after Start and before the board opens, so the shim is off for this whole
                // test.
                StashBoardPlugin.FixMissingSpawnerIds.Value = false;
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                Driver.PutOnCells(hand, Driver.Spawn("Knife"), 0, 0, 2, 1);

                // Each case is held over the knife's cells at (0, 0). The occupied spot is
                // reported first for the knife; the other items report why they cannot be stored.
                foreach (var (id, reason) in new[] { ("Knife", "No space here"), ("NoBody", "Cannot store (no rigidbody)"),
                    ("Prop", "Cannot store (not saveable)"), ("Modded", "Cannot store (no spawner ID)") })
                {
                    FVRPhysicalObject item = Driver.Spawn(id);
                    Driver.HoldOver(hand, item, 0, 0, id == "Knife" ? 2 : 1);
                    Assert.EndsWith("   - " + reason, Host.BoardText("HeadSub"));
                    Assert.False(FootprintGreen());
                    hand.Release();
                    Driver.MoveHandAway(hand);
                    Driver.Frames(2);
                    // A refused item is left loose, and the page keeps only the first knife.
                    Assert.Null(item.transform.parent);
                    Assert.Single(Page(host));
                }
                Assert.Single(SavedPage(host));
            }
        }

        [Fact]
        public void SpawnerIdShim_SuppliesAMissingSpawnerIdForStoringAndShowing_AndRevertsIt()
        {
            using (var host = new TestHost(false))
            {
                FVRObject modded = Host.AddItem("Modded", "Modded", Box, FVRObject.ObjectCategory.Prop);
                // Set to an empty string with no SpawnerIDDic entry. The shim must supply an ID
                // while storing and showing, then restore both exactly as they were.
                modded.SpawnedFromId = "";
                IM.Instance.SpawnerIDDic.Remove("Modded");
                host.Start();
                Driver.Open();
                Driver.PutOnCells(host.Hand(1), Driver.Spawn("Modded"), 3, 3);
                Assert.Equal("Modded", Page(host).Single().ItemID);
                Assert.Equal("", modded.SpawnedFromId);
                Assert.False(IM.Instance.SpawnerIDDic.ContainsKey("Modded"));

                Host.ClickWristButton();
                Driver.Frames(2);
                Driver.Open();
                Assert.Equal("Modded", Shown().Single().ObjectWrapper.ItemID);
                Assert.Equal("1 item(s) on this page", Host.BoardText("InfoText"));
                Assert.Equal("", modded.SpawnedFromId);
                Assert.False(IM.Instance.SpawnerIDDic.ContainsKey("Modded"));
            }
        }

        [Fact]
        public void ShowingAPage_ReportsMissingPartsAndUnreadableData_AndKeepsTheStoredDataWhole()
        {
            using (var host = new TestHost(false))
            {
                Host.AddItem("Knife", "Camp Knife", KnifeSize, FVRObject.ObjectCategory.MeleeWeapon);
                Host.AddItem<FVRFireArmAttachment>("Scope", "Scope", Box, FVRObject.ObjectCategory.Attachment);
                string unknownPart = Vault("Knife", "ModScope");   // the game does not know ModScope: dropped on spawning
                string noMount = Vault("Knife", "Scope");          // spawns, but the knife has no mount for it
                WriteStash(host, Entry("Knife", unknownPart, 0, 0), Entry("Knife", noMount, 0, 2), Entry("Knife", "{ not json", 0, 4));
                host.Start();
                Driver.Open();

                // The entry that is not JSON is counted as could not load. Both knives load, each
                // with a missing part.
                Assert.Equal("3 item(s) on this page, 1 could not load (orange), 2 with missing parts (yellow)", Host.BoardText("InfoText"));
                Assert.Equal(new[] { "Knife", "Knife" }, Shown().Select(o => o.ObjectWrapper.ItemID));
                Assert.True(host.Logged("these parts could not be loaded (mod missing?): ModScope"));
                Assert.True(host.Logged("these parts did not come back: Scope"));

                Host.ClickWristButton();
                Driver.Frames(2);
                // Showing the page did not rewrite the stored JSON, even for the entries that
                // failed.
                Assert.Equal(new[] { unknownPart, noMount, "{ not json" }, SavedPage(host).Select(e => e.VaultJson));
            }
        }

        [Fact]
        public void ModelSizes_OverrideLongSideShrinkDrumMinimumAndShortSideMinimum()
        {
            using (var host = new TestHost(false))
            {
                // The only minimum is a 16 cm short side, and "Fixed" has an override.
                host.WriteData("sizes.json", JsonUtility.ToJson(new SizeRuleFile
                {
                    FormatVersion = SizeRules.CurrentFormat, MinShortCm = new List<float> { 16f },
                    Overrides = new List<SizeOverride> { new SizeOverride { ItemID = "Fixed", W = 1, H = 3 } },
                }));
                Host.AddItem("Fixed", "Fixed", KnifeSize, FVRObject.ObjectCategory.MeleeWeapon);
                Host.AddItem("Long", "Long", new Vector3(1.22f, 0.05f, 0.05f), FVRObject.ObjectCategory.Tool);
                Host.AddItem("Longer", "Longer", new Vector3(1.28f, 0.05f, 0.05f), FVRObject.ObjectCategory.Tool);
                Host.AddItem("Wide", "Wide", new Vector3(0.3f, 0.17f, 0.05f), FVRObject.ObjectCategory.Tool);
                Host.AddItem<FVRFireArmMagazine>("Stick", "Stick", new Vector3(0.1f, 0.05f, 0.03f), FVRObject.ObjectCategory.Magazine).m_capacity = 30;
                Host.AddItem<FVRFireArmMagazine>("Drum", "Drum", new Vector3(0.1f, 0.05f, 0.03f), FVRObject.ObjectCategory.Magazine).m_capacity = 50;
                host.Start();
                Driver.Open();

                Assert.Equal("3 x 1   25 x 5 cm (fixed)", HeaderWhileHeld(host, "Fixed"));
                // 122 cm is shrunk into 6 cells and the header reports the shrink, while 128 cm
                // takes 7 cells with no shrink note.
                Assert.Equal("6 x 1   122 x 5 cm (4% smaller)", HeaderWhileHeld(host, "Long"));
                Assert.Equal("7 x 1   128 x 5 cm", HeaderWhileHeld(host, "Longer"));
                // The 17 cm side passes the 16 cm minimum and takes a second row.
                Assert.Equal("2 x 2   30 x 17 cm", HeaderWhileHeld(host, "Wide"));
                Assert.Equal("1 x 1   10 x 5 cm", HeaderWhileHeld(host, "Stick"));
                // Stick and Drum have the same size. Drum's capacity of 50 gives it a second cell,
                // while Stick's 30 does not.
                Assert.Equal("2 x 1   10 x 5 cm", HeaderWhileHeld(host, "Drum"));
            }
        }

        [Fact]
        public void CategorySizes_OverrideCategoryRuleLengthBucket_ClampedToTheBoard()
        {
            using (var host = new TestHost(false))
            {
                var file = new SizeRuleFile
                {
                    FormatVersion = SizeRules.CurrentFormat, Mode = "Category",
                    Overrides = new List<SizeOverride> { new SizeOverride { ItemID = "Fixed", W = 3, H = 2 } },
                };
                // The pistol-size rule gives 2 x 1. The catch-all firearm rule of 0 x 0 leaves the
                // size to the length bucket, as the Rifle result "None, 40cm" shows.
                file.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "Pistol", W = 2, H = 1 });
                file.Rules.Add(new SizeRule { Category = "Firearm", FirearmSize = "*", W = 0, H = 0 });
                file.Rules.Add(new SizeRule { Category = "Tool", W = 12, H = 9 });
                host.WriteData("sizes.json", JsonUtility.ToJson(file));
                Host.AddItem("Fixed", "Fixed", Box, FVRObject.ObjectCategory.Firearm);
                Host.AddItem("Pistol", "Pistol", new Vector3(0.5f, 0.1f, 0.05f), FVRObject.ObjectCategory.Firearm).TagFirearmSize = FVRObject.OTagFirearmSize.Pistol;
                Host.AddItem("Rifle", "Rifle", new Vector3(0.4f, 0.1f, 0.05f), FVRObject.ObjectCategory.Firearm);
                Host.AddItem("Crate", "Crate", Box, FVRObject.ObjectCategory.Tool);
                // Cup matches no rule and falls back to the 1 x 1 default.
                Host.AddItem("Cup", "Cup", Box, FVRObject.ObjectCategory.Prop);
                host.Start();
                Driver.Open();

                Assert.Equal("3 x 2   override", HeaderWhileHeld(host, "Fixed"));
                Assert.Equal("2 x 1   Pistol", HeaderWhileHeld(host, "Pistol"));
                Assert.Equal("3 x 2   None, 40cm", HeaderWhileHeld(host, "Rifle"));
                Assert.Equal("8 x 6   Tool", HeaderWhileHeld(host, "Crate"));   // 12 x 9 on an 8 x 6 board
                Assert.Equal("1 x 1   default", HeaderWhileHeld(host, "Cup"));
            }
        }

        [Fact]
        public void FitCheck_MovesAGrownEntryToTheNearestFreeSpot_IgnoringItsOwnCells()
        {
            using (var host = new TestHost(false))
            {
                Host.AddItem("Knife", "Camp Knife", KnifeSize, FVRObject.ObjectCategory.MeleeWeapon);
                Host.AddItem("Wide", "Wide", new Vector3(0.3f, 0.17f, 0.05f), FVRObject.ObjectCategory.Tool);   // 2 x 2
                Host.AddItem("Box", "Box", Box, FVRObject.ObjectCategory.Prop);
                string box = Vault("Box");
                // Stored 1 x 1: the knife at 3,0 finds no corner spot free and takes the nearest free spot;
                // the wide item at 6,3 keeps its top-right corner, overlapping only its own old cell.
                WriteStash(host, Entry("Knife", Vault("Knife"), 3, 0), Entry("Box", box, 2, 0), Entry("Box", box, 4, 0),
                           Entry("Wide", Vault("Wide"), 6, 3), Entry("Box", box, 7, 3));
                host.Start();
                Driver.Open();
                Engine.Run(3f);   // the fit check comes 1.5 s after showing, its save a second later

                // The knife moves from (3, 0) to (2, 1) and Wide from (6, 3) to (5, 3), while the
                // boxes stay where they were.
                Assert.Equal(new[] { (2, 1, 2, 1), (2, 0, 1, 1), (4, 0, 1, 1), (5, 3, 2, 2), (7, 3, 1, 1) },
                             Page(host).Select(e => (e.X, e.Y, e.W, e.H)));
                // Both moves are written to the saved file as well.
                Assert.Equal(new[] { (2, 1), (5, 3) }, SavedPage(host).Where(e => e.ItemID != "Box").Select(e => (e.X, e.Y)));
            }
        }

        // ----- helpers -----

        private static List<StashEntry> Page(TestHost host) { return host.Data.Groups[0].Pages[0].Entries; }

        /// <summary>
        /// Reads the file the host saved, not the live data, so it shows what reached the disk.
        /// </summary>
        private static List<StashEntry> SavedPage(TestHost host) { return host.Saved.Groups[0].Pages[0].Entries; }

        /// <summary>The items shown on the open board (its children).</summary>
        private static List<FVRPhysicalObject> Shown() { return Driver.Board.GetComponentsInChildren<FVRPhysicalObject>(true).ToList(); }

        /// <summary>
        /// Collects every text mesh with that object name under the board, inactive ones included,
        /// in child order.
        /// </summary>
        private static List<string> Texts(string name)
        {
            return Driver.Board.GetComponentsInChildren<TextMesh>(true).Where(t => t.gameObject.name == name).Select(t => t.text).ToList();
        }

        private static bool FootprintGreen()
        {
            // Green means at least one footprint vertex with a high green and a low red channel.
            Color[] rect = Driver.Board.transform.Find("Ghost/GhostFootprint").GetComponent<MeshFilter>().sharedMesh.colors;
            return rect.Any(c => c.g > 0.9f && c.r < 0.5f);
        }

        /// <summary>The header's second line while a new item of the kind is held over the grid (then taken away).</summary>
        private static string HeaderWhileHeld(TestHost host, string itemId)
        {
            FVRPhysicalObject item = Driver.Spawn(itemId);
            // Holds the item over cell (0, 0), reads the header, then moves away before releasing
            // so that nothing is stored.
            Driver.HoldOver(host.Hand(1), item, 0, 0, 1);
            string sub = Host.BoardText("HeadSub");
            Driver.MoveHandAway(host.Hand(1));
            Driver.Frames(1);
            host.Hand(1).Release();
            // Destroys the spawned item, so later items in the same test start on an empty grid.
            UnityEngine.Object.Destroy(item.gameObject);
            Driver.Frames(1);
            return sub;
        }

        /// <summary>9 mm rounds, a 30-round magazine and a carbine (barrel along z) with a folding stock on its child "Stock".</summary>
        private static void AddAmmoAndGun()
        {
            var round = Host.AddItem<FVRFireArmRound>("R9", "R9", new Vector3(0.01f, 0.01f, 0.03f), FVRObject.ObjectCategory.Cartridge);
            round.RoundType = FireArmRoundType.a9_19_Parabellum;
            // Registers the round's data with AM, so entries and slots can show the caliber name.
            AM.AddRoundData(FireArmRoundType.a9_19_Parabellum, "9x19mm Parabellum", FireArmRoundClass.FMJ, round.ObjectWrapper);
            var mag = Host.AddItem<FVRFireArmMagazine>("Mag", "Mag", new Vector3(0.1f, 0.05f, 0.03f), FVRObject.ObjectCategory.Magazine);
            mag.RoundType = FireArmRoundType.a9_19_Parabellum;
            mag.m_capacity = 30;
            var gun = Host.AddItem<FVRFireArm>("Gun", "Gun", new Vector3(0.05f, 0.15f, 0.6f), FVRObject.ObjectCategory.Firearm);
            gun.RoundType = FireArmRoundType.a9_19_Parabellum;
            var stock = new GameObject("Stock");
            stock.transform.SetParent(gun.transform, false);
            // A folding stock on a child named "Stock". That name becomes the part path the store
            // checks.
            stock.AddComponent<FVRFoldingStockYAxis>().FireArm = gun;
        }

        private static void AssertShownAgain()
        {
            List<FVRPhysicalObject> shown = Shown();
            Assert.Equal(new[] { "Gun", "Mag", "R9" }, shown.Select(o => o.ObjectWrapper.ItemID));
            Assert.All(shown, o => Assert.True(o.IsKinematicLocked));
            FVRFireArm gun = (FVRFireArm)shown[0];
            FVRFoldingStockYAxis stock = gun.GetComponentInChildren<FVRFoldingStockYAxis>();
            Assert.Equal(FVRFoldingStockYAxis.StockPos.Closed, stock.m_curPos);
            Assert.Equal(180f, stock.transform.localEulerAngles.y, 1);
            Assert.False(gun.HasActiveShoulderStock);
            Assert.Equal(12, ((FVRFireArmMagazine)shown[1]).m_numRounds);
            Assert.Equal(2, ((FVRFireArmRound)shown[2]).ProxyRounds.Count);
            // Runs 0.6 s so the loaded count, refreshed twice a second, has been written before
            // SlotLoaded is read.
            Engine.Run(0.6f);   // the loaded count is read twice a second
            Assert.Equal(new[] { "Gun", "Mag", "R9" }, Texts("SlotName"));
            Assert.Equal("9x19mm Parabellum", Texts("SlotCaliber")[0]);
            // Gun has no count. The magazine shows its capacity and the round its count of 3.
            Assert.Equal(new[] { "30", "3" }, Texts("SlotCount"));
            Assert.Equal(new[] { "12" }, Texts("SlotLoaded"));
            Assert.Equal("3 item(s) on this page", Host.BoardText("InfoText"));
        }

        /// <summary>A vault file of one item: the first ID, with the others on its first mount.</summary>
        private static string Vault(params string[] ids)
        {
            var vo = new VaultObject();
            // Element 0 is the root item and is attached to nothing (-1). Every later element is
            // attached to element 0 on its mount 0.
            for (int i = 0; i < ids.Length; i++)
                vo.Elements.Add(new VaultElement { ObjectID = ids[i], Index = i, OrientationForward = Vector3.forward, OrientationUp = Vector3.up,
                    ObjectAttachedTo = i == 0 ? -1 : 0, MountAttachedTo = i == 0 ? -1 : 0 });
            var vf = new VaultFile();
            vf.Objects.Add(vo);
            return JsonUtility.ToJson(vf);
        }

        private static StashEntry Entry(string itemId, string vaultJson, int x, int y)
        {
            // A 1 x 1 entry with a fresh 32-digit id. The fit check corrects sizes after start.
            return new StashEntry { Id = Guid.NewGuid().ToString("N"), ItemID = itemId, DisplayName = itemId, VaultJson = vaultJson, X = x, Y = y, W = 1, H = 1 };
        }

        private static void WriteStash(TestHost host, params StashEntry[] entries)
        {
            // Writes a version 3 stash with one set and one page, before host.Start reads it.
            var data = new StashData { Version = 3 };
            data.Groups.Add(new StashGroup { Name = "Set1" });
            data.Groups[0].Pages.Add(new StashPage { Entries = entries.ToList() });
            host.WriteData("stash.json", JsonUtility.ToJson(data));
        }
    }
}
