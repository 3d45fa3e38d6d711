/*
 * A Harmony prefix on GenerateMap snapshots the maze generator's tuning values, structure lists
 * and waypoint generators, plus the objective manager's sets, into a MazePipeline.Config before
 * generation runs. It then stores that config, captures the customization item pool for the maze
 * type, and clears earlier prediction outcomes, in that order. When the debug maze-test setting is
 * on, it also runs ScenePreload.Check. It then logs whether MazePipeline's objective-set choice
 * matches the set the game has active. Exceptions are caught and logged, so the prefix always
 * returns normally.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRandomGeneration;
using Il2CppRandomGeneration.Contracts;
using Il2CppValkoGames.Labyrinthine.Cases;
using Il2CppValkoGames.Labyrinthine.Cases.Objectives;
using MelonLoader;
using UnityEngine;

namespace TellMeCosmetics.Predict;

// Pipeline input collector. As GenerateMap starts, captures the maze generator's settings, structures,
// waypoint generators and objective sets, and stores them in MazePipeline.
[HarmonyPatch(typeof(MazeGenerator), nameof(MazeGenerator.GenerateMap))]
internal class MazeCapture
{
    /// <summary>
    /// The prefix returns void, so GenerateMap always runs after it.
    /// </summary>
    static void Prefix(MazeGenerator __instance)
    {
        try
        {
            MazeGenerator mg = __instance;
            Contract contract = mg.contract;
            RndObjectiveManager mgr = RndObjectiveManager.Instance;
            // If there is no contract or objective manager, nothing is stored, captured or
            // cleared, and outcomes from an earlier case remain.
            if (contract == null || mgr == null) return;

            // When the submaze settings are null, each Sub* value falls back to zero.
            MazeDataGenerator.SubGenerationSettings? sub = mg.subGenerationSettings;

            // Arrays built with ?. become null when the game's list is null. Null entries in Subs,
            // Sets and Waypoints stay null, so each index still lines up with the game's own
            // array.
            MazePipeline.Config c = new()
            {
                MazeType = (int)contract.MazeType,
                SubmazeTries = mg.submazeTries,
                StructureAttempts = mg.structureAttempts,
                EdgeDist = mg.landmarkDistanceFromEdge,
                MinRequired = mg.minRequiredLandmarksSpawned,
                MinDistStartEnd = mg.minDistanceFromStartToEndPiece,
                MinDistEdge = mg.minDistanceFromEdgeToStartEndPiece,
                CanChangeDist = mg.canChangeLandmarkDistance,
                RequireAtLeastOneLandmark = mg.requireAtLeastOneLandmark,
                SubChance = sub?.chance ?? 0f,
                SubRMin = sub?.radiusMin ?? 0,
                SubRMax = sub?.radiusMax ?? 0,
                SubPct = sub?.radiusMaxMapPercent ?? 0f,
                Subs = mg.possibleSubmazes?.Select(x => x == null ? null
                    : new MazePipeline.Submaze
                    {
                        RadiusMin = x.submazeRadiusMin, RadiusMax = x.submazeRadiusMax,
                        SpawnTries = x.spawnTries, Chance = x.chanceToSpawn,
                        CanPlaceSafezones = x.canPlaceSafezones,
                    }).ToArray()!,
                SafeCells = mg.safezoneCells,
                SafeMinSpawned = mg.minSafezonesSpawned,
                SafeMinTried = mg.minSafezonesTriedToSpawn,
                SafeDistStart = mg.safezoneMinDistanceToStart,
                SafeDistLandmark = mg.safezoneMinDistanceToLandmark,
                SafeDistOthers = mg.safezoneMinDistanceToOthers,
                GridSize = mg.SafezoneGrid.Size,
                GridSpacing = mg.SafezoneGrid.Spacing,
                MoveSafezonesForward = mg.moveSafezonesForward,
                Required = mg.requiredLandmarks?.Select(MazeStructuresTest.ToStructure).ToArray()!,
                Puzzles = mg.puzzleStructures?.Select(MazeStructuresTest.ToStructure).ToArray()!,
                Landmarks = mg.landmarkStructures?.Select(MazeStructuresTest.ToStructure).ToArray()!,
                Sets = mgr.objectiveSets?.Select(s => s == null ? null
                    : new MazePipeline.ObjectiveSet
                    {
                        MinMapSize = (int)s.minRequiredMapSize,
                        Objectives = s.objectives?.Where(o => o?.objective != null).Select(o => o.objective.name).ToArray()
                                     ?? new string[0],
                    }).ToArray()!,
                Tile = MazeGenerator.TILE_SIZE,
                MaxWaypointsDistance = MazeWaypointsTest.MaxWaypointsDistance("max_waypoints_distance"),
                Waypoints = mg.aiWaypointsGenerators?.Select(x => x == null ? null : MazeWaypointsTest.ToGenerator(x)!).ToArray()!,
            };
            // This second pass collects objectives that carry landmark requirements, keyed by
            // objective name. The first occurrence of a name wins, so an objective repeated across
            // sets is recorded once, with its landmarks for this maze type.
            if (mgr.objectiveSets != null)
                foreach (RndObjectiveManager.ObjectiveSet objSet in mgr.objectiveSets)
                    foreach (RndObjectiveManager.CaseObjectiveConfig cfg in objSet?.objectives ?? new Il2CppReferenceArray<RndObjectiveManager.CaseObjectiveConfig>(0))
                    {
                        // TryCast gives null for objectives that are not landmark objectives, and
                        // those are skipped.
                        CaseObjectiveWithLandmarkSO? objLand = cfg?.objective?.TryCast<CaseObjectiveWithLandmarkSO>();
                        if (objLand == null || c.LandmarkObjectives.ContainsKey(objLand.name)) continue;
                        c.LandmarkObjectives[objLand.name] = new MazePipeline.LandmarkObjective
                        {
                            Min = objLand.MinLandmarksToSpawn,
                            Landmarks = objLand.GetRequiredLandmarks(contract.MazeType)?.ToArray().Select(MazeStructuresTest.ToStructure)
                                        .ToArray() ?? [],
                        };
                    }
            // The store and the pool capture happen before outcomes are cleared, so any later
            // prediction reads this case's config and pool.
            MazePipeline.Store(c);
            // The pool is taken after Store and before ClearOutcomes. Here it is used only by the
            // debug check below.
            var pool = ContractPredictor.Capture(RndCustomizationItemsManager.Instance, c.MazeType);
            ContractPredictor.ClearOutcomes(); // start of a fresh case: earlier cases' outcomes are stale

            // dev tests
            if (!TellMeCosmetics.Config.ConfigManager.Instance.DebugMazeTests.Value) return;
            ScenePreload.Check(c.MazeType, c, pool);
            // ObjectiveSet check: predicted pick vs the game's actual pick
            int predicted = MazePipeline.SelectObjectiveSet(c, ContractPredictor.ToInput(contract));
            // The active set is matched by native pointer identity. The result is -1 when there
            // are no sets or none matches, and MATCH then also requires the prediction to be -1.
            int actual = mgr.objectiveSets == null ? -1
                : Array.FindIndex(mgr.objectiveSets.ToArray(), s => s != null && mgr.activeObjectiveSet != null && s.Pointer == mgr.activeObjectiveSet.Pointer);
            MelonLogger.Msg($"🧪ObjectiveSet {(predicted == actual ? "MATCH" : "MISMATCH")} predicted={predicted} actual={actual} | captured tile={c.Tile} maxWaypointsDistance={c.MaxWaypointsDistance:R} waypointGenerators={c.Waypoints?.Length ?? 0}");
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the game's generation continues unchanged.
            MelonLogger.Warning($"Maze capture failed: {ex}");
        }
    }
}
