/*
 * Tests how the open board survives saving and loading a scene. Scanning the scene hides the items
 * shown on the board, writes a single marker element into the vault file and then shows the items
 * again. Loading that file takes the marker out, reopens the board after a short wait at the saved
 * pose, set and lock state, and then puts the marker back. Other tests cover a level change
 * cancelling the pending open, the board's long-range grab laser, a scan that throws, saves made
 * with the board closed, the 120 s give-up and the order in which the marker's fields are read.
 */
using System.Linq;
using Example;
using FistVR;
using StashBoard;
using UnityEngine;
using Xunit;

namespace StashBoard.Tests
{
    public class SceneTests
    {
        /// <summary>
        /// Registered by StartWithStoredPistol and spawned again as a loose item in the laser test.
        /// </summary>
        private const string Pistol = "TestPistol";

        /// <summary>Starts the plug-in with a pistol registered, opens the board and stores one pistol on cell (0, 0).</summary>
        private static FVRPhysicalObject StartWithStoredPistol(TestHost host)
        {
            // Registered before host.Start, which is the order every test here uses for its items.
            Host.AddItem(Pistol, "Test pistol", new Vector3(0.04f, 0.14f, 0.2f), FVRObject.ObjectCategory.Firearm);
            host.Start();
            Driver.Open();
            // Stores with hand 1, so hand 0 stays free to press buttons and aim the laser.
            Driver.PutOnCells(host.Hand(1), Driver.Spawn(Pistol), 0, 0);
            Driver.Frames(5);
            // Single throws unless exactly one shown item exists, so this helper also fails when
            // the store did not happen.
            return Shown().Single();
        }

        /// <summary>The items of the scene that the open board shows.</summary>
        private static FVRPhysicalObject[] Shown()
        {
            // Walks every active object in GameObject.Live and keeps the physical objects whose
            // collider the current board reports as a shown item. With no board open the result is
            // empty.
            return GameObject.Live.Where(g => g && g.activeInHierarchy).Select(g => g.GetComponent<FVRPhysicalObject>())
                .Where(o => o != null && Driver.Board != null && Driver.Board.IsShownItem(o.GetComponent<Collider>())).ToArray();
        }

        private static VaultElement Marker(VaultFile f)
        {
            // Looks only at each object's first element. It returns null when no marker is present
            // and throws if there are two, so every caller also checks that at most one marker
            // exists.
            return f.Objects.Select(o => o.Elements[0]).SingleOrDefault(e => e.ObjectID == Board.SaveMarkerId);
        }

        private static bool LoadScene(VaultFile f)
        {
            string error = null;
            // The fifth argument is true here. The closed-board test contrasts it with false,
            // which is a load that leaves the board open.
            return VaultSystem.SpawnVaultFile(f, null, false, false, true, ref error, Vector3.zero);
        }

