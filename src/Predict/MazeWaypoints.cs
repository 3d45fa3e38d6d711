/*
 * Reproduces AI patrol waypoint placement on the simulated maze grid, working in world coordinates
 * where cells are Tile units apart on X and Z and Y stays 0. Generate shrinks a grid spacing until
 * enough candidates pass TryToAddWaypoint. That check covers tile type, safezone radius, distance
 * to patrol points and to placed waypoints, and reachability. AddExtraWaypoints then probes
 * midpoints between waypoints. A final cull removes waypoints whose first in-range neighbour link
 * runs too close to start, safezone or puzzle tiles, or which have no neighbour in range. One list
 * is mutated throughout, so the order of insertion and removal shapes the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static TellMeCosmetics.Predict.MazeSubmazes;
using static TellMeCosmetics.Predict.MazeChecks;

namespace TellMeCosmetics.Predict
{
    /// <summary>
    /// Pure smart-navmesh waypoint generation (AIWaypointsGenerator). Needs the
    /// final maze state and the placed puzzle footprints, so this is a
    /// post-simulation step:
    ///   spacing loop (CheckSquare per grid step) → AddExtraWaypoints(3)
    ///   → final per-waypoint cull.
    /// maxWaypointsDistance is NOT generator state; pass it via
    /// Context.GlobalDist (NaN = unset).
    /// </summary>
    public static class MazeWaypoints
    {
        /// <summary>
        /// Tuning values copied from the game's generator component; CheckRange and
        /// PlaceMinDistSafezone count grid cells, while the From* values are radii in tiles that
        /// ConnectionIntersectsAnySafezone scales by Tile.
        /// </summary>
        public sealed class Generator
        {
            // AIWaypointsGenerator fields
            public int CheckRange;
            public int PlaceMinDistSafezone;
            public int ValidTile;               // validTileType
            public int SizeMin, SizeMax;
            public int CountMin, CountMax;
            public float FromStart, FromSafezone, FromPuzzle;
            public float Mult;                  // waypointsMapSizeMultiplier
        }

        /// <summary>
        /// Minimal float vector so the pipeline runs without Unity types; Distance sums the squares
        /// in float and takes the root in double before narrowing back to float.
        /// </summary>
        public struct Vec3
        {
            public float X, Y, Z;
            public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }
            public static float Distance(Vec3 a, Vec3 b)
            {
                float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
                return (float)Math.Sqrt(dy * dy + dx * dx + dz * dz);
            }
        }

        /// <summary>
        /// Inputs that are not generator fields; S must hold the final maze grid, and Tile must be
        /// non-zero because world-to-grid conversion divides by it.
        /// </summary>
        public sealed class Context
        {
            public State S;
            public System.Collections.Generic.List<MazeStructures.Placed> Puzzles; // real footprints for distance check
            public Vec3[] PatrolPoints;        // existing ones only, world positions
            public float GlobalDist;           // maxWaypointsDistance
            public int Tile;                   // MazeGenerator.TILE_SIZE (static field)
        }

        /// <summary>
        /// Interpolates the waypoint count linearly from the averaged scaled maze size; e.g. Mult 1
        /// and a 20x20 maze give size 20, so with SizeMin 10, SizeMax 30, CountMin 4 and CountMax
        /// 12 it yields ceil(0.5*8+4) = 8.
        /// </summary>
        public static int Desired(Generator g, int mazeX, int mazeY) =>
            (int)Math.Ceiling(
                (((mazeX * g.Mult + mazeY * g.Mult) * 0.5f - g.SizeMin) / (g.SizeMax - g.SizeMin))
                * (g.CountMax - (float)g.CountMin) + g.CountMin);

        /// <summary>
        /// Cell (x, y) maps to world (Tile*x, 0, Tile*y); WorldToGrid inverts this by truncating
        /// toward zero, so a point between two cells falls to the lower one for positive
        /// coordinates.
        /// </summary>
        private static Vec3 GridToWorld(Context c, int x, int y) =>
            new Vec3(c.Tile * x, 0f, c.Tile * y);
        private static (int X, int Y) WorldToGrid(Context c, float x, float z) =>
            ((int)(x / c.Tile), (int)(z / c.Tile));
        private static bool InMaze(Context c, int x, int y) =>
            x >= 0 && y >= 0 && x < c.S.MazeX && y < c.S.MazeY;

        public static List<Vec3> Generate(Generator g, Context c)
        {
            var wps = new List<Vec3>(32);

            // Converts the world-unit distance to whole cells, e.g. 100 with Tile 8 gives 12.
            int globalDist = (int)(c.GlobalDist / c.Tile);
            int desired = Desired(g, c.S.MazeX, c.S.MazeY);

            // Spacing keeps shrinking until at least 60% of the desired count exists; a desired
            // count of 8 needs 5.
            int minWaypoints = (int)Math.Ceiling(desired * 0.6f);
            // Both operands are ints, so the quotient is truncated before it becomes a float:
            // 17*16/4 gives 68.
            float cellsPerWaypoint = c.S.MazeY * c.S.MazeX / desired;
            // min(globalDist, floor(sqrt(cellsPerWaypoint))) + 1. The loop decrements first, so the first
            // pass uses the minimum itself. Example: sqrt(68) gives 8 and globalDist 12 gives 9,
            // so the first pass runs at spacing 8.
            int spacing = Math.Min(globalDist, (int)MathF.Sqrt(cellsPerWaypoint)) + 1;

            // Each pass rescans the whole grid at the new spacing and keeps waypoints from earlier
            // passes, which then block nearby candidates through the spacing check.
            while (minWaypoints > wps.Count && 1 < spacing)
            {
                spacing--;
                for (int x = 0; x < c.S.MazeX; x += spacing)
                for (int y = 0; y < c.S.MazeY; y += spacing)
                    CheckSquare(g, c, x, y, wps, spacing);
            }

            // The extra pass uses the spacing of the last loop pass for its distance check.
            AddExtraWaypoints(g, c, wps, 3, spacing);

            // final cull
            float minCount = Desired(g, c.S.MazeX, c.S.MazeY) * 0.8f;
            // Range tests compare squared distances; if GlobalDist is NaN, no comparison passes,
            // so every waypoint reads as unconnected until the floor is reached.
            float globalSqr = c.GlobalDist * c.GlobalDist;
            bool deleted;
            // Full passes repeat because removing one waypoint can leave another without a
            // neighbour.
            do
            {
                deleted = false;
                for (int i = 0; i < wps.Count; i++)
                {
                    if (wps.Count <= (int)minCount) return wps;
                    if (!AnyWaypointInRange(g, c, wps[i], wps, globalSqr))
                    {
                        // Moves the last waypoint into slot i and revisits i, so removal needs no
                        // shifting but reorders the list, which changes the output order.
                        wps[i] = wps[wps.Count - 1];
                        wps.RemoveAt(wps.Count - 1);
                        i--;
                        deleted = true;
                    }
                }
            } while (deleted);

            return wps;
        }

        // Square rings i=0..3 around (X,Y), early exit on the first added waypoint.
        private static bool CheckSquare(Generator g, Context c, int X, int Y,
            List<Vec3> wps, int spacing)
        {
            // Ring i holds the cells with max(|x|, |y|) == i, which is 1, 8, 16 and 24 cells for i
            // = 0 to 3, visited column by column from the lowest offset.
            const int border = 3;
            for (int i = 0; i <= border; i++)
            {
                for (int x = -i; x <= i; x++)
                for (int y = -i; y <= i; y++)
                {
                    if (i <= Math.Abs(x) || i <= Math.Abs(y))
                        if (TryToAddWaypoint(g, c, X + x, Y + y, wps, spacing)) return true;
                }
            }
            return false;
        }

        private static bool TryToAddWaypoint(Generator g, Context c,
            int x, int y, List<Vec3> wps, int spacing)
        {
            var s = c.S;
            // Ring cells and midpoint cells can lie outside the grid, so out-of-range cells are
            // rejected here.
            if (x < 0 || y < 0 || x >= s.MazeX || y >= s.MazeY) return false;
            if (s.Map[x, y] != g.ValidTile) return false;

            var world = GridToWorld(c, x, y);

            // safezone distance check
            int sz = g.PlaceMinDistSafezone;
            // Scans a square of radius sz but keeps only cells inside the circle dx²+dy² <= sz²;
            // with sz 2, offset (2, 1) is excluded (5 > 4) while (2, 0) counts, and any safezone
            // tile (3) found rejects the candidate.
            for (int i = x - sz; i <= sz + x; i++)
            for (int j = y - sz; j <= y + sz; j++)
            {
                if (!InMaze(c, i, j)) continue;
                float dx = x - i, dy = y - j;
                if (dx * dx + dy * dy <= sz * sz && s.Map[i, j] == 3) // safezone
                    return false;
            }

            // The minimum distance is 90% of the current spacing in world units, e.g. Tile 8 and
            // spacing 5 give 36; existing patrol points block candidates just as placed waypoints
            // do.
            float minSpacing = c.Tile * spacing * 0.9f;
            foreach (var p in c.PatrolPoints)
                if (Vec3.Distance(p, world) < minSpacing) return false;
            foreach (var w in wps)
                if (Vec3.Distance(w, world) < minSpacing) return false;

            // self-path check
            if (!CanReachStartOrEnd(s, (x, y))) return false;

            wps.Add(world);
            return true;
        }

        // AddExtraWaypoints: only the waypoints present before the pass are
        // visited - candidates appended during the pass are NOT extended.
        private static void AddExtraWaypoints(Generator g, Context c,
            List<Vec3> wps, int connections, int spacing)
        {
            int startCount = wps.Count;
            var furthest = new Queue<Vec3>();
            for (int i = 0; i < startCount; i++)
            {
                // The queue is refilled for each original waypoint against the whole current list,
                // including waypoints appended by earlier iterations.
                GetFurthestWaypoints(wps[i], wps, furthest, connections);
                foreach (var far in furthest.ToArray())
                {
                    // This is the world X/Z midpoint of the pair; Y is ignored, and WorldToGrid
                    // picks the cell that CheckSquare centres on.
                    float midZ = (far.Z - wps[i].Z) * 0.5f + wps[i].Z;
                    float midX = (far.X - wps[i].X) * 0.5f + wps[i].X;
                    var cell = WorldToGrid(c, midX, midZ);
                    CheckSquare(g, c, cell.X, cell.Y, wps, spacing);
                }
            }
        }

        /// <summary>
        /// Walks the list in order, enqueuing each waypoint that passes the comparison and dropping
        /// the oldest once more than k are held, so at most k of the latest accepted entries
        /// remain.
        /// </summary>
        private static void GetFurthestWaypoints(Vec3 pos, List<Vec3> wps,
            Queue<Vec3> outQ, int k)
        {
            outQ.Clear();
            float prev = 0f;
            for (int i = 0; i < wps.Count; i++)
            {
                if (prev < Vec3.Distance(pos, wps[i]))
                {
                    outQ.Enqueue(wps[i]);
                    if (k < outQ.Count) outQ.Dequeue();
                    prev = i;
                }
            }
        }

        // Final-cull connection probe: decided by the first waypoint in range
        private static bool AnyWaypointInRange(Generator g, Context c,
            Vec3 pos, List<Vec3> wps, float maxSqr)
        {
            // Scans from the end of the list; the 1E-10 lower bound skips pos itself and any
            // waypoint at the same spot, and the first other waypoint within range settles the
            // answer through its link check.
            for (int j = wps.Count - 1; j >= 0; j--)
            {
                var w = wps[j];
                float dy = w.Y - pos.Y, dx = w.X - pos.X, dz = w.Z - pos.Z;
                float rdy = pos.Y - w.Y, rdx = pos.X - w.X, rdz = pos.Z - w.Z;
                if (1E-10f <= dy * dy + dx * dx + dz * dz
                    && rdy * rdy + rdx * rdx + rdz * rdz <= maxSqr)
                    return !ConnectionIntersectsAnySafezone(g, c, pos, w, g.CheckRange);
            }
            return false;
        }

        /// <summary>
        /// Returns a check radius in tiles and sets threshold. A start tile gives FromStart with
        /// threshold 0, and a safezone gives FromSafezone with 1.5. A landmark gives FromPuzzle
        /// with 0.5 only when it lies inside a placed puzzle footprint. Every other cell returns -1
        /// so callers skip it.
        /// </summary>
        private static float GetCheckRange(Generator g, Context c, int x, int y, out float threshold)
        {
            threshold = 0f;
            int tile = c.S.Map[x, y];
            if (tile == StartTile) return g.FromStart; // start
            if (tile == 3) { threshold = 1.5f; return g.FromSafezone; } // safezone
            if (tile == Landmark) // puzzle
            {
                threshold = 0.5f;
                // Footprints are inclusive: a puzzle at (4, 6) with DimX 3 covers x 4 to 6.
                foreach (var p in c.Puzzles)
                    if (x >= p.X && y >= p.Y
                        && x <= p.X + p.S.DimX - 1 && y <= p.Y + p.S.DimY - 1)
                        return g.FromPuzzle;
            }
            return -1f;
        }

        private static bool ConnectionIntersectsAnySafezone(Generator g, Context c,
            Vec3 a, Vec3 b, int range)
        {
            // A non-positive range turns the check off, so every in-range link is accepted.
            if (range <= 0) return false;
            var pa = WorldToGrid(c, a.X, a.Z);
            var pb = WorldToGrid(c, b.X, b.Z);
            int maxX = Math.Max(pa.X, pb.X), minY = Math.Min(pa.Y, pb.Y);
            int maxY = Math.Max(pa.Y, pb.Y);
            int minX = Math.Min(pa.X, pb.X);
            Vec3[] endpoints = { a, b };
            float threshold = 0f, sum = 0f;
            // The cell box spans both endpoints' cells, widened by range on each side; cells (2,
            // 3) and (5, 1) with range 2 give x 0..7 and y -1..5, and out-of-grid cells are
            // skipped.
            for (int x = minX - range; x <= maxX + range; x++)
            for (int y = minY - range; y <= maxY + range; y++)
            {
                if (!InMaze(c, x, y)) continue;
                float cr = GetCheckRange(g, c, x, y, out threshold);
                if (cr <= 0f) continue;
                var p = GridToWorld(c, x, y);
                foreach (var end in endpoints)
                {
                    float d = Vec3.Distance(end, p);
                    // Each endpoint within Tile*cr adds a weight that falls linearly from 1 at the
                    // cell to 0 at the edge; sum is never reset between cells, and each test uses
                    // the threshold of the cell just read. Example: Tile 4, cr 2 and distance 2
                    // add 0.75, already above the puzzle threshold 0.5.
                    if (d < c.Tile * cr) sum += 1f - d / (c.Tile * cr);
                    if (threshold < sum) return true;
                }
                if (threshold < sum) return true;
            }
            return false;
        }
    }
}
