/*
 * Checks the structure-placement simulation against the game while the game runs. The Harmony
 * prefix copies the generator state, placement settings, already spawned structures, candidate
 * structures and a clone of the random generator into a Snapshot, which Harmony hands to the
 * postfix as __state. The postfix replays MazeStructures.InsertWithFewTries on those copies and
 * logs MATCH only when the placed count, map, new positions, landmark settings and random state
 * all agree with the game.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppValkoGames.Labyrinthine.Cases;
using Il2CppValkoGames.Labyrinthine.Cases.Objectives;
using UnityEngine;

namespace TellMeCosmetics.Predict;

/// In-game test of structure placement: runs the simulation on a snapshot taken
/// before the game's call and compares it with the game's result.
[HarmonyPatch(typeof(Il2Cpp.MazeGenerator), nameof(Il2Cpp.MazeGenerator.InsertStructuresWithFewTries))]
internal class MazeStructuresTest
{
    /// <summary>
    /// Harmony skips the whole patch when this returns false, so nothing is captured or simulated
    /// unless the DebugMazeTests setting is on.
    /// </summary>
    private static bool Prepare() => TellMeCosmetics.Config.ConfigManager.Instance.DebugMazeTests.Value;

    /// <summary>
    /// A null structure gives null. A null Border or nonWalkableOverrides stays null, while a null
    /// objective list becomes an empty array and null objectives are dropped.
    /// </summary>
    internal static MazeStructures.Structure? ToStructure(Il2Cpp.MazeStructure m)
    {
        if (m == null) return null;
        return new MazeStructures.Structure
        {
            DimX = m.Dimensions.x, DimY = m.Dimensions.y,
            SubmazeMask = (int)m.supportedSubmazes,
            // Unique identity per structure TYPE for dedupe — content
            // hashing can't work (often border=null + no objectives).
            PrefabId = m.Prefab != null ? m.Prefab.GetInstanceID() : 0,
            Border = m.Border?.Select(t => (int)t).ToArray(),
            SupportsObjectives = m.SupportsObjectives(),
            NonWalkable = m.nonWalkableOverrides?.Select(v => (v.x, v.y)).ToArray(),
            Objectives = m.supportedObjectives?
                .Where(o => o != null).Select(o => o.name).ToArray() ?? System.Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Sizes, start and end points and their directions come from dataGenerator. The type map is
    /// read cell by cell into a new array, so later changes by the game cannot reach it.
    /// </summary>
    internal static MazeSubmazes.State ReadState(Il2Cpp.MazeGenerator g)
    {
        var ds = g.dataGenerator;
        var st = new MazeSubmazes.State
        {
            MazeX = g.mazeX, MazeY = g.mazeY,
            PfRows = ds.sizeRows, PfCols = ds.sizeCols,
            Start = (ds.StartPoint.x, ds.StartPoint.y),
            End = (ds.EndPoint.x, ds.EndPoint.y),
            StartDir = (ds.StartPointDir.x, ds.StartPointDir.y),
            EndDir = (ds.EndPointDir.x, ds.EndPointDir.y),
            Map = MazeSubmazesTest.ReadMap(g.mazeMap),
        };
        st.Types = new int[g.mazeX, g.mazeY];
        // Only the presence of the game's transitions is mirrored: this is an empty dictionary
        // when the game has one and null otherwise, and no entries are read.
        st.Transitions = g.transitions == null ? null
            : new Dictionary<(int, int), MazeSubmazes.Trans>();
        for (int x = 0; x < g.mazeX; x++)
            for (int y = 0; y < g.mazeY; y++)
                st.Types[x, y] = MazeSubmazesTest.ReadInt2D(g.mazeTypeMap.Pointer,
                    g.mazeY, x, y);
        if (ds.CustomUnwalkablePositions != null)
            foreach (var v in ds.CustomUnwalkablePositions)
                st.CustomUnwalkable.Add((v.x, v.y));
        return st;
    }

    // Captured BEFORE InsertStructuresWithFewTries mutates mazeMap / lists.
    internal class Snapshot
    {
        public MazeSubmazes.State S = null!;
        public MazeStructures.Settings Cfg = null!;
        public List<MazeStructures.Placed> Spawned = null!;
        public MazeStructures.Structure[]? Arr;
        /// <summary>
        /// Cloned before the call, so the simulation starts from the same generator state the game
        /// is about to draw from.
        /// </summary>
        public NetRandom R = null!;
        /// <summary>
        /// The postfix skips this many output entries, so only structures added by this call are
        /// compared.
        /// </summary>
        public int OutBefore;
    }

    /// <summary>
    /// Everything is read here because the game's call changes the map and the structure lists.
    /// </summary>
    private static void Prefix(Il2Cpp.MazeGenerator __instance,
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2Cpp.MazeStructure> mazeStructures,
        Il2CppSystem.Random random, Il2CppSystem.Collections.Generic.List<Il2Cpp.MazeStructure> outSpawnedList,
        out Snapshot __state)
    {
        var g = __instance;
        __state = new Snapshot
        {
            S = ReadState(g),
            Cfg = new MazeStructures.Settings
            {
                StructureAttempts = g.structureAttempts,
                EdgeDist = g.landmarkDistanceFromEdge,
                OtherDist = g.landmarkDistanceFromOther,
                CanChangeDist = g.canChangeLandmarkDistance,
            },
            Spawned = g.spawnedStructures == null ? new() :
                g.spawnedStructures.ToArray().Select(m => new MazeStructures.Placed
                {
                    S = ToStructure(m)!,
                    X = m.StartPosition.x, Y = m.StartPosition.y,
                }).ToList(),
            Arr = mazeStructures?.Select(m => ToStructure(m)!).ToArray(),
            R = MazeSubmazesTest.CloneRandom(random),
            OutBefore = outSpawnedList?.Count ?? 0,
        };
    }

    private static void Postfix(Il2Cpp.MazeGenerator __instance, int count,
        bool addRandomWhenOutOfUnique, bool checkStructureSize,
        Il2CppSystem.Random random, Il2CppSystem.Collections.Generic.List<Il2Cpp.MazeStructure> outSpawnedList,
        int __result, Snapshot __state)
    {
        var snap = __state;          // pre-state
        var placedSim = new List<MazeStructures.Placed>();
        // Replays placement on the pre-call copies with the same count and flags. placedSim
        // collects the simulated placements in order.
        int simCount = MazeStructures.InsertWithFewTries(snap.S, snap.Cfg, snap.Spawned,
            snap.Arr, count, snap.R, placedSim, addRandomWhenOutOfUnique, checkStructureSize);

        var g = __instance;
        var mapAfter = MazeSubmazesTest.ReadMap(g.mazeMap);
        // Counts cells where the game's post-call map differs from snap.S.Map as it stands after
        // the simulation; a MATCH needs zero.
        int mapDiff = 0;
        for (int x = 0; x < mapAfter.GetLength(0); x++)
            for (int y = 0; y < mapAfter.GetLength(1); y++)
                if (mapAfter[x, y] != snap.S.Map[x, y]) mapDiff++;

        var posReal = (outSpawnedList == null ? new List<(int, int)>() :
            outSpawnedList.ToArray().Skip(snap.OutBefore)
                .Select(m => (m.StartPosition.x, m.StartPosition.y)).ToList());
        var posSim = placedSim.Select(p => (p.X, p.Y)).ToList();
        // SequenceEqual compares element by element, so positions must also match in placement
        // order.
        bool posEq = posReal.SequenceEqual(posSim);
        // The two landmark distance settings are read again after the call and must equal the
        // snapshot.
        bool cfgOk = snap.Cfg.OtherDist == g.landmarkDistanceFromOther
            && snap.Cfg.CanChangeDist == g.canChangeLandmarkDistance;
        bool rndOk = MazeSubmazesTest.SameRandom(random, snap.R);
        bool ok = simCount == __result && mapDiff == 0 && posEq && cfgOk && rndOk;
        // Details are appended only on a mismatch.
        MelonLoader.MelonLogger.Msg($"🧪Structures {(ok ? "MATCH" : "MISMATCH")} count={count} "
            + $"placed={__result}" + (ok ? "" : $" sim={simCount} mapDiff={mapDiff} "
            + $"pos game=[{string.Join(" ", posReal)}] sim=[{string.Join(" ", posSim)}] "
            + $"cfgOk={cfgOk} rndOk={rndOk}"));
    }
}
