/*
 * Checks two managed random-number models against the game's own generators. For each seed, both
 * the runtime generator and its model are driven through 500 calls in the same order, and every
 * unequal result adds to one mismatch counter passed by ref. Unity's global random state is saved
 * before the loop and restored in finally, because InitState reseeds the generator the game itself
 * uses. Only the first differing call is logged, followed by one summary line.
 */
using System;
using Il2CppSystem;
using MelonLoader;

namespace TellMeCosmetics.Predict;

// Validation only: compares NetRandom against Il2CppSystem.Random and UnityRandom against UnityEngine.Random across several seeds.
internal static class GameRandomTest
{
    public static void Run()
    {
        int mismatches = 0;

        // The seeds cover zero, small and large negatives, and both int extremes.
        int[] seeds =
        [
            0,
            1,
            -1,
            12345,
            int.MaxValue,
            int.MinValue,
            1187,
            -987654321,
        ];

        UnityEngine.Random.State saved = UnityEngine.Random.state;
        try
        {
            foreach (int seed in seeds)
            {
                TestNetRandomSequence(seed, ref mismatches);
                TestUnityRandomSequence(seed, ref mismatches);
            }
        }
        finally
        {
            UnityEngine.Random.state = saved;
        }

        MelonLogger.Msg("🧪GameRandom " + (mismatches == 0 ? "MATCH" : $"MISMATCH diffs={mismatches}"));
    }

    static void TestNetRandomSequence(int seed, ref int mismatches)
    {
        Il2CppSystem.Random game = new(seed);
        NetRandom model = new(seed);

        for (int i = 0; i < 500; i++)
        {
            // Cycling on i % 5 interleaves every overload in one sequence, so state consumed
            // differently by one overload also shows up in later calls. In case 4 the range is
            // nearly the whole int span: i=4 gives a width of 2^32 - 9.
            bool ok = (i % 5) switch
            {
                0 => game.Next() == model.Next(),
                1 => game.NextDouble() == model.NextDouble(),
                2 => game.Next(i + 1) == model.Next(i + 1),
                3 => game.Next(-i, 3 * i) == model.Next(-i, 3 * i),
                _ => game.Next(int.MinValue + i, int.MaxValue - i) == model.Next(int.MinValue + i, int.MaxValue - i),
            };
            // The counter is shared across all seeds, so only the very first mismatch overall is
            // logged; later ones are only counted.
            if (!ok && mismatches++ == 0)
            {
                MelonLogger.Msg($"🧪GameRandom NetRandom first diff seed={seed} call={i}");
            }
        }
    }

    static void TestUnityRandomSequence(int seed, ref int mismatches)
    {
        UnityEngine.Random.InitState(seed);
        UnityRandom model = new(seed);

        for (int i = 0; i < 500; i++)
        {
            if (UnityEngine.Random.value != model.Value && mismatches++ == 0)
            {
                MelonLogger.Msg($"🧪GameRandom UnityRandom first diff seed={seed} call={i}");
            }
        }
    }
}
