/*
 * Times MazePipeline.Simulate for a maze type the first time that type is seen, running 100
 * simulations that keep the template's settings but draw new seed pairs. Runs are spread one per
 * frame through a MelonLoader coroutine. When all runs finish, it logs the average, median,
 * 95th-percentile and maximum times, failed attempts per built maze, and the count of unbuilt
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using MelonLoader;

namespace TellMeCosmetics.Predict
{
    // One-shot replay timing (diag): re-simulate the observed config with fresh seeds
    // per iteration on a coroutine, one run per frame. Fires once per MazeType so gameplay doesn't spam.
    internal static class PredictPerfTest
    {
        /// <summary>
        /// MazeTypes already benched in this session; Add returns false on a repeat, which makes
        /// BenchOnce a no-op.
        /// </summary>
        private static readonly HashSet<int> benched = new HashSet<int>();
        private const int Runs = 100;

        public static void BenchOnce(MazePipeline.Config cfg, MazePipeline.ContractInput template)
        {
            if (!benched.Add(template.MazeType)) return;
            MelonCoroutines.Start(Bench(cfg, template));
        }

        private static IEnumerator Bench(MazePipeline.Config cfg,
            MazePipeline.ContractInput template)
        {
            // The fixed seed makes every bench use the same 100 seed pairs.
            var rnd = new Random(12345);
            var times = new List<double>();
            int failed = 0, unbuilt = 0;
            for (int i = 0; i < Runs; i++)
            {
                var input = new MazePipeline.ContractInput
                {
                    Seed = rnd.Next(), SecondSeed = rnd.Next(),
                    MazeType = template.MazeType, MapX = template.MapX, MapY = template.MapY,
                    MapSize = template.MapSize,
                    LandmarkCount = template.LandmarkCount, PuzzleCount = template.PuzzleCount
                };
                var sw = Stopwatch.StartNew();
                MazePipeline.Outcome outcome;
                // The yield stays outside the try because C# forbids yield return inside a try
                // block that has a catch; a throw ends the coroutine without a summary.
                try { outcome = MazePipeline.Simulate(cfg, input); }
                catch (Exception e)
                {
                    MelonLogger.Warning($"⏱️Perf type={template.MazeType} seed={input.Seed}/{input.SecondSeed} threw: {e.Message}");
                    yield break;
                }
                // Only Simulate is timed; a null outcome counts as unbuilt and adds no failed
                // attempts.
                times.Add(sw.Elapsed.TotalMilliseconds);
                if (outcome == null) unbuilt++; else failed += outcome.FailedAttempts;
                yield return null; // one generation per frame
            }
            // After sorting, indices 50, 95 and 99 give p50, p95 and max for 100 runs; if every
            // run is unbuilt, the failed average divides 0 by 0 and prints NaN.
            times.Sort();
            MelonLogger.Msg(
                $"⏱️Perf type={template.MazeType} map={template.MapX}x{template.MapY} runs={Runs} avg={times.Average():F2}ms p50={times[Runs/2]:F2}ms p95={times[(int)(Runs*0.95)]:F2}ms max={times[Runs-1]:F2}ms failedAttempts avg={(double)failed/(Runs-unbuilt):F2} unbuilt={unbuilt}");
        }
    }
}
