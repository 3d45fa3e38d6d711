// Stand-in for the game's classes (Assembly-CSharp and the plug-ins it uses, as Il2CppInterop names
// them): the members the mod reads, serialized fields declared in the order the game's files store
// them, [Serializable] where Unity serializes a class inline. The methods the mod patches exist and
// MazeGenerator.GenerateMap calls its steps in the game's order, but no step generates a maze: each
// leaves the state it was given as it is, and answers from it.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRandomGeneration;
using Il2CppRandomGeneration.Contracts;
using Il2CppValkoGames.Labyrinthine;
using Il2CppValkoGames.Labyrinthine.Cases;
using Il2CppValkoGames.Labyrinthine.Cases.Objectives;
using Il2CppValkoGames.Labyrinthine.Monsters;
using UnityEngine;

namespace Il2Cpp
{
    public enum TileType { Walkable = 0, Wall = 1, Landmark = 2, Safezone = 3, LandmarkBorder = 4 }

    [Flags]
    public enum SubmazeMask { None = 0, Main = 1, First = 2, Second = 4, All = 7 }

    public class GameValues : Il2CppSystem.Object
    {
        public static GameValues instance;
        public Contract RandomMazeContract;
    }

    public class MazeMap : Il2CppSystem.Object
    {
        private readonly TileType[,] tiles;

        public MazeMap(int sizeX, int sizeY) => tiles = new TileType[sizeX, sizeY];

        public int SizeX => tiles.GetLength(0);
        public int SizeY => tiles.GetLength(1);
        public TileType this[int x, int y] { get => tiles[x, y]; set => tiles[x, y] = value; }
    }

    public class MazeDataGenerator : Il2CppSystem.Object
    {
        [Serializable]
        public class SubGenerationSettings : Il2CppSystem.Object
        {
            public float chance;
            public int radiusMin;
            public int radiusMax;
            public float radiusMaxMapPercent;
        }

        public int sizeRows, sizeCols;
        public int minDistanceFromStartToEndPiece, minDistanceFromEdgeToStartEndPiece;
        public float placementThreshold = 0.1f;
        public MazeMap mazeMap;
        public Vector2Int StartPoint, EndPoint, StartPointDir, EndPointDir;
        public int StartPointEulerY, EndPointEulerY;
        public Il2CppSystem.Collections.Generic.List<Vector2Int> CustomUnwalkablePositions = new();

        // A map of sizeRows by sizeCols, every tile walkable, start and end left at the corner.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MazeMap DataFromDimensions(SubGenerationSettings settings) => mazeMap = new MazeMap(sizeRows, sizeCols);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnreachableAreas() { }
    }

    public class MazeStructure : MonoBehaviour
    {
        public GameObject Prefab;
        public Vector2Int Dimensions;
        public SubmazeMask supportedSubmazes;
        public Il2CppStructArray<TileType> Border;
        public Il2CppStructArray<Vector2Int> nonWalkableOverrides;
        public Il2CppReferenceArray<CaseObjectiveSO> supportedObjectives;
        [NonSerialized] public Vector2Int StartPosition;

        // Supported when it names no objective, or one of the active objective set's.
        public bool SupportsObjectives()
        {
            var set = RndObjectiveManager.Instance?.activeObjectiveSet;
            return supportedObjectives == null || supportedObjectives.Length == 0
                || set?.objectives != null && supportedObjectives.Any(o => set.objectives.Any(c => c?.objective == o));
        }
    }

    public class MazeGenerator : MonoBehaviour
    {
        public static MazeGenerator instance;
        public static int TILE_SIZE = 6;

