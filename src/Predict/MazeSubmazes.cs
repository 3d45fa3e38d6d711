/*
 * Reproduces the game's submaze setup on a plain State. SetupSubmazes rolls each submaze type with
 * the shared NetRandom and stamps discs of that type into Types. ProcessSubmazes then smooths the
 * type map, turns some junction tiles between types into walls in Map, and records transitions
 * where a straight corridor crosses a type boundary. The result is kept only if a breadth-first
 * search still links start to end and AreSubmazesValid passes. Otherwise Map is restored from a
 * copy, Types is reset and Transitions is set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TellMeCosmetics.Predict;

/// <summary>Re-implementation of the game's SetupSubmazes pipeline.</summary>
public static class MazeSubmazes
{
    /// <summary>
    /// Landmark tiles block submaze placement, and Wall tiles block paths and majority votes.
    /// </summary>
    public const int Walkable = 0, Wall = 1, Landmark = 2;
    /// <summary>
    /// CollidesWithStartOrEnd uses these values so that paths enter the start and end tiles only
    /// from their set direction.
    /// </summary>
    public const int StartTile = 100, EndTile = 101;

    /// <summary>
    /// The index in State.Subs is the type number written into Types. Index 0 is never placed, so
    /// type 0 means no submaze.
    /// </summary>
    public sealed class Submaze
    {
        public int RadiusMin, RadiusMax, SpawnTries;
        public float Chance;
    }

    /// <summary>
    /// Map and Types are indexed [x, y] over MazeX by MazeY, while path searches run on the PfRows
    /// by PfCols grid.
    /// </summary>
    public sealed class State
    {
        public int MazeX, MazeY;
        public int SecondSeed;
        public int PfRows, PfCols;
        public int[,] Map = null!;          // tiles (0/1/2/100/101)
        public int[,] Types = null!;        // submaze types
        // transitions: center position → description
        public Dictionary<(int, int), Trans>? Transitions;
        public Submaze[] Subs = null!;

        public (int X, int Y) Start, End, StartDir, EndDir;
        public HashSet<(int X, int Y)> CustomUnwalkable = new();
        /// <summary>
        /// AreSubmazesValid requires each of these points to reach the nearer of start or end.
        /// </summary>
        public List<(int X, int Y)> StructureCenters = new();
    }

    /// <summary>
    /// Flip is true when the To type number is lower than the From type number.
    /// </summary>
    public struct Trans
    {
        public int From, To; // submaze types
        public bool Vertical, Flip;
    }

    private static bool InMaze(State s, int x, int y) =>
        x >= 0 && y >= 0 && x < s.MazeX && y < s.MazeY;
    private static int Tile(State s, int x, int y) => s.Map[x, y];

    /// <summary>
    /// Types and transitions are reset first. The method returns true only when at least one
    /// submaze was placed and the processed maze passes both checks.
    /// </summary>
    public static bool SetupSubmazes(State s, NetRandom rnd)
    {
        s.Types = new int[s.MazeX, s.MazeY];
        s.Transitions?.Clear();

        if (s.Subs == null || s.Subs.Length == 0)
            return false;

        // ProcessSubmazes writes walls into Map, so this copy is what the failure path restores.
        var mapSnapshot = (int[,])s.Map.Clone();
        bool placedAny = false;
        for (int i = 1; i < s.Subs.Length; i++)
        {
            var sub = s.Subs[i];
            // A SpawnTries of 0 or 1 still gives one roll. A roll goes ahead when its NextDouble
            // draw is at most Chance. Every draw advances rnd, so reordering these calls shifts
            // all later random results.
            int tries = sub.SpawnTries < 2 ? 1 : sub.SpawnTries;
            for (int t = 0; t < tries; t++)
            {
                if (rnd.NextDouble() > sub.Chance) continue;
                if (TryToPlaceSubmaze(s, i, rnd)) placedAny = true;
            }
        }
        if (!placedAny) return false;

        ProcessSubmazes(s);
        if (CanReachPoint(s, s.Start, s.End) && AreSubmazesValid(s))
            return true;

        // revert (map + types)
        Array.Copy(mapSnapshot, s.Map, mapSnapshot.Length);
        s.Types = new int[s.MazeX, s.MazeY];
        s.Transitions = null;
        return false;
    }

    private static float Dist(int ax, int ay, int bx, int by)
    {
        float dx = ax - bx, dy = ay - by;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    private static bool TryToPlaceSubmaze(State s, int i, NetRandom rnd)
    {
        var sub = s.Subs[i];
        // A non-positive RadiusMax never places. Otherwise up to 100 centers are tried, each
        // costing two draws, and the first center that fits is used.
        if (sub.RadiusMax <= 0) return false;
        for (int t = 0; t < 100; t++)
        {
            int x = rnd.Next(3, s.MazeX - 4);
            int y = rnd.Next(3, s.MazeY - 4);
            if (CanPlaceSubmazeAt(s, x, y, i, out int radius))
            {
                for (int px = x - radius; px <= x + radius; px++)
                {
                    for (int py = y - radius; py <= y + radius; py++)
                    {
                        // Stamps a disc clipped to the maze; with radius 2 this marks the 13 cells
                        // within Euclidean distance 2 of the center.
                        if (InMaze(s, px, py) && Dist(x, y, px, py) <= radius)
                            s.Types[px, py] = i; // NOT map
                    }
                }
                return true;
            }
        }
        return false;
    }

    private static bool CanPlaceSubmazeAt(State s, int x, int y, int i, out int radius)
    {
        radius = 0;
        var sub = s.Subs[i];
        // The radius is capped at a quarter of the larger maze side, rounded up, and at RadiusMax;
        // a 30 by 20 maze gives ceil(7.5) = 8.
        int maxRadius = (int)Math.Ceiling(Math.Max(s.MazeX, s.MazeY) * 0.25f);
        if (sub.RadiusMax <= maxRadius) maxRadius = sub.RadiusMax;
        // Radii grow from RadiusMin, and each needs its disc plus a two-cell margin to be free.
        // The first blocked cell returns the last radius that fully passed; if RadiusMin itself
        // fails, radius stays 0 and placement fails.
        for (int r = sub.RadiusMin; r <= maxRadius; r++)
        {
            int check = r + 2;
            for (int px = x - check; px <= x + check; px++)
                for (int py = y - check; py <= y + check; py++)
                    if (Dist(x, y, px, py) <= check && !CanInsertSubmazeAt(s, px, py))
                        return radius > 0;
            radius = r;
        }
        return radius > 0;
    }

    private static bool CanInsertSubmazeAt(State s, int x, int y)
    {
        // Cells outside the maze count as free. Landmarks and cells that already hold a submaze
        // type block placement.
        if (!InMaze(s, x, y)) return true;
        if (Tile(s, x, y) == Landmark) return false;
        return s.Types[x, y] == 0;
    }

    /// <summary>
    /// Cells within two tiles of start or end on both axes always get type 0. Otherwise the cell
    /// (even a wall) and its non-wall neighbours vote. Because of &gt;=, ties go to the highest
    /// type: 4 votes each for types 0 and 2 gives type 2. buf must hold every type value.
    /// </summary>
    private static int GetMostCommonType(State s, int x, int y, int[] buf)
    {
        if (Math.Abs(x - s.Start.X) < 3 && Math.Abs(y - s.Start.Y) < 3) return 0;
        if (Math.Abs(x - s.End.X) < 3 && Math.Abs(y - s.End.Y) < 3) return 0;
        Array.Clear(buf, 0, buf.Length);
        buf[s.Types[x, y]]++;
        (int, int)[] neighbours = {
            (x+1,y),(x+1,y+1),(x+1,y-1),(x-1,y),(x-1,y+1),(x-1,y-1),(x,y+1),(x,y-1) };
        foreach (var (nx, ny) in neighbours)
            if (InMaze(s, nx, ny) && Tile(s, nx, ny) != Wall)
                buf[s.Types[nx, ny]]++;
        int max = 0, type = 0;
        for (int i = 0; i < s.Subs.Length; i++)
            if (buf[i] >= max) { max = buf[i]; type = i; }
        return type;
    }

    /// <summary>
    /// Off-maze cells are closed. walkableOnly admits only Walkable tiles; otherwise anything but
    /// Wall counts, including landmarks and the start and end tiles.
    /// </summary>
    private static bool Open(State s, int x, int y, bool walkableOnly)
    {
        if (!InMaze(s, x, y)) return false;
        var t = Tile(s, x, y);
        return walkableOnly ? t == Walkable : t != Wall;
    }

    /// <summary>
    /// The cell must be open on exactly one axis: directionY needs north and south open with east
    /// and west closed, and the other direction needs the reverse.
    /// </summary>
    private static bool IsStraightPiece(State s, int x, int y, bool directionY, bool walkableOnly)
    {
        if (!Open(s, x, y, walkableOnly)) return false;
        bool n = Open(s, x, y + 1, walkableOnly), so = Open(s, x, y - 1, walkableOnly),
             e = Open(s, x + 1, y, walkableOnly), w = Open(s, x - 1, y, walkableOnly);
        return directionY ? (n && so && !e && !w) : !n && !so && w && e;
    }

    private static bool IsPositionValid(State s, int x, int y) =>
        InMaze(s, x, y) && Tile(s, x, y) != Wall;

    private static void ProcessSubmazes(State s)
    {
        s.Transitions = new Dictionary<(int, int), Trans>();
        var buf = new int[10];
        // Each pass writes straight back into Types, so later cells in a pass already see the
        // earlier updates.
        for (int pass = 0; pass < 5; pass++)
            for (int x = 0; x < s.MazeX; x++)
                for (int y = 0; y < s.MazeY; y++)
                    s.Types[x, y] = GetMostCommonType(s, x, y, buf);

        // newTypes is cloned once and never reset, so changes build up across rounds. Each round
        // reads Types and copies newTypes back at its end.
        var newTypes = (int[,])s.Types.Clone();
        const int updateRounds = 20;
        for (int round = 0; round < updateRounds; round++)
        {
            for (int x = 1; x < s.MazeX - 1; x++)
                for (int y = 1; y < s.MazeY - 1; y++)
                {
                    if (Tile(s, x, y) != Walkable) continue;
                    // A walkable cell whose walkable neighbours on one axis have different types,
                    // and which is not a straight corridor along that axis, gives itself and both
                    // neighbours its majority type.
                    if (Tile(s, x - 1, y) == Walkable && Tile(s, x + 1, y) == Walkable
                        && s.Types[x - 1, y] != s.Types[x + 1, y]
                        && !IsStraightPiece(s, x, y, false, true))
                    {
                        int m = GetMostCommonType(s, x, y, buf);
                        newTypes[x, y] = m; newTypes[x + 1, y] = m; newTypes[x - 1, y] = m;
                    }
                    if (Tile(s, x, y - 1) == Walkable && Tile(s, x, y + 1) == Walkable
                        && s.Types[x, y - 1] != s.Types[x, y + 1]
                        && !IsStraightPiece(s, x, y, true, true))
                    {
                        int m = GetMostCommonType(s, x, y, buf);
                        newTypes[x, y] = m; newTypes[x, y + 1] = m; newTypes[x, y - 1] = m;
                    }
                }
            Array.Copy(newTypes, s.Types, newTypes.Length);
        }

        // At open cells with three or four open neighbours, any walkable neighbour that has a type
        // other than the cell's majority and is not a straight corridor becomes a Wall. Only this
        // step changes Map.
        for (int x = 1; x < s.MazeX - 1; x++)
            for (int y = 1; y < s.MazeY - 1; y++)
            {
                if (Tile(s, x, y) == Wall) continue;
                int neighOpen = (Tile(s, x + 1, y) != Wall ? 1 : 0)
                              + (Tile(s, x - 1, y) != Wall ? 1 : 0)
                              + (Tile(s, x, y + 1) != Wall ? 1 : 0)
                              + (Tile(s, x, y - 1) != Wall ? 1 : 0);
                if (neighOpen <= 2) continue;
                int m = GetMostCommonType(s, x, y, buf);
                foreach (var (nx, ny, dirY) in new[]
                    { (x + 1, y, false), (x - 1, y, false), (x, y + 1, true), (x, y - 1, true) })
                {
                    if (s.Types[nx, ny] != m
                        && !IsStraightPiece(s, nx, ny, dirY, false)
                        && Tile(s, nx, ny) == Walkable)
                        s.Map[nx, ny] = Wall;
                }
            }

        for (int x = 1; x < s.MazeX - 1; x++)
            for (int y = 1; y < s.MazeY - 1; y++)
            {
                // right is the type at x - 1 and left the type at x + 1. A transition needs three
                // open cells in a straight line whose end types differ. A vertical entry
                // overwrites a horizontal one at the same cell.
                int right = s.Types[x - 1, y], left = s.Types[x + 1, y],
                    up = s.Types[x, y + 1], down = s.Types[x, y - 1];
                if (right != left && IsStraightPiece(s, x, y, false, false)
                    && IsPositionValid(s, x - 1, y) && IsPositionValid(s, x, y)
                    && IsPositionValid(s, x + 1, y))
                    s.Transitions![(x, y)] = new Trans
                    {
                        From = right, To = left, Vertical = false, Flip = left < right
                    };
                if (up != down && IsStraightPiece(s, x, y, true, false)
                    && IsPositionValid(s, x, y - 1) && IsPositionValid(s, x, y)
                    && IsPositionValid(s, x, y + 1))
                    s.Transitions![(x, y)] = new Trans
                    {
                        From = down, To = up, Vertical = true, Flip = up < down
                    };
            }

        // drop neighbouring positions that would delete the same wall
        foreach (var key in s.Transitions!.Keys.ToList())
        {
            // Keys are copied first so that entries can be removed while looping. A key already
            // removed by an earlier entry is skipped, so which of several adjacent entries survive
            // depends on enumeration order.
            if (!s.Transitions.TryGetValue(key, out var trans)) continue;
            if (!trans.Vertical)
            {
                s.Transitions.Remove((key.Item1 - 1, key.Item2));
                s.Transitions.Remove((key.Item1 + 1, key.Item2));
            }
            else
            {
                s.Transitions.Remove((key.Item1, key.Item2 - 1));
                s.Transitions.Remove((key.Item1, key.Item2 + 1));
            }
        }
    }

    /// <summary>
    /// For every non-wall cell with a nonzero type, each open neighbour of another type needs a
    /// transition at that neighbour or at the cell itself. Type-0 cells are skipped, but their
    /// boundaries are still checked from the typed side. Off-maze and wall neighbours are marked -1
    /// and ignored.
    /// </summary>
    private static bool AreSubmazesValid(State s)
    {
        Span<(int X, int Y)> dirs = stackalloc (int, int)[4];
        Span<int> neigh = stackalloc int[4];
        for (int x = 0; x < s.MazeX; x++)
            for (int y = 0; y < s.MazeY; y++)
            {
                int cur = s.Types[x, y];
                if (cur == 0 || Tile(s, x, y) == Wall) continue;
                dirs[0] = (x - 1, y); dirs[1] = (x + 1, y);
                dirs[2] = (x, y + 1); dirs[3] = (x, y - 1);
                for (int i = 0; i < 4; i++)
                    neigh[i] = InMaze(s, dirs[i].X, dirs[i].Y) && Tile(s, dirs[i].X, dirs[i].Y) != Wall
                        ? s.Types[dirs[i].X, dirs[i].Y] : -1;
                for (int i = 0; i < 4; i++)
                    if (neigh[i] != -1 && neigh[i] != cur
                        && !s.Transitions!.ContainsKey(dirs[i])
                        && !s.Transitions.ContainsKey((x, y)))
                        return false;
            }
        foreach (var p in s.StructureCenters)
            if (!CanReachStartOrEnd(s, p))
                return false;
        return true;
    }

    public static bool CanReachStartOrEnd(State s, (int X, int Y) p)
    {
        float dStart = Dist(p.X, p.Y, s.Start.X, s.Start.Y);
        float dEnd = Dist(p.X, p.Y, s.End.X, s.End.Y);
        // When the distances are equal, End is used because the comparison is strict.
        return CanReachPoint(s, p, dStart < dEnd ? s.Start : s.End);
    }

    /// <summary>
    /// Runs a breadth-first search after both ends are adjusted. The start cell is never tested
    /// with NodeOk, but the target is found only if it passes NodeOk, unless both ends adjust to
    /// the same cell.
    /// </summary>
    public static bool CanReachPoint(State s, (int X, int Y) from, (int X, int Y) to)
    {
        from = ProcessPosition(s, from);
        to = ProcessPosition(s, to);
        if (from == to) return true;
        var visited = new HashSet<(int, int)>();
        visited.Add(from);
        var queue = new Queue<(int X, int Y)>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            foreach (var (nx, ny) in new[] { (x, y + 1), (x, y - 1), (x + 1, y), (x - 1, y) })
            {
                if (!NodeOk(s, nx, ny)) continue;
                if (visited.Add((nx, ny)))
                {
                    if ((nx, ny) == to) return true;
                    queue.Enqueue((nx, ny));
                }
            }
        }
        return false;
    }

    private static (int X, int Y) ProcessPosition(State s, (int X, int Y) p)
    {
        // Start and end move one step against their direction and are then clamped into the grid;
        // Start (0, 5) with StartDir (-1, 0) becomes (1, 5).
        if (p == s.Start) p = (p.X - s.StartDir.X, p.Y - s.StartDir.Y);
        else if (p == s.End) p = (p.X - s.EndDir.X, p.Y - s.EndDir.Y);
        int x = p.X < 0 ? 0 : Math.Min(p.X, s.PfRows - 1);
        int y = p.Y < 0 ? 0 : Math.Min(p.Y, s.PfCols - 1);
        return (x, y);
    }

    private static bool InPf(State s, int x, int y) =>
        x >= 0 && y >= 0 && x < s.PfRows && y < s.PfCols;

    private static bool NodeOk(State s, int x, int y)
    {
        // Map is indexed here with pathfinding coordinates, so the PfRows by PfCols grid has to
        // fit inside Map.
        if (!InPf(s, x, y) || CollidesWithStartOrEnd(s, x, y)) return false;
        if (s.CustomUnwalkable.Contains((x, y))) return false;
        return s.Map[x, y] != Wall;
    }

    /// <summary>
    /// A cell next to the start tile is allowed only when its offset to Start equals StartDir. With
    /// Start (5, 0) and StartDir (0, -1), cell (5, 1) passes and cell (4, 0) is rejected.
    /// </summary>
    private static bool CollidesWithStartOrEnd(State s, int x, int y)
    {
        foreach (var (nx, ny) in new[] { (x - 1, y), (x, y - 1), (x, y + 1), (x + 1, y) })
        {
            if (!InPf(s, nx, ny)) continue;
            int cur = s.Map[nx, ny];
            if (cur == StartTile && (s.Start.X - x, s.Start.Y - y) != s.StartDir) return true;
            if (cur == EndTile && (s.End.X - x, s.End.Y - y) != s.EndDir) return true;
        }
        return false;
    }
}
