/*
 * Predicts which customization item a contract awards by replaying the game's weighted draws with
 * NetRandom, seeded from the contract's seeds. Drop tables (Pool) for each maze type are captured
 * from live spawners and the items manager. They are kept in memory and written to a text file
 * stamped with ScenePreload.Stamp, and a file carrying another stamp is rejected on load. Predict
 * takes the pool and gets seeds from MazeSeeds, which may run MazePipeline.Simulate on a
 * background task shared per input. It then rolls the contract-type chance, may switch to a
 * seasonal list, and draws until it finds an eligible entry.
 */
using System.Collections.Concurrent;
using Il2Cpp;
using Il2CppCharacterCustomization;
using Il2CppRandomGeneration.Contracts;
using Il2CppValkoGames.Labyrinthine.Misc.TimeInfo;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace TellMeCosmetics.Predict;

public static class ContractPredictor
{
    /// <summary>
    /// Contract type value that selects the Hardcore list and skips the seasonal roll.
    /// </summary>
    private const int Hardcore = 2;

    /// <summary>
    /// GetOrAdd calls LoadCache on the first lookup and stores its result even when it is null, so
    /// a maze type with no usable file is not read from disk again until Capture or StoreIfMissing
    /// fills it.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Pool> pools = new();
    internal static Pool GetPool(int mazeType) => pools.GetOrAdd(mazeType, LoadCache);

    // Only fills a pool we don't have yet; never replaces an existing one.
    internal static void StoreIfMissing(int mazeType, Pool pool)
    {
        // GetPool may load the disk cache first, so a valid file with the current stamp counts as
        // already present.
        if (GetPool(mazeType) != null) return;
        pools[mazeType] = pool;
        SaveCache(mazeType, pool);
    }

    private static string CachePath(int mazeType) =>
        Path.Combine(MelonEnvironment.UserDataDirectory, "TellMeCosmetics", $"pool.{mazeType}.txt");

    private static Pool LoadCache(int mazeType)
    {
        try
        {
            var path = CachePath(mazeType);
            // A missing file, a short file or a stale stamp gives null, and read or parse
            // exceptions are logged and also give null.
            return File.Exists(path) ? Parse(File.ReadAllLines(path), ScenePreload.Stamp) : null;
        }
        catch (Exception e) { MelonLogger.Warning("Pool cache unreadable: " + e.Message); return null; }
    }

    /// <summary>
    /// Expected layout is "v &lt;stamp&gt;", then a line of chances by contract type, then the
    /// normal entries, the hardcore entries and one "type chance id:w ..." line per seasonal
    /// config; zero seasonal lines are allowed.
    /// </summary>
    internal static Pool Parse(string[] lines, string stamp)
    {
        if (lines.Length < 4 || lines[0] != "v " + stamp) return null;
        // Drops the stamp line so the indices match what Lines writes.
        lines = lines[1..];

        static float[] Nums(string line) => [.. Split(line).Select(ParseFloat)];

        // Each seasonal line splits into type, chance and the remaining id:weight tokens (t[2..]).
        return new(Nums(lines[0]), Entries(Split(lines[1])), Entries(Split(lines[2])),
                   [.. lines.Skip(3).Select(Split).Select(t => new Seasonal(
                       int.Parse(t[0]), ParseFloat(t[1]), Entries(t[2..])))]);
    }

    internal static string[] FileLines(Pool pool, string stamp) =>
        [.. Lines(pool).Prepend("v " + stamp)];