        public int submazeTries;
        public int structureAttempts;
        public int landmarkDistanceFromEdge;
        public bool canChangeLandmarkDistance;
        public int minRequiredLandmarksSpawned;
        public int minDistanceFromStartToEndPiece;
        public int minDistanceFromEdgeToStartEndPiece;
        public bool requireAtLeastOneLandmark;
        public MazeDataGenerator.SubGenerationSettings subGenerationSettings;
        public Il2CppReferenceArray<SubmazeSettings> possibleSubmazes;
        public int safezoneCells;
        public int minSafezonesSpawned;
        public int minSafezonesTriedToSpawn;
        public int safezoneMinDistanceToStart;
        public int safezoneMinDistanceToLandmark;
        public int safezoneMinDistanceToOthers;
        public SafezoneGridSettings SafezoneGrid;
        public bool moveSafezonesForward;
        public Il2CppReferenceArray<MazeStructure> requiredLandmarks;
        public Il2CppReferenceArray<MazeStructure> puzzleStructures;
        public Il2CppReferenceArray<MazeStructure> landmarkStructures;
        public int tileSize;
        public Il2CppReferenceArray<AIWaypointsGenerator> aiWaypointsGenerators;

        [NonSerialized] public Contract contract;
        [NonSerialized] public MazeDataGenerator dataGenerator;
        [NonSerialized] public int seed, secondSeed, mazeX, mazeY, landmarkDistanceFromOther;
        [NonSerialized] public MazeMap mazeMap;
        [NonSerialized] public Il2CppSystem.Array mazeTypeMap;
        [NonSerialized] public Il2CppSystem.Collections.Generic.Dictionary<Vector2Int, Transition> transitions;
        [NonSerialized] public Il2CppSystem.Collections.Generic.List<MazeStructure> spawnedStructures, spawnedPuzzles;

        public class Transition : Il2CppSystem.Object
        {
            public int from, to;
            public bool vertical, flip;
        }

