/*
 * Harmony postfix, patched in only when the DebugMazeTests setting is on, that re-runs the
 * required-landmark check in MazeChecks on a snapshot of the finished maze and reports whether the
 * simulated result equals the game's.
 */
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using TellMeCosmetics.Config;

namespace TellMeCosmetics.Predict;

[HarmonyPatch(typeof(MazeGenerator), nameof(MazeGenerator.RequiredLandmarksExist))]
internal class ChkRequiredLandmarks
{
    private static bool Prepare() => ConfigManager.Instance.DebugMazeTests.Value;

    private static void Postfix(MazeGenerator __instance, bool __result)
    {
        ChkExitReachable.Resolve(true);
        var world = MazeChecksTest.ReadWorld(__instance);
        // Null landmark entries stay null so indexes line up with the game's array; a null array
        // stays null.
        var requiredSim = __instance.requiredLandmarks?.Select(m => m != null ? MazeChecksTest.ToChecks(m) : null).ToArray();
        bool sim = MazeChecks.RequiredLandmarksExist(world, requiredSim, __instance.minRequiredLandmarksSpawned);
        MazeChecksTest.Report("RequiredLandmarks", __instance, world, sim == __result,
            $"result={__result} sim={sim}", true);
    }
}
