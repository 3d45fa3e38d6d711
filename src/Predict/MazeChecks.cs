/*
 * Reimplements several maze-generation checks on a MazeSubmazes.State held in a World, so each can
 * run on a snapshot and be compared with the game. The checks edit the tile map in place. They
 * wall off transitions that aren't straight corridor tiles, drop landmarks that are invalid or
 * unreachable, carve a path to the exit through walls when A* can't reach it, wall off unreachable
 * areas, and place safezones in dead ends. FindPath is the shared A* search, and NodeOk decides
 * which tiles it may enter. NodeOk reads CustomUnwalkable, which reflects the spawned structures
 * only as of the last FillCustomUnwalkable call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

using HarmonyLib;

using TellMeCosmetics.Config;

namespace TellMeCosmetics.Predict;

public static class MazeChecks
{
    /// <summary>
    /// Codes stored in Map cells; every check below compares tiles against these constants.
    /// </summary>
    private const int Walkable = 0;
    private const int Wall = 1;
    private const int Landmark = 2;
    private const int Safezone = 3;
    private const int LandmarkBorder = 4;
    private const int StartTile = 100;
    private const int EndTile = 101;

    // Removes every transition whose tile is not a straight run along either axis and walls it off.
    public static void RemoveInvalidTransitions(World w)
    {
        var s = w.S;
        if (s.Transitions == null || s.Transitions.Count == 0)
        {
            return;
        }

        // Keys are copied with ToList first, because removing dictionary entries while enumerating
        // its Keys would throw. A key survives if its tile is straight in either direction.
        foreach (var key in s.Transitions.Keys.Where(k => !IsStraight(s, k.Item1, k.Item2, true) && !IsStraight(s, k.Item1, k.Item2, false)).ToList())
        {
            s.Transitions.Remove(key);
            // The dropped transition's tile becomes Wall; SetTile ignores positions outside the
            // map array.
            SetTile(s, key.Item1, key.Item2, Wall);
        }
    }

    /// <summary>
    /// Rebuilds CustomUnwalkable from scratch, shifting each spawned structure's NonWalkable
    /// offsets by its placement. For example, a structure at (10,4) with offset (1,2) blocks
    /// (11,6). Structures without a NonWalkable list add nothing.
    /// </summary>
    public static void FillCustomUnwalkable(World w)
    {
        w.S.CustomUnwalkable.Clear();
        foreach (var p in w.Spawned)
        {
            if (p.S.NonWalkable == null)
            {
                continue;
            }

            foreach (var (dx, dy) in p.S.NonWalkable)
            {
                w.S.CustomUnwalkable.Add((p.X + dx, p.Y + dy));
            }
        }
    }

    /// <summary>
    /// InMaze bounds by the logical MazeX × MazeY size and InMap by the real array size. The uint
    /// casts turn a negative coordinate into a huge value, so one comparison rejects both ends.
    /// </summary>
    private static bool InMaze(MazeSubmazes.State s, int x, int y) => x >= 0 && y >= 0 && x < s.MazeX && y < s.MazeY;
    private static bool InMap(MazeSubmazes.State s, int x, int y) => (uint)x < (uint)s.Map.GetLength(0) && (uint)y < (uint)s.Map.GetLength(1);
    /// <summary>
    /// Writes outside the array are dropped silently instead of throwing.
    /// </summary>
    private static void SetTile(MazeSubmazes.State s, int x, int y, int v) { if (InMap(s, x, y)) s.Map[x, y] = v; }

    // An open tile is straight when it is open along one axis and closed along the other.
    // `dirY` selects the vertical axis (above and below open, left and right closed).
    private static bool IsStraight(MazeSubmazes.State s, int x, int y, bool dirY)
    {
        // Walls and tiles outside the maze are never straight. A neighbour outside the maze counts
        // as closed, the same as a wall.
        if (!InMaze(s, x, y) || s.Map[x, y] == Wall)
        {
            return false;
        }
        var above = InMaze(s, x, y + 1) && s.Map[x, y + 1] != Wall;
        var below = InMaze(s, x, y - 1) && s.Map[x, y - 1] != Wall;
        var left = InMaze(s, x + 1, y) && s.Map[x + 1, y] != Wall;
        var right = InMaze(s, x - 1, y) && s.Map[x - 1, y] != Wall;
        // Example: a corridor tile with open tiles at y+1 and y-1 and walls at x+1 and x-1 passes
        // only with dirY true. A crossing with all four neighbours open fails both directions.
        return dirY ? above && below && !left && !right : !above && !below && right && left;
    }

    /// <summary>
    /// Bounds of the pathfinding grid, whose first axis runs to PfRows and second to PfCols;
    /// FindPath and its helpers use this instead of InMaze.
    /// </summary>
    private static bool InPf(MazeSubmazes.State s, int x, int y) => x >= 0 && y >= 0 && x < s.PfRows && y < s.PfCols;

    // Rejects a node next to the start or end tile unless it lies along that endpoint's own direction.
    private static bool CollidesWithStartOrEnd(MazeSubmazes.State s, int x, int y)
    {
        // Only the four orthogonal neighbours are checked. Next to a StartTile, the offset from
        // this node to s.Start must equal StartDir. With Start (5,5) and StartDir (1,0), node
        // (4,5) gives (1,0) and passes, while node (5,4) gives (0,1) and is rejected. EndTile
        // works the same way with End and EndDir.
        foreach (var (nx, ny) in new[] { (x - 1, y), (x, y - 1), (x, y + 1), (x + 1, y) })
        {
            if (!InPf(s, nx, ny))
            {
                continue;
            }

            switch (s.Map[nx, ny])
            {
                case StartTile:
                    {
                        var dx = s.Start.Item1 - x;
                        var dy = s.Start.Item2 - y;
                        var structDir = s.StartDir;
                        if (dx != structDir.Item1 || dy != structDir.Item2)
                        {
                            return true;
                        }
                        break;
                    }
                case EndTile:
                    {
                        var dx = s.End.Item1 - x;
                        var dy = s.End.Item2 - y;
                        var structDir = s.EndDir;
                        if (dx != structDir.Item1 || dy != structDir.Item2)
                        {
                            return true;
                        }
                        break;
                    }
            }
        }

        return false;
    }

    private static bool TryTransition(MazeSubmazes.State s, int x, int y, out MazeSubmazes.Trans t)
    {
        t = default;
        // t stays default when there are no transitions or none at (x,y), so callers read t only
        // when this returns true.
        return s.Transitions != null && s.Transitions.TryGetValue((x, y), out t);
    }

    /// <summary>
    /// True when every in-maze tile in the square of radius r around (x,y) has the same submaze
    /// type as (x,y). Tiles outside the maze are ignored, so r = 1 checks at most 8 neighbours.
    /// </summary>
    private static bool SameSubmazeAround(MazeSubmazes.State s, int x, int y, int r)
    {
        for (var nx = x - r; nx <= x + r; nx++)
        {
            for (var ny = y - r; ny <= y + r; ny++)
            {
                if (InMaze(s, nx, ny) && s.Types[nx, ny] != s.Types[x, y])
                {
                    return false;
                }
            }
        }

        return true;
    }

    // ignoreWalls lets a node lie on a wall as long as no landmark is around it. With useTypes the
    // node must also respect the transitions between submazes.
    private static bool NodeOk(
        MazeSubmazes.State s, int x, int y, int curX, bool ignoreWalls, bool useTypes)
    {
        // These rejections apply in every mode: off the grid, beside the start or end from the
        // wrong side, or listed in CustomUnwalkable.
        if (!InPf(s, x, y) || CollidesWithStartOrEnd(s, x, y))
        {
            return false;
        }

        if (s.CustomUnwalkable.Contains((x, y)))
        {
            return false;
        }

        // Without ignoreWalls, the only further rule is not being a wall, so landmark, start and
        // end tiles stay enterable and submaze types are never consulted.
        if (!ignoreWalls)
        {
            return s.Map[x, y] != Wall;
        }

        // In through-wall mode, a landmark anywhere in the 3×3 square centred on the node refuses
        // it.
        for (var nx = x - 1; nx <= x + 1; nx++)
        {
            for (var ny = y - 1; ny <= y + 1; ny++)
            {
                if (InPf(s, nx, ny) && s.Map[nx, ny] == Landmark)
                {
                    return false;
                }
            }
        }

        if (!useTypes)
        {
            return true;
        }

        // The abs test skips the centre and the diagonals, leaving the four orthogonal neighbours.
        // A transition directly above or below (dx 0) must be vertical, and one to the left or
        // right must be horizontal.
        for (var dx = -1; dx <= 1; dx++)
        {
            for (var dy = -1; dy <= 1; dy++)
            {
                if (Math.Abs(dx) == Math.Abs(dy))
                {
                    continue;
                }

                if (TryTransition(s, x + dx, y + dy, out var t) && t.Vertical != (dx == 0))
                {
                    return false;
                }
            }
        }

        // At a submaze border the node must be a transition entered along its own axis.
        if (!SameSubmazeAround(s, x, y, 1))
        {
            // `x == curX == own.Vertical` groups as `(x == curX) == own.Vertical`. A step that
            // keeps x (moving along y) needs a vertical transition, and a step that changes x
            // needs a horizontal one.
            return TryTransition(s, x, y, out var own) && x == curX == own.Vertical;
        }

        return true;
    }

    // Steps the start and end back against their direction and clamps the result to the pathfinding grid.
    private static (int, int) ProcessPosition(MazeSubmazes.State s, (int, int) p)
    {
        // Example: End (10,12) with EndDir (0,1) becomes (10,11). A coordinate of -1 becomes 0,
        // and one past the grid becomes PfRows-1 or PfCols-1. Positions other than the start and
        // end are only clamped.
        if (p == s.Start)
        {
            p = (p.Item1 - s.StartDir.Item1, p.Item2 - s.StartDir.Item2);
        }
        else if (p == s.End)
        {
            p = (p.Item1 - s.EndDir.Item1, p.Item2 - s.EndDir.Item2);
        }

        return (p.Item1 < 0 ? 0 : Math.Min(p.Item1, s.PfRows - 1),
                p.Item2 < 0 ? 0 : Math.Min(p.Item2, s.PfCols - 1));
    }

    /// <summary>
    /// Heuristic for FindPath. With four-way moves costing 1, it never overestimates the remaining
    /// steps.
    /// </summary>
    private static int Manhattan((int, int) a, (int, int) b) =>
        Math.Abs(a.Item1 - b.Item1) + Math.Abs(a.Item2 - b.Item2);

    // A* over the pathfinding grid. On success path holds the route from the goal back to the start;
    // on failure it holds every tile the search closed.
    public static bool FindPath(
        MazeSubmazes.State s, (int, int) from, (int, int) to,
        List<(int, int)> path, bool ignoreWalls, bool useTypes) {
        // Both endpoints pass through ProcessPosition, so a search to s.End really targets the
        // tile one step back from it, and that tile is what ends up in path.
        from = ProcessPosition(s, from);
        to = ProcessPosition(s, to);

        // g holds the best known cost from the start, f holds g plus the Manhattan estimate, and
        // parent links each reached node to the node it came from.
        var g = new Dictionary<(int, int), int>();
        // An unvisited node counts as infinitely far. The +1 in the step cost below is only ever applied to a
        // visited current node, so it cannot overflow.
        int GDist((int, int) q) => g.TryGetValue(q, out var v) ? v : int.MaxValue;
        var f = new Dictionary<(int, int), int>();
        var parent = new Dictionary<(int, int), (int, int)>();
        var open = new SlotSet();
        var closed = new SlotSet();

        open.Add(from);
        g[from] = 0;
        f[from] = Manhattan(from, to);

        while (open.Count > 0)
        {
            var current = default((int, int));
            var have = false;
            // The open node with the smallest f is found by a linear scan. On ties, the strict <
            // keeps the first in SlotSet slot order, so slot reuse affects which of several equal
            // routes is returned.
            foreach (var q in open.Items())
            {
                if (!have || f[q] < f[current])
                {
                    current = q;
                    have = true;
                }
            }

            if (current == to)
            {
                if (path != null)
                {
                    // Following parent links from the goal gives goal-to-start order. The start
                    // has no parent, so it is the last entry. When from equals to, the path is
                    // just that one tile.
                    path.Clear();
                    var q = current;
                    while (true)
                    {
                        path.Add(q);
                        if (!parent.ContainsKey(q))
                        {
                            break;
                        }

                        q = parent[q];
                    }
                }

                return true;
            }

            // Closed nodes are never reopened; the neighbour loop skips them even if a cheaper
            // cost turns up.
            open.Remove(current);
            closed.Add(current);
            foreach (var nb in new[]
            { (current.Item1, current.Item2 + 1), (current.Item1, current.Item2 - 1),
              (current.Item1 + 1, current.Item2), (current.Item1 - 1, current.Item2) })
            {
                // NodeOk gets current.Item1 so it can tell whether this move keeps x or changes
                // it.
                if (!NodeOk(s, nb.Item1, nb.Item2, current.Item1, ignoreWalls, useTypes) || closed.Contains(nb))
                {
                    continue;
                }

                var step = GDist(current) + 1;
                if (step < GDist(nb))
                {
                    parent[nb] = current;
                    g[nb] = step;
                    f[nb] = step + Manhattan(nb, to);
                    if (!open.Contains(nb))
                    {
                        open.Add(nb);
                    }
                }
            }
        }

        // On failure, path receives the closed set: every tile the search expanded. It always
        // includes the start, since the start is expanded first.
        if (path != null)
        {
            path.Clear();
            path.AddRange(closed.Items());
        }

        return false;
    }

    /// <summary>
    /// Euclidean distance, used only to rank retry origins by closeness to the exit.
    /// </summary>
    private static float Dist((int, int) a, (int, int) b)
    {
        var dx = (float)a.Item1 - b.Item1;
        var dy = (float)a.Item2 - b.Item2;
        return (float)Math.Sqrt(dy * dy + dx * dx);
    }

    // If the exit can't be reached, tries again through walls from up to 10 of the reached tiles
    // nearest to the exit, and carves the first path found.
    public static bool EnsureExitIsReachable(World w, bool useTypes)
    {
        var s = w.S;
        var candidates = new List<(int, int)>();
        // The first attempt respects walls and ignores submaze types. If it fails, candidates
        // holds every tile the search expanded from the start.
        if (FindPath(s, s.Start, s.End, candidates, false, false))
        {
            return true;
        }

        // nearest is a separate sorted copy, so later FindPath calls that overwrite candidates
        // don't disturb this loop. OrderBy is stable, so tiles at equal distance keep their
        // closed-set order.
        var nearest = candidates.OrderBy(p => Dist(p, s.End)).ToList();
        var limit = Math.Min(nearest.Count, 10);
        for (var i = 0; i < limit; i++)
        {
            // Retries through walls, applying submaze rules only when useTypes is set. A failed
            // retry leaves that search's closed set in candidates, and the set is not used.
            if (!FindPath(s, nearest[i], s.End, candidates, true, useTypes))
            {
                continue;
            }

            // On success, candidates is the path from the stepped-back exit to this origin. Every
            // tile on it becomes Walkable, including the walls it crossed.
            foreach (var p in candidates)
            {
                SetTile(s, p.Item1, p.Item2, Walkable);
            }

            return true;
        }

        // False when none of the first 10 origins reaches the exit; the map is left unchanged
        // then.
        return false;
    }

    // Walls off every walkable, landmark or landmark border tile that can't reach the last tile
    // found reachable.
    public static void RemoveUnreachableAreas(World w)
    {
        var s = w.S;
        // reached starts at s.Start and moves to each tile that passes. Each later tile is
        // therefore tested against the latest accepted tile, not always against the start.
        var reached = s.Start;
        for (var x = 0; x < s.PfRows; x++)
        {
            for (var y = 0; y < s.PfCols; y++)
            {
                switch (s.Map[x, y])
                {
                    case Walkable:
                    case Landmark:
                    case LandmarkBorder:
                        break;
                    // Walls, safezones, start, end and any other code are left as they are and
                    // never become the reference tile.
                    default: continue;
                }

                if (MazeSubmazes.CanReachPoint(s, (x, y), reached))
                {
                    reached = (x, y);
                }
                else
                {
                    s.Map[x, y] = Wall;
                }
            }
        }
    }

    // Returns whether any landmark was removed.
    public static bool RemoveUnreachableLandmarks(World w)
    {
        var s = w.S;
        // With nothing spawned, it returns early and leaves Puzzles and CustomUnwalkable
        // untouched.
        if (w.Spawned.Count == 0)
        {
            return false;
        }

        var survivors = new List<MazeStructures.Placed>();
        var survivingPuzzles = new List<MazeStructures.Placed>();
        var any = false;
        // CustomUnwalkable is rebuilt from the current spawn list before any structure is checked.
        FillCustomUnwalkable(w);
        foreach (var p in w.Spawned)
        {
            if (!IsLandmarkValid(s, p) || !CanReachLandmark(s, p))
            {
                any = true;
                // A rejected structure's whole DimX × DimY footprint is walled, border cells
                // included.
                for (var dx = 0; dx < p.S.DimX; dx++)
                {
                    for (var dy = 0; dy < p.S.DimY; dy++)
                    {
                        SetTile(s, p.X + dx, p.Y + dy, Wall);
                    }
                }

                continue;
            }

            survivors.Add(p);
            // A puzzle is kept only if it appears in Spawned and passes both checks. Puzzles
            // absent from Spawned are dropped when the list is replaced.
            if (w.Puzzles.Contains(p))
            {
                survivingPuzzles.Add(p);
            }
        }

        w.Spawned = survivors;
        w.Puzzles = survivingPuzzles;
        return any;
    }

    private static bool IsLandmarkValid(MazeSubmazes.State s, MazeStructures.Placed p)
    {
        // Every footprint cell whose BorderTile isn't Wall must still read Landmark or
        // LandmarkBorder in the map. Any other code there, such as a carved Walkable tile, makes
        // the structure invalid.
        for (var dx = 0; dx < p.S.DimX; dx++)
        {
            for (var dy = 0; dy < p.S.DimY; dy++)
            {
                if (p.S.BorderTile(dx, dy) == Wall)
                {
                    continue;
                }

                switch (s.Map[p.X + dx, p.Y + dy])
                {
                    case Landmark:
                    case LandmarkBorder:
                        continue;
                    default:
                        return false;
                }
            }
        }

        return true;
    }

    private static bool CanReachLandmark(MazeSubmazes.State s, MazeStructures.Placed p)
    {
        // Only the first Landmark cell found is tested (dx outer, dy inner), and its result
        // decides. A footprint with no Landmark cell left counts as unreachable.
        for (var dx = 0; dx < p.S.DimX; dx++)
        {
            for (var dy = 0; dy < p.S.DimY; dy++)
            {
                if (s.Map[p.X + dx, p.Y + dy] == Landmark)
                {
                    return MazeSubmazes.CanReachStartOrEnd(s, (p.X + dx, p.Y + dy));
                }
            }
        }

        return false;
    }


    // Counts the required structures spawned at least once and compares with the minimum.
    public static bool RequiredLandmarksExist(World w, MazeStructures.Structure[] required, int minRequired)
    {
        // Each entry of required counts once if any spawned structure shares its PrefabId, so a
        // duplicated entry counts twice and null entries are skipped. Example: 3 required prefabs,
        // 2 spawned, minRequired 2 gives true. A null array gives 0, which is true only when
        // minRequired ≤ 0.
        var found = 0;
        if (required != null)
        {
            foreach (var r in required)
            {
                if (r != null && w.Spawned.Any(p => p.S.PrefabId == r.PrefabId))
                {
                    found++;
                }
            }
        }

        return minRequired <= found;
    }

    /// <summary>
    /// Settings for InsertSafezones. GridSize acts as an input floor, and the call overwrites it
    /// with the size it actually uses.
    /// </summary>
    public sealed class Safezones
    {
        public int Cells;
        /// <summary>
        /// A negative value skips the area adjustment; otherwise the area is divided by
        /// (ReduceMapSize + 1) × 0.5.
        /// </summary>
        public float ReduceMapSize = -1f;
        public int MinSpawned;
        public int MinTried;
        public int DistStart;
        public int DistLandmark;
        public int DistOthers;
        /// <summary>
        /// When set, the dead-end tile becomes Wall and the safezone goes on its first open
        /// orthogonal neighbour.
        /// </summary>
        public bool MoveForward;
        public int GridSize;
        public int GridSpacing;
        /// <summary>
        /// Indexed by submaze type and consulted only for types above 0; a null array allows every
        /// type.
        /// </summary>
        public bool[] SubCanPlace;
    }

    /// <summary>
    /// Snapshot the checks operate on; RemoveUnreachableLandmarks replaces both lists.
    /// </summary>
    public sealed class World
    {
        public MazeSubmazes.State S;
        public List<MazeStructures.Placed> Spawned = new();
        public List<MazeStructures.Placed> Puzzles = new();
    }

    // A tile is a dead end when at least 6 (7 with requireFull) consecutive tiles of its 8
    // surrounding ones, going round, are walls.
    private static bool IsDeadEnd(MazeSubmazes.State s, int x, int y, bool requireFull)
    {
        // Bit k of mask is set when neighbour k is an in-maze wall. Neighbours outside the maze
        // count as open.
        var mask = 0;
        var neighbours = new[]
        {
            (x - 1, y + 1), (x - 1, y), (x - 1, y - 1), (x, y - 1),
            (x + 1, y - 1), (x + 1, y), (x + 1, y + 1), (x, y + 1),
        };
        for (var k = 0; k < 8; k++)
        {
            if (InMaze(s, neighbours[k].Item1, neighbours[k].Item2)
                && s.Map[neighbours[k].Item1, neighbours[k].Item2] == Wall)
            {
                mask |= 1 << k;
            }
        }

        var run = 0;
        var need = requireFull ? 7 : 6;
        // Scanning 16 steps wraps once around the 8 bits, so runs that cross from bit 7 to bit 0
        // are counted. Example: only (x, y+1) open leaves bits 0–6 set, a run of 7. A corridor
        // open at (x, y-1) and (x, y+1) leaves runs of 3 and fails.
        for (var k = 0; k < 16; k++)
        {
            run = (mask & (1 << (k < 8 ? k : k - 8))) != 0 ? run + 1 : 0;
            if (run >= need)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Searches the (2r+1)² square, which is Chebyshev distance ≤ r, skipping cells outside the map
    /// array.
    /// </summary>
    private static bool IsTileInRange(MazeSubmazes.State s, int x, int y, int r, int tile)
    {
        for (var nx = x - r; nx <= x + r; nx++)
        {
            for (var ny = y - r; ny <= y + r; ny++)
            {
                if (InMap(s, nx, ny) && s.Map[nx, ny] == tile)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Too close means both axis gaps are below d, which is a Chebyshev distance under d. A d of 0
    /// or less never matches.
    /// </summary>
    private static bool TooClose((int, int) p, IEnumerable<(int, int)> pts, int d) =>
        pts.Any(q => Math.Abs(p.Item1 - q.Item1) < d && Math.Abs(p.Item2 - q.Item2) < d);

    private static (int, int) SafezoneDir(MazeSubmazes.State s, (int, int) p)
    {
        // Tries offsets (-1,0), (0,-1), (0,1), (1,0) in that fixed order and returns the first
        // that is Walkable or LandmarkBorder. With (0,0), MoveForward writes Wall and then
        // Safezone onto p itself.
        foreach (var (dx, dy) in new[] { (-1, 0), (0, -1), (0, 1), (1, 0) })
        {
            var x = p.Item1 + dx;
            var y = p.Item2 + dy;
            if (!InMaze(s, x, y))
            {
                continue;
            }

            switch (s.Map[x, y])
            {
                case Walkable:
                case LandmarkBorder:
                    return (dx, dy);
            }
        }

        return (0, 0);
    }

    public static int InsertSafezones(World w, Safezones z)
    {
        var s = w.S;
        // The cell size fits Cells cells and Cells+1 gaps along the shorter side. Example: a 60×60
        // maze with Cells 4 and GridSpacing 2 gives (60−10)/4 = 12, so GridSize 12 and a cell
        // pitch of 14. That yields 4×4 cells with offset (58 % 14)/2 + 2 = 3, placing cells at x
        // 3, 17, 31 and 45.
        var maxCell = (Math.Min(s.MazeX, s.MazeY) - (z.Cells + 1) * z.GridSpacing) / z.Cells;
        z.GridSize = Math.Max(maxCell, z.GridSize > 1 ? 2 : 1);

        var cell = z.GridSpacing + z.GridSize;
        var cols = (s.MazeX - z.GridSpacing) / cell;
        var rows = (s.MazeY - z.GridSpacing) / cell;
        var xOff = (s.MazeX - z.GridSpacing) % cell / 2 + z.GridSpacing;
        var yOff = (s.MazeY - z.GridSpacing) % cell / 2 + z.GridSpacing;

        var area = s.MazeX * s.MazeY;
        if (z.ReduceMapSize >= 0)
        {
            area = (int)(area / ((z.ReduceMapSize + 1) * 0.5f));
        }

        // budgetTries caps successful placements, not attempts, since it drops only when a
        // safezone is placed. Example: area 3600 gives 3600/800 = 4 by integer division, (4+12)² =
        // 256, and 3600/256 = 14. MinTried raises it if larger.
        var budgetTries = Math.Max(z.MinTried, area / (int)((area / 800 + 12f) * (area / 800 + 12f)));

        var cells = new List<(int, int)>();
        for (var cy = 0; cy < rows; cy++)
        {
            for (var cx = 0; cx < cols; cx++)
            {
                cells.Add((cx, cy));
            }
        }

        // The seed comes from SecondSeed, and the sequence of Next calls decides which cells and
        // candidates are picked. Changing the number or order of those calls changes the outcome.
        var rnd = new NetRandom(s.SecondSeed + 0xAD);
        var candidates = new List<(int, int)>();
        var placed = 0;
        while (budgetTries > 0)
        {
            if (cells.Count == 0)
            {
                break;
            }

            // Cells are drawn without replacement, so each is tried at most once and the loop also
            // ends when all are used.
            var ci = rnd.Next(0, cells.Count);
            var (cx, cy) = cells[ci];
            cells.RemoveAt(ci);

            candidates.Clear();
            var x0 = cell * cx + xOff;
            var y0 = cell * cy + yOff;
            for (var y = y0; y < y0 + z.GridSize; y++)
            {
                for (var x = x0; x < x0 + z.GridSize; x++)
                {
                    // Only walkable tiles with at least 7 consecutive surrounding walls qualify.
                    if (s.Map[x, y] != Walkable || !IsDeadEnd(s, x, y, true))
                    {
                        continue;
                    }

                    var sm = s.Types[x, y];
                    if (sm > 0 && z.SubCanPlace != null && !z.SubCanPlace[sm])
                    {
                        continue;
                    }

                    if (IsTileInRange(s, x, y, z.DistStart, StartTile)
                        || IsTileInRange(s, x, y, z.DistStart, EndTile)
                        || IsTileInRange(s, x, y, z.DistLandmark, Landmark)
                        || TooClose((x, y), candidates, z.DistOthers)
                        || (s.Transitions != null && TooClose((x, y), s.Transitions.Keys, z.DistOthers)))
                    {
                        continue;
                    }

                    // Candidates inside one cell must also keep DistOthers apart from each other,
                    // which is why they are checked against candidates.
                    candidates.Add((x, y));
                }
            }

            // Candidates are tried in random order until one passes. The first that passes is
            // placed and ends the cell, so a cell gets at most one safezone.
            while (candidates.Count > 0)
            {
                var i = rnd.Next(0, candidates.Count);
                var p = candidates[i];
                var dir = SafezoneDir(s, p);
                // Beyond the per-cell filters, the tile must not be the start or end and must be
                // able to reach the start or end. It must also have no Safezone within 3 tiles,
                // counting ones placed in earlier cells.
                if (p != s.Start && p != s.End
                    && !IsTileInRange(s, p.Item1, p.Item2, 3, Safezone)
                    && MazeSubmazes.CanReachStartOrEnd(s, p))
                {
                    if (!z.MoveForward)
                    {
                        SetTile(s, p.Item1, p.Item2, Safezone);
                    }
                    else
                    {
                        SetTile(s, p.Item1, p.Item2, Wall);
                        SetTile(s, p.Item1 + dir.Item1, p.Item2 + dir.Item2, Safezone);
                    }

                    placed++;
                    budgetTries--;
                    break;
                }

                candidates.RemoveAt(i);
            }
        }

        return placed;
    }

    // Set of positions kept in reusable slots; iteration follows slot order.
    private sealed class SlotSet
    {
        /// <summary>
        /// slots holds positions by slot number, with null for freed slots. free keeps freed slot
        /// numbers, and index maps each position to its slot. Count and Contains go through index,
        /// so freed slots never count.
        /// </summary>
        private readonly List<(int, int)?> slots = new();
        private readonly Stack<int> free = new();
        private readonly Dictionary<(int, int), int> index = new();

        public int Count => index.Count;
        public bool Contains((int, int) p) => index.ContainsKey(p);

        public void Add((int, int) p)
        {
            if (index.ContainsKey(p))
            {
                return;
            }

            int slot;
            // The most recently freed slot is reused first, so a new item can appear earlier in
            // Items than older ones.
            if (free.Count > 0)
            {
                slot = free.Pop();
                slots[slot] = p;
            }
            else
            {
                slot = slots.Count;
                slots.Add(p);
            }

            index[p] = slot;
        }

        public void Remove((int, int) p)
        {
            if (!index.Remove(p, out var slot))
            {
                return;
            }

            slots[slot] = null;
            free.Push(slot);
        }

        /// <summary>
        /// Yields non-null slots in slot order. The set must not change during enumeration, because
        /// writes to the List would make its enumerator throw.
        /// </summary>
        public IEnumerable<(int, int)> Items()
        {
            foreach (var p in slots)
            {
                if (p != null)
                {
                    yield return p.Value;
                }
            }
        }
    }
}