        // The game's steps in the game's order, on the contract the map was started with.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateMap()
        {
            instance = this;
            seed = contract.Seed;
            secondSeed = contract.SecondSeed;
            mazeX = contract.MapSizeVec.x;
            mazeY = contract.MapSizeVec.y;
            landmarkDistanceFromOther = (int)MathF.Sqrt(mazeX * mazeY / ((contract.LandmarkCount + contract.PuzzleCount) * 2.5f));
            dataGenerator = new MazeDataGenerator
            {
                sizeRows = mazeX, sizeCols = mazeY,
                minDistanceFromStartToEndPiece = minDistanceFromStartToEndPiece,
                minDistanceFromEdgeToStartEndPiece = minDistanceFromEdgeToStartEndPiece,
            };
            mazeMap = dataGenerator.DataFromDimensions(subGenerationSettings);
            mazeTypeMap = new Il2CppSystem.Array(mazeX, mazeY);
            transitions = new();
            spawnedStructures = new();
            spawnedPuzzles = new();
            var random = new Il2CppSystem.Random(secondSeed);
            for (int i = 0; i < submazeTries; i++)
                if (SetupSubmazes(random)) break;
            InsertStructuresWithFewTries(requiredLandmarks, requiredLandmarks.Length, random, spawnedStructures, false, false);
            InsertStructuresWithFewTries(puzzleStructures, contract.PuzzleCount, random, spawnedPuzzles, false, false);
            InsertStructuresWithFewTries(landmarkStructures, contract.LandmarkCount, random, spawnedStructures, true, true);
            RemoveInvalidTransitions();
            FillCustomUnwalkableStructuresList();
            dataGenerator.RemoveUnreachableAreas();
            while (RemoveUnreachableLandmarks()) { }
            dataGenerator.RemoveUnreachableAreas();
            FillCustomUnwalkableStructuresList();
            RequiredLandmarksExist();
            InsertSafezones();
            foreach (var g in aiWaypointsGenerators)
                g.GenerateWaypoints(new AIWaypointsGenerator.Data
                {
                    mazeX = mazeX, mazeY = mazeY, skipNavMeshChecks = true,
                    existingPatrolPoints = UnityEngine.Object.FindObjectsOfType<AIPatrolPoint>().ToArray(),
                });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SetupSubmazes(Il2CppSystem.Random random) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int InsertStructuresWithFewTries(Il2CppReferenceArray<MazeStructure> mazeStructures, int count,
            Il2CppSystem.Random random, Il2CppSystem.Collections.Generic.List<MazeStructure> outSpawnedList, bool addRandomWhenOutOfUnique, bool checkStructureSize) => 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveInvalidTransitions() { }

        // Lists the tiles the spawned structures keep unwalkable.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FillCustomUnwalkableStructuresList()
        {
            dataGenerator.CustomUnwalkablePositions.Clear();
            foreach (var s in spawnedStructures)
                foreach (var v in s.nonWalkableOverrides)
                    dataGenerator.CustomUnwalkablePositions.Add(new Vector2Int(s.StartPosition.x + v.x, s.StartPosition.y + v.y));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RemoveUnreachableLandmarks() => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RequiredLandmarksExist() =>
            requiredLandmarks.Count(r => spawnedStructures.Contains(r)) >= minRequiredLandmarksSpawned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int InsertSafezones() => 0;
    }

    public class MazeTypesConfigSO : ScriptableObject
    {
        [Serializable]
        public class MazeTypeData : Il2CppSystem.Object
        {
            public string sceneName;
        }

        // Indexed by maze type.
        public Il2CppReferenceArray<MazeTypeData> mazeTypesData;
    }

    [Serializable]
    public class WeightedPrefab : Il2CppSystem.Object
    {
        public GameObject Value;
        public float weight;
    }

    public class WeightedPrefabList : ScriptableObject
    {
        [SerializeField] private Il2CppReferenceArray<WeightedPrefab> value;

        public Il2CppReferenceArray<WeightedPrefab> Value { get => value; set => this.value = value; }
    }

    public class RndCustomizationSpawner : MonoBehaviour
    {
        public WeightedPrefabList globalPrefabs;
        public WeightedPrefabList globalPrefabsHardcore;
        public Il2CppReferenceArray<WeightedPrefab> possiblePrefabs;
        public Il2CppReferenceArray<WeightedPrefab> possiblePrefabsHardcore;
    }

    public class RndCustomizationItemsManager : MonoBehaviour
    {
        public static RndCustomizationItemsManager Instance;

        [Serializable]
        public class SeasonalItems : Il2CppSystem.Object
        {
            public Il2CppValkoGames.Labyrinthine.Misc.TimeInfo.SeasonalEventType seasonalEventType;
            public float chance;
            public Il2CppReferenceArray<WeightedPrefab> prefabs;
        }

        // Indexed by contract type.
        public Il2CppStructArray<float> chanceForItem;
        public Il2CppSystem.Collections.Generic.List<SeasonalItems> seasonalItems;
    }
}

namespace Il2CppRandomGeneration
{
    [Serializable]
    public class SubmazeSettings : Il2CppSystem.Object
    {
        public int submazeRadiusMin;
        public int submazeRadiusMax;
        public int spawnTries;
        public float chanceToSpawn;
        public bool canPlaceSafezones;
    }
}

namespace Il2CppRandomGeneration.Contracts
{
    public enum MazeType { None = 0, Hedge = 1, Cellar = 2, Crypt = 3, Quarry = 4 }

    public enum MapSize { Small = 0, Medium = 1, Large = 2 }

    public enum ContractType { Standard = 0, Long = 1, Hardcore = 2, Special = 3 }

    public class Contract : Il2CppSystem.Object
    {
        public int Seed, SecondSeed;
        public MazeType MazeType;
        public MapSize MapSize;
        public Vector2Int MapSizeVec;
        public int LandmarkCount, PuzzleCount;
        public ContractType ContractType;
        public Il2CppSystem.Collections.Generic.List<ushort> m_ExcludedCustomizationItemIDs = new();

        // No maze type of the stand-in content shrinks its map.
        public bool ShouldReduceMapSize(MazeType mazeType, ref float reduceBy) => false;

