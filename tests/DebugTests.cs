using Xunit;

namespace Tests;

public class DebugTests
{
    // A map played after the preload logs the preload check's MATCH and a line from every check.
    [Fact]
    public void DebugMazeTestsLogEveryCheck()
    {
        var folder = Game.NewFolder();
        Game.WriteSettings(folder, "DebugMazeTests = true");
        var output = Game.Launch(folder, "1187:6337:Hedge:Standard");
        Assert.Contains("🧪Preload maze type 1 config MATCH", output);
        Assert.Contains("🧪Preload maze type 1 pool MATCH", output);
        foreach (var check in new[] { "GameRandom", "MazeSim", "Submaze", "Structures", "InvalidTransitions", "ExitReachable",
            "UnreachableAreas", "UnreachableLandmarks", "RequiredLandmarks", "Safezones", "Patrol", "Waypoints", "ObjectiveSet" })
            Assert.Contains("🧪" + check + " ", output);
    }

    // The lobby benches each maze type once it is predicted: one Perf line of 100 runs per type.
    [Fact]
    public void DebugPerfTestLogsOneLinePerMazeType()
    {
        var folder = Game.NewFolder();
        Game.WriteSettings(folder, "DebugPerfTest = true");
        var output = Game.Launch(folder, "1:2:Quarry:Standard", "3:4:Hedge:Standard", "5:6:Hedge:Long", "7:8:Crypt:Standard");
        var lines = output.Split('\n').Where(l => l.Contains("⏱️Perf")).ToList();
        Assert.Equal(["type=1", "type=3", "type=4"], lines.Select(l => l.Split(' ').First(w => w.StartsWith("type="))).Order());
        Assert.All(lines, l => Assert.Contains("runs=100", l));
    }
}