    private static string[] Split(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Round-trip format with invariant culture, so floats read back exactly whatever the user's
    /// locale is.
    /// </summary>
    private static string FormatFloat(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    private static float ParseFloat(string v) => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A null prefab, or one without a CustomizationPickup, becomes Id -1 and keeps its weight, so
    /// it still takes part in Pick but fails Eligible. A null list gives an empty array.
    /// </summary>
    private static Entry[] ToEntries(IEnumerable<WeightedPrefab> list) => list?.Select(p =>
        new Entry(p.Value != null && p.Value.TryGetComponent<CustomizationPickup>(out var c)
            ? c.ItemID : -1, p.weight)).ToArray() ?? [];

    /// <summary>
    /// Global prefabs come before the spawner's own list, and Pick's cumulative walk depends on
    /// that order.
    /// </summary>
    private static Entry[] SpawnerPool(RndCustomizationSpawner s, bool hardcore) =>
        ToEntries(hardcore ? s.globalPrefabsHardcore?.Value : s.globalPrefabs?.Value)
        .Concat(ToEntries(hardcore ? s.possiblePrefabsHardcore : s.possiblePrefabs)).ToArray();

    public static Pool Capture(RndCustomizationItemsManager mgr, int mazeType)
    {
        // Only the first spawner's pools are stored, and a spawner with different pools only
        // produces a warning.
        var spawners = UnityEngine.Object.FindObjectsOfType<RndCustomizationSpawner>();
        if (mgr == null || spawners.Length == 0) return null;

        var normal = SpawnerPool(spawners[0], false);
        if (spawners.Any(s => !SpawnerPool(s, false).SequenceEqual(normal)))
            MelonLogger.Warning("RndCustomizationSpawners have different pools; lobby prediction may be wrong for this maze.");

        // Unlike StoreIfMissing, this overwrites any pool already held for the maze type.
        var pool = pools[mazeType] = new Pool(
            [.. mgr.chanceForItem],
            normal, SpawnerPool(spawners[0], true),
            [.. mgr.seasonalItems.ToArray().Where(c => c != null).Select(c =>
                new Seasonal((int)c.seasonalEventType, c.chance, ToEntries(c.prefabs)))]);
        SaveCache(mazeType, pool);
        return pool;
    }

    internal static string[] Lines(Pool pool) =>
        [string.Join(" ", pool.Chance.Select(FormatFloat)), Line(pool.Normal), Line(pool.Hardcore),
         .. pool.Seasonal.Select(c => $"{c.Type} {FormatFloat(c.Chance)} {Line(c.Prefabs)}")];

    private static string Line(Entry[] e) => string.Join(" ", e.Select(x => $"{x.Id}:{FormatFloat(x.W)}"));
    /// <summary>
    /// Throws on a malformed token such as one without ':'; LoadCache catches that.
    /// </summary>
    private static Entry[] Entries(string[] t) => t.Select(x => x.Split(':')).Select(x => new Entry(int.Parse(x[0]), ParseFloat(x[1]))).ToArray();

    private static void SaveCache(int mazeType, Pool pool)
    {
        var lines = FileLines(pool, ScenePreload.Stamp);
        try { Directory.CreateDirectory(Path.GetDirectoryName(CachePath(mazeType))); File.WriteAllLines(CachePath(mazeType), lines); }
        catch (Exception e) { MelonLogger.Warning("Pool cache not saved: " + e.Message); }
    }

    /// <summary>
    /// Roulette-wheel choice that consumes exactly one NextDouble. With weights 1 and 3 and a draw
    /// of 0.5, pick is 2.0: the first entry fails (1 &lt; 2), acc becomes 1, and the second entry
    /// wins (4 &gt;= 2). An empty list gives null, and the final line covers rounding past the
    /// total.
    /// </summary>
    private static Entry Pick(NetRandom rnd, Entry[] list)
    {
        if (list.Length == 0) return null;
        double total = 0; foreach (var e in list) total += e.W;
        double acc = 0, pick = rnd.NextDouble() * total;
        foreach (var e in list) { if (e.W + acc >= pick) return e; acc += e.W; }
        return list[^1];
    }

    public static MazePipeline.ContractInput ToInput(Contract c) => new()
    {
        Seed = c.Seed, SecondSeed = c.SecondSeed, MazeType = (int)c.MazeType,
        MapX = c.MapSizeVec.x, MapY = c.MapSizeVec.y, MapSize = (int)c.MapSize,
        LandmarkCount = c.LandmarkCount, PuzzleCount = c.PuzzleCount,
    };

    /// <summary>
    /// Entries are kept until ClearOutcomes, including tasks that finished with a null result.
    /// </summary>
    private static readonly Dictionary<(int, int, int, int, int), System.Threading.Tasks.Task<MazePipeline.Outcome>> outcomes = new();

    public static void ClearOutcomes() => outcomes.Clear();

    public static (int First, int Second, bool Simulated) MazeSeeds(Contract contract)
    {
        return MazeSeeds(contract, true, out _);
    }

    public static (int First, int Second, bool Simulated) MazeSeeds(
        Contract contract, bool wait, out bool pending)
    {
        pending = false;
        var input = ToInput(contract);
        var cfg = MazePipeline.Get(input.MazeType);
        // With no pipeline config for the maze type, the contract's raw seeds are returned and
        // marked as not simulated.
        if (cfg == null) return (input.Seed, input.SecondSeed, false);

        if (Config.ConfigManager.Instance.DebugPerfTest.Value)
        {
            PredictPerfTest.BenchOnce(cfg, input);
        }

        // Cache per input so lobby and run use one simulation, and moving to a
        // different maze never reuses the last one's seeds.
        var key = (input.Seed, input.SecondSeed, input.MazeType, input.MapX, input.MapY);

        // A simulation starts once per key, and later calls for that key reuse the same task.
        if (!outcomes.TryGetValue(key, out var task))
            outcomes[key] = task = System.Threading.Tasks.Task.Run(() =>
        {
            try { return MazePipeline.Simulate(cfg, input); }
            catch (Exception e) { MelonLogger.Warning($"Maze simulation failed: {e}"); return null; }
        });

        // Non-blocking callers get the raw seeds with pending set and can ask again later.
        if (!wait && !task.IsCompleted) { pending = true; return (input.Seed, input.SecondSeed, false); }
        var result = task.Result;

        // A failed simulation (null result) falls back to the contract's own seeds.
        return result != null ? (result.Seed, result.SecondSeed, true)
                              : (input.Seed, input.SecondSeed, false);
    }

    public static int? Predict(Contract contract, out float chance, out bool simulated) =>
        Predict(contract, true, out chance, out simulated, out _);

    public static int? Predict(
        Contract contract, bool wait, out float chance, out bool simulated, out bool pending)
    {
        chance = 0; simulated = false; pending = false;
        var pool = GetPool((int)contract.MazeType);
        if (pool == null) return null;

        var (seed, secondSeed, sim) = MazeSeeds(contract, wait, out pending);
        // No prediction is made while the simulation is still running.
        if (pending) return null;
        simulated = sim;

        int contractType = (int)contract.ContractType;
        if (contractType >= pool.Chance.Length) return null;
        chance = pool.Chance[contractType];
        // The first draw of NetRandom(secondSeed) decides whether any item drops. For example,
        // chance 0.25 against a draw of 0.4 returns null, but chance still reports 0.25.
        if (!(chance > new NetRandom(secondSeed).NextDouble())) return null;

        Entry[] list = null;
        SeasonalEventsTimeHandler.ISeasonalEvent evt = null;
        Il2CppSystem.TimeSpan remaining = default;
        Il2CppSystem.DateTimeOffset ends = default;
        // The seasonal check only applies to non-hardcore contracts while the time handler reports
        // an active event.
        if (contractType != Hardcore && SeasonalEventsTimeHandler.TryGetActiveSeasonalEvent(
                ref evt, ref remaining, ref ends) && evt != null)
        {
            // Seasonal items replace the customization entirely (GetRndPrefabFromSpawner).
            var seasonal = pool.Seasonal.FirstOrDefault(c => c.Prefabs.Length > 0 && c.Type == (int)evt.EventType);
            // A separate generator seeded with secondSeed + 4789 rolls the seasonal chance, and
            // only a config with prefabs and a matching event type qualifies.
            if (seasonal != null && seasonal.Chance > new NetRandom(secondSeed + 4789).NextDouble()) list = seasonal.Prefabs;
        }
        list ??= contractType == Hardcore ? pool.Hardcore : pool.Normal;

        var excluded = contract.m_ExcludedCustomizationItemIDs;
        // An entry is eligible when it is non-null, has a known id (>= 0) and is not among the
        // contract's excluded ids, which are compared as ushort.
        bool Eligible(Entry e) => e != null && e.Id >= 0 && !(excluded?.Contains((ushort)e.Id) ?? false);

        // Integer division: with secondSeed 10 and seed 20, (10 + 9187 + 20 + 1682) / 2 = 10899 /
        // 2 = 5449.
        var rnd = new NetRandom((secondSeed + 9187 + seed + 1682) / 2);
        // All retries continue the same sequence, so the nth draw depends on every earlier one.
        for (int n = 0; n < 50; n++)
        {
            var drawn = Pick(rnd, list);
            if (Eligible(drawn)) return drawn.Id;
        }

        // After 50 misses, the first eligible entry in list order is used; failing that, one more
        // draw is made, and its id is returned when it is non-negative. An empty list ends in
        // null.
        var first = list.FirstOrDefault(Eligible) ?? Pick(rnd, list);
        return first != null && first.Id >= 0 ? first.Id : null;
    }

    /// <summary>
    /// W is a relative weight, and Id is -1 for prefabs without a pickup.
    /// </summary>
    public record Entry(int Id, float W);

    public record Seasonal(int Type, float Chance, Entry[] Prefabs);

    /// <summary>
    /// Chance is indexed by contract type.
    /// </summary>
    public record Pool(float[] Chance, Entry[] Normal, Entry[] Hardcore, Seasonal[] Seasonal);
}
