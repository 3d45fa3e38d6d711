/*
 * Checks a simulated safezone placement against the game's InsertSafezones. The prefix snapshots
 * the maze and all safezone settings before the game method runs, passing them to the postfix
 * through Harmony's __state, so the simulation starts from the inputs the game saw. The postfix
 * runs MazeChecks.InsertSafezones and reports any mismatch in placed count or grid size.
 */
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TellMeCosmetics.Config;

namespace TellMeCosmetics.Predict;

[HarmonyPatch(typeof(MazeGenerator), nameof(MazeGenerator.InsertSafezones))]
internal class ChkSafezones
{
    private static bool Prepare() => ConfigManager.Instance.DebugMazeTests.Value;

    private static void Prefix(MazeGenerator __instance, out (MazeChecks.World, MazeChecks.Safezones) __state)
    {
        MazeGenerator mg = __instance;
        float reduce = 0f;
        // reduce only holds a value when ShouldReduceMapSize returns true; a null contract counts
        // as no reduction.
        bool reducing = mg.contract != null && mg.contract.ShouldReduceMapSize(mg.contract.MazeType, ref reduce);
        var world = MazeChecksTest.ReadWorld(mg);

        var safezones = new MazeChecks.Safezones
        {
            Cells = mg.safezoneCells,
            MinSpawned = mg.minSafezonesSpawned,
            MinTried = mg.minSafezonesTriedToSpawn,
            DistStart = mg.safezoneMinDistanceToStart,
            DistLandmark = mg.safezoneMinDistanceToLandmark,
            DistOthers = mg.safezoneMinDistanceToOthers,
            MoveForward = mg.moveSafezonesForward,
            GridSize = mg.SafezoneGrid.Size,
            GridSpacing = mg.SafezoneGrid.Spacing,
            ReduceMapSize = reducing ? reduce : -1f,
            SubCanPlace = mg.possibleSubmazes?.ToArray().Select(x => x.canPlaceSafezones).ToArray(),
        };
        __state = (world, safezones);
    }

    private static void Postfix(MazeGenerator __instance, int __result,
        (MazeChecks.World World, MazeChecks.Safezones Safezones) __state)
    {
        int sim = MazeChecks.InsertSafezones(__state.World, __state.Safezones);
        // The game's grid size is read after the original ran, so it must equal the size left in
        // the simulated settings.
        bool match = sim == __result && __state.Safezones.GridSize == __instance.SafezoneGrid.Size;
        MazeChecksTest.Report("Safezones", __instance, __state.World, match,
            $"placed={__result} sim={sim} min={__instance.minSafezonesSpawned} grid game={__instance.SafezoneGrid.Size} sim={__state.Safezones.GridSize}", true);
    }
}
