/*
 * Places predefined structures onto a simulated maze state. It picks which structures to try,
 * draws positions clear of edges, other landmarks and unsupported submaze types, and stamps their
 * tiles. A placement is kept only if MazeSubmazes.CanReachPoint succeeds from the nearest
 * landmark. InsertWithFewTries wraps Insert in up to three tries, and index picks and positions
 * all draw from the same NetRandom, so the order of calls and draws decides the outcome. Failed
 * placements are rolled back around the structure, while changes to Settings persist.
 */
using System;
using System.Collections.Generic;

namespace TellMeCosmetics.Predict;

/// <summary>
/// This game's own logic resimulated in pure C#.
/// This one builds map tailored made objects on top of the previous one.
/// </summary>
public static class MazeStructures
{
    /// <summary>
    /// Overlaps treats any tile value other than 0 and 1 as occupied.
    /// </summary>
    private const int Walkable = 0;
    private const int Wall = 1;
    private const int Landmark = 2;
    private const int LandmarkBorder = 4;

    /// <summary>
    /// Structure definition as used by the simulation.
    /// </summary>
    public sealed class Structure
    {
        /// <summary>
        /// DimX and DimY are the footprint in tiles. SubmazeMask has bit t set when submaze type t
        /// is allowed, so mask 5 allows types 0 and 2.
        /// </summary>
        public int DimX, DimY;
        public int SubmazeMask, PrefabId;
        public int[] Border = default!;
        public (int, int)[] NonWalkable = null!;

        public string[] Objectives = null!;
        public bool SupportsObjectives;

        /// <summary>
        /// Whether the structure may be placed on a tile of the given submaze type.
        /// </summary>
        public bool SupportsSubmaze(int type) => (SubmazeMask & (1 << type)) != 0;

        /// <summary>
        /// Generate tiles for purpose of the Sim.
        /// </summary>
        public int BorderTile(int i, int j)
        {
            // Border is row-major by DimX: with DimX 5, (i 2, j 1) reads index 7. A missing, empty
            // or too short border yields LandmarkBorder.
            if (Border == null || Border.Length == 0)
            {
                return LandmarkBorder;
            }

            var index = i + (j * DimX);

            return index < 0 || index >= Border.Length
                       ? LandmarkBorder : Border[index];
        }
    };

    /// <summary>
    /// X and Y are the structure's low corner, and (X+1, Y+1) is its first interior tile.
    /// </summary>
    public sealed class Placed
    {
        public Structure S = null!;
        public int X, Y;
    }

