// Part of the stand-in game: its content (three maze types' settings, structures, objectives,
// waypoint generator, item pools; the item collection and the player's save) and the scenes made
// from it: the lobby with its contract offers, and a maze type's map. The installer writes the same
// content into the game folder's files.
using Il2CppCharacterCustomization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRandomGeneration;
using Il2CppRandomGeneration.Contracts;
using Il2CppTMPro;
using Il2CppValkoGames.Labyrinthine;
using Il2CppValkoGames.Labyrinthine.Cases;
using Il2CppValkoGames.Labyrinthine.Cases.Objectives;
using Il2CppValkoGames.Labyrinthine.Misc.TimeInfo;
using Il2CppValkoGames.Labyrinthine.Monsters;
using Il2CppBehaviorDesigner.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2Cpp.Install
{
    // A loaded scene: its root objects, and the assets (prefabs, scriptable objects) they use.
    public sealed class Scene
    {
        public readonly List<GameObject> Roots = new();
        public readonly List<Object> Assets = new();

        public void Unload()
        {
            foreach (var o in Roots.Concat(Assets)) Object.DestroyImmediate(o);
            Roots.Clear();
            Assets.Clear();
        }
    }

    public static class Content
    {
        public const string GameVersion = "1.4.2";

        // The maze types and their scenes: the first is built into the player, the second into an
        // Addressables bundle, the third into no file at all (only known once played).
        public static readonly (MazeType Type, string Scene)[] Mazes =
            [(MazeType.Hedge, "MazeHedge"), (MazeType.Crypt, "MazeCrypt"), (MazeType.Quarry, "MazeQuarry")];

        public static Vector2Int MapSizeVec(MapSize size) => size switch
        {
            MapSize.Small => new(16, 16),
            MapSize.Medium => new(20, 20),
            _ => new(24, 24),
        };

        public static Contract Contract(int seed, int secondSeed, MazeType type, ContractType contractType, params ushort[] excluded)
        {
            var c = new Contract
            {
                Seed = seed, SecondSeed = secondSeed, MazeType = type, ContractType = contractType,
                MapSize = MapSize.Medium, MapSizeVec = MapSizeVec(MapSize.Medium), LandmarkCount = 2, PuzzleCount = 1,
            };
            foreach (var id in excluded) c.m_ExcludedCustomizationItemIDs.Add(id);
            return c;
        }

        // Item id, rarity, whether it has an icon.
        public static readonly (int Id, ItemRarity Rarity, bool Icon)[] Items =
        [
            (101, ItemRarity.Common, true), (102, ItemRarity.Common, true), (103, ItemRarity.Rare, true),
            (104, ItemRarity.Rare, true), (105, ItemRarity.Epic, true), (106, ItemRarity.Legendary, true),
            (107, ItemRarity.Common, true), (108, ItemRarity.Epic, false), (109, ItemRarity.Rare, true),
        ];

        public static readonly int[] Owned = [101, 103];

        // Per contract type (standard, long, hardcore); a special contract is past the array.
        public static readonly float[] ChanceForItem = [0.8f, 0.9f, 1f];

        // The pool of a maze type's spawners: item id (-1: a prefab without a pickup) and weight.
        public static (int Id, float W)[] Normal(MazeType type) => type switch
        {
            MazeType.Hedge => [(101, 3f), (102, 2f), (103, 1f), (-1, 1f)],
            MazeType.Crypt => [(102, 1f), (104, 2f), (108, 1f), (110, 1f)],
            _ => [(101, 1f), (104, 1f)],
        };

        public static readonly (int Id, float W)[] GlobalNormal = [(107, 0.5f)];
        public static readonly (int Id, float W)[] GlobalHardcore = [(105, 1f), (106, 1f)];
        public static readonly (SeasonalEventType Type, float Chance, (int Id, float W)[] Prefabs)[] Seasonal =
            [(SeasonalEventType.Autumn, 0.5f, [(109, 1f)]), (SeasonalEventType.Winter, 1f, [])];

        public const string GlobalVariablesJson = "{\"Variables\":[{\"Type\":\"SharedFloat\",\"Name\":\"max_waypoints_distance\",\"SinglemValue\":42.5}]}";

        public static GlobalVariables Globals()
        {
            var g = ScriptableObject.CreateInstance<GlobalVariables>();
            g.name = "GlobalVariables";
            g.mVariableData = new() { JSONSerialization = GlobalVariablesJson };
            return g;
        }

        public static MazeTypesConfigSO MazeTypes()
        {
            var config = ScriptableObject.CreateInstance<MazeTypesConfigSO>();
            config.name = "MazeTypesConfig";
            config.mazeTypesData = Enumerable.Range(0, Mazes.Max(m => (int)m.Type) + 1)
                .Select(i => new MazeTypesConfigSO.MazeTypeData { sceneName = Mazes.FirstOrDefault(m => (int)m.Type == i).Scene ?? "" }).ToArray();
            return config;
        }

        private static T Asset<T>(Scene scene, string name) where T : ScriptableObject
        {
            var a = ScriptableObject.CreateInstance<T>();
            a.name = name;
            scene.Assets.Add(a);
            return a;
        }

        // A prefab: an inactive object outside the scene, listed with the scene's assets.
        private static GameObject Prefab(Scene scene, string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            scene.Assets.Add(go);
            return go;
        }

        private static GameObject Root(Scene scene, string name)
        {
            var go = new GameObject(name);
            scene.Roots.Add(go);
            return go;
        }

        private static MazeStructure Structure(Scene scene, string name, int x, int y, SubmazeMask submazes,
            TileType[] border, Vector2Int[] nonWalkable, params CaseObjectiveSO[] objectives)
        {
            var go = Prefab(scene, name);
            var s = go.AddComponent<MazeStructure>();
            s.Prefab = go;
            s.Dimensions = new(x, y);
            s.supportedSubmazes = submazes;
            s.Border = border;
            s.nonWalkableOverrides = nonWalkable;
            s.supportedObjectives = objectives;
            return s;
        }

        private static WeightedPrefab[] Weighted(Scene scene, (int Id, float W)[] entries) => entries.Select(e =>
        {
            var go = Prefab(scene, e.Id < 0 ? "Decoration" : "Pickup " + e.Id);
            if (e.Id >= 0) go.AddComponent<CustomizationPickup>().ItemID = e.Id;
            go.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
            return new WeightedPrefab { Value = go, weight = e.W };
        }).ToArray();

        // The map scene of a maze type, built from the content.
        public static Scene Map(MazeType type)
        {
            var scene = new Scene();
            int t = (int)type;
            var findKey = Asset<CaseObjectiveWithLandmarkSO>(scene, "FindTheKey");
            var escape = Asset<CaseObjectiveSO>(scene, "Escape");
            var none = System.Array.Empty<Vector2Int>();
            var gate = Structure(scene, "Gate", 3, 3, SubmazeMask.All, [], none);
            var puzzles = new[]
            {
                Structure(scene, "Lever Puzzle", 2, 2, SubmazeMask.Main, [], none),
                Structure(scene, "Dial Puzzle", 2, 3, SubmazeMask.All, [], none),
            };
            var keyRoom = Structure(scene, "Key Room", 3, 3, SubmazeMask.All,
                [TileType.Wall, TileType.Walkable, TileType.Wall, TileType.Walkable, TileType.Landmark, TileType.Walkable, TileType.Wall, TileType.Walkable, TileType.Wall],
                none, findKey);
            var landmarks = new[]
            {
                keyRoom,
                Structure(scene, "Fountain", 2, 2, SubmazeMask.All, [], none),
                Structure(scene, "Statue", 1, 2 + t % 2, SubmazeMask.Main | SubmazeMask.First, [], none, escape),
            };
            findKey.requiredLandmarks = Enumerable.Range(0, 5).Select(i => new LandmarkList
                { structures = i == t ? new[] { keyRoom, landmarks[1] } : new[] { keyRoom } }).ToArray();
            findKey.minLandmarksToSpawn = 1;

            var generatorObject = Root(scene, "Maze Generator");
            var mg = generatorObject.AddComponent<MazeGenerator>();
            mg.submazeTries = 2 + t % 2;
            mg.structureAttempts = 20;
            mg.landmarkDistanceFromEdge = 2;
            mg.canChangeLandmarkDistance = true;
            mg.minRequiredLandmarksSpawned = 1;
            mg.minDistanceFromStartToEndPiece = 6 + t;
            mg.minDistanceFromEdgeToStartEndPiece = 1;
            mg.requireAtLeastOneLandmark = true;
            mg.subGenerationSettings = new() { chance = 0.25f * t, radiusMin = 2, radiusMax = 4, radiusMaxMapPercent = 0.3f };
            mg.possibleSubmazes = new[]
            {
                new SubmazeSettings { submazeRadiusMin = 2, submazeRadiusMax = 4, spawnTries = 3, chanceToSpawn = 0.5f, canPlaceSafezones = true },
                new SubmazeSettings { submazeRadiusMin = 3, submazeRadiusMax = 5, spawnTries = 2, chanceToSpawn = 0.25f, canPlaceSafezones = false },
            };
            mg.safezoneCells = 2;
            mg.minSafezonesSpawned = 1;
            mg.minSafezonesTriedToSpawn = 2;
            mg.safezoneMinDistanceToStart = 4;
            mg.safezoneMinDistanceToLandmark = 2;
            mg.safezoneMinDistanceToOthers = 5;
            mg.SafezoneGrid = new SafezoneGridSettings { Size = 3, Spacing = 4 };
            mg.moveSafezonesForward = t % 2 == 1;
            mg.requiredLandmarks = new[] { gate };
            mg.puzzleStructures = puzzles;
            mg.landmarkStructures = landmarks;
            mg.tileSize = MazeGenerator.TILE_SIZE;

            var waypoints = new GameObject("AI Waypoints");
            waypoints.transform.SetParent(generatorObject.transform, false);
            waypoints.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
            var wg = waypoints.AddComponent<AIWaypointsGenerator>();
            wg.waypointDistanceCheckRange = 2;
            wg.wapointPlacementMinDistanceFromSafezone = 3;
            wg.validTileType = TileType.Walkable;
            wg.waypointsMapSizeMin = 10;
            wg.waypointsMapSizeMax = 40;
            wg.waypointsCountForMinSize = 2;
            wg.waypointsCountForMaxSize = 6;
            wg.waypointDistanceFromStart = 12f;
            wg.waypointDistanceFromSafezone = 6f;
            wg.waypointDistanceFromPuzzle = 6f;
            wg.waypointsMapSizeMultiplier = 1f;
            mg.aiWaypointsGenerators = new[] { wg };

            for (int i = 0; i < 2; i++)
                Root(scene, "Patrol Point " + i).AddComponent<AIPatrolPoint>().transform.position = new Vector3(MazeGenerator.TILE_SIZE * (3 + 5 * i), 0f, MazeGenerator.TILE_SIZE * 4);

            var objectives = Root(scene, "Objectives").AddComponent<RndObjectiveManager>();
            objectives.objectiveSets = new[]
            {
                new RndObjectiveManager.ObjectiveSet { minRequiredMapSize = MapSize.Large,
                    objectives = new[] { new RndObjectiveManager.CaseObjectiveConfig { objective = findKey }, new RndObjectiveManager.CaseObjectiveConfig { objective = escape } } },
                new RndObjectiveManager.ObjectiveSet { minRequiredMapSize = MapSize.Small,
                    objectives = new[] { new RndObjectiveManager.CaseObjectiveConfig { objective = findKey } } },
            };

            var items = Root(scene, "Customization Items").AddComponent<RndCustomizationItemsManager>();
            items.chanceForItem = ChanceForItem;
            items.seasonalItems = new(Seasonal.Select(s => new RndCustomizationItemsManager.SeasonalItems
                { seasonalEventType = s.Type, chance = s.Chance, prefabs = Weighted(scene, s.Prefabs) }));
            var global = Asset<WeightedPrefabList>(scene, "Global Prefabs");
            global.Value = Weighted(scene, GlobalNormal);
            var globalHardcore = Asset<WeightedPrefabList>(scene, "Global Prefabs Hardcore");
            globalHardcore.Value = Weighted(scene, GlobalHardcore);
            var normal = Weighted(scene, Normal(type));
            for (int i = 0; i < 2; i++)
            {
                var spawner = Root(scene, "Customization Spawner " + i).AddComponent<RndCustomizationSpawner>();
                spawner.globalPrefabs = global;
                spawner.globalPrefabsHardcore = globalHardcore;
                spawner.possiblePrefabs = normal;
                spawner.possiblePrefabsHardcore = System.Array.Empty<WeightedPrefab>();
            }
            return scene;
        }

        // Loads a maze type's map for a contract, as the game does before it generates the maze.
        public static Scene LoadMap(Contract contract)
        {
            var scene = Map(contract.MazeType);
            GlobalVariables.Instance = Globals();
            scene.Assets.Add(GlobalVariables.Instance);
            GameValues.instance = new GameValues { RandomMazeContract = contract };
            MazeGenerator.instance = Object.FindObjectsOfType<MazeGenerator>().First();
            MazeGenerator.instance.contract = contract;
            RndObjectiveManager.Instance = Object.FindObjectsOfType<RndObjectiveManager>().First();
            RndObjectiveManager.Instance.ChooseObjectiveSet(contract);
            RndCustomizationItemsManager.Instance = Object.FindObjectsOfType<RndCustomizationItemsManager>().First();
            return scene;
        }

        // Blank placeholder art, named after what it stands for.
        private static Sprite Placeholder(string name)
        {
            var s = Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        // The lobby: one contract offer per contract, the item collection and the player's save.
        public static Scene Lobby(IEnumerable<Contract> offers)
        {
            var scene = new Scene();
            var manager = Root(scene, "Customization Manager").AddComponent<CustomizationManager>();
            var collection = Asset<CustomizationCollection>(scene, "Customization Collection");
            foreach (var (id, rarity, icon) in Items)
            {
                var item = Asset<CustomizationItem>(scene, "Item " + id);
                item.ItemID = id;
                item.ItemRarity = rarity;
                item.Icon = icon ? Placeholder("Icon " + id) : null;
                collection.Items.Add(item);
            }
            collection.rarityFrames = Enum.GetValues<ItemRarity>().Select(r => Placeholder("Frame " + r)).ToArray();
            manager.Collection = collection;
            manager.CustomizationSave = new CustomizationSave();
            foreach (var id in Owned) manager.CustomizationSave.unlockedItems.Add(id);
            CustomizationManager.Instance = manager;

            var board = Root(scene, "Contract Board");
            board.transform.position = new Vector3(0f, 1.5f, 3f);
            int n = 0;
            foreach (var contract in offers)
            {
                var offer = new GameObject("Contract " + n);
                offer.transform.SetParent(board.transform, false);
                offer.transform.localPosition = new Vector3(2f * n++, 0f, 0f);
                var ui = offer.AddComponent<ContractUI>();
                var info = new GameObject("Info");
                info.transform.SetParent(offer.transform, false);
                info.transform.localPosition = new Vector3(0f, 0.3f, -0.01f);
                ui.infoText = info.AddComponent<TextMeshProUGUI>();
                ui.infoText.rectTransform.sizeDelta = new Vector2(1.5f, 0.3f);
                var photo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                photo.name = "Photo";
                photo.transform.SetParent(offer.transform, false);
                photo.transform.localScale = new Vector3(1f, 0.7f, 1f);
                ui.photoMeshFilters = new[] { photo.GetComponent<MeshFilter>() };
                var stamp = GameObject.CreatePrimitive(PrimitiveType.Quad);
                stamp.name = "Stamp";
                stamp.transform.SetParent(offer.transform, false);
                stamp.transform.localPosition = new Vector3(0.4f, -0.5f, -0.02f);
                stamp.transform.localScale = new Vector3(0.3f, 0.3f, 0.05f);
                ui.stamps = new[] { stamp };
                ui.Contract = contract;
            }
            return scene;
        }
    }
}
