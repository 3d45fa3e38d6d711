/*
 * Checks MazeSim against the game while debug maze tests are enabled. A Harmony prefix on the
 * generator's DataFromDimensions captures the inputs before the game method runs. The postfix
 * reruns the simulation and compares map tiles, start and end positions, and their angles. The
 * captured Input passes from prefix to postfix through __state, and a null state makes the postfix
 * do nothing. One log line reports MATCH or MISMATCH, with details only on mismatch.
 */
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using TellMeCosmetics.Config;

namespace TellMeCosmetics.Predict;

/*
 * Runtime verifier: reruns the simulation with the generator's inputs
 * and compares its output with the game's own result.
 */

[HarmonyPatch(typeof(Il2Cpp.MazeDataGenerator), nameof(Il2Cpp.MazeDataGenerator.DataFromDimensions))]
internal class MazeSimTest
{
    /// <summary>
    /// Harmony skips applying the patch when this returns false.
    /// </summary>
    private static bool Prepare() => ConfigManager.Instance.DebugMazeTests.Value;

    private static void Prefix(
        Il2Cpp.MazeDataGenerator __instance,
        Il2Cpp.MazeDataGenerator.SubGenerationSettings settings,
        out MazeSim.Input? __state
    )
    {
        // A null state makes the postfix skip; this is what happens when the maze generator or the
        // contract is missing.
        __state = null;

        ChkExitReachable.Resolve(false);

        var gen = Il2Cpp.MazeGenerator.instance;
        var contract = Il2Cpp.GameValues.instance?.RandomMazeContract;

        if (gen == null || contract == null)
        {
            return;
        }

        // Without a map, the map size falls back to sizeRows and sizeCols.
        var map = __instance.mazeMap;

        // Sub is a fresh copy, so the caps InsertSubGenerations writes back never touch the game's
        // settings. Prev stays null, so the end always comes from the search.
        MazeSim.Input inp = new()
        {
            Seed = gen.seed,
            SecondSeed = gen.secondSeed,
            MazeType = (int)contract.MazeType,
            Rows =
            __instance.sizeRows,
            Cols =
            __instance.sizeCols,

            MapX = map?.SizeX ?? __instance.sizeRows,
            MapY = map?.SizeY ?? __instance.sizeCols,
            MinStartToEnd = __instance.minDistanceFromStartToEndPiece,
            MinEdge = __instance.minDistanceFromEdgeToStartEndPiece,
            Threshold = __instance.placementThreshold,
            Sub = settings != null
                      ? new MazeSim.Sub
                      {
                          Chance = settings.chance,
                          RadiusMin =
                          settings.radiusMin,

                          RadiusMax =
                          settings.radiusMax,

                          RadiusMaxMapPercent =
                          settings.radiusMaxMapPercent
                      }
                      : null,
            Prev = null
        };

        __state = inp;
    }

    private static void Postfix(
        Il2Cpp.MazeDataGenerator __instance,
        Il2Cpp.MazeMap __result,
        MazeSim.Input? __state
    )
    {
        if (__state == null || __result == null)
        {
            return;
        }

        // Runs after the game method, from the captured inputs and generators built from the
        // captured seeds.
        MazeSim.Result mine = MazeSim.DataFromDimensions(__state);

        int diff = 0, firstX = -1, firstY = -1;
        // Tiles are compared only when both maps have equal dimensions. diff counts differing
        // tiles, and first records the earliest in x-then-y order, or (-1,-1) when there are none.
        var sizeOk = mine.Map.GetLength(0) == __result.SizeX
                     && mine.Map.GetLength(1) == __result.SizeY;

        if (sizeOk)
        {
            for (var x = 0; x < __result.SizeX; x++)
            {
                for (var y = 0; y < __result.SizeY; y++)
                {
                    if ((int)__result[x, y] != mine.Map[x, y])
                    {
                        if (diff++ == 0)
                        {
                            firstX = x; firstY = y;
                        }
                    }
                }
            }
        }

        Vector2Int gameStart = __instance.StartPoint, gameEnd = __instance.EndPoint;
        // Start and end must match exactly, with the game's (x, y) compared against the sim's
        // tuple items, and both Euler Y angles must be equal.
        var posOk =
            gameStart.x == mine.Start.Item1
            && gameStart.y == mine.Start.Item2
            && gameEnd.x == mine.End.Item1
            && gameEnd.y == mine.End.Item2
            && __instance.StartPointEulerY == mine.StartEuler
            && __instance.EndPointEulerY == mine.EndEuler;

        var ok = sizeOk && diff == 0 && posOk;

        MelonLogger.Msg(
            $"🧪MazeSim {(ok ? "MATCH" : "MISMATCH")} type={__state.MazeType} seed={__state.Seed}/{__state.SecondSeed} size={__result.SizeX}x{__result.SizeY}"
            + (ok
                   ? ""
                   : $" sizeOk={sizeOk} cellDiff={diff} first=({firstX},{firstY})" +
                     $" start game={gameStart.x},{gameStart.y}/{__instance.StartPointEulerY} sim={mine.Start.Item1},{mine.Start.Item2}/{mine.StartEuler}" +
                     $" end game={gameEnd.x},{gameEnd.y}/{__instance.EndPointEulerY} sim={mine.End.Item1},{mine.End.Item2}/{mine.EndEuler}")
        );
    }
}
