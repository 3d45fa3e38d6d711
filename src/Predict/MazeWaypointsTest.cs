/*
 * Compares the managed waypoint generator with the game's GenerateWaypoints when the debug
 * maze-test setting is on. Prefix builds a Context from the maze generator's current world state
 * and the positions of existing patrol points, and logs where those points sit in the object
 * hierarchy. Prefix leaves the state null, which disables the comparison, unless the call skips
 * nav-mesh checks. Postfix fills in the global waypoint distance, converts the component's
 * settings, runs Generate and logs whether the two ordered position lists are identical.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppValkoGames.Labyrinthine;
using Il2CppValkoGames.Labyrinthine.Monsters;
using TellMeCosmetics.Predict;
using static TellMeCosmetics.Predict.MazeWaypoints;

namespace TellMeCosmetics.Predict
{
    [HarmonyPatch(typeof(Il2CppValkoGames.Labyrinthine.Cases.AIWaypointsGenerator),
        nameof(Il2CppValkoGames.Labyrinthine.Cases.AIWaypointsGenerator.GenerateWaypoints))]
    internal partial class MazeWaypointsTest
    {
        /// <summary>
        /// Offset, in the loaded GameAssembly module, of the slot holding the game's IL2CPP string
        /// with the variable name its waypoint generator reads; GlobalVarName reads it.
        /// </summary>
        private const int GlobalVarNameSlot = 61796824;

        /// <summary>
        /// The variable name, or null where no GameAssembly module is loaded.
        /// </summary>
        private static string GlobalVarName()
        {
            // Scans the process's loaded modules for GameAssembly.dll; the slot address is its
            // base plus the fixed offset, and the pointer stored there is converted from an IL2CPP
            // string.
            var module = System.Diagnostics.Process.GetCurrentProcess().Modules.Cast<System.Diagnostics.ProcessModule>()
                .FirstOrDefault(m => m.ModuleName == "GameAssembly.dll");
            return module == null ? null : Il2CppInterop.Runtime.IL2CPP.Il2CppStringToManaged(
                System.Runtime.InteropServices.Marshal.ReadIntPtr(module.BaseAddress + GlobalVarNameSlot));
        }

        private static bool Prepare() => Config.ConfigManager.Instance.DebugMazeTests.Value;

        internal static float MaxWaypointsDistance(
            string name = "max_waypoints_distance")
        {
            // A null name, a missing GlobalVariables instance or an unknown variable all give NaN
            // instead of throwing; a variable that is found has its value unboxed as float.
            var variable = name == null ? null
                : Il2CppBehaviorDesigner.Runtime.GlobalVariables.Instance
                    ?.GetVariable(name);
            return variable != null ? variable.GetValue().Unbox<float>() : float.NaN;
        }

        /// <summary>
        /// Copies the component's tuning fields one to one; validTileType is cast to int so it
        /// compares directly with grid tile values.
        /// </summary>
        internal static Generator ToGenerator(Il2CppValkoGames.Labyrinthine.Cases.AIWaypointsGenerator g)
            => new Generator
            {
                CheckRange = g.waypointDistanceCheckRange,
                PlaceMinDistSafezone = g.wapointPlacementMinDistanceFromSafezone,
                ValidTile = (int)g.validTileType,
                SizeMin = g.waypointsMapSizeMin,
                SizeMax = g.waypointsMapSizeMax,
                CountMin = g.waypointsCountForMinSize,
                CountMax = g.waypointsCountForMaxSize,
                FromStart = g.waypointDistanceFromStart,
                FromSafezone = g.waypointDistanceFromSafezone,
                FromPuzzle = g.waypointDistanceFromPuzzle,
                Mult = g.waypointsMapSizeMultiplier
            };

        // Capture inputs and the positions of all existing patrol points
        // BEFORE the original runs.
        private static void Prefix(
            Il2CppValkoGames.Labyrinthine.Cases.AIWaypointsGenerator __instance,
            Il2CppValkoGames.Labyrinthine.Cases.AIWaypointsGenerator.Data data,
            out Context __state)
        {
            // A null state tells Postfix to skip the comparison.
            __state = null;
            var mg = Il2Cpp.MazeGenerator.instance;
            // The managed generator has no nav-mesh model, so only calls that skip nav-mesh checks
            // are simulated.
            if (mg == null || data == null || !data.skipNavMeshChecks) return;
            var world = MazeChecksTest.ReadWorld(mg);
            __state = new Context
            {
                S = world.S,
                Puzzles = world.Puzzles,
                PatrolPoints = (data.existingPatrolPoints ?? new Il2CppReferenceArray<AIPatrolPoint>(0))
                    .Where(p => p != null)
                    .Select(p => { var pos = p.transform.position; return new Vec3(pos.x, pos.y, pos.z); })
                    .ToArray(),
                Tile = Il2Cpp.MazeGenerator.TILE_SIZE
            };

            // Where do the existing patrol points live? Under spawnedStructures,
            // under some other maze structure, or directly in the scene?
            var structs = mg.spawnedStructures;
            // Structures are matched by native pointer, so identity does not depend on which
            // managed wrapper holds the object.
            var spawnedPointers = structs != null
                ? new HashSet<nint>(structs.ToArray().Select(m => m.Pointer))
                : new HashSet<nint>();
            int inSpawned = 0, inOther = 0, scene = 0;
            foreach (var p in data.existingPatrolPoints ?? new Il2CppReferenceArray<AIPatrolPoint>(0))
            {
                // Parents are searched including inactive ones; a null patrol point, or one with
                // no MazeStructure ancestor, counts as in the scene.
                var owner = p?.GetComponentInParent<Il2Cpp.MazeStructure>(true);
                if (owner == null) scene++;
                else if (spawnedPointers.Contains(owner.Pointer)) inSpawned++;
                else inOther++;
            }
            MelonLogger.Msg($"🧪Patrol points={__state.PatrolPoints.Length} inSpawnedStructures={inSpawned} inOtherStructures={inOther} scene={scene} skipNavMesh={data.skipNavMeshChecks}{(__state.PatrolPoints.Length > 0 ? $" first=({__state.PatrolPoints[0].X:R},{__state.PatrolPoints[0].Y:R},{__state.PatrolPoints[0].Z:R})" : "")}");
        }

        private static void Postfix(
            Il2CppValkoGames.Labyrinthine.Cases.AIWaypointsGenerator __instance,
            Il2CppValkoGames.Labyrinthine.Cases.AIWaypointsGenerator.Data data,
            Il2CppSystem.Collections.Generic.List<UnityEngine.Vector3> __result,
            Context __state)
        {
            // Skips when Prefix declined or the original returned nothing.
            if (__state == null || __result == null) return;
            var globalName = GlobalVarName();
            var dist = MaxWaypointsDistance(globalName);
            // The distance must be set before Generate, which converts it to cells for spacing and
            // uses it as the cull range.
            __state.GlobalDist = dist;
            var gen = ToGenerator(__instance);
            var sim = Generate(gen, __state);

            var game = __result.ToArray()
                .Select(v => (v.x, v.y, v.z)).ToList();
            var simT = sim.Select(v => (v.X, v.Y, v.Z)).ToList();
            // Exact float equality in order, so any rounding or ordering difference reports
            // MISMATCH.
            bool eq = game.SequenceEqual(simT);
            // pass applies the cull floor of 80% of the desired count to the game's own count.
            int desired = Desired(gen, data.mazeX, data.mazeY);
            MelonLogger.Msg($"🧪Waypoints {(eq ? "MATCH" : "MISMATCH")} count game={game.Count} sim={sim.Count} desired={desired} pass={game.Count >= desired * 0.8f} var='{globalName}'={dist:R} tile={__state.Tile}{(eq ? "" : " firstDiff=" + FirstDiff(game, sim))}");
        }

        private static string FirstDiff(List<(float x, float y, float z)> game, List<Vec3> sim)
        {
            // Walks to the longer length so an extra entry on either side is reported, shown as
            // "-" on the shorter side; entries are compared through their tuple strings.
            int n = Math.Max(game.Count, sim.Count);
            for (int i = 0; i < n; i++)
            {
                var g = i < game.Count ? game[i].ToString() : "-";
                var s = i < sim.Count ? (sim[i].X, sim[i].Y, sim[i].Z).ToString() : "-";
                if (g != s) return $"#{i} game={g} sim={s}";
            }
            return "none";
        }
    }
}
