using System.IO;
using BepInEx;
using FistVR;
using Sodalite.Api;
using StashBoard;
using UnityEngine;

namespace Example
{
    /// <summary>The host's part: folders, the game's player, a few items, and the plug-in loaded as BepInEx loads it.</summary>
    public static class Host
    {
        /// <summary>Points BepInEx's config folder and Unity's persistentDataPath into the folder.</summary>
        public static void UseFolder(string folder)
        {
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            Application.persistentDataPath = Path.Combine(folder, "GameData");
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        /// <summary>The player: head at eye height looking along +z, two hands in front, the scene's settings.</summary>
        public static void SetUpPlayer()
        {
            var body = new GameObject("Player").AddComponent<FVRPlayerBody>();
            body.Head.position = new Vector3(0f, 1.6f, 0f);
            var manager = new GameObject("MovementManager").AddComponent<FVRMovementManager>();
            for (int i = 0; i < 2; i++)
            {
                var hand = new GameObject(i == 0 ? "LeftHand" : "RightHand").AddComponent<FVRViveHand>();
                hand.transform.position = new Vector3(i == 0 ? -0.2f : 0.2f, 1.2f, 0.2f);
                manager.Hands[i] = hand;
            }
            GM.CurrentPlayerBody = body;
            GM.CurrentMovementManager = manager;
            GM.CurrentSceneSettings = new GameObject("SceneSettings").AddComponent<FVRSceneSettings>();
        }

        /// <summary>An item of the given size (metres) registered in the game's object dictionary.</summary>
        public static FVRObject AddItem(string itemId, string displayName, Vector3 size, FVRObject.ObjectCategory category)
        {
            return AddItem<FVRPhysicalObject>(itemId, displayName, size, category).ObjectWrapper;
        }

        /// <summary>The same with an item component of type T, which is returned so its fields can be set.</summary>
        public static T AddItem<T>(string itemId, string displayName, Vector3 size, FVRObject.ObjectCategory category) where T : FVRPhysicalObject
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = itemId;
            go.transform.localScale = size;
            go.AddComponent<Rigidbody>();
            T item = go.AddComponent<T>();
            IM.Register(item, itemId, displayName, category);
            return item;
        }

        /// <summary>Loads the plug-in as BepInEx does: a component on a game object.</summary>
        public static StashBoardPlugin LoadPlugin()
        {
            return new GameObject("BepInEx_Manager").AddComponent<StashBoardPlugin>();
        }

        public static void ClickWristButton()
        {
            WristMenuAPI.Buttons.Find(b => b.Text == "Stash Board").Click();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Step();
        }

        /// <summary>The text of a named text object on the open board.</summary>
        public static string BoardText(string name)
        {
            foreach (TextMesh t in Board.Current.GetComponentsInChildren<TextMesh>(true))
                if (t.gameObject.name == name) return t.text;
            return null;
        }
    }
}
