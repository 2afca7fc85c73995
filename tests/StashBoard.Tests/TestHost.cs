using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Example;
using FistVR;
using HarmonyLib;
using Sodalite.Api;
using StashBoard;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StashBoard.Tests
{
    /// <summary>
    /// One test's host: its own folder, the game's player, the plug-in started as BepInEx starts it,
    /// the log captured; Dispose undoes the patches and resets every static the test touched.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "StashBoardTests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();

        public TestHost(bool start = true)
        {
            Host.UseFolder(Folder);
            ManualLogSource.LineWritten += Log.Add;
            Host.SetUpPlayer();
            if (start) Start();
        }

        public string ConfigFile { get { return Path.Combine(Paths.ConfigPath, StashBoardPlugin.Guid + ".cfg"); } }
        public string DataDir { get { return Path.Combine(Application.persistentDataPath, "StashBoard"); } }
        public string StashPath { get { return Path.Combine(DataDir, "stash.json"); } }
        public StashData Data { get { return StashBoardPlugin.Store.Data; } }
        /// <summary>The stash as written in stash.json.</summary>
        public StashData Saved { get { return JsonUtility.FromJson<StashData>(File.ReadAllText(StashPath)); } }
        public FVRViveHand Hand(int i) { return GM.CurrentMovementManager.Hands[i]; }

        /// <summary>Loads the plug-in and runs a frame.</summary>
        public void Start()
        {
            Host.LoadPlugin();
            Engine.Step();
        }

        /// <summary>Writes a file into the data folder before the start.</summary>
        public void WriteData(string name, string text)
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(Path.Combine(DataDir, name), text);
        }

        public bool Logged(string part) { return Log.Exists(l => l.Contains(part)); }

        public void Dispose()
        {
            ManualLogSource.LineWritten -= Log.Add;
            new Harmony(StashBoardPlugin.Guid).UnpatchAll(StashBoardPlugin.Guid);
            Board.CancelPendingOpen();
            Engine.Reset();
            // The board's own statics (last marker read, pointer reach, cached profiles, log-once sets) start afresh.
            foreach (FieldInfo f in typeof(Board).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.IsLiteral) continue;
                if (!f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                else if (f.GetValue(null) is HashSet<string> once) once.Clear();
            }
            // The start's flag from the 12 x 8 config step would otherwise resize every later test's sets.
            typeof(StashBoardPlugin).GetField("_keepOldGrid", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            GM.Reset();
            WristMenuAPI.Buttons.Clear();
            SteamVR_LoadLevel.loading = false;
            try { Directory.Delete(Folder, true); }
            catch (IOException) { }
        }
    }
}
