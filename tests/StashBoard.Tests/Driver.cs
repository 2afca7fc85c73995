using System.Collections.Generic;
using System.Reflection;
using Example;
using FistVR;
using StashBoard;
using UnityEngine;

namespace StashBoard.Tests
{
    /// <summary>What a player does at the board: touch and press its buttons, hold items over its cells, let go.</summary>
    public static class Driver
    {
        public static Board Board { get { return StashBoard.Board.Current; } }

        /// <summary>A private field of the open board (layout sizes, button lists).</summary>
        public static T Field<T>(string name)
        {
            return (T)typeof(Board).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Board);
        }

        public static void Frames(int count) { Host.RunFrames(count); }

        public static Board Open()
        {
            Host.ClickWristButton();
            Frames(5);
            return Board;
        }

        /// <summary>Moves the hand (and its pointing transform) to a point in the board's own space.</summary>
        public static void MoveHand(FVRViveHand hand, Vector3 boardLocal)
        {
            hand.transform.position = Board.transform.TransformPoint(boardLocal);
            hand.transform.rotation = Board.transform.rotation;
        }

        /// <summary>Takes the hand back to the player, away from the board.</summary>
        public static void MoveHandAway(FVRViveHand hand)
        {
            hand.transform.position = new Vector3(0.2f, 1.2f, 0.2f);
        }

        /// <summary>The board-space centre of the footprint at cell (x, y) of w x h cells, just in front of the grid.</summary>
        public static Vector3 CellsCenter(int x, int y, int w = 1, int h = 1)
        {
            float cs = Field<float>("_cs"), bw = Field<float>("_bw"), bh = Field<float>("_bh");
            return new Vector3(-bw / 2f + (x + w / 2f) * cs, bh / 2f - (y + h / 2f) * cs, -0.05f);
        }

        public static Board.BoardButton Button(string name)
        {
            foreach (Board.BoardButton b in Field<List<Board.BoardButton>>("_buttons"))
                if (b.Name == name || (b.Label != null && b.Label.text == name)) return b;
            return null;
        }

        /// <summary>Touches the named button with the hand and pulls the trigger for one frame.</summary>
        public static void Press(string name, FVRViveHand hand)
        {
            Press(Button(name), hand);
        }

        /// <summary>A new item of the registered kind, spawned in the scene.</summary>
        public static FVRPhysicalObject Spawn(string itemId)
        {
            GameObject go = Object.Instantiate(IM.OD[itemId].GetGameObject(), new Vector3(0f, 1f, 0.3f), Quaternion.identity);
            return go.GetComponent<FVRPhysicalObject>();
        }

        /// <summary>Takes the item into the hand and holds it over the given cells for two frames.</summary>
        public static void HoldOver(FVRViveHand hand, FVRPhysicalObject item, int x, int y, int w = 1, int h = 1)
        {
            hand.Grab(item);
            MoveHand(hand, CellsCenter(x, y, w, h));
            Frames(2);
        }

        /// <summary>Lets go of what the hand holds where it is and takes the hand away.</summary>
        public static void LetGo(FVRViveHand hand)
        {
            hand.Release();
            MoveHandAway(hand);
            Frames(3);
        }

        /// <summary>Holds the item in the hand over the given cells, then lets go.</summary>
        public static void PutOnCells(FVRViveHand hand, FVRPhysicalObject item, int x, int y, int w = 1, int h = 1)
        {
            HoldOver(hand, item, x, y, w, h);
            Frames(1);
            LetGo(hand);
        }

        /// <summary>Touches the given button (one without a name, such as a page arrow) from gap metres in front and pulls the trigger for one frame.</summary>
        public static void Press(Board.BoardButton b, FVRViveHand hand, float gap = 0.01f)
        {
            MoveHand(hand, b.LocalPos + new Vector3(0f, 0f, -gap));
            Frames(1);
            hand.Input.TriggerDown = true;
            Frames(1);
            hand.Input.TriggerDown = false;
            MoveHandAway(hand);
            Frames(2);
        }
    }
}