        public override string ToString() =>
            $"{MazeType} {ContractType} {MapSizeVec.x}x{MapSizeVec.y} seed={Seed}/{SecondSeed}";
    }

    public class ContractUI : MonoBehaviour
    {
        public Il2CppTMPro.TextMeshProUGUI infoText;
        public Il2CppReferenceArray<MeshFilter> photoMeshFilters;
        public Il2CppReferenceArray<GameObject> stamps;
        [NonSerialized] public Contract Contract;
        [NonSerialized] public bool IsCustom;

        // Shows the offer's contract.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUI() => infoText.text = Contract?.ToString() ?? "";
    }
}

namespace Il2CppValkoGames.Labyrinthine
{
    [Serializable]
    public class SafezoneGridSettings : Il2CppSystem.Object
    {
        public int Size;
        public int Spacing;
    }
}

namespace Il2CppValkoGames.Labyrinthine.Cases.Objectives
{
    public class CaseObjectiveSO : ScriptableObject { }

    [Serializable]
    public class LandmarkList : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<Il2Cpp.MazeStructure> structures;
    }

    public class CaseObjectiveWithLandmarkSO : CaseObjectiveSO
    {
        // One list per maze type, indexed by type.
        public Il2CppReferenceArray<LandmarkList> requiredLandmarks;
        public int minLandmarksToSpawn;

        // Capped by the number of lists; 0 or less asks for one per list.
        public int MinLandmarksToSpawn => minLandmarksToSpawn > 0 ? Math.Min(minLandmarksToSpawn, requiredLandmarks.Length) : requiredLandmarks.Length;

        public Il2CppReferenceArray<Il2Cpp.MazeStructure> GetRequiredLandmarks(MazeType mazeType) =>
            ((int)mazeType < requiredLandmarks.Length ? requiredLandmarks[(int)mazeType] : requiredLandmarks.FirstOrDefault())?.structures;
    }
}

namespace Il2CppValkoGames.Labyrinthine.Cases
{
    using Il2Cpp;

    public class RndObjectiveManager : MonoBehaviour
    {
        public static RndObjectiveManager Instance;

        [Serializable]
        public class CaseObjectiveConfig : Il2CppSystem.Object
        {
            public CaseObjectiveSO objective;
        }

        [Serializable]
        public class ObjectiveSet : Il2CppSystem.Object
        {
            public MapSize minRequiredMapSize;
            public Il2CppReferenceArray<CaseObjectiveConfig> objectives;
        }

        public Il2CppReferenceArray<ObjectiveSet> objectiveSets;
        [NonSerialized] public ObjectiveSet activeObjectiveSet;

        // The first set the map is big enough for.
        public void ChooseObjectiveSet(Contract contract) =>
            activeObjectiveSet = objectiveSets.FirstOrDefault(s => s.minRequiredMapSize <= contract.MapSize);
    }

    public class AIWaypointsGenerator : MonoBehaviour
    {
        public class Data : Il2CppSystem.Object
        {
            public int mazeX, mazeY;
            public bool skipNavMeshChecks;
            public Il2CppReferenceArray<AIPatrolPoint> existingPatrolPoints;
        }

        public int waypointDistanceCheckRange;
        public int wapointPlacementMinDistanceFromSafezone;
        public TileType validTileType;
        public int waypointsMapSizeMin;
        public int waypointsMapSizeMax;
        public int waypointsCountForMinSize;
        public int waypointsCountForMaxSize;
        public float waypointDistanceFromStart;
        public float waypointDistanceFromSafezone;
        public float waypointDistanceFromPuzzle;
        public float waypointsMapSizeMultiplier;

        // The existing patrol points are kept; no new waypoint is placed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<Vector3> GenerateWaypoints(Data data) =>
            new(data.existingPatrolPoints.Select(p => p.transform.position));
    }
}

namespace Il2CppValkoGames.Labyrinthine.Monsters
{
    public class AIPatrolPoint : MonoBehaviour { }
}

namespace Il2CppValkoGames.Labyrinthine.Misc.TimeInfo
{
    public enum SeasonalEventType { None = 0, Autumn = 1, Winter = 2 }

