/*
 * Drives the board's set dropdown, options dialogs, handles and pointing, reading private fields
 * through Driver.Field. Find picks a button from _buttons by name, label text or the hint title
 * before '|'. It orders by Layer descending, so a dialog's buttons come before the board's. Tap
 * presses several of them in order, so later lookups see what earlier presses built. Drag and
 * PointAt place a test hand in the board's own frame. Each test then compares host.Saved,
 * host.Data and the board's fields with the expected values.
 */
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
    public class OptionsTests
    {
        /// <summary>The button with this label, name or hint title, a dialog's before the board's; nth among equals.</summary>
        private static Board.BoardButton Find(string label, int nth = 0)
        {
            // Dropdown and dialog buttons sit on layer 1, as the filters below show, so ordering
            // by Layer descending puts them first. Skipping nth then chooses among buttons with
            // the same label. In the size dialog, the '+' steppers for columns, rows and scale are
            // nth 0, 1 and 2. First throws when nothing matches, which fails the test.
            return Driver.Field<List<Board.BoardButton>>("_buttons")
                .Where(b => b.Name == label || (b.Label != null && b.Label.text == label) || (b.Hint != null && b.Hint.StartsWith(label + "|")))
                .OrderByDescending(b => b.Layer).Skip(nth).First();
        }

        private static void Tap(FVRViveHand hand, params string[] labels)
        {
            // Each Find runs after the previous press, so a chain like OPTIONS, PAGE SETS, Set2,
            // RENAME walks into nested dialogs.
            foreach (string l in labels) Driver.Press(Find(l), hand);
        }

        private static Board.BoardButton Handle(string name)
        {
            // Handles live in their own _handles list, separate from _buttons, so Find cannot
            // return them.
            return Driver.Field<List<Board.BoardButton>>("_handles").First(h => h.Name == name);
        }

        /// <summary>Grips the handle with the hand on it, moves the hand by a board-space offset while turning it, lets go.</summary>
        private static void Drag(Board.BoardButton h, FVRViveHand hand, Vector3 move, Quaternion turn)
        {
            // The start point is 1 cm off the handle along the board's -Z axis, in board space.
            Vector3 start = h.LocalPos + new Vector3(0f, 0f, -0.01f);
            Driver.MoveHand(hand, start);
            Vector3 w0 = hand.transform.position;
            // The board's rotation is captured once, so every step's offset stays in the board
            // frame as it was at grip time, even when the drag turns the board.
            Quaternion r0 = hand.transform.rotation, boardRot = Driver.Board.transform.rotation;
            Driver.Frames(1);
            // GripDown is the press edge and lasts one frame. GripPressed stays true until the
            // drag ends.
            hand.Input.GripDown = hand.Input.GripPressed = true;
            Driver.Frames(1);
            hand.Input.GripDown = false;
            for (int i = 1; i <= 4; i++)
            {
                // The move is split into four equal steps. For example, a move of (0.1, 0.2, 0)
                // reaches (0.025, 0.05, 0) after step 1 and the full offset after step 4.
                hand.transform.position = w0 + boardRot * (move * (i / 4f));
                // The partial turn is multiplied on the left of the start rotation, so it turns
                // the hand about world axes.
                hand.transform.rotation = Quaternion.Slerp(Quaternion.identity, turn, i / 4f) * r0;
                Driver.Frames(1);
            }
            hand.Input.GripPressed = false;
            Driver.Frames(1);
            // Moving the hand away before the last frames keeps it from hovering or gripping
            // anything afterwards.
            Driver.MoveHandAway(hand);
            Driver.Frames(2);
        }

        /// <summary>Holds the hand 0.4 m in front of the board, pointing at the board-space spot.</summary>
        private static void PointAt(FVRViveHand hand, Vector3 boardLocal)
        {
            Transform t = Driver.Board.transform;
            // The z of boardLocal is ignored. The point is taken on the board plane and then moved
            // 0.4 m back along the board's forward. The hand copies the board's rotation, so its
            // forward runs through that point into the board.
            hand.transform.position = t.TransformPoint(new Vector3(boardLocal.x, boardLocal.y, 0f)) - t.forward * 0.4f;
            hand.transform.rotation = t.rotation;
        }

        /// <summary>
        /// ToString on _modal yields the open dialog's name, such as Options or Confirm.
        /// </summary>
        private static string Modal() { return Driver.Field<object>("_modal").ToString(); }

        private static FVRPhysicalObject StoreCrate(FVRViveHand hand, int x, int y)
        {
            // Spawns a registered Crate and lays it with the hand on the cells at column x, row y;
            // both indices are zero-based.
            FVRPhysicalObject crate = Driver.Spawn("Crate");
            Driver.PutOnCells(hand, crate, x, y);
            return crate;
        }

        private static TestHost WithCrate()
        {
            var host = new TestHost(false);
            // The item must be registered before Start. Its 0.15 by 0.1 m footprint shows later as
            // 15 x 10 cm on a 1 x 1 cell area.
            Host.AddItem("Crate", "Small Crate", new Vector3(0.15f, 0.1f, 0.1f), FVRObject.ObjectCategory.Uncategorized);
            host.Start();
            return host;
        }

        [Fact]
        public void SetButton_OpensTheDropdown_AndAPickShowsThatSet()
        {
            using (var host = new TestHost())
            {
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                // The group button is labelled with the current set's name, Set1. Tapping it opens
                // the dropdown, whose entries are the layer-1 buttons, one per set.
                Tap(hand, "Set1");
                Assert.Equal(new[] { "Set1", "Set2", "Set3" }, Driver.Field<List<Board.BoardButton>>("_buttons").Where(b => b.Layer == 1).Select(b => b.Name));
                Tap(hand, "Set2");

                // CurrentGroup is zero-based, so picking Set2 saves 1. The header shows the set
                // name upper-cased.
                Assert.Equal(1, host.Saved.CurrentGroup);
                Assert.Equal("SET2", Host.BoardText("HeadTitle"));
                Assert.Equal("Set2", Driver.Field<Board.BoardButton>("_groupButton").Label.text);
                // The pick also closes the dropdown, so no layer-1 buttons remain.
                Assert.DoesNotContain(Driver.Field<List<Board.BoardButton>>("_buttons"), b => b.Layer == 1);
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void Rename_WithTheOnBoardKeyboard_SavesTheName_AndAnEmptyNameIsRefused()
        {
            using (var host = new TestHost())
            {
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                // RENAME on Set2 opens the keyboard with the current name followed by an
                // underscore cursor.
                Tap(hand, "OPTIONS", "PAGE SETS", "Set2", "RENAME");
                Assert.Equal("Set2_", Host.BoardText("KbField"));
                // Traced through: CLEAR empties the field, SHIFT then A types 'A', and the second
                // SHIFT leaves 'm' lower case. 'x' followed by DEL removes itself, then SPACE and
                // 7 give 'Am 7', which OK saves.
                Tap(hand, "CLEAR", "SHIFT", "A", "SHIFT", "m", "x", "DEL", "SPACE", "7", "OK");

                Assert.Equal(new[] { "Set1", "Am 7", "Set3" }, host.Saved.Groups.Select(g => g.Name));
                Assert.Null(Host.BoardText("KbField"));           // back on the set list

                // A name made only of a space is refused with the same message as an empty one,
                // and the saved name stays 'Am 7'.
                Tap(hand, "RENAME", "CLEAR", "SPACE", "OK");
                Assert.Equal("Enter a name.", Host.BoardText("Message"));
                Assert.Equal("Am 7", host.Saved.Groups[1].Name);
            }
        }

        [Fact]
        public void ApplySize_RebuildsTheBoardAtTheNewSize_AndSavesItWithTheSet()
        {
            using (var host = new TestHost())
            {
                Board before = Driver.Open();
                FVRViveHand hand = host.Hand(1);
                Tap(hand, "OPTIONS");
                // Steppers are nth 0, 1 and 2 for columns, rows and scale. Two column presses take
                // 8 to 10, one row press takes 6 to 7, and one scale minus takes 100 to 95. The
                // result is 10 x 7 at 95 %.
                Driver.Press(Find("+", 0), hand);
                Driver.Press(Find("+", 0), hand);
                Driver.Press(Find("+", 1), hand);
                Driver.Press(Find("-", 2), hand);
                Assert.Equal(8, Driver.Field<int>("_cols"));       // nothing changes before APPLY
                Tap(hand, "APPLY");

                StashGroup g = host.Saved.Groups[0];
                Assert.Equal(new[] { 10, 7, 95 }, new[] { g.Cols, g.Rows, g.ScalePercent });
                // APPLY builds a new Board, so the reference from the first Open is no longer
                // Driver.Board.
                Assert.NotSame(before, Driver.Board);
                Assert.Equal(10, Driver.Field<int>("_cols"));
                Assert.Equal(7, Driver.Field<int>("_rows"));
                // ScalePercent 95 becomes a uniform local scale of 0.95.
                Assert.Equal(0.95f, Driver.Board.transform.localScale.x, 3);
                Assert.Equal("Options", Modal());                 // reopened on the new board
                Assert.True(host.Logged("Size of Set1: 10 x 7 at 95 %."));
            }
        }

        [Fact]
        public void ApplySize_IsRefused_WhenAStoredItemWouldFallOutside()
        {
            using (var host = WithCrate())
            {
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                // Column 7 is the last of 8 zero-based columns, so one column fewer would leave
                // the crate outside the grid.
                StoreCrate(hand, 7, 5);
                Tap(hand, "OPTIONS");
                Driver.Press(Find("-", 0), hand);
                Tap(hand, "APPLY");

                Assert.Equal("In the way: Small Crate (page 1). Move it first.", Host.BoardText("Message"));
                // The refused APPLY leaves the saved Cols at its original 0, and the live board
                // keeps 8 columns.
                Assert.Equal(0, host.Saved.Groups[0].Cols);
                Assert.Equal(8, Driver.Field<int>("_cols"));

                Driver.Press(Find("+", 0), hand);                            // back to 8 columns, one more row: it fits
                Driver.Press(Find("+", 1), hand);
                Tap(hand, "APPLY");
                // Rows go from 6 to 7 and the crate's row 5 stays inside, so this APPLY passes and
                // saves.
                Assert.Equal(7, host.Saved.Groups[0].Rows);
            }
        }

        [Fact]
        public void TableOff_IsSavedForTheSet_AndRemovesTheTable()
        {
            using (var host = new TestHost())
            {
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                // The table object is captured first so its destruction can be checked after the
                // toggle.
                GameObject table = Driver.Field<GameObject>("_table");
                // The ON/OFF button shows the current state. Tapping it while it reads ON switches
                // the table off.
                Tap(hand, "OPTIONS", "TABLE", "ON");
                // Unity destroys objects at the end of the frame, so one frame passes before table
                // == null is checked.
                Driver.Frames(1);

                // The saved TableOn is -1 after switching off and 1 after switching back on.
                Assert.Equal(-1, host.Saved.Groups[0].TableOn);
                Assert.Null(Driver.Field<GameObject>("_table"));
                Assert.True(table == null);
                Assert.Equal("OFF", Find("OFF").Label.text);

                Tap(hand, "OFF");
                Assert.Equal(1, host.Saved.Groups[0].TableOn);
                Assert.NotNull(Driver.Field<GameObject>("_table"));
            }
        }

        [Fact]
        public void TableSteppers_KeepTheirLimits_AndAmmoModeIsSavedPerSet()
        {
            using (var host = new TestHost(false))
            {
                // Set A starts at the limits: length 45 cm, depth 100 cm, height -1.98 and forward
                // 1.98. The height and forward values each carry their Set flag so they are used.
                host.WriteData("stash.json", "{\"Version\":3,\"Groups\":[{\"Name\":\"A\",\"TableLengthCm\":45,\"TableDepthCm\":100,"
                    + "\"TableHeightSet\":true,\"TableHeight\":-1.98,\"TableForwardSet\":true,\"TableForward\":1.98},{\"Name\":\"B\"}]}");
                host.Start();
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                Tap(hand, "OPTIONS", "TABLE");
                Driver.Press(Find("-", 0), hand);    // length 35 < 40: back to fitting the board
                Driver.Press(Find("+", 1), hand);    // depth stays at 100
                Driver.Press(Find("-", 2), hand);    // height down: drop 2.03 -> 2
                Driver.Press(Find("+", 3), hand);    // forward 2.03 -> 2

                StashGroup g = host.Saved.Groups[0];
                // A length of -1 is saved for AUTO, and the options text then starts with 'AUTO
                // ('.
                Assert.Equal(-1, g.TableLengthCm);
                Assert.StartsWith("AUTO (", Host.BoardText("OptValue_Length"));
                Assert.Equal(100, g.TableDepthCm);
                // Height -2.03 is held at -2. _tableDrop reads 2, the height with its sign turned.
                Assert.Equal(-2f, g.TableHeight);
                Assert.Equal(2f, g.TableForward);
                Assert.Equal(2f, Driver.Field<float>("_tableDrop"));

                // Depth steps in 5 cm. The '+' before changed nothing at the 100 cm limit, while
                // '-' takes it to 95.
                Driver.Press(Find("-", 1), hand);
                Assert.Equal(95, host.Saved.Groups[0].TableDepthCm);

                Tap(hand, "AMMO", "EFT LIKE");
                // Ammo mode is stored per set: only the current set A at index 0 becomes 1 (EFT
                // LIKE), B keeps 0.
                Assert.Equal(new[] { 1, 0 }, host.Saved.Groups.Select(x => x.AmmoMode));
                Assert.True(Find("EFT LIKE").Lit);
            }
        }

        [Fact]
        public void DropdownPagesSevenSets_AndAPickOfAnotherSizeRebuildsWithThatSetsTable()
        {
            using (var host = new TestHost(false))
            {
                // Eight plain sets S1 to S8, then S9 with 10 columns and a set table height, nine
                // sets in all.
                string sets = string.Join(",", Enumerable.Range(1, 8).Select(n => "{\"Name\":\"S" + n + "\"}"));
                host.WriteData("stash.json", "{\"Version\":3,\"Groups\":[" + sets
                    + ",{\"Name\":\"S9\",\"Cols\":10,\"TableHeightSet\":true,\"TableHeight\":-0.3}]}");
                host.Start();
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                Tap(hand, "S1");
                List<Board.BoardButton> list = Driver.Field<List<Board.BoardButton>>("_buttons").Where(b => b.Layer == 1).ToList();
                // Each dropdown page lists seven sets plus two unnamed arrow buttons at the end.
                Assert.Equal(new[] { "S1", "S2", "S3", "S4", "S5", "S6", "S7", "", "" }, list.Select(b => b.Name));
                Driver.Press(list.Last(), hand);                                // the down arrow
                // The second page holds S8 and S9 and the same two arrows.
                Assert.Equal(new[] { "S8", "S9", "", "" }, Driver.Field<List<Board.BoardButton>>("_buttons").Where(b => b.Layer == 1).Select(b => b.Name));
                Tap(hand, "S9");

                // CurrentGroup 8 is S9's zero-based index.
                Assert.Equal(8, host.Data.CurrentGroup);
                Assert.Equal(10, Driver.Field<int>("_cols"));
                // S9's TableHeight of -0.3 becomes a _tableDrop of 0.3, and its 10 columns are
                // used for the rebuilt board.
                Assert.Equal(0.3f, Driver.Field<float>("_tableDrop"), 4);
                Assert.Equal("S9", Driver.Field<Board.BoardButton>("_groupButton").Label.text);
            }
        }

        [Fact]
        public void Sets_AreAddedAndMoved_DeletedAfterAConfirmWhenTheyHoldItems_AndTheLastIsKept()
        {
            using (var host = WithCrate())
            {
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                FVRPhysicalObject crate = StoreCrate(hand, 1, 1);
                // ADD SET appends Set4 after Set3 and selects it. TriUp then moves it one place
                // up, giving Set1, Set2, Set4, Set3.
                Tap(hand, "OPTIONS", "PAGE SETS", "ADD SET", "TriUp");
                Assert.Equal(new[] { "Set1", "Set2", "Set4", "Set3" }, host.Saved.Groups.Select(g => g.Name));
                // Selecting Set1 and moving it down swaps it with Set2.
                Tap(hand, "Set1", "TriDown");
                Assert.Equal(new[] { "Set2", "Set1", "Set4", "Set3" }, host.Saved.Groups.Select(g => g.Name));
                Assert.Equal(1, host.Saved.CurrentGroup);           // the shown set is followed

                // Set1 holds the crate, so DELETE opens a Confirm dialog first.
                Tap(hand, "DELETE");
                Assert.Equal("Confirm", Modal());
                Tap(hand, "CANCEL");
                Assert.Equal(4, host.Data.Groups.Count);
                // The second DELETE is the dialog's button, which Find returns first because of
                // its higher layer.
                Tap(hand, "DELETE", "DELETE");
                // The frames let the deleted set's crate be destroyed before crate == null is
                // checked.
                Driver.Frames(2);
                Assert.Equal(new[] { "Set2", "Set4", "Set3" }, host.Saved.Groups.Select(g => g.Name));
                Assert.True(crate == null);
                Assert.Equal("SET4", Host.BoardText("HeadTitle"));   // the next set is shown
                Assert.True(host.Logged("Deleted page set Set1."));

                Tap(hand, "OPTIONS", "PAGE SETS", "DELETE", "DELETE");   // empty sets go without asking
                // Of Set2, Set4 and Set3, two were empty and went without a prompt, leaving one
                // set.
                Assert.Single(host.Data.Groups);
                Tap(hand, "DELETE");
                Assert.Equal("The last set cannot be deleted.", Host.BoardText("Message"));
                Assert.Single(host.Saved.Groups);
            }
        }

        [Fact]
        public void OnePull_InFrontOfAWindowButton_PressesOnce_WithTheGamePointerOn()
        {
            using (var host = new TestHost())
            {
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                Tap(hand, "OPTIONS", "PAGE SETS");
                // The third argument to Press places the hand close enough to touch and point in
                // the same frame. A count of 4 shows ADD SET acted once, not twice.
                Driver.Press(Find("ADD SET"), hand, 0.03f);   // touched and pointed at in one frame
                Assert.Equal(4, host.Saved.Groups.Count);
                // The new set's name is not assumed. It is found as the only name outside the
                // first three.
                string added = host.Saved.Groups.Select(g => g.Name).Single(n => !new[] { "Set1", "Set2", "Set3" }.Contains(n));
                Tap(hand, added);
                Driver.Press(Find("DELETE"), hand, 0.03f);
                // Exactly the original three sets remain, so DELETE also acted only once.
                Assert.Equal(new[] { "Set1", "Set2", "Set3" }, host.Saved.Groups.Select(g => g.Name));
            }
        }

        [Fact]
        public void Handles_MoveAlongTheirOwnAxis_AndTheTablePlaceIsSavedAndUsedAtTheNextOpen()
        {
            using (var host = new TestHost())
            {
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                Vector3 p0 = Driver.Board.transform.position;
                // HandleUp moves the board only vertically: the 0.1 sideways part of the drag is
                // dropped and the 0.2 rise is kept.
                Drag(Handle("HandleUp"), hand, new Vector3(0.1f, 0.2f, 0f), Quaternion.identity);
                Assert.Equal(0.2f, (Driver.Board.transform.position - p0).y, 3);
                Assert.Equal(0f, (Driver.Board.transform.position - p0 - new Vector3(0f, 0.2f, 0f)).magnitude, 3);

                p0 = Driver.Board.transform.position;
                // HandleRight keeps only the horizontal -0.15 and drops the 0.1 upward part.
                Drag(Handle("HandleRight"), hand, new Vector3(-0.15f, 0.1f, 0f), Quaternion.identity);
                Assert.Equal(0f, (Driver.Board.transform.position - p0 - new Vector3(-0.15f, 0f, 0f)).magnitude, 3);
                // Moving the board with a handle records a table height for the set, so
                // TableHeightSet is saved as true.
                Assert.True(host.Saved.Groups[0].TableHeightSet);

                // The table's height box: raising the hand 10 cm raises the table.
                Board.BoardButton box = Driver.Field<Board.BoardButton>("_tableHeightBoxL");
                // The hand grips the left table-height box where it stands and is raised 0.1 m in
                // one frame before release.
                hand.transform.position = box.Root.position;
                Driver.Frames(1);
                hand.Input.GripDown = hand.Input.GripPressed = true;
                Driver.Frames(1);
                hand.Input.GripDown = false;
                hand.transform.position += new Vector3(0f, 0.1f, 0f);
                Driver.Frames(1);
                hand.Input.GripPressed = false;
                Driver.Frames(1);
                Assert.Equal(-0.04f, host.Saved.Groups[0].TableHeight, 3);

                Driver.MoveHandAway(hand);
                Host.ClickWristButton();
                Driver.Frames(2);
                Driver.Open();
                // At the next open the saved height of -0.04 gives a _tableDrop of 0.04, again the
                // height with its sign turned.
                Assert.Equal(0.04f, Driver.Field<float>("_tableDrop"), 3);
            }
        }

        [Fact]
        public void TiltStopsAt80Degrees_ResetTiltStandsItUp_LockStopsHandles_AndFoldIsSaved()
        {
            using (var host = new TestHost())
            {
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                // An 85-degree tilt stops at 80. Euler x reads 280, which is -80 wrapped into the
                // 0 to 360 range.
                Drag(Handle("HandleTilt"), hand, Vector3.zero, Quaternion.Euler(-85f, 0f, 0f));
                Assert.Equal(280f, Driver.Board.transform.rotation.eulerAngles.x, 1);
                // HandleTurn yaws the board 30 degrees and leaves roll at zero.
                Drag(Handle("HandleTurn"), hand, Vector3.zero, Quaternion.Euler(0f, 30f, 0f));
                Assert.Equal(30f, Driver.Board.transform.rotation.eulerAngles.y, 1);
                Assert.Equal(0f, Driver.Board.transform.rotation.eulerAngles.z, 1);

                Tap(hand, "RESET TILT");
                // RESET TILT clears only the pitch and keeps the 30-degree yaw.
                Assert.Equal(0f, Quaternion.Angle(Driver.Board.transform.rotation, Quaternion.Euler(0f, 30f, 0f)), 1);

                Tap(hand, "LOCK");
                Vector3 p0 = Driver.Board.transform.position;
                // While locked, a HandleLeft drag leaves the position exactly unchanged and the
                // info line reads Locked.
                Drag(Handle("HandleLeft"), hand, new Vector3(0.2f, 0f, 0f), Quaternion.identity);
                Assert.Equal(p0, Driver.Board.transform.position);
                Assert.Equal("Locked", Host.BoardText("InfoText"));
                Tap(hand, "UNLOCK");
                Drag(Handle("HandleLeft"), hand, new Vector3(0.2f, 0f, 0f), Quaternion.identity);
                // After UNLOCK the same drag moves the board, so only the lock stopped it.
                Assert.NotEqual(p0, Driver.Board.transform.position);

                Tap(hand, "FOLD");
                Assert.False(Driver.Field<bool>("_panelOpen"));
                // The fold state goes to the plugin's config file as PanelOpen, not to the stash
                // data.
                Assert.Contains("PanelOpen = false", File.ReadAllText(host.ConfigFile));
                Tap(hand, "FOLD");
                Assert.True(Driver.Field<bool>("_panelOpen"));
            }
        }

        [Fact]
        public void OwnLaser_ShowsLineAndDot_HintsButtonsAndItems_AndPresses()
        {
            using (var host = WithCrate())
            {
                // UseGamePointer is turned off before Open, so the board draws its own Laser and
                // LaserDot children.
                StashBoardPlugin.UseGamePointer.Value = false;
                Driver.Open();
                FVRViveHand hand = host.Hand(1);
                StoreCrate(hand, 2, 1);
                // The buzz count is read before pointing, so any hover buzz shows as an increase.
                int buzzes = hand.Buzzer.BuzzCount;
                PointAt(hand, Driver.CellsCenter(2, 1));
                Driver.Frames(2);
                // Hovering a stored item shows its name in the header and the tooltip. Below it
                // come the cell area and the size in centimetres, here 1 x 1 and 15 x 10 cm.
                Assert.Equal("Small Crate", Host.BoardText("HeadTitle"));
                Assert.Equal("1 x 1   15 x 10 cm", Host.BoardText("HeadSub"));
                Assert.Equal("Small Crate", Host.BoardText("TooltipText"));
                Assert.True(Driver.Board.transform.Find("Laser").gameObject.activeSelf);
                Assert.True(Driver.Board.transform.Find("LaserDot").gameObject.activeSelf);
                Assert.True(hand.Buzzer.BuzzCount > buzzes);

                // Hovering a button shows its hint: the title in HeadTitle and the text after '|'
                // in HeadSub.
                PointAt(hand, Find("RESET TILT").LocalPos);
                Driver.Frames(2);
                Assert.Equal("RESET TILT", Host.BoardText("HeadTitle"));
                Assert.Equal("stand upright", Host.BoardText("HeadSub"));
                PointAt(hand, Find("OPTIONS").LocalPos);
                Driver.Frames(1);
                // TriggerDown is set for a single frame, which gives one trigger press on the
                // pointed button.
                hand.Input.TriggerDown = true;
                Driver.Frames(1);
                hand.Input.TriggerDown = false;
                Assert.Equal("Options", Modal());
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void GamePointer_TakesTheMaskLayerNamedForPointing_AndItsOnPointHoversPressesAndDrags()
        {
            using (var host = new TestHost())
            {
                FVRViveHand hand = host.Hand(1);
                // Both hands get the same pointing mask with bits 0, 4, 5 and 8.
                host.Hand(0).PointingLayerMask = (1 << 0) | (1 << 4) | (1 << 5) | (1 << 8);   // Default, Water, UI, Interactable
                hand.PointingLayerMask = host.Hand(0).PointingLayerMask;
                Driver.Open();
                // The board takes 5 from that mask as its point layer. In the own-laser test the
                // same field reads -1.
                Assert.Equal(5, Driver.Field<int>("_pointLayer"));
                GameObject fold = Find("FOLD").Renderer.gameObject;
                Assert.Equal(5, fold.layer);
                // The FOLD button's renderer is moved to layer 5 and carries a BoardPointable
                // component, so the game's pointer can hit it.
                Assert.NotNull(fold.GetComponent<BoardPointable>());
                int tableLayer = Driver.Field<GameObject>("_table").transform.Find("Top").gameObject.layer;
                Assert.NotEqual(5, tableLayer);                      // not the pointer's, not the movement casts'
                // ANDing both movement masks with the table layer's bit gives zero only when
                // neither mask contains that layer.
                Assert.Equal(0, (GM.CurrentMovementManager.LM_PointSearch.value | GM.CurrentMovementManager.LM_TeleCast.value) & (1 << tableLayer));

                PointAt(hand, Find("FOLD").LocalPos);
                Driver.Frames(2);
                Assert.Equal("FOLD", Host.BoardText("HeadTitle"));
                Assert.Null(Driver.Board.transform.Find("Laser"));  // the game's pointer, not the own laser
                hand.Input.TriggerDown = true;
                Driver.Frames(1);
                hand.Input.TriggerDown = false;
                Assert.False(Driver.Field<bool>("_panelOpen"));

                Vector3 p0 = Driver.Board.transform.position;
                PointAt(hand, Handle("HandleDown").LocalPos);
                Driver.Frames(1);
                hand.Input.GripDown = hand.Input.GripPressed = true;
                Driver.Frames(1);
                hand.Input.GripDown = false;
                // An AmpMult of 0.3 identifies the buzz sent when the handle is gripped.
                Assert.Equal(0.3f, hand.Buzzer.LastBuzz.AmpMult, 3);   // the grab buzz
                // Four steps of (0.05, -0.05, 0) add up to (0.2, -0.2, 0). HandleDown keeps only
                // the vertical -0.2.
                for (int i = 0; i < 4; i++) { hand.transform.position += new Vector3(0.05f, -0.05f, 0f); Driver.Frames(1); }
                hand.Input.GripPressed = false;
                Driver.Frames(1);
                Assert.Equal(0f, (Driver.Board.transform.position - p0 - new Vector3(0f, -0.2f, 0f)).magnitude, 3);
            }
        }
    }
}
