/*
 * Checks the managed submaze simulation against the game's own SetupSubmazes each time it runs,
 * but only when the debug maze-test setting is on. Prefix copies the generator's grid, submaze
 * settings, start and end points with their directions, custom unwalkable cells and the exact RNG
 * state into a tuple, and Harmony passes that tuple to Postfix. Postfix runs
 * MazeSubmazes.SetupSubmazes on that copy with the cloned RNG. It then compares the result, tile
 * map, type map, transitions and final RNG state with what the game produced, and logs one MATCH
 * or MISMATCH line.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace TellMeCosmetics.Predict
{
    // Diff-tests the pure C# submaze mirror against SetupSubmazes on every maze
    // generation: snapshot pre-state (incl. RNG state) in Prefix, run the sim on a
    // cloned RNG, report field-level diffs after the original runs. No-op in gameplay.
    [HarmonyPatch(typeof(MazeGenerator), "SetupSubmazes")]
    internal class MazeSubmazesTest
    {
        /// <summary>
        /// Harmony calls Prepare when the patch is applied, and returning false leaves
        /// SetupSubmazes unpatched, so turning the setting on later has no effect until patching
        /// happens again.
        /// </summary>
        private static bool Prepare() => Config.ConfigManager.Instance.DebugMazeTests.Value;

        /// <summary>
        /// Copies the seed array and both indices so the sim draws the same sequence as the game's
        /// Random without advancing it; Prefix must clone before the original runs, since the
        /// original consumes the same generator.
        /// </summary>
        internal static NetRandom CloneRandom(Il2CppSystem.Random r)
            => new NetRandom(r._seedArray.ToArray(), r._inext, r._inextp);

        /// <summary>
        /// True only when both indices and every seed-array entry agree, which means the sim
        /// consumed exactly as many draws as the game.
        /// </summary>
        internal static bool SameRandom(Il2CppSystem.Random a, NetRandom b) =>
            a._inext == b._inext && a._inextp == b._inextp
            && a._seedArray.SequenceEqual(b._seedArray);

        /// <summary>
        /// Copies the tile grid into a managed [x, y] int array; it is used for the pre-state
        /// snapshot and again afterwards to read the game's result.
        /// </summary>
        internal static int[,] ReadMap(MazeMap m)
        {
            var a = new int[m.SizeX, m.SizeY];
            for (int x = 0; x < m.SizeX; x++)
                for (int y = 0; y < m.SizeY; y++)
                    a[x, y] = (int)m[x, y];
            return a;
        }

        // Il2Cpp int[,]: elements stored inline after a 32-byte header,
        // row-major, 4 bytes per int.
        internal static int ReadInt2D(nint arr, int cols, int x, int y)
            => Marshal.ReadInt32(arr, 32 + (x * cols + y) * 4);

        /// <summary>
        /// __state is declared out so Harmony keeps the value for this call and hands the same
        /// tuple to Postfix.
        /// </summary>
        private static void Prefix(MazeGenerator __instance,
            Il2CppSystem.Random random,
            out (MazeSubmazes.State State, NetRandom Rng) __state)
        {
            var g = __instance;
            var d = g.dataGenerator;
            var st = new MazeSubmazes.State
            {
                MazeX = g.mazeX,
                MazeY = g.mazeY,
                PfRows = d.sizeRows,
                PfCols = d.sizeCols,
                Map = ReadMap(g.mazeMap),
                Subs = g.possibleSubmazes?.Select(x => new MazeSubmazes.Submaze
                {
                    RadiusMin = x.submazeRadiusMin,
                    RadiusMax = x.submazeRadiusMax,
                    SpawnTries = x.spawnTries,
                    Chance = x.chanceToSpawn
                }).ToArray(),
                Start = (d.StartPoint.x, d.StartPoint.y),
                End = (d.EndPoint.x, d.EndPoint.y),
                StartDir = (d.StartPointDir.x, d.StartPointDir.y),
                EndDir = (d.EndPointDir.x, d.EndPointDir.y)
            };
            // A null CustomUnwalkablePositions simply adds nothing to the state's set.
            if (d.CustomUnwalkablePositions != null)
                foreach (var p in d.CustomUnwalkablePositions)
                    st.CustomUnwalkable.Add((p.x, p.y));
            // The sim does not model existing structures, so this warning marks runs where a
            // mismatch may come from them rather than from the submaze logic.
            if (g.spawnedStructures != null && g.spawnedStructures.Count > 0)
                MelonLogger.Warning($"🧪Submaze: spawnedStructures not empty ({g.spawnedStructures.Count}), centers not modelled");
            __state = (st, CloneRandom(random));
        }

        private static void Postfix(MazeGenerator __instance,
            Il2CppSystem.Random random, bool __result,
            (MazeSubmazes.State State, NetRandom Rng) __state)
        {
            // The sim runs only after the original, on the snapshot and the cloned RNG, so the
            // game's own run is never touched by it.
            bool simResult = MazeSubmazes.SetupSubmazes(__state.State, __state.Rng);
            var g = __instance;

            int mapDiff = 0, typeDiff = 0;
            var map = ReadMap(g.mazeMap);
            for (int x = 0; x < __state.State.MazeX; x++)
                for (int y = 0; y < __state.State.MazeY; y++)
                {
                    if (map[x, y] != __state.State.Map[x, y]) mapDiff++;
                    // The type map is read through its raw pointer with MazeY as the column count;
                    // for example, cell (2, 5) with MazeY 10 sits at byte 32 + (2*10+5)*4 = 132.
                    if (ReadInt2D(g.mazeTypeMap.Pointer, __state.State.MazeY, x, y)
                        != __state.State.Types[x, y]) typeDiff++;
                }

            // A null dictionary counts as -1, so null on one side and empty on the other still
            // differ.
            int transCountGame = g.transitions?.Count ?? -1;
            int transCountSim = __state.State.Transitions?.Count ?? -1;
            int transDiff = 0;
            // Only game entries are walked: a key missing from the sim or any differing field
            // counts once, while extra sim keys show up only through the count comparison.
            if (g.transitions != null && __state.State.Transitions != null)
                foreach (var kv in g.transitions)
                {
                    if (!__state.State.Transitions.TryGetValue(
                        (kv.Key.x, kv.Key.y), out var t)
                        || t.From != kv.Value.from || t.To != kv.Value.to
                        || t.Vertical != kv.Value.vertical || t.Flip != kv.Value.flip)
                        transDiff++;
                }

            // The RNG comparison catches a sim that builds the right grid but draws a different
            // number of random values.
            bool rngOk = SameRandom(random, __state.Rng);
            bool ok = simResult == __result && mapDiff == 0 && typeDiff == 0
                && transCountGame == transCountSim && transDiff == 0 && rngOk;
            MelonLogger.Msg($"🧪Submaze {(ok ? "MATCH" : "MISMATCH")} result={__result}" + (ok ? "" : $" sim={simResult} mapDiff={mapDiff} typeDiff={typeDiff} trans game={transCountGame} sim={transCountSim} transDiff={transDiff} rndOk={rngOk}"));
        }
    }
}