    public static class SeasonalEventsTimeHandler
    {
        public interface ISeasonalEvent
        {
            SeasonalEventType EventType { get; }
        }

        private sealed record SeasonalEvent(SeasonalEventType EventType, DateTimeOffset Ends) : ISeasonalEvent;

        private static SeasonalEvent active;

        // No event is active unless one is told.
        public static void SetActive(SeasonalEventType type, DateTimeOffset ends) =>
            active = type == SeasonalEventType.None ? null : new SeasonalEvent(type, ends);

        public static bool TryGetActiveSeasonalEvent(ref ISeasonalEvent seasonalEvent,
            ref Il2CppSystem.TimeSpan remaining, ref Il2CppSystem.DateTimeOffset ends)
        {
            if (active == null || active.Ends <= DateTimeOffset.UtcNow) return false;
            seasonalEvent = active;
            remaining = new Il2CppSystem.TimeSpan { _ticks = (active.Ends - DateTimeOffset.UtcNow).Ticks };
            ends = new Il2CppSystem.DateTimeOffset { _dateTime = active.Ends.UtcTicks };
            return true;
        }
    }
}

namespace Il2CppBehaviorDesigner.Runtime
{
    public class SharedVariable : Il2CppSystem.Object
    {
        private readonly Il2CppSystem.Object value;
        public SharedVariable(Il2CppSystem.Object value) => this.value = value;
        public Il2CppSystem.Object GetValue() => value;
    }

    public class GlobalVariables : ScriptableObject
    {
        public static GlobalVariables Instance;

        [Serializable]
        public class VariableSerializationData : Il2CppSystem.Object
        {
            public string JSONSerialization;
        }

        public VariableSerializationData mVariableData;

        // Reads the variable out of the serialized variable data; null when it has none.
        public SharedVariable GetVariable(string name)
        {
            if (string.IsNullOrEmpty(mVariableData?.JSONSerialization)) return null;
            // Only a variable stored with a SinglemValue, read as a float, is found here, and any
            // other variable gives null, unlike Behavior Designer's GlobalVariables, which returns
            // shared variables of every type by name.
            foreach (var v in JsonDocument.Parse(mVariableData.JSONSerialization).RootElement.GetProperty("Variables").EnumerateArray())
                if (v.GetProperty("Name").GetString() == name && v.TryGetProperty("SinglemValue", out var f))
                    return new SharedVariable(new Il2CppSystem.Object(f.GetSingle()));
            return null;
        }
    }
}

namespace Il2CppCharacterCustomization
{
    public enum ItemRarity { Common = 0, Rare = 1, Epic = 2, Legendary = 3 }

    public class CustomizationPickup : MonoBehaviour
    {
        [SerializeField] private int itemID;

        public int ItemID { get => itemID; set => itemID = value; }
    }

    public class CustomizationItem : ScriptableObject
    {
        public int ItemID;
        public Sprite Icon;
        public ItemRarity ItemRarity;
    }

    public class CustomizationCollection : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<CustomizationItem> Items = new();
        // One frame per rarity, indexed by rarity.
        public Il2CppReferenceArray<Sprite> rarityFrames;

        public Sprite GetFrameSprite(ItemRarity rarity) => (int)rarity < rarityFrames.Length ? rarityFrames[(int)rarity] : null;
    }

    public class CustomizationSave : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<int> unlockedItems = new();
        public bool IsItemUnlocked(int id) => unlockedItems.Contains(id);
    }

    public class CustomizationManager : MonoBehaviour
    {
        public static CustomizationManager Instance;
        public CustomizationCollection Collection;
        [NonSerialized] public CustomizationSave CustomizationSave;
    }
}
