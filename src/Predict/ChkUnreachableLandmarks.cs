/*
 * Verifies the game's removal of unreachable landmarks. The prefix snapshots the maze before
 * removal, and the postfix runs the simulated removal on that snapshot. It then reports whether
 * the returned flag, the surviving landmark start positions and the puzzle count all agree.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using TellMeCosmetics.Config;

namespace TellMeCosmetics.Predict;

[HarmonyPatch(typeof(MazeGenerator), nameof(MazeGenerator.RemoveUnreachableLandmarks))]
internal class ChkUnreachableLandmarks
{
    private static bool Prepare() => ConfigManager.Instance.DebugMazeTests.Value;

    private static void Prefix(MazeGenerator __instance, out MazeChecks.World __state)
    {
        // Held one higher while the game method runs; the postfix lowers it again.
        ChkExitReachable.insideLandmarks++;
        __state = MazeChecksTest.ReadWorld(__instance);
    }
    
    private static void Postfix(MazeGenerator __instance, bool __result, MazeChecks.World __state)
    {
        ChkExitReachable.insideLandmarks--;
        bool sim = MazeChecks.RemoveUnreachableLandmarks(__state);

        var landmarkGame = __instance.spawnedStructures?.ToArray()
            .Select(m => (m.StartPosition.x, m.StartPosition.y)).ToList() ?? new List<(int, int)>();
        var landmarkSim = __state.Spawned.Select(p => (p.X, p.Y)).ToList();
        int puzzlesGame = __instance.spawnedPuzzles?.Count ?? 0;

        // Compared in order, so the same landmarks in a different order count as a mismatch.
        bool positionsMatch = landmarkGame.SequenceEqual(landmarkSim);
        bool match = sim == __result && positionsMatch && puzzlesGame == __state.Puzzles.Count;
        MazeChecksTest.Report("UnreachableLandmarks", __instance, __state, match,
            $"removed={__result} sim={sim} kept game={landmarkGame.Count} sim={landmarkSim.Count} puzzles game={puzzlesGame} sim={__state.Puzzles.Count}", true);
    }
}
