/*
 * Tests ScenePreload.ReadAll, which reads maze settings and item pools from the game data folder,
 * keyed by maze type. It takes a filter for which types to read and reports problems through a log
 * callback. Its results must equal what the capture stores when the same type is played. The
 * filter must skip types, a resources file without MazeTypesConfigSO must give nothing, and a
 * broken scene must be logged without stopping the other scenes. Tests that overwrite files work
 * on a copy from CopyOfData, so the installed data stays intact for other tests.
 */
using Il2Cpp.Install;
using Il2CppRandomGeneration.Contracts;
using TellMeCosmetics.Predict;
using TellMeCosmetics.UI;
using Xunit;

namespace Tests;

public class PreloadTests
{
    /// <summary>
    /// Copies every file of the data folder, keeping relative paths, into a fresh folder of its
    /// own.
    /// </summary>
    private static string CopyOfData()
    {
        var copy = Path.Combine(Game.NewFolder(), "Game_Data");
        foreach (var file in Directory.GetFiles(Game.DataDir, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(copy, Path.GetRelativePath(Game.DataDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        return copy;
    }

    // The flat and the bundled map type read from the files give what the same content's live scene
    // gives the capture. Pickup prefabs and the waypoint object are turned, so each holds a
    // rotated Transform beside its script.
    [Fact]
    public void ReadsSettingsAndPoolOfFlatAndBundledScenes()
    {
        _ = Game.Mod;
        var log = new List<string>();
        var read = ScenePreload.ReadAll(Game.DataDir, new Il2CppLayouts(), _ => true, log.Add);
        Assert.Empty(log);
        Assert.Equal([(int)MazeType.Hedge, (int)MazeType.Crypt], read.Keys.Order());
        foreach (var type in new[] { MazeType.Hedge, MazeType.Crypt })
        {
            // Playing the same type lets the capture store its config, so the two Dump texts can
            // be compared.
            Game.Play(Content.Contract(1, 2, type, ContractType.Standard));
            Assert.Equal(MazePipeline.Dump(MazePipeline.Get((int)type)), MazePipeline.Dump(read[(int)type].Maze));
            Assert.Equal(CaptureTests.ContentPool(type), ContractPredictor.Lines(read[(int)type].Pool));
        }
    }

    [Fact]
    public void TypesNotWantedAreNotRead()
    {
        var read = ScenePreload.ReadAll(Game.DataDir, new Il2CppLayouts(), t => t != (int)MazeType.Crypt, _ => { });
        Assert.Equal([(int)MazeType.Hedge], read.Keys);
    }

    [Fact]
    public void FolderWithoutMazeTypesConfigGivesNothing()
    {
        var data = CopyOfData();
        // The resources file is replaced by an empty serialized file, so the config object is
        // missing: one log line and an empty result.
        File.WriteAllBytes(Path.Combine(data, "resources.assets"), new SerializedFileWriter().ToArray());
        var log = new List<string>();
        Assert.Empty(ScenePreload.ReadAll(data, new Il2CppLayouts(), _ => true, log.Add));
        Assert.Equal(["MazeTypesConfigSO not found"], log);
    }

    [Fact]
    public void SceneThatFailsIsLoggedAndOthersStillRead()
    {
        var data = CopyOfData();
        // Writing 64 zero bytes over level1 makes Hedge's scene unreadable. Crypt must still be
        // read, and exactly one line must name maze type 1.
        File.WriteAllBytes(Path.Combine(data, "level1"), new byte[64]);
        var log = new List<string>();
        var read = ScenePreload.ReadAll(data, new Il2CppLayouts(), _ => true, log.Add);
        Assert.Equal([(int)MazeType.Crypt], read.Keys);
        Assert.Single(log, l => l.StartsWith("maze type 1: level1 (MazeHedge) failed"));
    }

    // A loading card shows the spinner read from the game's files, not the "…" fallback.
    [Fact]
    public void LoadingCardShowsSpinnerFromGameFiles()
    {
        var lobby = Content.Lobby([Content.Contract(1, 2, MazeType.Hedge, ContractType.Standard)]);
        var ui = UnityEngine.Object.FindObjectsOfType<ContractUI>()[0];
        ContractItemUI.Show(ui, new ContractItemUI.View { Loading = true });
        var card = ui.transform.Find("TMC Contract Cosmetic");
        Assert.True(card.Find("Spinner").gameObject.activeSelf);
        Assert.NotNull(card.Find("Spinner").GetComponent<UnityEngine.UI.Image>().sprite);
        // An empty Alt text shows that the "…" fallback was not used while loading.
        Assert.Equal("", card.Find("Alt").GetComponent<Il2CppTMPro.TextMeshProUGUI>().text);
        lobby.Unload();
    }
}
