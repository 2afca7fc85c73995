/*
 * Exercises how the stash board handles ammunition: storing palmed stacks, merging handfuls up to
 * a per-slot cap, unloading magazines and inserting held rounds one per touchpad press, taking a
 * palmful back out, and the rounds-per-slot figure from AmmoStacks. Each test builds a TestHost,
 * registers round items, spawns stacks through Driver and steps frames. It then checks the first
 * page's entries, the counts saved in stash.json, the card's shown round and count text, and how
 * many rounds lie loose. Private board state is read by reflection, and input is simulated by
 * setting hand input flags before a frame runs.
 */
using System.Collections;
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
    /// <summary>
    /// Disposable because xUnit builds a new instance for each test and calls Dispose afterwards,
    /// so the caches are emptied even when a test fails.
    /// </summary>
    public class AmmoTests : System.IDisposable
    {
        // AmmoStacks keeps per-type measurements for the session: empty them before and after each test.
        public AmmoTests() { ClearAmmoCaches(); }

        public void Dispose() { ClearAmmoCaches(); }

        // A round item: a body with its model as a child cube of the given size in mm, registered
        // with the game's object dictionary and the ammo manager under the caliber's name.
        private static FVRObject AddRound(string id, FireArmRoundType type, string caliber, float dMm = 9f, float lenMm = 29f)
        {
            FVRFireArmRound r = MakeRound(type, new Vector3(dMm, dMm, lenMm));
            FVRObject fo = IM.Register(r, id, caliber + " FMJ", FVRObject.ObjectCategory.Cartridge);
            AM.AddRoundData(type, caliber, FireArmRoundClass.FMJ, fo);
            return fo;
        }

        private static FVRFireArmRound MakeRound(FireArmRoundType type, Vector3 modelMm)
        {
            var go = new GameObject("Round");
            go.AddComponent<Rigidbody>();
            // A zero size leaves the round with no model child at all, which PerSlot's last case
            // relies on.
            if (modelMm != Vector3.zero)
            {
                GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Attached with worldPositionStays false, so the scale set next is relative to the
                // body. Dividing by 1000 turns millimetres into Unity's metres, so 9 mm becomes
                // 0.009.
                model.transform.SetParent(go.transform, false);
                model.transform.localScale = modelMm / 1000f;
            }
            var r = go.AddComponent<FVRFireArmRound>();
            r.RoundType = type;
            return r;
        }

        /// <summary>A spawned round with count - 1 palmed rounds.</summary>
        private static FVRFireArmRound Stack(string id, int count)
        {
            var r = (FVRFireArmRound)Driver.Spawn(id);
            // Starts at 1 because the spawned round is itself the first round: Stack(id, 7) adds
            // six proxies.
            for (int i = 1; i < count; i++) r.AddProxy(FireArmRoundClass.FMJ, IM.OD[id]);
            r.UpdateProxyDisplay();
            return r;
        }

        private static FVRFireArmMagazine Mag(FireArmRoundType type, int rounds)
        {
            // Registers a 3 x 10 x 2 cm magazine under the id Mag on each call. The round type and
            // a capacity of 15 are set before Spawn("Mag"), and the spawned magazine is expected
            // to carry them.
            var m = Host.AddItem<FVRFireArmMagazine>("Mag", "Mag", new Vector3(0.03f, 0.1f, 0.02f), FVRObject.ObjectCategory.Magazine);
            m.RoundType = type;
            m.m_capacity = 15;
            var mag = (FVRFireArmMagazine)Driver.Spawn("Mag");
            // Loads from empty; the tests ask for at most 10 rounds, under the capacity of 15.
            for (int i = 0; i < rounds; i++) mag.AddRound(FireArmRoundClass.FMJ);
            return mag;
        }

        /// <summary>The one-round press (touchpad forward) for one frame; true when the press was given back after the game's update.</summary>
        private static bool Press(FVRViveHand hand)
        {
            // Vector2.up on the touchpad is the forward press that the game reads as taking out
            // one round.
            hand.Input.TouchpadAxes = Vector2.up;
            hand.Input.TouchpadDown = true;
            Driver.Frames(1);
            // Read back after the frame; a true result is what the tests take as the board having
            // handled the press.
            bool restored = hand.Input.TouchpadDown;
            // Releasing and running one more frame leaves the input up, so the next call makes a
            // fresh press rather than a held one.
            hand.Input.TouchpadDown = false;
            Driver.Frames(1);
            return restored;
        }

        /// <summary>Rounds lying loose in the scene (not held, not on the board, not prefabs).</summary>
        private static int Loose()
        {
            // g && skips destroyed objects through Unity's bool conversion. Only root objects
            // count, so rounds parented to the board, a hand or another item are left out, and so
            // are held ones.
            return GameObject.Live.Count(g => g && g.activeInHierarchy && g.transform.parent == null
                && g.GetComponent<FVRFireArmRound>() != null && !g.GetComponent<FVRFireArmRound>().IsHeld);
        }

        private static List<StashEntry> Entries(TestHost host) { return host.Data.Groups[0].Pages[0].Entries; }

        /// <summary>Round counts of the first page's entries as saved in stash.json.</summary>
        private static int[] SavedCounts(TestHost host)
        {
            StashData d = host.Saved;
            // Counts the entry's own round plus its proxies, so an entry with six proxies counts
            // as 7.
            return d.Groups[0].Pages[0].Entries.Select(e => 1 + e.Proxies.Count).ToArray();
        }

        private static FVRFireArmRound Shown(StashEntry e)
        {
            // Looks up the board's private _displayed map by entry id. A null value gives null;
            // otherwise the value's Obj field is the round spawned on the card.
            object d = Driver.Field<IDictionary>("_displayed")[e.Id];
            return d == null ? null : (FVRFireArmRound)d.GetType().GetField("Obj").GetValue(d);
        }

        private static string CountText(StashEntry e)
        {
            // Each slot keeps a list of texts whose Main is a TextMesh. The count is the text
            // named SlotCount, and null comes back when the slot has none.
            object slot = Driver.Field<IDictionary>("_slots")[e.Id];
            foreach (object t in (IEnumerable)slot.GetType().GetField("Texts").GetValue(slot))
            {
                var tm = (TextMesh)t.GetType().GetField("Main").GetValue(t);
                if (tm != null && tm.gameObject.name == "SlotCount") return tm.text;
            }
            return null;
        }

        /// <summary>Rounds per slot for a round of the type with a model of the given size, the caches emptied first.</summary>
        private static int PerSlot(FireArmRoundType type, string caliber, Vector3 modelMm, float realScale = 1f)
        {
            // Cleared first because AmmoStacks keeps what it measured per round type, and the
            // cases below reuse a68x51mmFury with different models.
            ClearAmmoCaches();
            // The model is built at realScale times its size and realScale is handed to For. The
            // last test expects this to give the same count as the unscaled model.
            FVRFireArmRound r = MakeRound(type, modelMm * realScale);
            return AmmoStacks.For(r, realScale, caliber);
        }

        private static void ClearAmmoCaches()
        {
            // The caches are private static fields, read with a null target; if either field is
            // renamed, GetField returns null and this line throws.
            foreach (string f in new[] { "Measured", "Diameters" })
                ((IDictionary)typeof(AmmoStacks).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        private static TestHost StartWithRounds()
        {
            // Built with start false so that both round types are registered before Start runs.
            var host = new TestHost(start: false);
            AddRound("R9", FireArmRoundType.a9_19_Parabellum, "9x19mm Parabellum");
            // .45 ACP gets an 11.5 x 32 mm model, larger than the 9 x 29 mm default.
            AddRound("R45", FireArmRoundType.a45_ACP, ".45 ACP", 11.5f, 32f);
            host.Start();
            Driver.Open();
            return host;
        }

        [Fact]
        public void StoreStack_KeepsEveryRound_ShowsFiveWithTheCount_AndIsNotSplit()
        {
            using (var host = StartWithRounds())
            {
                Driver.PutOnCells(host.Hand(1), Stack("R9", 7), 0, 0);

                StashEntry e = Entries(host).Single();
                // All seven rounds are kept in one entry, as six proxy records plus the entry's
                // own round, not split over two slots.
                Assert.Equal(Enumerable.Repeat("R9|0", 6), e.Proxies);
                Assert.Equal(new[] { 7 }, SavedCounts(host));
                // Four proxies on the shown round means five rounds on the card, while the count
                // text still reads 7.
                Assert.Equal(4, Shown(e).ProxyRounds.Count);
                Assert.Equal("7", CountText(e));
                Assert.Equal(0, Loose());
            }
        }

        [Fact]
        public void MergeHandful_FillsTheStackToItsRoom_TheRestFallsOut()
        {
            using (var host = StartWithRounds())
            {
                FVRViveHand hand = host.Hand(1);
                Driver.PutOnCells(hand, Stack("R9", 7), 0, 0);
                // Holding without letting go shows the preview: 7 + 5 is 12 against a cap of 10,
                // so 10 are kept and 2 are over.
                Driver.HoldOver(hand, Stack("R9", 5), 0, 0);
                Assert.Equal("ADD TO STACK", Host.BoardText("HeadTitle"));
                Assert.EndsWith(":  7 + 5 -> 10 / 10   (2 fall out)", Host.BoardText("HeadSub"));
                Driver.LetGo(hand);

                StashEntry e = Entries(host).Single();
                Assert.Equal(new[] { 10 }, SavedCounts(host));
                Assert.Equal("10", CountText(e));
                Assert.EndsWith(":  10  (2 over)", Host.BoardText("InfoText"));
                // Only the two overflow rounds lie loose; the stack on the board is parented and
                // is not counted.
                Assert.Equal(2, Loose());

                // A full stack refuses: the handful is not taken and the game lets its rounds fall.
                Driver.HoldOver(hand, Stack("R9", 3), 0, 0);
                Assert.Contains("Stack is full (10/10)", Host.BoardText("HeadSub"));
                Driver.LetGo(hand);
                Assert.Equal(new[] { 10 }, SavedCounts(host));
                // The 2 from before plus the refused handful of 3.
                Assert.Equal(5, Loose());
            }
        }

        [Fact]
        public void UnloadMagazine_OneRoundPerPress_IntoANewSlotThenOntoIt_GameHeldBack()
        {
            using (var host = StartWithRounds())
            {
                FVRViveHand hand = host.Hand(1);
                FVRFireArmMagazine mag = Mag(FireArmRoundType.a9_19_Parabellum, 10);
                // Cell (2, 1) has no entry yet, so the first press makes a new slot and the next
                // two presses add to it.
                Driver.HoldOver(hand, mag, 2, 1);
                for (int i = 0; i < 2; i++) Assert.True(Press(hand));
                mag.LoadedRounds[mag.m_numRounds - 1].LR_ObjectWrapper = null;   // the round type's prefab stands in
                // Still true: a round whose wrapper is cleared is stored as well.
                Assert.True(Press(hand));

                // 10 rounds minus three presses.
                Assert.Equal(7, mag.m_numRounds);
                StashEntry e = Entries(host).Single();
                Assert.Equal(new[] { 3 }, SavedCounts(host));
                // The new entry's rectangle must cover cell (2, 1), which means X ≤ 2 < X + W and
                // Y ≤ 1 < Y + H.
                Assert.True(e.X <= 2 && e.X + e.W > 2 && e.Y <= 1 && e.Y + e.H > 1);
                Assert.Equal(0, Loose());

                // Off the grid the game unloads as usual: the round drops loose.
                Driver.MoveHandAway(hand);
                Driver.Frames(1);
                // The return value is not checked here. What counts is that the magazine loses a
                // round, the round lies loose, and the saved count stays 3.
                Press(hand);
                Assert.Equal(6, mag.m_numRounds);
                Assert.Equal(1, Loose());
                Assert.Equal(new[] { 3 }, SavedCounts(host));
            }
        }

        [Fact]
        public void UnloadMagazine_OverAnotherCaliberOrAFullStack_LeavesItToTheGame()
        {
            using (var host = StartWithRounds())
            {
                FVRViveHand hand = host.Hand(1);
                Driver.PutOnCells(hand, Stack("R45", 2), 0, 0);
                Driver.PutOnCells(hand, Stack("R9", 10), 2, 0);
                FVRFireArmMagazine mag = Mag(FireArmRoundType.a9_19_Parabellum, 5);
                // Over the .45 stack the 9 mm round does not match, so the game unloads the round
                // as usual.
                Driver.HoldOver(hand, mag, 0, 0);
                Press(hand);
                // Then over the 9 mm stack, which is already at its cap of 10, where the game
                // unloads again.
                Driver.MoveHand(hand, Driver.CellsCenter(2, 0));
                Driver.Frames(1);
                Press(hand);

                // 5 rounds minus two presses, both rounds loose, and neither stack changed.
                Assert.Equal(3, mag.m_numRounds);
                Assert.Equal(2, Loose());
                Assert.Equal(new[] { 2, 10 }, SavedCounts(host));
            }
        }

        [Fact]
        public void InsertHeldRounds_OneOfAHandfulOrTheWholeRound_GameHeldBack()
        {
            using (var host = StartWithRounds())
            {
                FVRViveHand hand = host.Hand(1);
                Driver.PutOnCells(hand, Stack("R9", 3), 0, 0);

                // A held handful of three, which is one round with two proxies.
                FVRFireArmRound handful = Stack("R9", 3);
                Driver.HoldOver(hand, handful, 0, 0);
                Assert.True(Press(hand));                 // one round onto the stack; the game drops none
                // One proxy is left in the hand, and the board holds 3 + 1.
                Assert.Single(handful.ProxyRounds);
                Assert.Equal(new[] { 4 }, SavedCounts(host));

                // Cell (3, 2) is empty, so the next press opens a new slot.
                Driver.MoveHand(hand, Driver.CellsCenter(3, 2));
                Driver.Frames(1);
                Assert.True(Press(hand));                 // the last palmed round into a new slot
                Assert.Empty(handful.ProxyRounds);
                Assert.Equal(new[] { 4, 1 }, SavedCounts(host));
                Assert.Equal(0, Loose());

                // The held round itself (streamlined mode: B/Y): the hand lets go, the round joins the stack.
                hand.IsInStreamlinedMode = true;
                Driver.MoveHand(hand, Driver.CellsCenter(0, 0));
                Driver.Frames(1);
                hand.Input.BYButtonDown = true;
                Driver.Frames(1);
                // The board consumes the B/Y press, so the flag is already down after the frame.
                Assert.False(hand.Input.BYButtonDown);
                hand.Input.BYButtonDown = false;
                Driver.Frames(2);
                Assert.Null(hand.CurrentInteractable);
                // Compared with == because Unity reports a destroyed object as equal to null; the
                // held round was merged in and destroyed.
                Assert.True(handful == null);
                // The held round joins the stack at (0, 0), which gives 4 + 1.
                Assert.Equal(new[] { 5, 1 }, SavedCounts(host));
                Assert.Equal(0, Loose());
            }
        }

        [Fact]
        public void StoreMergeUnloadTakeOut_PalmfulComesBack_TheRestStaysOnThePage()
        {
            using (var host = StartWithRounds())
            {
                // Mode 2 lets a 9 mm slot hold 15, as the slot-cap test shows, so 7 + 5 + 3 all
                // fit in one entry.
                host.Data.Groups[0].AmmoMode = 2;
                FVRViveHand hand = host.Hand(1);
                Driver.PutOnCells(hand, Stack("R9", 7), 1, 1);
                Assert.Equal(new[] { 7 }, SavedCounts(host));
                Driver.PutOnCells(hand, Stack("R9", 5), 1, 1);
                Assert.Equal(new[] { 12 }, SavedCounts(host));
                Driver.HoldOver(hand, Mag(FireArmRoundType.a9_19_Parabellum, 10), 1, 1);
                for (int i = 0; i < 3; i++) Press(hand);
                Driver.LetGo(hand);
                // 12 plus three presses.
                Assert.Equal(new[] { 15 }, SavedCounts(host));

                // Shown again from the page: five rounds on the card, all fifteen counted.
                Host.ClickWristButton();
                Driver.Frames(3);
                Driver.Open();
                FVRFireArmRound shown = Shown(Entries(host).Single());
                Assert.Equal(4, shown.ProxyRounds.Count);
                Assert.Equal("15", CountText(Entries(host).Single()));

                // Grabbing the card's round takes a palmful of ten out of fifteen. The remaining
                // five stay as the entry at the same cell and get a fresh card.
                hand.Grab(shown);
                Driver.Frames(2);
                Assert.Equal(9, shown.ProxyRounds.Count);   // a palmful of ten
                StashEntry rest = Entries(host).Single();
                Assert.Equal(new[] { 5 }, SavedCounts(host));
                Assert.Equal(new[] { 1, 1 }, new[] { rest.X, rest.Y });
                Assert.Equal(4, Shown(rest).ProxyRounds.Count);
            }
        }

        [Fact]
        public void TakeOut_WhileThePageIsStillLoading_ShowsNoItemTwice()
        {
            using (var host = StartWithRounds())
            {
                host.Data.Groups[0].AmmoMode = 2;
                FVRViveHand hand = host.Hand(1);
                // The test takes Entries[1] as the 15-round 9 mm stack, the second one put down;
                // the five .45 rounds give the page more to load.
                Driver.PutOnCells(hand, Stack("R45", 1), 4, 4);
                Driver.PutOnCells(hand, Stack("R9", 15), 1, 1);
                for (int x = 0; x < 4; x++) Driver.PutOnCells(hand, Stack("R45", 1), x, 3);
                Host.ClickWristButton();
                Driver.Frames(3);
                // Counted while the board is closed, so the number covers only rounds that are not
                // shown on any card.
                int prefabs = GameObject.Live.Count(g => g && g.GetComponent<FVRFireArmRound>() != null);
                Host.ClickWristButton();
                // Waits up to 100 frames until the board and the stack's card exist. The assert
                // after it requires that loading has not finished yet.
                for (int i = 0; i < 100 && (Driver.Board == null || Shown(Entries(host)[1]) == null); i++) Driver.Frames(1);
                Assert.True(Driver.Field<bool>("_loading"));

                // The rest of the stack becomes a new entry and the page is shown again.
                hand.Grab(Shown(Entries(host)[1]));
                // i == 0 forces at least one frame before _loading is checked, because the grab
                // starts the page loading again.
                for (int i = 0; i < 100 && (i == 0 || Driver.Field<bool>("_loading")); i++) Driver.Frames(1);
                // Five .45 rounds and the rest of the stack on the board, a palmful in the hand.
                Assert.Equal(prefabs + 5 + 1 + 1, GameObject.Live.Count(g => g && g.GetComponent<FVRFireArmRound>() != null));
            }
        }

        [Fact]
        public void SlotCap_FollowsTheSetsAmmoMode_RoundsOverItFallOut()
        {
            // Built without the shared helper so that a 40 mm grenade round with a 40 x 46 mm
            // model is registered instead of .45 ACP.
            using (var host = new TestHost(start: false))
            {
                AddRound("R9", FireArmRoundType.a9_19_Parabellum, "9x19mm Parabellum");
                AddRound("R40", FireArmRoundType.a40_46_Grenade, "40x46mm", 40f, 46f);
                host.Start();
                Driver.Open();
                FVRViveHand hand = host.Hand(1);

                Driver.PutOnCells(hand, Stack("R9", 15), 0, 0);                 // H3VR: a palmful
                // The default mode caps 9 mm at ten: 15 are put down and 10 are kept.
                Assert.EndsWith(":  10  (5 over)", Host.BoardText("InfoText"));
                Assert.Equal(5, Loose());

                host.Data.Groups[0].AmmoMode = 1;                               // per caliber: 40 mm grenades 5
                Driver.PutOnCells(hand, Stack("R40", 7), 3, 0);
                // 7 grenades over a cap of 5 add 2 loose rounds to the earlier 5.
                Assert.Equal(7, Loose());
                host.Data.Groups[0].AmmoMode = 2;
                // In mode 2 all 15 fit, and nothing more falls out.
                Driver.PutOnCells(hand, Stack("R9", 15), 0, 3);
                // Entries stored earlier keep their counts after the mode changes: 10, 5 and 15.
                Assert.Equal(new[] { 10, 5, 15 }, SavedCounts(host));
                Assert.Equal(7, Loose());
                // A big round shows three on its card.
                Assert.Equal(2, Shown(Entries(host)[1]).ProxyRounds.Count);
            }
        }

        [Fact]
        public void AmmoStacks_TableFirst_ThenCannonNames_ThenModelSize()
        {
            using (new TestHost())
            {
                Vector3 nine = new Vector3(9f, 9f, 29f);
                // a9_19_Parabellum is found by its type first, so the 40x53mm name, which gives a
                // cannon count below, is ignored.
                Assert.Equal(100, PerSlot(FireArmRoundType.a9_19_Parabellum, "40x53mm", nine));
                // a50_BMG also comes from its type, with no caliber name at all.
                Assert.Equal(15, PerSlot(FireArmRoundType.a50_BMG, null, nine));

                FireArmRoundType other = FireArmRoundType.a68x51mmFury;
                // a68x51mmFury is expected to miss the type lookup, so the caliber name decides.
                // Bores of 20 mm and more give 5, 10 or 1 as listed, whether written with spaces
                // or with a decimal comma.
                Assert.Equal(5, PerSlot(other, "20x102mm", nine));
                Assert.Equal(10, PerSlot(other, "25 x 59mm", nine));
                Assert.Equal(5, PerSlot(other, "40x53mm", nine));
                Assert.Equal(1, PerSlot(other, "30x173mm", nine));
                Assert.Equal(1, PerSlot(other, "50x40mm", nine));
                Assert.Equal(5, PerSlot(other, "Cannon 27,5x80mm", nine));

                // Below 20 mm the name gives nothing: the model decides.
                Assert.Equal(130, PerSlot(other, "12,7x108mm", nine));          // 29*9*9 -> 300000/2349
                Assert.Equal(130, PerSlot(other, null, nine, 2f));              // shown at twice its size
                // 4.5 x 4.5 x 10 mm is 202.5 mm³, which gives about 1481 by the same formula; the
                // expected count is 999.
                Assert.Equal(999, PerSlot(other, null, new Vector3(4.5f, 4.5f, 10f)));
                // 11 x 11 x 30 mm is 3630 mm³, which gives about 83; the expected count is 100.
                Assert.Equal(100, PerSlot(other, null, new Vector3(11f, 11f, 30f)));
                Assert.Equal(80, PerSlot(other, null, new Vector3(12f, 12f, 40f)));
                // 12.7 x 12.7 x 99 mm is about 15968 mm³, which gives about 19; the expected count
                // is 40.
                Assert.Equal(40, PerSlot(other, null, new Vector3(12.7f, 12.7f, 99f)));
                Assert.Equal(15, PerSlot(other, null, new Vector3(20f, 20f, 120f)));
                // A 160 mm length, a 31 mm width and a missing model all give 1, even where the
                // volume is small or zero.
                Assert.Equal(1, PerSlot(other, null, new Vector3(9f, 9f, 160f)));
                Assert.Equal(1, PerSlot(other, null, new Vector3(31f, 31f, 50f)));
                Assert.Equal(1, PerSlot(other, null, Vector3.zero));
            }
        }

        [Fact]
        public void ItemState_MergeTakeTrim_AndCanMergeRefusals()
        {
            using (var host = new TestHost())
            {
                FVRObject fo = AddRound("R9", FireArmRoundType.a9_19_Parabellum, "9x19mm");
                // 8 + 4 is 12 against the cap of 10.
                FVRFireArmRound target = Stack("R9", 8), held = Stack("R9", 4);
                // Merge returns the two rounds that did not fit.
                Assert.Equal(2, ItemState.Merge(target, held, Vector3.zero, Quaternion.identity));
                Driver.Frames(1);
                // Nine proxies plus the target itself make ten.
                Assert.Equal(9, target.ProxyRounds.Count);
                Assert.True(held == null);
                // Loose counts the target here because it is not on the board.
                Assert.Equal(3, Loose());   // the target and the two spilled

                string why;
                // A full target refuses even one more round and gives the reason text the board
                // shows.
                Assert.False(ItemState.CanMerge(target, Stack("R9", 1), out why));
                Assert.Equal("Stack is full (10/10)", why);
                FVRFireArmRound small = Stack("R9", 2), other = MakeRound(FireArmRoundType.a45_ACP, Vector3.one);
                // A round with itself, or with a round of another type, is refused with no reason
                // text, so nothing is shown.
                Assert.False(ItemState.CanMerge(small, small, out why));
                Assert.Null(why);
                Assert.False(ItemState.CanMerge(small, other, out why));
                Assert.Null(why);
                FVRFireArmRound spent = Stack("R9", 1);
                spent.IsSpent = true;
                Assert.False(ItemState.CanMerge(small, spent, out why));
                Assert.Equal("Spent rounds are not stacked", why);
                // 2 + 3 fits under ten.
                Assert.True(ItemState.CanMerge(small, Stack("R9", 3), out why));
                // A MaxPalmedAmount of 1 on the target blocks stacking entirely, with its own
                // message.
                small.MaxPalmedAmount = 1;
                Assert.False(ItemState.CanMerge(small, Stack("R9", 1), out why));
                Assert.Equal("These rounds cannot be stacked", why);

                FVRFireArmRound s = Stack("R9", 6);
                // Index 3 of the five proxies is made AP, which shows which end TakeProxy takes
                // from.
                s.ProxyRounds[3].Class = FireArmRoundClass.AP;
                Assert.True(ItemState.TakeProxy(s, out FireArmRoundClass cls, out FVRObject got));
                // The first take gives FMJ from the last proxy along with the round's registered
                // item, and leaves four.
                Assert.Equal(new object[] { FireArmRoundClass.FMJ, fo, 4 }, new object[] { cls, got, s.ProxyRounds.Count });
                Assert.True(ItemState.TakeProxy(s, out cls, out got));
                // The next take reaches the AP proxy, so proxies come off the end of the list.
                Assert.Equal(FireArmRoundClass.AP, cls);
                s.ProxyRounds[2].ObjectWrapper = null;
                // With no wrapper on the last proxy the take fails, yet the count still drops from
                // 3 to 2.
                Assert.False(ItemState.TakeProxy(s, out cls, out got));
                Assert.Equal(2, s.ProxyRounds.Count);

                FVRFireArmRound t = Stack("R9", 6);
                t.ProxyRounds[0].Class = FireArmRoundClass.JHP;
                // Keeps the first two proxies in order: the JHP one and one FMJ.
                ItemState.TrimProxies(t, 2);
                Assert.Equal(new[] { FireArmRoundClass.JHP, FireArmRoundClass.FMJ }, t.ProxyRounds.Select(p => p.Class));
                // A negative count empties the list, and TakeProxy then returns false on no
                // proxies.
                ItemState.TrimProxies(t, -1);
                Assert.Empty(t.ProxyRounds);
                Assert.False(ItemState.TakeProxy(t, out cls, out got));
            }
        }
    }
}
