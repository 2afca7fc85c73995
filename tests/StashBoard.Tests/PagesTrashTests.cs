/*
 * Covers adding, browsing and deleting pages, and the trash features: the bin, trash mode and the
 * Confirm prompt. Arrow presses the page bar's left (index 2) or right (index 3) arrow.
 * StartWithCrate registers a 0.1 m Crate before Start and opens the board, with its own laser if
 * asked. Store spawns a crate and lays it on row 0 at column x through hand 1. The tests check the
 * header and info texts, host.Data and host.Saved, and that Engine.Errors stays empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using FistVR;
using StashBoard;
using UnityEngine;
using Xunit;

namespace StashBoard.Tests
{
    public class PagesTrashTests
    {

        private static void Arrow(bool right, FVRViveHand hand)
        {
            Driver.Press(Driver.Field<List<Board.BoardButton>>("_pageBarButtons")[right ? 3 : 2], hand);
        }

        private static string Sub() { return Host.BoardText("HeadSub"); }

        /// <summary>Starts with a small crate registered and opens the board (on request with its own laser instead of the game's pointer).</summary>
        private static TestHost StartWithCrate(bool ownLaser = false)
        {
            var host = new TestHost(false);
            Host.AddItem("Crate", "Crate", new Vector3(0.1f, 0.1f, 0.1f), FVRObject.ObjectCategory.Prop);
            host.Start();
            // The flag is set after Start but before Open, so the board that opens uses its own
            // laser.
            if (ownLaser) StashBoardPlugin.UseGamePointer.Value = false;
            Driver.Open();
            return host;
        }

        private static FVRPhysicalObject Store(TestHost host, int x)
        {
            FVRPhysicalObject item = Driver.Spawn("Crate");
            Driver.PutOnCells(host.Hand(1), item, x, 0);
            return item;
        }

        [Fact]
        public void Pages_AddMoveAndDelete_FollowInTheTextsAndStashJson()
        {
            using (var host = new TestHost())
            {
                FVRViveHand hand = host.Hand(1);
                Driver.Open();
                // Each +PAGE adds a page and shows it, so two presses lead to page 3 of 3.
                Driver.Press("+PAGE", hand);
                Driver.Press("+PAGE", hand);
                Assert.Equal("PAGE 3 / 3", Sub());
                Assert.EndsWith("  3 / 3", Host.BoardText("PageText"));
                Assert.Equal(3, host.Saved.Groups[0].Pages.Count);

                Arrow(true, hand);                      // nothing past the last page
                Assert.Equal("PAGE 3 / 3", Sub());
                Arrow(false, hand);
                Arrow(false, hand);
                Arrow(false, hand);                     // nothing before the first
                Assert.Equal("PAGE 1 / 3", Sub());
                Arrow(true, hand);
                Assert.Equal("PAGE 2 / 3", Sub());

                Driver.Press("-PAGE", hand);            // empty: deleted at once
                Assert.Equal("PAGE 2 / 2", Sub());
                // An empty page is removed at once, and the view stays on the second page, now 2
                // of 2.
                Assert.Equal("Page deleted", Host.BoardText("InfoText"));
                Assert.Equal(2, host.Saved.Groups[0].Pages.Count);
                Driver.Frames(100);                     // the page shown is saved a second later
                // LastPage is zero-based, so 1 is the second page shown after the delete.
                Assert.Equal(1, host.Saved.Groups[0].LastPage);
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void Bin_DeletesTheHeldItem_AndTrashModeTriggerDeletesAShownOne()
        {
            using (var host = StartWithCrate(ownLaser: true))
            {
                FVRViveHand hand = host.Hand(1);
                // With the own laser the board keeps no point layer, so _pointLayer is -1.
                Assert.Equal(-1, Driver.Field<int>("_pointLayer"));
                FVRPhysicalObject binned = Driver.Spawn("Crate");
                hand.Grab(binned);
                // The hand holds the crate 5 cm in front of the bin centre. Over the bin the
                // header warns before release.
                Driver.MoveHand(hand, Driver.Field<Vector3>("_binCenter") + new Vector3(0f, 0f, -0.05f));
                Driver.Frames(3);
                Assert.Equal("LET GO TO DELETE", Host.BoardText("HeadTitle"));
                // Releasing over the bin destroys the crate, logs it, and leaves no entry on the
                // first page.
                hand.Release();
                Driver.Frames(2);
                Assert.True(binned == null);
                Assert.Empty(host.Data.Groups[0].Pages[0].Entries);
                Assert.True(host.Logged("Trash: deleted Crate (dropped on the bin)."));

                FVRPhysicalObject shown = Store(host, 2);
                Assert.Single(host.Saved.Groups[0].Pages[0].Entries);
                // Trash mode lights its button and puts its name in the header title.
                Driver.Press("TRASH MODE", hand);
                Assert.True(Driver.Button("TRASH MODE").Lit);
                Assert.Equal("TRASH MODE", Host.BoardText("HeadTitle"));

                // From 40 cm in front of the item: its name in the header, the trigger deletes it.
                Driver.MoveHand(hand, Driver.CellsCenter(2, 0) + new Vector3(0f, 0f, -0.4f));
                Driver.Frames(2);
                Assert.Equal("Pull the trigger to DELETE:  Crate", Sub());
                hand.Input.TriggerDown = true;
                Driver.Frames(1);
                hand.Input.TriggerDown = false;
                // Two frames after the one-frame trigger press let the delete run and the crate be
                // destroyed.
                Driver.Frames(2);

                Assert.True(shown == null);
                Assert.Empty(host.Data.Groups[0].Pages[0].Entries);
                Assert.Empty(host.Saved.Groups[0].Pages[0].Entries);
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void LastPageIsKept_FullPageOnlyInTrashMode_ConfirmBlocksTheBoard_CancelKeeps_DeleteEmptiesTheOnlyPage()
        {
            using (var host = StartWithCrate())
            {
                FVRViveHand hand = host.Hand(0);
                // With a single page, -PAGE is refused and the page count stays at one.
                Driver.Press("-PAGE", hand);
                Assert.Equal("The last page cannot be deleted", Host.BoardText("InfoText"));
                Assert.Single(host.Data.Groups[0].Pages);

                FVRPhysicalObject shown = Store(host, 0);
                // Outside trash mode a page holding items is not deleted. Its one entry stays.
                Driver.Press("-PAGE", hand);
                Assert.StartsWith("Page not empty", Host.BoardText("InfoText"));
                Assert.Single(host.Data.Groups[0].Pages[0].Entries);

                Driver.Press("TRASH MODE", hand);
                // In trash mode, -PAGE on a page with items opens a Confirm dialog with a DELETE
                // button.
                Driver.Press("-PAGE", hand);
                Assert.NotNull(Driver.Button("DELETE"));
                Driver.Press("+PAGE", hand);            // the dialog alone answers
                Driver.Press("TRASH MODE", hand);
                Assert.Single(host.Data.Groups[0].Pages);
                // TRASH MODE stays lit and the page count is unchanged, so the presses behind the
                // dialog did nothing.
                Assert.True(Driver.Button("TRASH MODE").Lit);
                Driver.Press("CANCEL", hand);
                Assert.Null(Driver.Button("DELETE"));
                Assert.Single(host.Data.Groups[0].Pages[0].Entries);

                Driver.Press("-PAGE", hand);
                Driver.Press("DELETE", hand);           // the only page: its items go, it stays
                Assert.True(shown == null);
                Assert.Null(Driver.Button("DELETE"));
                Assert.Empty(host.Saved.Groups[0].Pages.Single().Entries);
                // The page text still ends with 1 / 1, so the only page was kept.
                Assert.EndsWith("  1 / 1", Host.BoardText("PageText"));
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void FullPage_DeletedWithItsItemsOnConfirm_AndAConfirmForAnotherPageDoesNothing()
        {
            using (var host = StartWithCrate())
            {
                FVRViveHand hand = host.Hand(0);
                Driver.Press("+PAGE", hand);
                // The crate goes onto the new second page, since +PAGE switched to it.
                Store(host, 0);
                Driver.Press("TRASH MODE", hand);
                Driver.Press("-PAGE", hand);
                // The page changes while the prompt is up: its DELETE no longer matches.
                typeof(Board).GetMethod("ChangePage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Driver.Board, new object[] { -1 });
                Driver.Press("DELETE", hand);
                Assert.Equal(2, host.Saved.Groups[0].Pages.Count);
                // The DELETE was ignored: both pages remain and page 2 still holds its crate.
                Assert.Single(host.Data.Groups[0].Pages[1].Entries);

                Arrow(true, hand);
                Driver.Press("-PAGE", hand);
                // Back on page 2 a new prompt matches that page, so confirming removes it with its
                // crate and leaves one empty page.
                Driver.Press("DELETE", hand);
                Assert.Empty(host.Saved.Groups[0].Pages.Single().Entries);
                Assert.True(host.Logged("Trash: deleted page 2 of Set1 with 1 item(s)."));
                Assert.Empty(Engine.Errors);
            }
        }
    }
}
