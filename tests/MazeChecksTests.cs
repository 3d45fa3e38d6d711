using TellMeCosmetics.Predict;
using Xunit;

namespace Tests;

public class MazeChecksTests
{
    // Two submazes side by side, split between x = 2 and x = 3; a path through walls from one to
    // the other crosses on the horizontal transition tiles at (2,2) and (3,2).
    [Fact]
    public void PathThroughWallsCrossesAHorizontalTransition()
    {
        var s = new MazeSubmazes.State { MazeX = 7, MazeY = 5, PfRows = 7, PfCols = 5, Map = new int[7, 5], Types = new int[7, 5],
            Start = (-9, -9), End = (-9, -9), Transitions = new() { [(2, 2)] = new() { To = 1 }, [(3, 2)] = new() { To = 1 } } };
        for (var x = 3; x < 7; x++)
            for (var y = 0; y < 5; y++)
                s.Types[x, y] = 1;
        var path = new List<(int, int)>();
        Assert.True(MazeChecks.FindPath(s, (0, 2), (6, 2), path, true, true));
        Assert.Contains((2, 2), path);
        Assert.Contains((3, 2), path);
    }
}
