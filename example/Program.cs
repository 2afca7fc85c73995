/*
 * Runs one scripted session against Host. It picks a working folder, sets up a player and two
 * items, and loads the plug-in. It then clicks the wrist button twice, running frames in between,
 * and reads Board.Current after each click to tell whether the board is open. Finally it lists
 * every file left in the folder.
 */
using System;
using System.IO;
using FistVR;
using StashBoard;
using UnityEngine;

namespace Example
{
    /// <summary>Starts the plug-in in the stand-in host, opens and closes the board, and prints the log.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument, a GUID in "N" form (32 hex digits, no hyphens) names a new folder
            // under the temp path, so separate runs do not share files.
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "StashBoard-" + Guid.NewGuid().ToString("N"));
            Console.WriteLine("Folder: " + folder);
            Host.UseFolder(folder);
            Host.SetUpPlayer();
            Host.AddItem("ExamplePistol", "Example pistol", new Vector3(0.04f, 0.14f, 0.2f), FVRObject.ObjectCategory.Firearm);
            Host.AddItem("ExampleCrate", "Example crate", new Vector3(0.3f, 0.2f, 0.4f), FVRObject.ObjectCategory.Prop);
            Host.LoadPlugin();
            Host.RunFrames(3);

            Host.ClickWristButton();
            Host.RunFrames(10);
            if (Board.Current == null)
            {
                Console.WriteLine("The board did not open.");
                return;
            }
            Console.WriteLine("Board open: " + Host.BoardText("HeadTitle") + " | " + Host.BoardText("HeadSub") + " | " + Host.BoardText("InfoText"));

            Host.ClickWristButton();
            Host.RunFrames(3);
            Console.WriteLine(Board.Current == null ? "Board closed." : "The board is still open.");
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                Console.WriteLine("File: " + Path.GetRelativePath(folder, file));
        }
    }
}
