/*
 * Tests that the mod captures a played map's maze settings and item pool, writes them to files
 * under the user data directory, and reads them back. Game.Mod loads the mod before any map is
 * played, so its patches run during generation. The captured pool is compared with one built
 * straight from the test content. The saved caches must parse only for the version string and
 * stamp they were written with, stores must not overwrite what they hold, and Simulate must be
 * repeatable and step both seeds after each failed attempt.
 */
using System.Text.Json;
using Il2Cpp.Install;
using Il2CppRandomGeneration.Contracts;
using MelonLoader.Utils;
using TellMeCosmetics.Predict;
using Xunit;

namespace Tests;

public class CaptureTests
{
    /// <summary>
    /// Turns (id, weight) tuples into predictor entries, keeping their order, so content lists can
    /// feed the Pool constructor.
    /// </summary>
    private static ContractPredictor.Entry[] Entries((int Id, float W)[] e) => e.Select(x => new ContractPredictor.Entry(x.Id, x.W)).ToArray();

    // The pool the content gives a maze type's spawners.
    internal static string[] ContentPool(MazeType type) => ContractPredictor.Lines(new(Content.ChanceForItem,
        Entries([.. Content.GlobalNormal, .. Content.Normal(type)]), Entries(Content.GlobalHardcore),
        Content.Seasonal.Select(s => new ContractPredictor.Seasonal((int)s.Type, s.Chance, Entries(s.Prefabs))).ToArray()));

    /// <summary>
    /// IncludeFields makes public fields part of the output, so comparing these strings compares
    /// what two configs hold rather than which objects they are.
    /// </summary>
    private static string Json(object o) => JsonSerializer.Serialize(o, new JsonSerializerOptions { IncludeFields = true });

    // Generating a map with the mod's patches applied stores its settings and pool, and caches both.
    [Fact]
    public void PlayedMapIsCapturedAndCached()
    {
        _ = Game.Mod;
        // Nothing is stored for Quarry before the play, so the config checked below must come from
        // this generation.
        Assert.Null(MazePipeline.Get((int)MazeType.Quarry));
        Game.Play(Content.Contract(42, 4242, MazeType.Quarry, ContractType.Long));

        var cfg = MazePipeline.Get((int)MazeType.Quarry);
        Assert.NotNull(cfg);
        Assert.Equal([2, 2, 3, 1], new[] { cfg.SubmazeTries, cfg.Puzzles.Length, cfg.Landmarks.Length, cfg.Required.Length });
        Assert.Equal(42.5f, cfg.MaxWaypointsDistance);
        Assert.Equal(["FindTheKey", "Escape"], cfg.Sets[0].Objectives);
        Assert.Equal(2, cfg.LandmarkObjectives["FindTheKey"].Landmarks.Length);
        Assert.Single(cfg.Waypoints);
        // The captured pool must match, line by line, the pool the content itself defines for
        // Quarry.
        Assert.Equal(ContentPool(MazeType.Quarry), ContractPredictor.Lines(ContractPredictor.GetPool((int)MazeType.Quarry)));
        Assert.True(File.Exists(Path.Combine(MelonEnvironment.UserDataDirectory, "TellMeCosmetics.maze.bin")));
        Assert.True(File.Exists(Path.Combine(MelonEnvironment.UserDataDirectory, "TellMeCosmetics", "pool.4.txt")));
    }

    [Fact]
    public void CachesRoundTripForTheirStampAndVersionOnly()
    {
        // The filter accepts every type and the log callback discards its lines; Hedge's entry
        // supplies a known config and pool to save.
        var read = ScenePreload.ReadAll(Game.DataDir, new Il2CppLayouts(), _ => true, _ => { });
        var cfg = read[(int)MazeType.Hedge].Maze;
        var pool = read[(int)MazeType.Hedge].Pool;
        var stream = new MemoryStream();
        MazePipeline.Save(stream, "v1", [cfg]);

        stream.Position = 0;
        Assert.Equal(Json(cfg), Json(MazePipeline.Parse(stream, "v1")[cfg.MazeType]));
        stream.Position = 0;
        // A different version string gives an empty result, so a cache written under another
        // version is dropped rather than misread.
        Assert.Empty(MazePipeline.Parse(stream, "v2"));
        var otherVersion = stream.ToArray();
        // After the first byte is incremented, the stamp no longer matches and Parse returns
        // nothing, even with the right version.
        otherVersion[0]++;
        Assert.Empty(MazePipeline.Parse(new MemoryStream(otherVersion), "v1"));

        Assert.Equal(ContractPredictor.Lines(pool), ContractPredictor.Lines(ContractPredictor.Parse(ContractPredictor.FileLines(pool, "v1"), "v1")));
        // For pools a version mismatch gives null, not an empty result.
        Assert.Null(ContractPredictor.Parse(ContractPredictor.FileLines(pool, "v1"), "v2"));
    }

    [Fact]
    public void StoresKeepWhatTheyAlreadyHold()
    {
        var first = new ContractPredictor.Pool([1f], [new(1, 1f)], [], []);
        ContractPredictor.StoreIfMissing(30, first);
        // The second pool, holding item 2, is ignored, so GetPool still returns the very instance
        // stored first.
        ContractPredictor.StoreIfMissing(30, new([1f], [new(2, 1f)], [], []));
        Assert.Same(first, ContractPredictor.GetPool(30));

        MazePipeline.Store(new MazePipeline.Config { MazeType = 31, SubmazeTries = 1 });
        // With replace: false the earlier config stays, so SubmazeTries remains 1.
        MazePipeline.Store(new MazePipeline.Config { MazeType = 31, SubmazeTries = 2 }, replace: false);
        Assert.Equal(1, MazePipeline.Get(31).SubmazeTries);
    }

    // The same input gives the same outcome; each failed attempt steps both seeds.
    [Fact]
    public void SimulateIsRepeatableAndStepsSeedsAfterAFailure()
    {
        var cfg = ScenePreload.ReadAll(Game.DataDir, new Il2CppLayouts(), t => t == (int)MazeType.Hedge, _ => { })[(int)MazeType.Hedge].Maze;
        var outcomes = Enumerable.Range(1, 20).Select(seed => (Input: new MazePipeline.ContractInput
            { Seed = seed, SecondSeed = seed * 31, MazeType = cfg.MazeType, MapX = 20, MapY = 20, MapSize = 1, LandmarkCount = 2, PuzzleCount = 1 }, Seed: seed))
            .Select(x => (x.Input, Outcome: MazePipeline.Simulate(cfg, x.Input))).ToList();
        // Takes the first seed whose simulation failed one to nine times. For example, seed 5 with
        // 2 failures expects outcome seed 5 + 2374 = 2379, and second seed 155 + 12674 = 12829.
        var (input, outcome) = outcomes.First(o => o.Outcome is { FailedAttempts: > 0 and < 10 });
        Assert.Equal(input.Seed + 1187 * outcome.FailedAttempts, outcome.Seed);
        Assert.Equal(input.SecondSeed + 6337 * outcome.FailedAttempts, outcome.SecondSeed);
        // Simulating every input a second time must give identical JSON, so the outcome depends
        // only on cfg and the input.
        Assert.All(outcomes, o => Assert.Equal(Json(o.Outcome), Json(MazePipeline.Simulate(cfg, o.Input))));
    }
}
