/*
 * Tests the card the mod adds under each lobby ContractUI, found by its "TMC Contract Cosmetic"
 * name, and the predictor behind that card. The UI tests build a lobby from test contracts, call
 * UpdateUI, and step frames until the spinner hides. They then compare the card's drawn icon, NEW
 * badge and silhouette with Predict and the owned items. The prediction tests store small
 * hand-made pools under maze type numbers 20 to 23 and check how chances, the hardcore list,
 * seasonal events and excluded ids decide the result.
 */
using Il2Cpp.Install;
using Il2CppRandomGeneration.Contracts;
using Il2CppTMPro;
using Il2CppValkoGames.Labyrinthine.Misc.TimeInfo;
using TellMeCosmetics.Predict;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static TellMeCosmetics.Predict.ContractPredictor;

namespace Tests;

public class LobbyTests
{
    /// <summary>
    /// Gives null while no card is attached, since Transform.Find returns null for a missing child.
    /// </summary>
    private static Transform Card(ContractUI ui) => ui.transform.Find("TMC Contract Cosmetic");

    // An offer refreshed by the game ends, after frames, with its card showing the predicted item:
    // NEW and a silhouette when the save lacks it and RevealAllItems is off.
    [Fact]
    public void OfferShowsPredictedItem()
    {
        _ = Game.Mod;
        var contract = Content.Contract(777, 31337, MazeType.Crypt, ContractType.Hardcore);
        var lobby = Content.Lobby([contract]);
        var ui = Object.FindObjectsOfType<ContractUI>()[0];
        ui.UpdateUI();
        // Right after UpdateUI the spinner is shown; the prediction completes over later frames,
        // waited on for up to 2000.
        Assert.True(Card(ui).Find("Spinner").gameObject.activeSelf);
        Game.Frames(() => !Card(ui).Find("Spinner").gameObject.activeSelf, 2000);

        // Calling Predict directly gives the id the card should show. It must report that the maze
        // was simulated for this contract.
        var id = Predict(contract, out _, out var simulated);
        Assert.True(simulated);
        Assert.True(Card(ui).gameObject.activeSelf);
        // The Paper material's render texture records each texture drawn onto it, and exactly one
        // of these must be an item icon.
        var drawn = ((RenderTexture)Card(ui).Find("Paper").GetComponent<MeshRenderer>().sharedMaterial.mainTexture).Drawn;
        var icon = drawn.Single(d => d.Texture.name.StartsWith("Icon "));
        Assert.Equal("Icon " + id, icon.Texture.name);
        var owned = Content.Owned.Contains(id.Value);
        Assert.Equal(!owned, Card(ui).Find("Badge").gameObject.activeSelf);
        // An unowned item is drawn with a material, the silhouette, and shows the badge; an owned
        // item has neither.
        Assert.Equal(!owned, icon.Material != null);
        lobby.Unload();
    }

    // A map type whose pool is unknown shows "?" and the shared note.
    [Fact]
    public void UnknownMapTypeShowsQuestionMark()
    {
        _ = Game.Mod;
        var lobby = Content.Lobby([Content.Contract(5, 6, MazeType.Cellar, ContractType.Standard)]);
        var ui = Object.FindObjectsOfType<ContractUI>()[0];
        ui.UpdateUI();
        Assert.Equal("?", Card(ui).Find("Alt").GetComponent<TextMeshProUGUI>().text);
        Assert.True(ui.transform.parent.Find("TMC Note").gameObject.activeSelf);
        lobby.Unload();
    }

    // The frontmost stamp is moved clear of a shown card and put back when the card hides, also
    // when its renderer sits on a child of the stamp object.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StampMovedClearOfTheCardAndPutBack(bool rendererOnChild)
    {
        var lobby = Content.Lobby([Content.Contract(1, 2, MazeType.Hedge, ContractType.Standard)]);
        var ui = Object.FindObjectsOfType<ContractUI>()[0];
        var stamp = ui.stamps[0].transform;
        // The stamp is moved under a new holder, keeping its world position, and the holder
        // becomes the stamp entry, so the renderer now sits on a child.
        if (rendererOnChild)
        {
            var holder = new GameObject("Stamp Holder").transform;
            holder.SetParent(ui.transform, false);
            stamp.SetParent(holder, true);
            ui.stamps = new[] { holder.gameObject };
        }
        var home = stamp.position;
        // A view with AltIcon shows the card; the empty View below hides it, and the stamp must
        // return to within 1e-4 of its start.
        TellMeCosmetics.UI.ContractItemUI.Show(ui, new() { AltIcon = "101" });
        Assert.True((stamp.position - home).magnitude > 0.01f);
        TellMeCosmetics.UI.ContractItemUI.Show(ui, new());
        Assert.False(Card(ui).gameObject.activeSelf);
        Assert.True((stamp.position - home).magnitude < 1e-4f);
        lobby.Unload();
    }

