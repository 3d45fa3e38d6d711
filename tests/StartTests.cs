using Xunit;

namespace Tests;

public class StartTests
{
    // A first start writes the settings with their defaults; a value edited in the file is what the
    // next start reads, and with DebugMazeTests on the debug patches apply.
    [Fact]
    public void SettingsFileWrittenThenRead()
    {
        var folder = Game.NewFolder();
        var first = Game.Launch(folder);
        Assert.Contains("Loading mod: Tell Me Cosmetics v1.0.3 by EvlaRa", first);
        var cfg = Path.Combine(folder, "UserData", "TellMeCosmetics.cfg");
        var text = File.ReadAllText(cfg);
        Assert.Contains("[Gameplay]", text);
        foreach (var entry in new[] { "RevealAllItems", "DebugMazeTests", "DebugPerfTest" })
            Assert.Contains(entry + " = false", text);
        Assert.Contains("# Compare every maze generation step", text);
        Assert.DoesNotContain("🧪", first);

        File.WriteAllText(cfg, text.Replace("DebugMazeTests = false", "DebugMazeTests = true"));
        var second = Game.Launch(folder);
        Assert.Contains("🧪GameRandom MATCH", second);
        Assert.Contains("🧪Structures ", second);
        Assert.Contains("DebugMazeTests = true", File.ReadAllText(cfg));
    }
}
