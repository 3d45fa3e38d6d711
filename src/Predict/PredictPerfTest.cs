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
        private static readonly HashSet<int> benched = new HashSet<int>();
        private const int Runs = 100;

        public static void BenchOnce(MazePipeline.Config cfg, MazePipeline.ContractInput template)
        {
            // HashSet.Add returns false for a type already seen, so each MazeType is benched at
            // most once per process.
            if (!benched.Add(template.MazeType)) return;
            MelonCoroutines.Start(Bench(cfg, template));
        }

        private static IEnumerator Bench(MazePipeline.Config cfg,
            MazePipeline.ContractInput t)
        {
            // A fixed seed makes every bench replay the same seed sequence, so timings are
            // comparable across sessions.
            var rnd = new Random(12345);
            var ms = new List<double>();
            int failed = 0, unbuilt = 0;
            for (int i = 0; i < Runs; i++)
            {
                var ci = new MazePipeline.ContractInput
                {
                    Seed = rnd.Next(), SecondSeed = rnd.Next(),
                    MazeType = t.MazeType, MapX = t.MapX, MapY = t.MapY,
                    MapSize = t.MapSize,
                    LandmarkCount = t.LandmarkCount, PuzzleCount = t.PuzzleCount
                };
                var sw = Stopwatch.StartNew();
                MazePipeline.Outcome o;
                try { o = MazePipeline.Simulate(cfg, ci); }
                catch (Exception e)
                {
                    MelonLogger.Warning($"⏱️Perf type={t.MazeType} seed={ci.Seed}/{ci.SecondSeed} threw: {e.Message}");
                    // One exception ends the bench with no summary, and the type stays in benched,
                    // so it never reruns.
                    yield break;
                }
                ms.Add(sw.Elapsed.TotalMilliseconds);
                // A null outcome counts as unbuilt and is left out of the failed-attempts average.
                // If every run is unbuilt, the double division prints NaN or infinity.
                if (o == null) unbuilt++; else failed += o.FailedAttempts;
                yield return null; // one generation per frame
            }
            // Sorted so fixed indices give percentiles: with 100 runs, p50 is index 50, p95 is
            // index 95 and max is index 99.
            ms.Sort();
            MelonLogger.Msg(
                $"⏱️Perf type={t.MazeType} map={t.MapX}x{t.MapY} runs={Runs} avg={ms.Average():F2}ms p50={ms[Runs/2]:F2}ms p95={ms[(int)(Runs*0.95)]:F2}ms max={ms[Runs-1]:F2}ms failedAttempts avg={(double)failed/(Runs-unbuilt):F2} unbuilt={unbuilt}");
        }
    }
}
