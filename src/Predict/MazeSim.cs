/*
 * Rebuilds a maze layout and its start and end pieces from the same inputs the game generator
 * uses. DataFromDimensions drives everything. It fills the map either with Kruskal seeded from
 * Seed, or with GenerateMaze plus an optional Kruskal patch from InsertSubGenerations seeded from
 * SecondSeed. One UnityRandom built from Seed is shared by GenerateMaze and every PieceCfg call,
 * so its Value reads must keep the order written here. EdgePoint then scans near an edge for the
 * start, and up to 20 times for an end kept away from the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TellMeCosmetics.Predict;

/// <summary>
/// This game's own logic resimulated in pure C#.
/// Input: generator inputs → Output: the whole map + start/end descriptor.
/// </summary>
public static class MazeSim
{
    /// <summary>
    /// Maze type ids, compared against the int cast of the game's contract type. Type 3 builds the
    /// whole map with Kruskal; type 13 also accepts wall tiles for the pieces.
    /// </summary>
    private const int KruskalMaze = 3, WallsAllowedMaze = 13;

    private const int Walkable = 0;
    private const int Wall = 1;

    /// <summary>
    /// Sub-generation settings. InsertSubGenerations may lower RadiusMax, RadiusMin and Chance in
    /// place on this object.
    /// </summary>
    public sealed class Sub
    {
        public float Chance; public int RadiusMin;
        public int RadiusMax; public float RadiusMaxMapPercent;
    }

    /// <summary>
    /// Rows and Cols bound the piece search and size the Kruskal map, while MapX and MapY size the
    /// other maps. Prev, when set, supplies the end fields of the result.
    /// </summary>
    public sealed class Input
    {
        public int Seed, SecondSeed, MazeType, Rows, Cols, MapX, MapY;
        public int MinStartToEnd, MinEdge;
        public float Threshold;
        public Sub? Sub; public Result? Prev;
    }

    /// <summary>
    /// Map is indexed [row, column]. Start and End are (row, column) points one step outside a
    /// checked cell, and the Euler values are angles in degrees.
    /// </summary>
    public sealed class Result
    {
        public int[,] Map = null!;
        public (int x, int y) Start, StartDir, End, EndDir;
        public int StartEuler, EndEuler;
    }

    /// <summary>
    /// A Kruskal set member. All cells of one set share a single Cells list and the same SetID, so
    /// Join can test and merge sets directly.
    /// </summary>
    private sealed class Cell
    {
        public int SetID; public List<Cell> Cells;

        public Cell(int id)
        {
            SetID = id;
            Cells = new List<Cell> { this };
        }
    }

    /// <summary>
    /// Allowed lists the tile values accepted at the checked cell. MoveOnX picks which coordinate
    /// sweeps, StartFromZero picks the low or high edge, and StartPos is the sweep's centre.
    /// </summary>
    private sealed class PieceConfig
    {
        public List<int> Allowed = default!;
        public bool MoveOnX, StartFromZero;
        public int StartPos;
    }

    public static Result DataFromDimensions(Input inp)
    {
        var r = new Result();

        if (inp.Prev != null)
        {
            r.End = inp.Prev.End; r.EndDir = inp.Prev.EndDir;
            r.EndEuler = inp.Prev.EndEuler;
        }

        // 1st sequence
        var ur = new UnityRandom(inp.Seed);

        // Kruskal mode seeds its own NetRandom from Seed, with Cols as width and Rows as height,
        // giving a [Rows, Cols] map. ur is never read on this path, because PieceCfg returns
        // before drawing for this type.
        if (inp.MazeType == KruskalMaze)
        {
            r.Map = Kruskal(
                new NetRandom(inp.Seed)
                , inp.Cols, inp.Rows
            );
        }
        else
        {
            r.Map = new int[inp.MapX, inp.MapY];
            // GenerateMaze must run before any PieceCfg call, because the piece draws have to
            // follow the maze draws on the same ur.
            GenerateMaze(r.Map, inp.Threshold, ur);
            // The patch uses its own generator seeded from SecondSeed, so it does not shift ur's
            // sequence.
            InsertSubGenerations(r.Map, inp); // 2nd sequence
        }

        var sp = PieceCfg(inp, true, ur);

        r.StartEuler = 0;

        // The start has no exclusion point, so the distance 5 is never consulted. A failed search
        // leaves Start at (0,0) with euler 0.
        EdgePoint(
            r.Map
            , inp, sp, ref r.StartEuler
            , out r.Start, ref r.StartDir
            , false, default, 5
        );

        // Each end try draws a fresh config, which is three more ur reads outside Kruskal mode. If
        // all 20 tries fail, End keeps Prev's value, or (0,0) without Prev.
        for (var i = 0; i < 20; i++)
        {
            var ep = PieceCfg(inp, false, ur);
            var eu = 0;

            (int, int) endD = (0, 0), endP;
            if (EdgePoint(
                    r.Map
                    , inp, ep, ref eu
                    , out endP, ref endD
                    , true, r.Start, inp.MinStartToEnd
                ))
            {
                r.End = endP; r.EndDir = endD;
                // End faces the opposite way from the search angle: 0 becomes 180, 180 becomes 0,
                // and any other value is negated, so 90 becomes -90.
                r.EndEuler = eu == 0 ? 180 : eu != 180 ? -eu : 0;
                break;
            }
        }

        return r;
    }

    /// <summary>
    /// Walls the outer ring, then gives interior cells with both coordinates even a chance to
    /// become a wall plus one neighbour.
    /// </summary>
    private static void GenerateMaze(int[,] m, float t, UnityRandom ur)
    {
        int sx = m.GetLength(0) - 1, sy = m.GetLength(1) - 1;

        for (var x = 0; x <= sx; x++)
        {
            for (var y = 0; y <= sy; y++)
            {
                if (x == 0 || y == 0 || x == sx || y == sy)
                {
                    m[x, y] = Wall;

                    continue;
                }

                // Because the parity test comes first, only even-even cells consume a draw. A draw
                // at or below t leaves the cell open.
                if ((x | y) % 2 != 0 || ur.Value <= t)
                {
                    continue;
                }

                m[x, y] = Wall;

                // The first draw picks horizontal (at least 0.5) or vertical, and a second draw
                // picks the sign. Example with t 0.3 at (2,4): the draws 0.7, 0.2, 0.6 wall (2,4)
                // and (2,5).
                var dx = ur.Value >= 0.5f
                            ? ur.Value >= 0.5f
                                  ? 1
                                  : -1
                            : 0;

                var dy = dx != 0
                             ? 0
                             : ur.Value >= 0.5f
                                 ? 1
                                 : -1;

                // x and y are even and strictly inside, so the neighbour stays within 1..sx and
                // 1..sy.
                m[x + dx, y + dy] = Wall;
            }
        }
    }

    /// <summary>
    /// Overwrites a square of the map with a Kruskal patch when a draw falls within Chance. The
    /// chance, radius, patch maze and centre all come from one generator, in that order.
    /// </summary>
    private static void InsertSubGenerations(int[,] m, Input inp)
    {
        Sub? ss = inp.Sub;

        if (ss == null)
        {
            return;
        }

        // Caps RadiusMax at a fraction of the mean side. Cols 30, Rows 20 and 0.2 give (50 * 0.5 *
        // 0.2) = 5, and the cap is written back into inp.Sub.
        if (0f < ss.RadiusMaxMapPercent)
        {
            var capped
                = (int)((
                               inp.Cols + inp.Rows
                           ) * 0.5f * ss.RadiusMaxMapPercent);

            if (ss.RadiusMax > capped)
            {
                ss.RadiusMax = capped;
            }
        }

        // An inverted range zeroes Chance and collapses the range to RadiusMax.
        if (ss.RadiusMax < ss.RadiusMin)
        {
            ss.Chance = 0f;
            ss.RadiusMin = ss.RadiusMax;
        }

        // Generating sequence of the sub-generation
        var rnd = new NetRandom(inp.SecondSeed + 1693);

        // The chance draw is taken before this check, so the generator advances once even when the
        // patch is skipped.
        if (!(rnd.NextDouble() <= ss.Chance))
        {
            return;
        }

        // Keeps the patch inside the maze: Rows 20 and Cols 30 give cap 9.
        var cap = Math.Min(inp.Rows, inp.Cols) / 2 - 1;
        var rad = rnd.Next(ss.RadiusMin, ss.RadiusMax);
        rad = rad < 0 ? 0 :
            rad > cap ? cap : rad;
        // The Kruskal grid is 2 larger than the 2*rad square copied in, so its outer ring is never
        // used. rad 3 builds an 8 by 8 maze and copies indexes 1..6 on both axes.
        var mSize = (rad * 2) + 2;

        var sub = Kruskal(rnd, mSize, mSize);

        // The centre draws come after the Kruskal draws, row first, and leave rad+1 tiles on each
        // side.
        var cy = rnd.Next(rad + 1, inp.Rows - rad - 1);
        var cx = rnd.Next(rad + 1, inp.Cols - rad - 1);

        // Fills rows cy-rad..cy+rad-1 and columns cx-rad..cx+rad-1. The patch's first index
        // follows the column offset and its second the row offset, and cells outside Rows by Cols
        // are skipped.
        for (var i = 0; i < rad * 2; i++)
        for (var j = -rad; j < rad; j++)
        {
            int fy = cy - rad + i,
                fx = cx + j;

            if (fx < 0 || fy < 0
                       || fx >= inp.Cols
                       || fy >= inp.Rows)
            {
                continue;
            }

            Set(m, fy, fx, sub[rad + 1 + j, i + 1]);
        }
    }

    private static void Set(int[,] m, int x, int y, int v)
    {
        if ((uint)x < (uint)m.GetLength(0)
            && (uint)y < (uint)m.GetLength(1))
        {
            m[x, y] = v;
        }
    }

    /// <summary>
    /// Builds a w by h maze indexed [y, x] with randomized Kruskal. Odd-odd cells start open, each
    /// in its own set, and walls between them are removed in random order when they separate two
    /// sets. rnd is drawn once per wall and nowhere else.
    /// </summary>
    private static int[,] Kruskal(NetRandom rnd, int w, int h)
    {
        var maze = new int[h, w];
        var cells = new Cell[h, w];

        // Returns null outside the grid and at every position that is not an odd-odd cell. This
        // makes Join a no-op on the axis that does not cross the wall.
        Cell? At(int x, int y) =>
            x < 0 || x >= w || y < 0 || y >= h ? null : cells[y, x];

        // Merges a's set into j's. It carves the wall, then moves and relabels each of a's cells,
        // keeping one list and one SetID per set. Equal SetIDs mean the cells are already
        // connected, so the wall stays.
        void Join(Cell? a, Cell? j, int wx, int wy)
        {
            if (a == null || j == null || a.SetID == j.SetID)
            {
                return;
            }

            maze[wy, wx] = Walkable;
            var arr = j.Cells;

            foreach (var c in a.Cells.ToArray())
            {
                arr.Add(c); c.SetID = j.SetID; c.Cells = arr;
            }
        }

        var walls = new List<(int, int)>(w * h / 2);
        var setCount = 0;

        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            maze[y, x] = Wall;
            
            // Only odd-odd positions become cells. For example, (1,1) and (3,1) are cells, and
            // (2,1) between them is a wall candidate.
            if ((x & y & 1) == 0)
            {
                continue;
            }

            maze[y, x] = Walkable;
            cells[y, x] = new Cell(setCount += 1);

            // Each cell queues its right and lower walls. A queued wall on the last index has no
            // cell beyond it, so it is never carved.
            if (x + 1 < w)
            {
                walls.Add((x + 1, y));
            }

            if (y + 1 < h)
            {
                walls.Add((x, y + 1));
            }
        }

        while (walls.Count > 0)
        {
            // RemoveAt keeps the remaining walls in order, and the indexes of later draws depend
            // on that order.
            var pick = rnd.Next(walls.Count);
            var (wx, wy) = walls[pick];
            walls.RemoveAt(pick);

            // A wall at even x and odd y links the left and right cells, and one at odd x and even
            // y links the cells above and below. The other call meets a null cell.
            Join(At(wx - 1, wy), At(wx + 1, wy), wx, wy);
            Join(At(wx, wy - 1), At(wx, wy + 1), wx, wy);
        }

        return maze;
    }

    /// <summary>
    /// Structure config generation logic
    /// </summary>
    private static PieceConfig PieceCfg(Input inp, bool isStart, UnityRandom ur)
    {
        // Walkable is always accepted, and type 13 adds Wall.
        var cfg = new PieceConfig { Allowed = new List<int> { Walkable } };

        // Kruskal layouts take no draws. The start scans the low edge centred at 0, and the end
        // scans the high edge centred at the longer side's size.
        if (inp.MazeType == KruskalMaze)
        {
            cfg.MoveOnX = inp.Rows < inp.Cols;
            cfg.StartFromZero = isStart;
            cfg.StartPos = isStart ? 0 : inp.Rows < inp.Cols ? inp.Cols : inp.Rows;

            return cfg;
        }

        if (inp.MazeType == WallsAllowedMaze)
        {
            cfg.Allowed.Add(Wall);
        }

        // Three ur reads in fixed order: axis, edge side, then a band that centres the sweep at 0,
        // half or all of the size. For example, MoveOnX with Cols 40 and band 0.5 gives StartPos
        // 20.
        cfg.MoveOnX = ur.Value > 0.5f;
        cfg.StartFromZero = ur.Value > 0.5f;

        var size = cfg.MoveOnX ? inp.Cols : inp.Rows;
        var band = ur.Value;
        cfg.StartPos = band < 0.33f ? 0 : band < 0.66f ? size / 2 : size;

        return cfg;
    }

    //
    // Edge point search for the start and end pieces
    //
    private static bool EdgePoint(
        int[,] m,
        Input inp, PieceConfig cfg, ref int euler,
        out (int, int) point,
        ref (int, int) dir,
        bool hasExcl, (int, int) excl, int minDist
    )
    {
        // Sweeps two lines near one edge for a cell passing EdgeOk. The piece point is one step
        // further outward and must be in bounds and pass DoesNotUnlockStart. If both lines fail,
        // point and euler become zero.
        dir = (0, 0);
        var mx = Math.Max(inp.Rows, inp.Cols);
        var edge = inp.MinEdge;

        var orig = new int[2];
        var pos = new int[2];

        var step = mx;

        for (var stepIdx = 0; stepIdx <= 1; stepIdx++)
        {
            step--;
            int fixedPos = cfg.StartFromZero ? stepIdx : step;

            // This is a spiral: inside edges around "cfg.StartPos" (+-i)
            for (var i = 0; i < mx; i++)
            {
                // The sweep is clamped to [edge, size-edge]. StartPos 20, edge 3 and size 40 give
                // 20,20 then 19,21 up to 3,37, after which both ends stay at 3 and 37.
                var nlo = cfg.StartPos - i;
                var nhi = cfg.StartPos + i;

                // Without MoveOnX the row is fixed and the column sweeps over Cols. With it, the
                // column is fixed and the row sweeps over Rows.
                if (!cfg.MoveOnX)
                {
                    pos[0] = ClampToEdge(nlo, inp.Cols, edge);
                    pos[1] = ClampToEdge(nhi, inp.Cols, edge);
                    orig[0] = orig[1] = fixedPos;
                }
                else
                {
                    orig[0] = ClampToEdge(nlo, inp.Rows, edge);
                    orig[1] = ClampToEdge(nhi, inp.Rows, edge);
                    pos[0] = pos[1] = fixedPos;
                }

                for (var side = 0; side < 2; side++)
                {
                    var x = orig[side];
                    var y = pos[side];

                    if (!EdgeOk(x, y, m, inp, cfg, hasExcl, excl, minDist))
                    {
                        continue;
                    }

                    // Steps are -1 on the low edge and +1 on the high one. A row step gives 90
                    // (low) or -90 (high), and a column step gives 0 (low) or 180 (high).
                    var sg = cfg.StartFromZero ? -1 : 1;
                    if (!cfg.MoveOnX)
                    {
                        x += sg;
                        euler = sg * -90;
                        dir = (sg, 0);
                    }
                    else
                    {
                        y += sg;
                        euler = (sg + 1) * 90;
                        dir = (0, sg);
                    }

                    if (!InBounds(x, y, inp)
                        || !DoesNotUnlockStart(dir, x, y, m, cfg, inp))
                    {
                        continue;
                    }

                    point = (x, y);

                    return true;
                }
            }
        }

        euler = 0;
        point = (0, 0);

        return false;
    }

    // ---- tiny helpers ---------

    private static int ClampToEdge(int a, int size, int edge)
        => a >= edge ? Math.Min(a, size - edge) : edge;

    /// <summary>
    /// x is bounded by Rows and y by Cols, matching [row, column] indexing.
    /// </summary>
    private static bool InBounds(int x, int y, Input inp)
        => x >= 0 && y >= 0 && x < inp.Rows && y < inp.Cols;

    /// <summary>
    /// Reads outside the array count as Walkable, so a map smaller than Rows by Cols is read
    /// without an exception.
    /// </summary>
    private static int MapAt(int[,] m, int x, int y)
        => (uint)x >= (uint)m.GetLength(0)
           || (uint)y >= (uint)m.GetLength(1)
            ? Walkable
            : m[x, y];

    private static bool IsAllowed(PieceConfig c, int v)
        => c.Allowed.Contains(v);

    /// <summary>
    /// With an exclusion point, the cell must be farther than minDist on at least one axis. Start
    /// (0,10) and candidate (0,30) with minDist 15 pass on the column gap of 20.
    /// </summary>
    private static bool EdgeOk(
        int x, int y, int[,] m, Input inp, PieceConfig cfg,
        bool hasExcl, (int, int) excl, int minDist
    )
    {
        if (!InBounds(x, y, inp) || !IsAllowed(cfg, MapAt(m, x, y)))
        {
            return false;
        }

        return !hasExcl
            || Math.Abs(excl.Item1 - x) > minDist
            || minDist < Math.Abs(excl.Item2 - y);
    }

    /// <summary>
    /// Checks 11 cells one more step along d, spread -5..5 across it. Any in-bounds allowed tile
    /// rejects the point. With d (-1,0) at (0,7), all checked cells are on row -1 and out of
    /// bounds, so the point passes.
    /// </summary>
    private static bool DoesNotUnlockStart(
        (int, int) d, int px, int py,
        int[,] m, PieceConfig cfg, Input inp
    )
    {
        for (var i = -5; i <= 5; i++)
        {
            var x = px + d.Item1 + (d.Item2 * i);
            var y = py + d.Item2 + (d.Item1 * i);

            if (InBounds(x, y, inp) && IsAllowed(cfg, MapAt(m, x, y)))
            {
                return false;
            }
        }

        return true;
    }
}