    /// <summary>
    /// For simulate.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// Insert changes this object: running out of attempts with CanChangeDist set halves
        /// OtherDist and clears the flag, and both changes outlast the call.
        /// </summary>
        public int StructureAttempts, EdgeDist, OtherDist;
        public bool CanChangeDist;
    }

    //
    // Wrapper
    //
    public static int InsertWithFewTries(
        MazeSubmazes.State s, Settings cfg,
        List<Placed> spawned,
        Structure[] arr, int count, NetRandom rnd,
        List<Placed> outList,
        bool addRandom, bool checkSize
    )
    {
        // Up to three tries; the first that places anything wins.
        for (var attempt = 0; attempt <= 2; attempt++)
        {
            // Each try collects into its own list, so only the successful try reaches outList.
            // Draws and Settings changes from earlier tries carry over.
            var placedThisTry = new List<Placed>();

            var n = Insert(s, cfg, spawned, arr, count, rnd, placedThisTry, addRandom, checkSize);

            if (n <= 0)
            {
                continue;
            }

            outList.AddRange(placedThisTry);

            return n;
        }

        return 0;
    }

    //
    // RandomIndexArrayDistinct + Insert maze logic.
    //
    private static int[] RandomIndexArrayDistinct(MazeSubmazes.State s, Settings cfg,
        Structure[] arr, int count,
        NetRandom rnd, bool addRandom, bool checkSize
    )
    {
        // With checkSize, structures larger than 40% of the inner maze side are excluded. A side
        // of 50 with EdgeDist 5 gives a limit of 16.
        var res = new int[count];
        var pool = new List<int>(arr.Length);

        var limit = (int)((Math.Min(s.MazeX, s.MazeY)
                           - 2 * cfg.EdgeDist) * 0.4f);

        for (var i = 0; i < arr.Length; i++)
        {
            if (checkSize
                && (arr[i] == null || arr[i].DimX > limit || arr[i].DimY > limit))
            {
                continue;
            }

            pool.Add(i);
        }

        // An empty pool returns no indexes, which Insert then reports as 1.
        if (pool.Count == 0)
        {
            return Array.Empty<int>();
        }

        var k = 0;

        while (k < count)
        {
            // When the pool runs out, the result is shortened to what was found. With addRandom,
            // the rest is filled instead with unfiltered draws over the whole array, which may
            // repeat.
            if (pool.Count == 0)
            {
                if (!addRandom)
                {
                    Array.Resize(ref res, k);

                    return res;
                }

                res[k++] = rnd.Next(0, arr.Length);

                continue;
            }

            // Removal swaps the last entry into the drawn slot, so later draws index a reordered
            // pool. An index without objective support is discarded, but its draw is still spent.
            var p = rnd.Next(0, pool.Count);
            var v = pool[p];
            pool[p] = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);

            if (arr[v] != null && arr[v].SupportsObjectives)
            {
                res[k++] = v;
            }
        }

        return res;
    }

    private static int Insert(MazeSubmazes.State s, Settings cfg,
        List<Placed> spawned,
        Structure[] arr, int count, NetRandom rnd,
        List<Placed> outList, bool addRandom, bool checkSize
    )
    {
        // Null or empty arrays place nothing. The clone serves as the rollback buffer.
        if (arr is null || arr.Length == 0)
        {
            return 0;
        }

        var backup = (int[,])s.Map.Clone();

        var indexes = RandomIndexArrayDistinct(
            s, cfg, arr, count, rnd, addRandom, checkSize
        );

        if (indexes.Length == 0)
        {
            return 1;
        }

        var placed = 0;
        var mx = s.Map.GetLength(0);
        var my = s.Map.GetLength(1);

        foreach (var idx in indexes)
        {
            var st = arr[idx];

            // Counting down to 0 gives StructureAttempts+1 positions. With CanChangeDist there is
            // one extra round at half OtherDist.
            for (var attempt = cfg.StructureAttempts; ; attempt--)
            {
                if (attempt < 0)
                {
                    if (!cfg.CanChangeDist)
                    {
                        break;
                    }

                    attempt = cfg.StructureAttempts;
                    cfg.CanChangeDist = false;
                    cfg.OtherDist /= 2;
                }

                // Corners are drawn x then y in [EdgeDist+1, size-EdgeDist-Dim). An empty range
                // spends the attempt without drawing.
                var lo = cfg.EdgeDist + 1;
                var hx = mx - cfg.EdgeDist - st.DimX;
                var hy = my - cfg.EdgeDist - st.DimY;

                if (lo >= hx || lo >= hy)
                {
                    continue;
                }

                var x = rnd.Next(lo, hx);
                var y = rnd.Next(lo, hy);

                if (Overlaps(s, cfg, x, y, st))
                {
                    continue;
                }

                // Backup
                Array.Copy(s.Map, backup, s.Map.Length);

                // Set
                for (var i = 0; i < st.DimX; i++)
                for (var j = 0; j < st.DimY; j++)
                {
                    var mapX = x + i;
                    var mapY = y + j;

                    // Ring tiles come from BorderTile. An open ring tile is stored as
                    // LandmarkBorder and a path is carved outward from it, while interior tiles
                    // become Landmark.
                    if (i < 1 || i >= st.DimX - 1 || j < 1 || j >= st.DimY - 1)
                    {
                        var tile = st.BorderTile(i, j);
                        if (tile == Walkable)
                        {
                            Set(s, mapX, mapY, LandmarkBorder);
                            ConnectNeighbour(s, x, y, st, mapX, mapY, 1);
                        }
                        else
                        {
                            Set(s, mapX, mapY, tile);
                        }
                    }
                    else
                    {
                        Set(s, mapX, mapY, Landmark);
                    }
                }

                (int cx, int cy) close = ClosestLandmark(s, spawned, x, y);

                // Reachability is tested from the closest landmark to the first interior tile, and
                // the first reachable position ends this structure's attempts.
                if (MazeSubmazes.CanReachPoint(s, close, (x + 1, y + 1)))
                {
                    outList.Add(new Placed { S = st, X = x, Y = y });
                    placed++;

                    break;
                }

                // Restores the map within 10 tiles around the structure.
                for (int xx = x - 10, xEnd = st.DimX + 10 + x; xx <= xEnd; xx++)
                for (int yy = y - 10, yEnd = y + 10 + st.DimY; yy <= yEnd; yy++)
                {
                    // The snapshot is restored over a window 10 tiles wider on every side. That
                    // covers the tiles ConnectNeighbour carves, which lie at most two steps
                    // outside the ring.
                    if (xx >= 0 && yy >= 0 && xx < s.MazeX && yy < s.MazeY)
                    {
                        s.Map[xx, yy] = backup[xx, yy];
                    }
                }
            }
        }

        return placed;
    }

    private static void Set(MazeSubmazes.State s, int x, int y, int v)
    {
        if ((uint)x < (uint)s.Map.GetLength(0)
            && (uint)y < (uint)s.Map.GetLength(1))
        {
            s.Map[x, y] = v;
        }
    }

    private static bool InMaze(MazeSubmazes.State s, int x, int y)
        => x >= 0 && y >= 0 && x < s.MazeX && y < s.MazeY;

    /// <summary>
    /// Whether the structure would leave the maze, cross an unsupported submaze type or hit an occupied tile.
    /// </summary>
    private static bool Overlaps(MazeSubmazes.State s, Settings cfg,
        int x, int y, Structure st
    )
    {
        // The rectangle may not reach the last row or column: DimX + x must stay below MazeX.
        if (st.DimX + x >= s.MazeX || y + st.DimY >= s.MazeY)
        {
            return true;
        }

        // Scans the rectangle grown by OtherDist on every side. The core, which is the rectangle
        // plus a one-tile ring, must lie inside the maze on supported submaze types. Every scanned
        // tile must hold 0 or 1, and the unsigned compare also rejects negatives. With OtherDist
        // 0, only the rectangle is scanned.
        var other = cfg.OtherDist;

        for (var mapX = x - other; mapX < other + x + st.DimX; mapX++)
        for (var mapY = y - other; mapY < other + y + st.DimY; mapY++)
        {
            var core = x - 1 <= mapX && mapX < x + st.DimX + 1
                       && y - 1 <= mapY && mapY < y + 1 + st.DimY;

            if (!InMaze(s, mapX, mapY))
            {
                if (core)
                {
                    return true;
                }
                continue;
            }

            if (core && !st.SupportsSubmaze(s.Types[mapX, mapY]))
            {
                return true;
            }

            if ((uint)s.Map[mapX, mapY] > 1u)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Nearest of the start and the already spawned structures.
    /// </summary>
    private static (int, int) ClosestLandmark(
        MazeSubmazes.State s, List<Placed> spawned, int x, int y
    )
    {
        (int, int) p = s.Start;

        // Squared distances run from the candidate corner, and only a strictly smaller one wins.
        // Start (0,10), candidate (20,10) and a spawned structure at (15,12) give 29 against 400,
        // so the result is (16,13).
        float dx = s.Start.Item1 - x;
        float dy = s.Start.Item2 - y;
        var best = dx * dx + (dy * dy);

        foreach (var sp in spawned)
        {
            float ddx = sp.X - x;
            float ddy = sp.Y - y;
            var d = ddx * ddx + (ddy * ddy);
            if (d >= best)
            {
                continue;
            }

            p = (sp.X + 1, sp.Y + 1);

            best = d;
        }

        return p;
    }

    private static bool InRect(int x, int y, int rx, int ry, Structure st)
        => x >= rx && x < rx + st.DimX && y >= ry && y < ry + st.DimY;

    private static void ConnectNeighbour(
        MazeSubmazes.State s, int rx, int ry,
        Structure st, int px, int py, int depth)
    {
        // Visits the neighbours of a ring tile that lie outside the structure, recursing first
        // while depth remains. At a Walkable or LandmarkBorder neighbour, it carves the tile
        // sharing a row or column with both. For example, ring tile (5,5) with open (4,4) carves
        // (4,5). A carve inside the recursion does not stop the outer loop.
        for (var dx = -1; dx <= 1; dx++)
        for (var dy = -1; dy <= 1; dy++)
        {
            var nx = px + dx;
            var ny = py + dy;

            if (!InMaze(s, nx, ny) || InRect(nx, ny, rx, ry, st))
            {
                continue;
            }

            if (depth > 0)
            {
                ConnectNeighbour(s, rx, ry, st, nx, ny, depth - 1);
            }

            var tile = s.Map[nx, ny];
            if (tile != Walkable && tile != LandmarkBorder)
            {
                continue;
            }

            if (TryCarve(s, rx, ry, st, px, py, nx, py))
            {
                return;
            }

            if (TryCarve(s, rx, ry, st, px, py, px, ny))
            {
                return;
            }
        }
    }

    private static bool TryCarve(MazeSubmazes.State s, int rx, int ry, Structure st, int ox, int oy, int x, int y)
    {
        // The origin tile itself and tiles inside the structure are never carved.
        if (x == ox && y == oy)
        {
            return false;
        }

        // When Transitions is set, carving is refused unless the 5 by 5 square around the target,
        // clipped to the maze, shares the target's submaze type.
        if (s.Transitions != null)
        {
            for (var tx = x - 2; tx <= x + 2; tx++)
            {
                for (var ty = y - 2; ty <= y + 2; ty++)
                {
                    if (!InMaze(s, tx, ty))
                    {
                        continue;
                    }

                    if (s.Types[tx, ty] != s.Types[x, y])
                    {
                        return false;
                    }
                }
            }
        }
        if (InRect(x, y, rx, ry, st))
        {
            return false;
        }

        s.Map[x, y] = Walkable;

        return true;
    }
}
