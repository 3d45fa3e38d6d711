/*
 * Predicts, without touching the running game, whether a maze contract's seeds produce a valid
 * maze, and keeps the per-maze-type settings it needs in a binary cache file. Simulate runs Run
 * under a lock. Run picks an objective set, builds the placement and safezone settings, and then
 * tries up to sixty seed and map-size combinations. Each combination goes through GenerateNewMaze,
 * which places the doors, submazes and structures, prunes what is unreachable and applies the
 * acceptance thresholds. Get and Store load the cache lazily under a second lock, and
 * Save/Parse/Write/Read form a codec whose field order must match exactly on both sides.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace TellMeCosmetics.Predict;

// Headless maze generation.
public static class MazePipeline
{
    /// <summary>
    /// Lock used only by Simulate; the cache uses gate, so a Get never waits on a running
    /// simulation.
    /// </summary>
    static readonly object simGate = new();

    /// <summary>
    /// Draws candidate indices in random order and returns the first one whose set is non-null and
    /// has MinMapSize no greater than MapSize, removing each rejected index. With MinMapSize 10, 30
    /// and 50 and MapSize 20, index 0 is always the result, whatever the draw order.
    /// </summary>
    public static int SelectObjectiveSet(Config cfg, ContractInput c)
    {
        // -1 is returned only here, and Run then works with an empty objective set.
        if (cfg.Sets == null || cfg.Sets.Length == 0) return -1;
        var rng = new NetRandom(c.SecondSeed + 5417);
        // The order generator is seeded from one draw of the first, so the whole selection depends
        // only on SecondSeed.
        var orderRng = new NetRandom(rng.Next(100000000, 999999999));
        var order = Enumerable.Range(0, cfg.Sets.Length).ToList();
        while (order.Count > 0)
        {
            var i = orderRng.Next(order.Count);
            var s = cfg.Sets[order[i]];
            if (s != null && s.MinMapSize <= c.MapSize) return order[i];
            order.RemoveAt(i);
        }
        // Reached only after every index was rejected; it can return a set that is too big for the
        // map or a null entry.
        return orderRng.Next(cfg.Sets.Length);
    }

    /// <summary>
    /// Out-of-range and NaN inputs map to int.MinValue instead of an undefined cast. With no
    /// landmarks or puzzles, the division below gives infinity or NaN, so OtherDist becomes
    /// int.MinValue.
    /// </summary>
    static int CastInt(float f) => float.IsNaN(f) || f >= int.MaxValue || f < int.MinValue ? int.MinValue : (int)f;

    // Used to predict what a contract will look like; never drives the game
    // itself. Serialized, one run at a time.
    public static Outcome Simulate(Config cfg, ContractInput c)
    {
        lock (simGate) return Run(cfg, c);
    }

    /// <summary>
    /// Returns the seeds of the first attempt that passes, together with the number of failures
    /// before it, or null once all sixty attempts fail.
    /// </summary>
    static Outcome Run(Config cfg, ContractInput c)
    {
        int seed = c.Seed, seed2 = c.SecondSeed;
        int rows = c.MapX, cols = c.MapY;

        // Landmarks are capped at the number configured, and a null array gives 0. Puzzles are not
        // capped.
        int landmarkCount = Math.Min(c.LandmarkCount, cfg.Landmarks?.Length ?? 0);
        int puzzleCount = c.PuzzleCount;

        // OtherDist example: on a 40x40 map with 4 landmarks and 4 puzzles, 1600 / (8 * 2.5) = 80,
        // and sqrt(80) ≈ 8.94 truncates to 8.
        var settings = new MazeStructures.Settings
        {
            StructureAttempts = cfg.StructureAttempts,
            EdgeDist = cfg.EdgeDist,
            CanChangeDist = cfg.CanChangeDist,
            OtherDist = CastInt(MathF.Sqrt(cols * rows / ((landmarkCount + puzzleCount) * 2.5f))),
        };

        int setIndex = SelectObjectiveSet(cfg, c);
        // The fallback index may point at a null set entry, which has no objectives.
        var objectives = setIndex >= 0 ? new HashSet<string>(cfg.Sets[setIndex]?.Objectives ?? []) : new HashSet<string>();
        // Writes the flag onto the structures held by cfg itself, so the flags reflect the last
        // run. A structure with no objectives is always supported; otherwise at least one of its
        // objectives must be in the selected set.
        foreach (var s in AllStructures(cfg))
            s.SupportsObjectives =
                s.Objectives == null || s.Objectives.Length == 0 || s.Objectives.Any(objectives.Contains);

        // Copied to a list so that adding the objective landmarks leaves cfg.Required unchanged.
        var required = (cfg.Required ?? new MazeStructures.Structure[0]).ToList();
        // A value below 1 means every required structure must be placed; with 3 required and
        // MinRequired 0, the minimum is 3.
        int minRequired = cfg.MinRequired < 1 ? required.Count : cfg.MinRequired;

        // The selected objective set may demand its own landmarks and may
        // raise the requirement.
        var extra = new List<MazeStructures.Structure>();
        int extraMin = 0;
        // Objective names missing from LandmarkObjectives add nothing. A name listed twice adds
        // its landmarks and its Min twice.
        if (setIndex >= 0)
            foreach (var o in cfg.Sets[setIndex]?.Objectives ?? [])
                if (cfg.LandmarkObjectives.TryGetValue(o, out var lo))
                {
                    extra.AddRange(lo.Landmarks);
                    extraMin += lo.Min;
                }

        // These structures come from LandmarkObjectives, which AllStructures does not cover, so
        // their flags are set here.
        foreach (var s in extra.Where(s => s != null))
            s.SupportsObjectives = s.Objectives == null || s.Objectives.Length == 0 || s.Objectives.Any(objectives.Contains);

        if (extra.Count > 0)
        {
            required.AddRange(extra);
            minRequired += extraMin;
        }

        var req = required.ToArray();

        var sub = new MazeSim.Sub
        {
            Chance = cfg.SubChance,
            RadiusMin = cfg.SubRMin,
            RadiusMax = cfg.SubRMax,
            RadiusMaxMapPercent = cfg.SubPct,
        };

        var safe = new MazeChecks.Safezones
        {
            Cells = cfg.SafeCells,
            MinSpawned = cfg.SafeMinSpawned,
            MinTried = cfg.SafeMinTried,
            DistStart = cfg.SafeDistStart,
            DistLandmark = cfg.SafeDistLandmark,
            DistOthers = cfg.SafeDistOthers,
            MoveForward = cfg.MoveSafezonesForward,
            GridSize = cfg.GridSize,
            GridSpacing = cfg.GridSpacing,
            ReduceMapSize = ReduceMapSize(c.MazeType),
            SubCanPlace = cfg.Subs?.Select(x => x.CanPlaceSafezones).ToArray(),
        };

        // Null when cfg.Subs is null; that null is passed on to every attempt's state.
        var subs = cfg.Subs?.Select(x => new MazeSubmazes.Submaze
        {
            RadiusMin = x.RadiusMin,
            RadiusMax = x.RadiusMax,
            SpawnTries = x.SpawnTries,
            Chance = x.Chance,
        }).ToArray();

        // One set shared by every attempt's state for the whole run.
        var custom = new HashSet<(int, int)>();

        // prev, types and lastTransitions carry over from each attempt to the next. prev feeds
        // DataFromDimensions, and the other two seed the next state.
        MazeSim.Result prev = null;
        int[,] types = null;
        Dictionary<(int, int), MazeSubmazes.Trans> lastTransitions = null;
        int failed = 0;

        // Ten attempts per map size, stepping both seeds each time; then the
        // first seed starts over and the map grows by 5, capped at 100.
        int seedStart = seed;
        // At most 6 x 10 = 60 attempts. A 40x40 map is tried at 40, 45, 50, 55, 60 and 65; a 98
        // map is tried at 98 and then 100 for every later pass.
        for (int pass = 0; pass < 6; pass++)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                var data = MazeSim.DataFromDimensions(new MazeSim.Input
                {
                    Seed = seed, SecondSeed = seed2, MazeType = c.MazeType,
                    Rows = rows, Cols = cols, MapX = rows, MapY = cols,
                    MinStartToEnd = cfg.MinDistStartEnd, MinEdge = cfg.MinDistEdge,
                    Threshold = 0.1f, Sub = sub, Prev = prev,
                });
                prev = data;

                var state = new MazeSubmazes.State
                {
                    MazeX = rows, MazeY = cols, SecondSeed = seed2,
                    PfRows = rows, PfCols = cols,
                    Map = data.Map, Types = types ?? new int[rows, cols],
                    Transitions = lastTransitions, Subs = subs,
                    Start = data.Start, End = data.End,
                    StartDir = data.StartDir, EndDir = data.EndDir,
                    CustomUnwalkable = custom,
                };
                // Types and Transitions are read back from the state afterwards, so whatever
                // GenerateNewMaze left there reaches the next attempt.
                bool generated = GenerateNewMaze(cfg, state, settings, safe, req, minRequired, landmarkCount, puzzleCount);
                types = state.Types;
                lastTransitions = state.Transitions;
                if (generated)
                {
                    // The map size of the successful attempt is not reported, only its seeds and
                    // the number of failures before it.
                    return new Outcome { Seed = seed, SecondSeed = seed2, FailedAttempts = failed };
                }

                failed++;

                // This is called with a seed to see if it would fail or not.
                // If it fails, it passes a new seed.
                seed += 1187;
                // seed2 is never reset between passes, so the attempt with overall index k uses
                // the starting seed2 plus 6337 * k. For example, the first attempt of the third
                // pass uses the starting seed2 plus 6337 * 20.
                seed2 += 6337;
            }

            // Every seed at this size failed; retry from the first seed at a
            // bigger map, until the cap.
            seed = seedStart;
            rows = Math.Min(rows + 5, 100);
            cols = Math.Min(cols + 5, 100);
            // Dropped because the map size changes, so the next state allocates a fresh array of
            // the new size.
            types = null;
        }

        return null;
    }

    /// <summary>
    /// Null arrays and null entries are skipped.
    /// </summary>
    static IEnumerable<MazeStructures.Structure> AllStructures(Config cfg) =>
        new[] { cfg.Required, cfg.Puzzles, cfg.Landmarks }
            .Where(a => a != null)
            .SelectMany(a => a)
            .Where(s => s != null);

    /// <summary>
    /// Gives a factor for types 10, 14, 17 and 18 and -1 for every other type; the value is used
    /// only as Safezones.ReduceMapSize.
    /// </summary>
    static float ReduceMapSize(int mazeType) => mazeType switch
    {
        10 or 14 or 17 => 0.5f,
        18 => 0.8f,
        _ => -1f,
    };

    /// <summary>
    /// Mutates s and returns true only when every placement count, reachability check and threshold
    /// below passes. The single setupRng feeds the submazes and then each insert in turn, so
    /// reordering these calls changes every later draw.
    /// </summary>
    static bool GenerateNewMaze(Config cfg, MazeSubmazes.State s, MazeStructures.Settings settings,
        MazeChecks.Safezones safe, MazeStructures.Structure[] required, int minRequired,
        int landmarkCount, int puzzleCount)
    {
        // Start and End are the doors
        if ((uint)s.Start.Item1 < (uint)s.Map.GetLength(0) && (uint)s.Start.Item2 < (uint)s.Map.GetLength(1))
            s.Map[s.Start.Item1, s.Start.Item2] = MazeSubmazes.StartTile;
        if ((uint)s.End.Item1 < (uint)s.Map.GetLength(0) && (uint)s.End.Item2 < (uint)s.Map.GetLength(1))
            s.Map[s.End.Item1, s.End.Item2] = MazeSubmazes.EndTile;

        // Keyed from the seed carried into this attempt.
        var setupRng = new NetRandom(s.SecondSeed);
        // Stops at the first successful setup. If every try fails, the attempt still goes on.
        for (int i = 0; i < cfg.SubmazeTries; i++)
            if (MazeSubmazes.SetupSubmazes(s, setupRng)) break;

        var world = new MazeChecks.World { S = s };

        // The required landmark loop only counts inserts; the checks below
        // decide whether the placed ones are actually reachable.
        if (required.Length > 0 &&
            MazeStructures.InsertWithFewTries(s, settings, world.Spawned, required, required.Length, setupRng, world.Spawned, false, false) < minRequired)
            return false;
        // Its count is ignored. The puzzles go into world.Puzzles and are then appended, so
        // Spawned holds the required structures, then the puzzles, then the landmarks.
        MazeStructures.InsertWithFewTries(s, settings, world.Spawned, cfg.Puzzles, puzzleCount, setupRng, world.Puzzles, false, false);
        world.Spawned.AddRange(world.Puzzles);
        int nonPuzzleLandmarks = MazeStructures.InsertWithFewTries(s, settings, world.Spawned, cfg.Landmarks, landmarkCount, setupRng, world.Spawned, true, true);
        // Fails only when the flag is set, landmarks were asked for, and none were placed.
        if (cfg.RequireAtLeastOneLandmark && landmarkCount > 0 && nonPuzzleLandmarks == 0)
            return false;

        bool useTypes = s.Types != null;
        MazeChecks.RemoveInvalidTransitions(world);
        MazeChecks.FillCustomUnwalkable(world);

        // Checked once before pruning and again after pruning, because removing areas and
        // landmarks changes the walkable layout.
        if (!MazeChecks.EnsureExitIsReachable(world, useTypes))
            return false;
        MazeChecks.RemoveUnreachableAreas(world);

        // This check removes all landmarks that are not reachable or too close to a False tile
        if (MazeChecks.RemoveUnreachableLandmarks(world))
        {
            // Repeats until a pass reports that it removed nothing.
            do { } while (MazeChecks.RemoveUnreachableLandmarks(world));

            // This means the maze is basically broken because
            // there is only landmarks that are useless in the maze.
            if (world.Spawned.Count == 0) return false;
        }

        // Refreshed after the landmark removals, ahead of the second exit check.
        MazeChecks.RemoveUnreachableAreas(world);
        MazeChecks.FillCustomUnwalkable(world);

        if (!MazeChecks.EnsureExitIsReachable(world, useTypes))
            return false;

        if (!MazeChecks.RequiredLandmarksExist(world, required, minRequired))
            return false;

        // The return value from InsertSafezones is compared with SafeMinSpawned here, in addition
        // to the value being passed in through safe.
        if (MazeChecks.InsertSafezones(world, safe) < cfg.SafeMinSpawned)
            return false;

        int walls = 0;
        for (int x = 0; x < s.MazeX; x++)
            for (int y = 0; y < s.MazeY; y++)
                if (s.Map[x, y] == MazeSubmazes.Wall)
                    walls++;

        // Counts only Wall cells. Example: on 40x40, 1000 walls gives 0.375 and passes,
        // while 1100 gives 0.3125 and fails.
        float openSpacePercentage = 1f - (float)walls / (s.MazeY * s.MazeX);
        // Written in negated form so that a NaN ratio, as on a zero-sized map where 0/0 occurs,
        // also fails.
        if (!(0.35f <= openSpacePercentage))
            return false;

        var context = new MazeWaypoints.Context
        {
            S = s, Puzzles = world.Puzzles, PatrolPoints = new MazeWaypoints.Vec3[0],
            GlobalDist = cfg.MaxWaypointsDistance, Tile = cfg.Tile,
        };
        // Each generator must reach 80% of its desired count; with a desired count of 10, 8 passes
        // and 7 fails. Null generators are skipped.
        foreach (var g in cfg.Waypoints ?? new MazeWaypoints.Generator[0])
        {
            if (g == null) continue;
            if (MazeWaypoints.Generate(g, context).Count < MazeWaypoints.Desired(g, s.MazeX, s.MazeY) * 0.8f)
                return false;
        }

        return true;
    }

    /// <summary>
    /// CanPlaceSafezones goes to Safezones.SubCanPlace; the other fields become a
    /// MazeSubmazes.Submaze.
    /// </summary>
    public sealed class Submaze
    {
        public int RadiusMin;
        public int RadiusMax;
        public int SpawnTries;
        public float Chance;
        public bool CanPlaceSafezones;
    }

    // Objective names per contract set.
    public sealed class ObjectiveSet
    {
        /// <summary>
        /// Compared with ContractInput.MapSize when a set is chosen.
        /// </summary>
        public int MinMapSize;
        public string[] Objectives;
    }

    // Per objective, the landmarks it demands and how many are required.
    public sealed class LandmarkObjective
    {
        public MazeStructures.Structure[] Landmarks;
        /// <summary>
        /// Added to the run's minimum number of required structures when the objective is in the
        /// chosen set.
        /// </summary>
        public int Min;
    }

    // Everything the simulation reads per maze type, flattened, so a lookup
    // is a dictionary read. Cached on disk by maze type.
    public sealed class Config
    {
        /// <summary>
        /// Key in the cache dictionary; storing a second config of the same type replaces the
        /// first.
        /// </summary>
        public int MazeType;
        public int SubmazeTries, StructureAttempts, EdgeDist, MinRequired, MinDistStartEnd, MinDistEdge;
        public bool CanChangeDist, RequireAtLeastOneLandmark;
        public float SubChance, SubPct;
        public int SubRMin, SubRMax;
        public Submaze[] Subs;
        public int SafeCells, SafeMinSpawned, SafeMinTried, SafeDistStart, SafeDistLandmark, SafeDistOthers, GridSize, GridSpacing;
        public bool MoveSafezonesForward;
        public MazeStructures.Structure[] Required, Puzzles, Landmarks;
        public ObjectiveSet[] Sets;
        public int Tile;
        public float MaxWaypointsDistance;
        public MazeWaypoints.Generator[] Waypoints;
        // Objective name -> its landmarks and required count.
        public Dictionary<string, LandmarkObjective> LandmarkObjectives = new();
    }

    // Everything a maze generation contract carries, flattened to plain fields.
    public sealed class ContractInput
    {
        public int Seed;
        public int SecondSeed;
        public int MazeType;
        public int MapX;
        public int MapY;
        /// <summary>
        /// Used only to choose an objective set; MapX and MapY size the grid.
        /// </summary>
        public int MapSize;
        public int LandmarkCount;
        public int PuzzleCount;
    }

    // A successful headless run.
    public sealed class Outcome
    {
        public int Seed;
        public int SecondSeed;
        /// <summary>
        /// Ranges from 0 to 59 and counts failures across every pass.
        /// </summary>
        public int FailedAttempts;
    }

    /// <summary>
    /// File in MelonLoader's user data folder.
    /// </summary>
    static readonly string cachePath = Path.Combine(MelonEnvironment.UserDataDirectory, "TellMeCosmetics.maze.bin");
    /// <summary>
    /// First value in the file; Parse returns nothing when it differs, so files in another layout
    /// are never read field by field.
    /// </summary>
    const int CacheVersion = 3;
    /// <summary>
    /// Null until the first Get or Store, and set back to null after each successful save.
    /// </summary>
    static Dictionary<int, Config> configs;
    static readonly object gate = new();

    public static Config Get(int mazeType)
    {
        lock (gate)
        {
            configs ??= Load();
            return configs.TryGetValue(mazeType, out var c) ? c : null;
        }
    }

    // Adds or replaces one maze type and rewrites the cache file.
    public static void Store(Config cfg, bool replace = true)
    {
        lock (gate)
        {
            configs ??= Load();
            // With replace false, an existing entry wins and nothing is written.
            if (!replace && configs.ContainsKey(cfg.MazeType)) return;
            configs[cfg.MazeType] = cfg;
            // File.Create truncates the file, and the whole dictionary is rewritten. When the old
            // file had another stamp or version, only the entries stored since then are written.
            try { using var f = File.Create(cachePath); Save(f, ScenePreload.Stamp, configs.Values); }
            catch (Exception e) { MelonLogger.Warning("Maze cache not saved: " + e.Message); return; }
            // The next Get rereads the file, so later callers get fresh Config objects decoded by
            // Read rather than the ones stored here.
            configs = null;
        }
    }

    static Dictionary<int, Config> Load()
    {
        var m = new Dictionary<int, Config>();
        try
        {
            // A missing file is not an error.
            if (!File.Exists(cachePath)) return m;
            using var s = File.OpenRead(cachePath);
            return Parse(s, ScenePreload.Stamp);
        }
        catch (Exception e) { MelonLogger.Warning("Maze cache unreadable: " + e.Message); m.Clear(); }
        return m;
    }

    internal static void Save(Stream s, string stamp, IEnumerable<Config> cs)
    {
        // leaveOpen is true, so the caller disposes the stream.
        using var w = new BinaryWriter(s, Encoding.UTF8, true);
        w.Write(CacheVersion);
        w.Write(stamp);
        w.Write(cs.Count());
        foreach (var c in cs) Write(w, c);
    }

    // Empty unless the version and the stamp still match.
    internal static Dictionary<int, Config> Parse(Stream s, string stamp)
    {
        var m = new Dictionary<int, Config>();
        using var r = new BinaryReader(s, Encoding.UTF8, true);
        // The version is checked first, then the stamp; a mismatch in either returns the empty
        // dictionary.
        if (r.ReadInt32() != CacheVersion || r.ReadString() != stamp) return m;
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var c = Read(r);
            // If a type appears twice in the file, the later entry wins.
            m[c.MazeType] = c;
        }
        return m;
    }

    // Readable rendering of every field the mirror reads, one line per field.
    internal static string[] Dump(Config c)
    {
        // Independent twin: every structure set goes through Write and Read,
        // so a field the codec drops shows up as a mismatch instead of being
        // read back again.
        var ms = new MemoryStream();
        // The writer is disposed before the rewind so that its output is flushed into ms, which
        // stays open.
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) Write(w, c);
        ms.Position = 0;
        // Read builds new structure objects, so the renumbering below changes only the copy.
        var copy = Read(new BinaryReader(ms));

        // Render prefabs as dense local ids assigned in first-appearance
        // order across the whole structure set.
        var ids = new Dictionary<int, int>();
        foreach (var s in new[] { copy.Required, copy.Puzzles, copy.Landmarks }
            .Concat(copy.LandmarkObjectives.Values.Select(l => l.Landmarks))
            .Where(a => a != null).SelectMany(a => a).Where(s => s != null))
            s.PrefabId = s.PrefabId == 0 ? 0 : ids.TryGetValue(s.PrefabId, out var id) ? id : ids[s.PrefabId] = ids.Count + 1;

        return typeof(Config).GetFields()
            .Select(f => f.Name + "=" + Text(f.GetValue(copy))).ToArray();
    }

    /// <summary>
    /// The order of cases matters: string and dictionaries must come before IEnumerable. Floats use
    /// "R" so they print exactly. SupportsObjectives is skipped because it is set per run and never
    /// written to the cache.
    /// </summary>
    static string Text(object o) => o switch
    {
        null => "null",
        string t => t,
        float f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        System.Collections.IDictionary d => "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => $"{k}: {Text(d[k])}")) + "}",
        System.Collections.IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Text)) + "]",
        _ when o.GetType().IsPrimitive || o.GetType().IsEnum => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture),
        _ => "{" + string.Join(" ", o.GetType().GetFields().Where(f => f.Name != "SupportsObjectives").Select(f => f.Name + "=" + Text(f.GetValue(o)))) + "}",
    };

    /// <summary>
    /// Writes 17 ints, then 3 bools, then 2 floats, then the arrays, and Read must consume them in
    /// exactly this order.
    /// </summary>
    static void Write(BinaryWriter w, Config c)
    {
        foreach (var n in new[] { c.MazeType, c.SubmazeTries, c.StructureAttempts, c.EdgeDist, c.MinRequired,
            c.MinDistStartEnd, c.MinDistEdge, c.SubRMin, c.SubRMax, c.SafeCells, c.SafeMinSpawned,
            c.SafeMinTried, c.SafeDistStart, c.SafeDistLandmark, c.SafeDistOthers, c.GridSize, c.GridSpacing })
            w.Write(n);
        w.Write(c.CanChangeDist); w.Write(c.RequireAtLeastOneLandmark); w.Write(c.MoveSafezonesForward);
        w.Write(c.SubChance); w.Write(c.SubPct);
        WriteArr(w, c.Subs, x => { w.Write(x.RadiusMin); w.Write(x.RadiusMax); w.Write(x.SpawnTries); w.Write(x.Chance); w.Write(x.CanPlaceSafezones); });
        WriteStructs(w, c.Required); WriteStructs(w, c.Puzzles); WriteStructs(w, c.Landmarks);
        WriteArr(w, c.Sets, x => { w.Write(x.MinMapSize); WriteArr(w, x.Objectives, w.Write); });
        // Each objective entry is written as key, Min, then landmarks, in the same order that
        // Read's initializer uses.
        w.Write(c.LandmarkObjectives.Count);
        foreach (var kv in c.LandmarkObjectives) { w.Write(kv.Key); w.Write(kv.Value.Min); WriteStructs(w, kv.Value.Landmarks); }
        w.Write(c.Tile); w.Write(c.MaxWaypointsDistance);
        WriteArr(w, c.Waypoints, g =>
        {
            // Seven ints followed by four floats per generator, matching Read.
            foreach (var n in new[] { g.CheckRange, g.PlaceMinDistSafezone, g.ValidTile, g.SizeMin, g.SizeMax, g.CountMin, g.CountMax })
                w.Write(n);
            w.Write(g.FromStart); w.Write(g.FromSafezone); w.Write(g.FromPuzzle); w.Write(g.Mult);
        });
    }

    internal static Config Read(BinaryReader r)
    {
        // Object initializers evaluate in written order, which keeps these reads aligned with
        // Write.
        var c = new Config
        {
            MazeType = r.ReadInt32(), SubmazeTries = r.ReadInt32(), StructureAttempts = r.ReadInt32(),
            EdgeDist = r.ReadInt32(), MinRequired = r.ReadInt32(), MinDistStartEnd = r.ReadInt32(),
            MinDistEdge = r.ReadInt32(), SubRMin = r.ReadInt32(), SubRMax = r.ReadInt32(), SafeCells = r.ReadInt32(),
            SafeMinSpawned = r.ReadInt32(), SafeMinTried = r.ReadInt32(), SafeDistStart = r.ReadInt32(),
            SafeDistLandmark = r.ReadInt32(), SafeDistOthers = r.ReadInt32(), GridSize = r.ReadInt32(),
            GridSpacing = r.ReadInt32(), CanChangeDist = r.ReadBoolean(), RequireAtLeastOneLandmark = r.ReadBoolean(),
            MoveSafezonesForward = r.ReadBoolean(), SubChance = r.ReadSingle(), SubPct = r.ReadSingle(),
        };
        c.Subs = ReadArr(r, () => new Submaze { RadiusMin = r.ReadInt32(), RadiusMax = r.ReadInt32(), SpawnTries = r.ReadInt32(), Chance = r.ReadSingle(), CanPlaceSafezones = r.ReadBoolean() });
        c.Required = ReadStructs(r); c.Puzzles = ReadStructs(r); c.Landmarks = ReadStructs(r);
        c.Sets = ReadArr(r, () => new ObjectiveSet { MinMapSize = r.ReadInt32(), Objectives = ReadArr(r, r.ReadString) });
        int objectiveCount = r.ReadInt32();
        // A key that appears twice overwrites the earlier entry.
        for (; objectiveCount > 0; objectiveCount--) c.LandmarkObjectives[r.ReadString()] = new LandmarkObjective { Min = r.ReadInt32(), Landmarks = ReadStructs(r) };
        c.Tile = r.ReadInt32(); c.MaxWaypointsDistance = r.ReadSingle();
        c.Waypoints = ReadArr(r, () => new MazeWaypoints.Generator
        {
            CheckRange = r.ReadInt32(), PlaceMinDistSafezone = r.ReadInt32(), ValidTile = r.ReadInt32(),
            SizeMin = r.ReadInt32(), SizeMax = r.ReadInt32(), CountMin = r.ReadInt32(), CountMax = r.ReadInt32(),
            FromStart = r.ReadSingle(), FromSafezone = r.ReadSingle(), FromPuzzle = r.ReadSingle(), Mult = r.ReadSingle(),
        });
        return c;
    }

    /// <summary>
    /// Format: length, or -1 for null, then for each element a presence flag and its payload only
    /// when present; [a, null] is written as 2, true, a's fields, false.
    /// </summary>
    static void WriteArr<T>(BinaryWriter w, T[] arr, Action<T> item)
    {
        w.Write(arr != null ? arr.Length : -1);
        if (arr == null) return;
        foreach (var x in arr) { w.Write(x != null); if (x != null) item(x); }
    }

    // null (not an empty array) for an unset field.
    static T[] ReadArr<T>(BinaryReader r, Func<T> item)
    {
        int n = r.ReadInt32();
        // Any negative length reads back as null.
        if (n < 0) return null;
        var a = new T[n];
        // Entries that were absent stay default(T).
        for (int i = 0; i < n; i++) if (r.ReadBoolean()) a[i] = item();
        return a;
    }

    static void WriteStructs(BinaryWriter w, MazeStructures.Structure[] arr) =>
        WriteArr(w, arr, s =>
        {
            w.Write(s.DimX); w.Write(s.DimY); w.Write(s.SubmazeMask); w.Write(s.PrefabId);
            // Border entries are written as ints and NonWalkable entries as pairs of ints; a null
            // collection becomes length -1.
            WriteArr(w, s.Border?.Cast<object>().ToArray(), o => w.Write((int)o));
            WriteArr(w, s.NonWalkable?.Cast<object>().ToArray(), o => { var t = ((int, int))o; w.Write(t.Item1); w.Write(t.Item2); });
            WriteArr(w, s.Objectives, w.Write);
        });

    static MazeStructures.Structure[] ReadStructs(BinaryReader r) =>
        ReadArr(r, () => new MazeStructures.Structure
        {
            DimX = r.ReadInt32(), DimY = r.ReadInt32(), SubmazeMask = r.ReadInt32(), PrefabId = r.ReadInt32(),
            Border = ReadArr(r, () => (object)r.ReadInt32())?.Select(o => (int)o).ToArray(),
            NonWalkable = ReadArr(r, () => (object)(r.ReadInt32(), r.ReadInt32()))?.Select(o => ((int, int))o).ToArray(),
            Objectives = ReadArr(r, r.ReadString),
        });
}