    /// <summary>
    /// The pool is stored only when the maze type has none, so the first pool under a number stays
    /// for the whole run; that is why each test uses its own number. The second seed is seed * 7 +
    /// 3, so seed 2 gives 17.
    /// </summary>
    private static int? PredictFor(int mazeType, Pool pool, ContractType type, int seed, params ushort[] excluded)
    {
        StoreIfMissing(mazeType, pool);
        return Predict(Content.Contract(seed, seed * 7 + 3, (MazeType)mazeType, type, excluded), out _, out _);
    }

    private static readonly Entry[] TwoItems = [new(7, 1f), new(8, 1f)];

    [Fact]
    public void ExcludedIdIsNeverTheResult()
    {
        // Over 40 seeds with equal weights, 7 comes up at least once; with 7 excluded, every seed
        // gives 8.
        var pool = new Pool([1f, 1f, 1f], TwoItems, [], []);
        var seeds = Enumerable.Range(1, 40).ToList();
        Assert.Contains(7, seeds.Select(s => PredictFor(20, pool, ContractType.Standard, s)));
        Assert.All(seeds, s => Assert.Equal(8, PredictFor(20, pool, ContractType.Standard, s, 7)));
    }

    [Fact]
    public void ChanceDecidesWhetherAnythingIsAwarded()
    {
        // The chance is chosen by contract type: Standard reads 0f and always gets null, while
        // Long reads 1f and always gets an item.
        var pool = new Pool([0f, 1f], TwoItems, TwoItems, []);
        Assert.All(Enumerable.Range(1, 20), s => Assert.Null(PredictFor(21, pool, ContractType.Standard, s)));
        Assert.All(Enumerable.Range(1, 20), s => Assert.NotNull(PredictFor(21, pool, ContractType.Long, s)));
        // A contract type past the chance array gets no prediction.
        Assert.All(Enumerable.Range(1, 20), s => Assert.Null(PredictFor(21, pool, ContractType.Hardcore, s)));
    }

    [Fact]
    public void HardcoreDrawsFromTheHardcoreList()
    {
        // Each list holds a single item, so the result shows which list was drawn from: 2 for
        // hardcore, 1 for standard.
        var pool = new Pool([1f, 1f, 1f], [new(1, 1f)], [new(2, 1f)], []);
        Assert.Equal(2, PredictFor(22, pool, ContractType.Hardcore, 1));
        Assert.Equal(1, PredictFor(22, pool, ContractType.Standard, 1));
    }

    // An active event's pool replaces the list when its own draw passes, never for hardcore.
    [Fact]
    public void SeasonalPoolReplacesTheListWhenItsDrawPasses()
    {
        // Autumn's pool has chance 1 and item 9; Winter's has chance 0 and item 10, so its draw
        // never passes and the normal item 1 comes back.
        var pool = new Pool([1f, 1f, 1f], [new(1, 1f)], [new(2, 1f)],
            [new((int)SeasonalEventType.Autumn, 1f, [new(9, 1f)]), new((int)SeasonalEventType.Winter, 0f, [new(10, 1f)])]);
        try
        {
            Assert.Equal(1, PredictFor(23, pool, ContractType.Standard, 1));
            SeasonalEventsTimeHandler.SetActive(SeasonalEventType.Autumn, DateTimeOffset.UtcNow.AddDays(1));
            Assert.Equal(9, PredictFor(23, pool, ContractType.Standard, 1));
            Assert.Equal(2, PredictFor(23, pool, ContractType.Hardcore, 1));
            SeasonalEventsTimeHandler.SetActive(SeasonalEventType.Winter, DateTimeOffset.UtcNow.AddDays(1));
            Assert.Equal(1, PredictFor(23, pool, ContractType.Standard, 1));
        }
        finally { SeasonalEventsTimeHandler.SetActive(SeasonalEventType.None, default); }
    }
}