        [Fact]
        public void SceneSave_ThenLoad_ReopensTheBoardWhereItWas()
        {
            using (var host = new TestHost(false))
            {
                FVRPhysicalObject shown = StartWithStoredPistol(host);
                // Locks the controls with hand 0, so that the reopened board can be checked for
                // _controlsLocked further down.
                Driver.Press(Driver.Field<Board.BoardButton>("_lockButton"), host.Hand(0));   // it has no label
                Board board = Driver.Board;
                // Moves the board to a pose no other test uses, so the reloaded pose can be
                // compared within 1e-4 m and 0.01 degrees.
                board.transform.position = new Vector3(1f, 1.3f, 2f);
                board.transform.rotation = Quaternion.Euler(0f, 40f, 0f);

                var save = new VaultFile();
                Assert.True(VaultSystem.FindAndScanObjectsInScene(save));
                Assert.DoesNotContain(save.Objects, o => o.Elements[0].ObjectID == Pistol);   // hidden during the scan
                Assert.True(shown.gameObject.activeSelf);                                       // and shown again
                VaultElement marker = Marker(save);
                // The expected ints are exactly as the scan wrote them for the first set with the
                // lock on. GenericStrings[1] carries the set's name.
                Assert.Equal(new[] { 0, 0, 1 }, marker.GenericInts);
                Assert.Equal("Set1", marker.GenericStrings[1]);

                // Closes the board first, so only the load can bring it back.
                Host.ClickWristButton();
                Driver.Frames(3);
                Assert.Null(Driver.Board);

                // The load removes the marker from the file straight away and puts it back only
                // after the open has run.
                Assert.True(LoadScene(save));
                Assert.Null(Marker(save));          // taken out while loading
                Driver.Frames(2);
                Assert.Null(Driver.Board);          // not before 0.5 s
                // 0.6 s is past the 0.5 s wait checked just above.
                Engine.Run(0.6f);

                Assert.NotNull(Driver.Board);
                Assert.NotNull(Marker(save));       // back in the file
                Assert.True((new Vector3(1f, 1.3f, 2f) - Driver.Board.transform.position).magnitude < 1e-4f);
                Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 40f, 0f), Driver.Board.transform.rotation) < 0.01f);
                Assert.True(Driver.Field<bool>("_controlsLocked"));
                Assert.Single(Shown());
                Assert.True(host.Logged("Board opened from the save (Set1)."));
            }
        }

        [Fact]
        public void LevelChange_ClosesTheBoard_AndCancelsThePendingOpen()
        {
            // Unlike the other tests, this host is not built with false and Start is not called
            // here, yet Driver.Open works directly.
            using (var host = new TestHost())
            {
                Driver.Open();
                var save = new VaultFile();
                VaultSystem.FindAndScanObjectsInScene(save);
                // Loading schedules an open and pulls the marker out of the file.
                LoadScene(save);
                Assert.Null(Marker(save));

                // Starting a level load closes the board within one frame and cancels the pending
                // open.
                SteamVR_LoadLevel.Begin("OtherLevel");
                Driver.Frames(1);
                Assert.Null(Driver.Board);
                Assert.NotNull(Marker(save));       // put back when the open was cancelled
                // Clears the loading flag and runs a second more, which shows that the cancelled
                // open never fires later.
                SteamVR_LoadLevel.loading = false;
                Engine.Run(1f);
                Assert.Null(Driver.Board);
            }
        }

        [Fact]
        public void GrabLaser_BYPullsABoardItemIntoTheHandFrom10m()
        {
            using (var host = new TestHost(false))
            {
                FVRPhysicalObject shown = StartWithStoredPistol(host);
                FVRViveHand hand = host.Hand(0);
                // Aims from 10 m, well past the usual 3 m grab reach but inside the 25 m limit
                // tested below.
                AimFrom(hand, shown.transform.position, 10f);
                PressBY(hand);

                Assert.Same(shown, hand.CurrentInteractable);
                // Letting go away from the board takes the item out. After three frames the first
                // page of the first set is empty.
                hand.Release();
                Driver.Frames(3);
                Assert.Empty(host.Data.Groups[0].Pages[0].Entries);
            }
        }

        [Fact]
        public void GrabLaser_FarReach_StopsAtAWall_AndIsOnlyForBoardItems()
        {
            using (var host = new TestHost(false))
            {
                FVRPhysicalObject shown = StartWithStoredPistol(host);
                FVRViveHand hand = host.Hand(0);

                // A wall 5 m in front of the board item.
                Vector3 from = AimFrom(hand, shown.transform.position, 10f);
                GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.transform.position = (from + shown.transform.position) * 0.5f;
                PressBY(hand);
                Assert.Null(hand.CurrentInteractable);
                // DestroyImmediate makes sure the wall is gone before the next press.
                Object.DestroyImmediate(wall);

                // Beyond 25 m, out of reach.
                AimFrom(hand, shown.transform.position, 26f);
                PressBY(hand);
                Assert.Null(hand.CurrentInteractable);

                // A loose item 10 m away: only the usual 3 m.
                FVRPhysicalObject loose = Driver.Spawn(Pistol);
                // A loose pistol far behind the board, away from its grid.
                loose.transform.position = new Vector3(0f, 1f, -20f);
                AimFrom(hand, loose.transform.position, 10f);
                PressBY(hand);
                Assert.Null(hand.CurrentInteractable);
                AimFrom(hand, loose.transform.position, 2f);
                PressBY(hand);
                Assert.Same(loose, hand.CurrentInteractable);
                // The pistol stored at the start is still the page's only entry: the loose one was
                // grabbed, not stored.
                Assert.Single(host.Data.Groups[0].Pages[0].Entries);
            }
        }

        [Fact]
        public void SceneScan_ThatThrows_StillShowsTheBoardItemsAgain_AndAddsNoMarker()
        {
            using (var host = new TestHost(false))
            {
                FVRPhysicalObject shown = StartWithStoredPistol(host);
                // Its save check throws during the scan. It carries the pistol's wrapper from
                // IM.OD.
                var broken = new GameObject("Broken").AddComponent<BrokenItem>();
                broken.ObjectWrapper = IM.OD[Pistol];

                var save = new VaultFile();
                // The exception leaves the scan, yet the hidden board item is still shown again
                // and no marker is left in the file.
                Assert.Throws<System.InvalidOperationException>(() => VaultSystem.FindAndScanObjectsInScene(save));
                Assert.True(shown.gameObject.activeSelf);
                Assert.Null(Marker(save));
            }
        }

        [Fact]
        public void FileWithAMarker_KeepsItsOwn_AndASaveWithTheBoardClosed_ClosesItOnlyWhenAScenarioIsLoaded()
        {
            using (var host = new TestHost())
            {
                // A file that has a marker already keeps that one only.
                Driver.Open();
                var old = new VaultFile();
                VaultSystem.FindAndScanObjectsInScene(old);
                // Scans the same file again after moving the board. The assert below shows that
                // the first marker's PosOffset is kept rather than replaced.
                Driver.Board.transform.position += Vector3.right;
                VaultSystem.FindAndScanObjectsInScene(old);
                Assert.Single(old.Objects, o => o.Elements[0].ObjectID == Board.SaveMarkerId);
                Assert.NotEqual(Driver.Board.transform.position, Marker(old).PosOffset);

                // Saved with the board closed: no marker.
                Host.ClickWristButton();
                Driver.Frames(3);
                var closed = new VaultFile();
                VaultSystem.FindAndScanObjectsInScene(closed);
                Assert.Null(Marker(closed));

                // Loaded without clearing the scene, or through the routine: the board stays open.
                Driver.Open();
                string error = null;
                // The fifth argument false is the load that does not clear the scene, and the
                // board stays open after it.
                VaultSystem.SpawnVaultFile(closed, null, false, false, false, ref error, Vector3.zero);
                Driver.Frames(3);
                Assert.NotNull(Driver.Board);
                RunRoutine(closed);
                Assert.NotNull(Driver.Board);

                // An item file cleared and loaded: stays open too.
                var items = new VaultFile();
                // An empty file loaded through LoadScene, which clears the scene, still leaves the
                // board open.
                LoadScene(items);
                Driver.Frames(3);
                Assert.NotNull(Driver.Board);

                // The scenario loaded into a cleared scene: the board closes.
                LoadScene(closed);
                Driver.Frames(3);
                Assert.Null(Driver.Board);
                Assert.True(host.Logged("this save was made with the board closed"));
                // No pending open is waiting to reopen it.
                Engine.Run(1f);
                Assert.Null(Driver.Board);
            }
        }

        [Fact]
        public void PendingOpen_GivesUpAfter120s_AndPutsTheMarkerBack()
        {
            using (var host = new TestHost())
            {
                Driver.Open();
                var save = new VaultFile();
                VaultSystem.FindAndScanObjectsInScene(save);
                Host.ClickWristButton();
                Driver.Frames(3);

                LoadScene(save);
                // With loading held true the pending open keeps waiting.
                SteamVR_LoadLevel.loading = true;     // the scene never gets ready
                Engine.Run(119f, 1f);
                Assert.Null(Marker(save));
                // Two more seconds cross the 120 s limit. The open gives up, logs it and puts the
                // marker back.
                Engine.Run(2f, 1f);
                Assert.True(host.Logged("Gave up opening the board from the save"));
                Assert.NotNull(Marker(save));
                // After giving up, a ready scene no longer opens the board.
                SteamVR_LoadLevel.loading = false;
                Engine.Run(1f, 0.1f);
                Assert.Null(Driver.Board);
            }
        }

        [Fact]
        public void Marker_TrustsTheLists_ThenThePackedPose_UnlessItIsMalformed()
        {
            using (var host = new TestHost())
            {
                // A fourth set, so selecting it by name can be told apart from the index 0 written
                // into GenericInts[0].
                host.Data.Groups.Add(new StashGroup { Name = "Range" });
                Driver.Open();
                Vector3 savedPos = Driver.Board.transform.position;
                var save = new VaultFile();
                VaultSystem.FindAndScanObjectsInScene(save);
                VaultElement m = Marker(save);
                m.GenericInts[0] = 0;
                m.GenericStrings[1] = "Range";             // found by name, not by index
                // The packed pose puts the board at (2, 1.5, 3) with a rotation of 90 degrees
                // about y, as the asserts below check.
                m.GenericStrings[2] = "2,1.5,3,0,0.7071068,0,0.7071068";
                Host.ClickWristButton();
                Driver.Frames(3);

                // With both lists the packed string is not used.
                RunRoutine(save);
                Engine.Run(0.6f, 0.1f);
                Assert.True((Driver.Board.transform.position - savedPos).magnitude < 1e-4f);
                Assert.Equal("Range", host.Data.Groups[host.Data.CurrentGroup].Name);
                Assert.NotNull(Marker(save));          // the routine leaves the marker in the file

                // No rotation list: the packed pose.
                m.GenericRotations.Clear();
                RunRoutine(save);
                Engine.Run(0.6f, 0.1f);
                Assert.True((Driver.Board.transform.position - new Vector3(2f, 1.5f, 3f)).magnitude < 1e-4f);
                Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), Driver.Board.transform.rotation) < 0.01f);

                // Six fields: the list position and the element's orientation stay.
                m.GenericStrings[2] = "2,1.5,3,0,0.7071068,0";
                m.GenericVector3s[0] = new Vector3(-1f, 1f, 1f);
                m.OrientationForward = Vector3.left;
                m.OrientationUp = Vector3.up;
                RunRoutine(save);
                Engine.Run(0.6f, 0.1f);
                Assert.True((Driver.Board.transform.position - new Vector3(-1f, 1f, 1f)).magnitude < 1e-4f);
                Assert.True(Quaternion.Angle(Quaternion.LookRotation(Vector3.left, Vector3.up), Driver.Board.transform.rotation) < 0.01f);
            }
        }

        /// <summary>Puts the hand the given distance in front of the target, pointing at it.</summary>
        private static Vector3 AimFrom(FVRViveHand hand, Vector3 target, float distance)
        {
            // The hand is placed distance metres back along the board's forward axis from the
            // target and looks along that axis, so the target is straight ahead of it.
            Vector3 back = Driver.Board.transform.forward;
            hand.transform.position = target - back * distance;
            hand.transform.rotation = Quaternion.LookRotation(back, Vector3.up);
            return hand.transform.position;
        }

        /// <summary>
        /// Holds BY down for one frame and releases it for one frame, so the press is seen as a
        /// single down event.
        /// </summary>
        private static void PressBY(FVRViveHand hand)
        {
            hand.Input.BYButtonDown = true;
            Driver.Frames(1);
            hand.Input.BYButtonDown = false;
            Driver.Frames(1);
        }

        /// <summary>Loads the file as the game's own loader does: the routine started as a coroutine.</summary>
        private static void RunRoutine(VaultFile f)
        {
            var loader = new GameObject("Loader").AddComponent<Loader>();
            // Runs the routine on a fresh Loader object. Three frames let the coroutine get
            // through.
            loader.StartCoroutine(VaultSystem.SpawnVaultFileRoutine(f, null, false, false, Vector3.zero, null, -1));
            Driver.Frames(3);
        }

        /// <summary>
        /// An empty component that only gives RunRoutine something to call StartCoroutine on.
        /// </summary>
        private sealed class Loader : MonoBehaviour
        {
        }

        /// <summary>An item whose save check fails, as a broken mod item's would.</summary>
        private sealed class BrokenItem : FVRPhysicalObject
        {
            /// <summary>
            /// Throws whenever the save check asks whether the item can be saved.
            /// </summary>
            public override bool GetIsSaveLoadable() { throw new System.InvalidOperationException("broken"); }
        }
    }
}
