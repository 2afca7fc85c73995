/*
 * Tests opening and closing the board through a TestHost that each test creates in a using block,
 * so it is disposed at the end. The board is opened with Driver.Open or the wrist button. The
 * tests then check the board's transform, its header texts, the scene's MaxPointingDistance and
 * the stash data written by the host. The second test writes a stash.json before calling Start, so
 * the board opens on that data's current set and last page. The third clears the player body to
 * check that opening is skipped with only a log line.
 */
using System.Collections.Generic;
using Example;
using FistVR;
using StashBoard;
using UnityEngine;
using Xunit;

namespace StashBoard.Tests
{
    public class OpenCloseTests
    {
        [Fact]
        public void WristButton_OpensTheBoardInFrontOfTheHead_AndAgainClosesIt()
        {
            using (var host = new TestHost())
            {
                // The head looks right and down: the board stands upright along the flat view.
                GM.CurrentPlayerBody.Head.rotation = Quaternion.Euler(30f, 90f, 0f);
                // SpawnDistance is set before Open because it decides how far along the flattened
                // view the board is placed. With the head yawed 90 degrees to the right, that puts
                // the board at x = 1.2.
                StashBoardPlugin.SpawnDistance.Value = 1.2f;
                Board board = Driver.Open();

                Assert.NotNull(board);
                Assert.Equal(1.2f, board.transform.position.x, 3);
                Assert.Equal(1.65f, board.transform.position.y, 3);
                // Forward lies along +X and up along world up, so the 30-degree downward pitch of
                // the head is dropped and the board is not tilted.
                Assert.True(Vector3.Angle(board.transform.forward, Vector3.right) < 0.01f);
                Assert.True(Vector3.Angle(board.transform.up, Vector3.up) < 0.01f);
                Assert.Equal("SET1", Host.BoardText("HeadTitle"));
                Assert.Equal("PAGE 1 / 1", Host.BoardText("HeadSub"));
                Assert.Equal("0 item(s) on this page", Host.BoardText("InfoText"));
                // While the board is open, the scene's MaxPointingDistance reads 25. After closing
                // it reads 1 again.
                Assert.Equal(25f, GM.CurrentSceneSettings.MaxPointingDistance);

                GameObject go = board.gameObject;
                Host.ClickWristButton();
                // Two frames let the click be handled and the board be destroyed. go == null
                // relies on Unity's overloaded equality, which is true for destroyed objects.
                Driver.Frames(2);

                Assert.Null(Board.Current);
                Assert.True(go == null);
                Assert.Equal(1f, GM.CurrentSceneSettings.MaxPointingDistance);
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void OpensOnTheCurrentSetsLastPage_AndCloseWithTheTriggerSavesThePendingPage()
        {
            // TestHost(false) is followed by an explicit Start, so stash.json can be written
            // before it is read.
            using (var host = new TestHost(false))
            {
                // CurrentGroup 1 selects set B, and LastPage 1 is the zero-based index of its
                // second page, which is why the board opens on PAGE 2 / 2.
                host.WriteData("stash.json", "{\"Version\":3,\"CurrentGroup\":1,\"Groups\":[{\"Name\":\"A\"},"
                    + "{\"Name\":\"B\",\"LastPage\":1,\"Pages\":[{\"Entries\":[]},{\"Entries\":[]}]}]}");
                host.Start();
                Driver.Open();
                Assert.Equal("B", Host.BoardText("HeadTitle"));
                Assert.Equal("PAGE 2 / 2", Host.BoardText("HeadSub"));

                // The left arrow: the page shown is saved a second later, CLOSE does not wait for it.
                Driver.Press(Driver.Field<List<Board.BoardButton>>("_pageBarButtons")[2], host.Hand(0));
                Assert.Equal("PAGE 1 / 2", Host.BoardText("HeadSub"));
                // Saved still holds LastPage 1 here, because the page change is pending and not
                // yet written.
                Assert.Equal(1, host.Saved.Groups[1].LastPage);
                Driver.Press("CLOSE", host.Hand(0));

                Assert.Null(Board.Current);
                // Closing writes the pending page at once, so the saved LastPage is already 0.
                Assert.Equal(0, host.Saved.Groups[1].LastPage);
                Driver.Open();
                Assert.Equal("PAGE 1 / 2", Host.BoardText("HeadSub"));
            }
        }

        [Fact]
        public void NoPlayerBody_LogsAndBuildsNothing()
        {
            using (var host = new TestHost())
            {
                // With no player body the board has nothing to stand against. The test expects the
                // log line and no live GameObject named StashBoard.
                GM.CurrentPlayerBody = null;
                Host.ClickWristButton();
                Driver.Frames(2);

                Assert.True(host.Logged("No player body in this scene; cannot open the board."));
                Assert.Null(Board.Current);
                Assert.DoesNotContain(GameObject.Live, g => g.name == "StashBoard");
                Assert.Empty(Engine.Errors);
            }
        }
    }
}
