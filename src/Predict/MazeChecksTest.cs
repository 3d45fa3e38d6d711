/*
 * Debug harness that hooks the game's maze generator with Harmony when DebugMazeTests is on. Each
 * hook snapshots the generator's state into a MazeChecks.World, reruns the matching MazeChecks
 * step on the snapshot, and logs whether the result and tile map agree with the game's. ReadWorld
 * builds the snapshot, and Report does the comparison and logging. The exit-reachability check is
 * captured after FillCustomUnwalkableStructuresList and reported only when RemoveUnreachableAreas
 * begins, with the game's result taken as success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;

using TellMeCosmetics.Config;

namespace TellMeCosmetics.Predict
{
    internal static class MazeChecksTest
    {
        internal static MazeStructures.Structure ToChecks(MazeStructure m) => MazeStructuresTest.ToStructure(m);

        internal static MazeChecks.World ReadWorld(MazeGenerator g)
        {
            var s = MazeStructuresTest.ReadState(g);
            s.SecondSeed = g.secondSeed;
            if (g.transitions != null)
            {
                foreach (var kv in g.transitions)
                {
                    s.Transitions[(kv.Key.x, kv.Key.y)] = new()
                    {
                        From = kv.Value.from,
                        To = kv.Value.to,
                        Vertical = kv.Value.vertical,
                        Flip = kv.Value.flip,
                    };
                }
            }

            var w = new MazeChecks.World { S = s };
            // Keyed by the Il2Cpp object pointer, so a puzzle that is also a spawned structure
            // reuses the same Placed object and its Puzzles entry lines up with the Spawned one.
            var byPtr = new Dictionary<nint, MazeStructures.Placed>();
            if (g.spawnedStructures != null)
            {
                foreach (var m in g.spawnedStructures.ToArray())
                {
                    var p = new MazeStructures.Placed { S = ToChecks(m), X = m.StartPosition.x, Y = m.StartPosition.y };
                    w.Spawned.Add(p);
                    byPtr[m.Pointer] = p;
                }
            }

            if (g.spawnedPuzzles != null)
            {
                foreach (var m in g.spawnedPuzzles.ToArray())
                {
                    // Puzzles not found among the spawned structures get a fresh Placed.
                    w.Puzzles.Add(byPtr.TryGetValue(m.Pointer, out var p) ? p : new MazeStructures.Placed { S = ToChecks(m), X = m.StartPosition.x, Y = m.StartPosition.y });
                }
            }

            return w;
        }

        internal static void Report(string name, MazeGenerator g, MazeChecks.World w, bool ok, string detail, bool compareMap = true)
        {
            var game = MazeSubmazesTest.ReadMap(g.mazeMap);
            var diff = 0;
            // Counts cells whose code differs between the game's map and the simulated one. With
            // compareMap false, diff stays 0 and only ok decides.
            if (compareMap)
            {
                for (var x = 0; x < game.GetLength(0); x++)
                {
                    for (var y = 0; y < game.GetLength(1); y++)
                    {
                        if (game[x, y] != w.S.Map[x, y])
                        {
                            diff++;
                        }
                    }
                }
            }

            ok &= diff == 0;
            MelonLogger.Msg($"🧪{name} {(ok ? "MATCH" : "MISMATCH")} {detail}{(diff == 0 ? "" : $" mapDiff={diff}")}");
        }
    }

    [HarmonyPatch(typeof(MazeGenerator), nameof(MazeGenerator.RemoveInvalidTransitions))]
    internal class ChkInvalidTransitions
    {
        /// <summary>
        /// Harmony skips the patch when Prepare returns false, so it is applied only when
        /// DebugMazeTests is on.
        /// </summary>
        private static bool Prepare() => ConfigManager.Instance.DebugMazeTests.Value;

        private static void Prefix(MazeGenerator __instance, out MazeChecks.World __state)
        {
            // The snapshot is taken before the game's method runs; Postfix then runs the
            // simulation on that copy.
            __state = MazeChecksTest.ReadWorld(__instance);
        }

        private static void Postfix(MazeGenerator __instance, MazeChecks.World __state)
        {
            MazeChecks.RemoveInvalidTransitions(__state);
            // Only transition counts are compared, with -1 standing for a null dictionary; Report
            // also compares the maps.
            var gameCount = __instance.transitions?.Count ?? -1;
            var simCount = __state.S.Transitions?.Count ?? -1;
            MazeChecksTest.Report("InvalidTransitions", __instance, __state, gameCount == simCount, $"trans game={gameCount} sim={simCount}");
        }
    }

    [HarmonyPatch(typeof(MazeGenerator), nameof(MazeGenerator.FillCustomUnwalkableStructuresList))]
    internal class ChkExitReachable
    {
        private static MazeChecks.World pending;

        // While non-zero, a new candidate is not captured. The captured one is reported when
        // RemoveUnreachableAreas starts.
        internal static int insideLandmarks;

        private static bool Prepare() => ConfigManager.Instance.DebugMazeTests.Value;

        private static void Postfix(MazeGenerator __instance)
        {
            // Each capture replaces any pending snapshot that hasn't been reported yet.
            if (insideLandmarks == 0)
            {
                pending = MazeChecksTest.ReadWorld(__instance);
            }
        }

        internal static void Resolve(bool gameResult)
        {
            if (pending == null)
            {
                return;
            }

            var w = pending;
            // pending is cleared before simulating, so each capture is reported at most once.
            pending = null;
            // Submaze rules are applied only when the generator has a type map.
            var sim = MazeChecks.EnsureExitIsReachable(w, MazeGenerator.instance.mazeTypeMap != null);
            // The map is compared only when the game reported success.
            MazeChecksTest.Report("ExitReachable", MazeGenerator.instance, w, sim == gameResult, $"result={gameResult} sim={sim}", gameResult);
        }
    }

    [HarmonyPatch(typeof(MazeDataGenerator), nameof(MazeDataGenerator.RemoveUnreachableAreas))]
    internal class ChkUnreachableAreas
    {
        private static bool Prepare() => ConfigManager.Instance.DebugMazeTests.Value;

        private static void Prefix(out MazeChecks.World __state)
        {
            // Reaching RemoveUnreachableAreas is taken as the game's exit check having succeeded.
            // Resolving in Prefix compares against the map before RemoveUnreachableAreas changes
            // it.
            ChkExitReachable.Resolve(true);
            __state = MazeChecksTest.ReadWorld(MazeGenerator.instance);
        }

        private static void Postfix(MazeChecks.World __state)
        {
            MazeChecks.RemoveUnreachableAreas(__state);
            // Only the map comparison decides the outcome here, as ok is passed as true.
            MazeChecksTest.Report("UnreachableAreas", MazeGenerator.instance, __state, true, "");
        }
    }
}
