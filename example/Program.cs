// The launcher: does MelonLoader's part and no more. It lays the stand-in game folder down, loads the
// mod from its MelonInfo attribute, applies its Harmony patches, calls its lifecycle and runs frames
// (OnUpdate, coroutines) while it drives the stand-in game's scenes: the lobby, the first offer's
// map, the lobby again, printing what each offer's card shows.
//   dotnet run --project example -- <game folder> [seed:secondSeed:mazeType:contractType[:excludedId,...] ...]
using System.Reflection;
using Il2Cpp;
using Il2Cpp.Install;
using Il2CppRandomGeneration.Contracts;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.InternalUtils;
using MelonLoader.Utils;
using UnityEngine;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: <game folder> [seed:secondSeed:mazeType:contractType[:excludedId,...] ...]");
    return 2;
}

MelonEnvironment.GameRootDirectory = Path.GetFullPath(args[0]);
UnityInformationHandler.GameVersion = Content.GameVersion;
Installer.Install(MelonEnvironment.GameRootDirectory, MelonEnvironment.GameExecutableName);
var offers = args.Length > 1 ? args[1..].Select(Offer).ToArray()
    : [Content.Contract(42, 4242, MazeType.Quarry, ContractType.Long),
       Content.Contract(1187, 6337, MazeType.Hedge, ContractType.Standard),
       Content.Contract(777, 31337, MazeType.Crypt, ContractType.Hardcore)];

var preloaded = false;
MelonLogger.Logged += line => preloaded |= line.StartsWith("Preload: no baseline") || line.StartsWith("Preload: game version") || line.StartsWith("Preload failed");
var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TellMeCosmetics.dll"));
var mod = MelonMod.Load(assembly);
Console.WriteLine($"Loading mod: {mod.Info.Name} v{mod.Info.Version} by {mod.Info.Author}");
mod.HarmonyInstance.PatchAll(assembly);
mod.OnInitializeMelon();
mod.OnLateInitializeMelon();
Frames(() => preloaded, 1500);

Lobby("Lobby");
var map = Content.LoadMap(offers[0]);
Console.WriteLine($"Map: {offers[0]}");
MazeGenerator.instance.GenerateMap();
Frames(() => false, 2);
map.Unload();
Lobby("Lobby again");
return 0;

// The lobby: each offer refreshed as the game does when it shows them, frames until no card is
// loading and no coroutine runs (bounded), then a line per offer.
void Lobby(string title)
{
    var lobby = Content.Lobby(offers);
    var uis = UnityEngine.Object.FindObjectsOfType<ContractUI>();
    foreach (var ui in uis) ui.UpdateUI();
    Console.WriteLine(title + ", as refreshed:");
    foreach (var ui in uis) Console.WriteLine("  " + Describe(ui));
    Frames(() => MelonCoroutines.Count == 0 && uis.All(ui => Card(ui)?.Find("Spinner").gameObject.activeSelf != true), 3000);
    Console.WriteLine(title + ":");
    foreach (var ui in uis) Console.WriteLine("  " + Describe(ui));
    lobby.Unload();
}

void Frames(Func<bool> done, int max)
{
    for (int i = 0; i < max && !done(); i++)
    {
        Time.deltaTime = 1f / 60f;
        mod.OnUpdate();
        MelonCoroutines.Step();
        Thread.Sleep(5);
    }
}

static Transform Card(ContractUI ui) => ui.transform.Find("TMC Contract Cosmetic");

// What the offer's card shows: its text, badge and spinner, and the art drawn into its paper.
static string Describe(ContractUI ui)
{
    var card = Card(ui);
    if (card == null || !card.gameObject.activeSelf) return $"{ui.Contract}: no card";
    var drawn = (card.Find("Paper").GetComponent<MeshRenderer>().sharedMaterial.mainTexture as RenderTexture)?.Drawn ?? [];
    var icon = drawn.FirstOrDefault(d => d.Texture?.name?.StartsWith("Icon ") == true);
    var alt = card.Find("Alt").GetComponent<TextMeshProUGUI>().text;
    return $"{ui.Contract}: card shown, alt '{alt}', NEW {(card.Find("Badge").gameObject.activeSelf ? "yes" : "no")}, "
        + $"silhouette {(icon.Material != null ? "yes" : "no")}, spinner {(card.Find("Spinner").gameObject.activeSelf ? "yes" : "no")}, "
        + $"item {(icon.Texture != null ? icon.Texture.name["Icon ".Length..] : int.TryParse(alt, out _) ? alt : "-")}";
}

static Contract Offer(string text)
{
    var p = text.Split(':');
    return Content.Contract(int.Parse(p[0]), int.Parse(p[1]), Enum.Parse<MazeType>(p[2], true), Enum.Parse<ContractType>(p[3], true),
        p.Length > 4 ? p[4].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(ushort.Parse).ToArray() : []);
}
