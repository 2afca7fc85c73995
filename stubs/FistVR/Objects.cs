// Stand-in for the game's (FistVR) item data and managers: FVRObject, ItemSpawnerID, IM, AM, GM and
// the scene settings (the real game assembly is not available here).
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType
    {
        a22_LR,
        a25_ACP,
        a32ACP,
        a380_ACP,
        a9_19_Parabellum,
        a9_18_Makarov,
        a40_SW,
        a45_ACP,
        a10mmAuto,
        a38Special,
        a357_Magnum,
        a44_Magnum,
        a46x30mm,
        a57x28mm,
        a545_39_Soviet,
        a556_45_Nato,
        a762_39_Soviet,
        a300Blackout,
        a68x51mmFury,
        a308_Winchester,
        a762_51_Nato,
        a762_54_Mosin,
        a3006_Springfield,
        a338Lapua,
        a50_BMG,
        a12g_Shotgun,
        a20g_Shotgun,
        a410,
        a20x102mm,
        a25x59mm,
        a40_46_Grenade,
    }

    public enum FireArmRoundClass
    {
        FMJ,
        JHP,
        AP,
        Tracer,
        Incendiary,
        Subsonic,
        Buckshot,
        Slug,
        Flechette,
    }

    /// <summary>An item's data: what it is and the prefab it spawns from.</summary>
    public class FVRObject : ScriptableObject
    {
        public enum ObjectCategory
        {
            Uncategorized,
            Firearm,
            Magazine,
            Clip,
            Cartridge,
            Attachment,
            SpeedLoader,
            Thrown,
            MeleeWeapon,
            Explosive,
            Tool,
            Prop,
        }

        public enum OTagFirearmSize
        {
            None,
            Pocket,
            Pistol,
            Compact,
            Carbine,
            FullSize,
            Bulky,
            Oversize,
        }

        public string ItemID;
        public string DisplayName;
        public ObjectCategory Category;
        public OTagFirearmSize TagFirearmSize;
        public string SpawnedFromId;
        public int MagazineCapacity;

        /// <summary>Host side: the prefab this item spawns from (see IM.Register).</summary>
        public GameObject Prefab;

        public GameObject GetGameObject() { return Prefab; }
    }

    /// <summary>An item spawner entry.</summary>
    public class ItemSpawnerID : ScriptableObject
    {
        public string ItemID;
        public string DisplayName;
        public FVRObject MainObject;
        public bool IsDisplayedInMainEntry = true;
    }

    /// <summary>The item manager: the object dictionary and the spawner IDs.</summary>
    public class IM : MonoBehaviour
    {
        public static IM Instance;

        /// <summary>Every item the game knows, by ItemID.</summary>
        public static readonly Dictionary<string, FVRObject> OD = new Dictionary<string, FVRObject>();

        public Dictionary<string, ItemSpawnerID> SpawnerIDDic = new Dictionary<string, ItemSpawnerID>();

        /// <summary>Holds the registered prefabs: inactive, so the prefabs stay out of the scene
        /// while their clones come out active.</summary>
        private static GameObject s_prefabs;

        protected virtual void Awake()
        {
            Instance = this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        public static bool HasSpawnedID(string id)
        {
            return Instance != null && !string.IsNullOrEmpty(id) && Instance.SpawnerIDDic.ContainsKey(id);
        }

        /// <summary>
        /// Host side: makes the item data for a prefab, registers it in OD under its ItemID, gives
        /// it a spawner ID entry (creating the IM if there is none) and moves the prefab out of the
        /// scene. Returns the data so its other fields can be set.
        /// </summary>
        public static FVRObject Register(FVRPhysicalObject prefab, string itemId, string displayName, FVRObject.ObjectCategory category)
        {
            if (Instance == null) new GameObject("IM").AddComponent<IM>();
            if (s_prefabs == null)
            {
                s_prefabs = new GameObject("FistVR Prefabs");
                s_prefabs.SetActive(false);
            }
            FVRObject fo = ScriptableObject.CreateInstance<FVRObject>();
            fo.name = itemId;
            fo.ItemID = itemId;
            fo.DisplayName = displayName;
            fo.Category = category;
            fo.SpawnedFromId = itemId;
            fo.Prefab = prefab.gameObject;
            prefab.ObjectWrapper = fo;
            prefab.transform.SetParent(s_prefabs.transform, true);
            prefab.gameObject.SetActive(true);
            OD[itemId] = fo;

            ItemSpawnerID sid = ScriptableObject.CreateInstance<ItemSpawnerID>();
            sid.name = itemId;
            sid.ItemID = itemId;
            sid.DisplayName = displayName;
            sid.MainObject = fo;
            Instance.SpawnerIDDic[itemId] = sid;
            return fo;
        }

        internal static void ResetStatics()
        {
            Instance = null;
            OD.Clear();
            s_prefabs = null;
        }
    }

    /// <summary>What the game shows for a round type, and the round prefab of each class.</summary>
    public class FVRFireArmRoundDisplayData : ScriptableObject
    {
        [System.Serializable]
        public class DisplayDataClass
        {
            public FireArmRoundClass Class;
            public FVRObject ObjectID;
        }

        public string DisplayName;
        public List<DisplayDataClass> Classes = new List<DisplayDataClass>();
    }

    /// <summary>The ammo manager.</summary>
    public static class AM
    {
        public static readonly Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData> SRoundDisplayDataDic =
            new Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData>();

        /// <summary>The item of one round of the type and class, or null when the game has none.</summary>
        public static FVRObject GetRoundSelfPrefab(FireArmRoundType type, FireArmRoundClass cls)
        {
            FVRFireArmRoundDisplayData data;
            if (!SRoundDisplayDataDic.TryGetValue(type, out data) || data == null || data.Classes == null) return null;
            foreach (FVRFireArmRoundDisplayData.DisplayDataClass c in data.Classes)
                if (c != null && c.Class == cls) return c.ObjectID;
            return null;
        }

        /// <summary>Host side: names a round type and adds the round item of one of its classes.</summary>
        public static FVRFireArmRoundDisplayData AddRoundData(FireArmRoundType type, string displayName, FireArmRoundClass cls, FVRObject round)
        {
            FVRFireArmRoundDisplayData data;
            if (!SRoundDisplayDataDic.TryGetValue(type, out data) || data == null)
            {
                data = ScriptableObject.CreateInstance<FVRFireArmRoundDisplayData>();
                data.name = type.ToString();
                SRoundDisplayDataDic[type] = data;
            }
            data.DisplayName = displayName;
            if (round != null)
            {
                data.Classes.RemoveAll(c => c.Class == cls);
                data.Classes.Add(new FVRFireArmRoundDisplayData.DisplayDataClass { Class = cls, ObjectID = round });
            }
            return data;
        }
    }

    /// <summary>The game manager's statics, set by the host for the current scene.</summary>
    public static class GM
    {
        public static FVRMovementManager CurrentMovementManager;
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRSceneSettings CurrentSceneSettings;

        /// <summary>True while VaultSystem spawns a file.</summary>
        public static bool IsLoadingVaultFile;

        /// <summary>Host side (tests): clears the game's statics in GM, IM, AM and VaultSystem.</summary>
        public static void Reset()
        {
            CurrentMovementManager = null;
            CurrentPlayerBody = null;
            CurrentSceneSettings = null;
            IsLoadingVaultFile = false;
            IM.ResetStatics();
            AM.SRoundDisplayDataDic.Clear();
            VaultSystem.ResetStatics();
        }
    }

    /// <summary>The scene's settings.</summary>
    public class FVRSceneSettings : MonoBehaviour
    {
        /// <summary>How far the hands' pointer reaches, in metres.</summary>
        public float MaxPointingDistance = 1f;
    }
}
