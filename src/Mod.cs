using HarmonyLib;
using Il2CppCharacterCustomization;
using Il2CppRandomGeneration.Contracts;
using MelonLoader;
using TellMeCosmetics.Config;
using TellMeCosmetics.Predict;
using TellMeCosmetics.UI;

namespace TellMeCosmetics;

/// <summary>
/// The mod MelonLoader creates: reads the settings and starts the preload, and shows each contract
/// offer's predicted cosmetic whenever the game refreshes the offer.
/// </summary>
public class Mod : MelonMod
{
    // Offers whose prediction is still simulating; polled every frame until it completes.
    private static readonly HashSet<ContractUI> pending = new();

    public override void OnInitializeMelon() => ScenePreload.Start(ConfigManager.Instance.DebugMazeTests.Value);

    public override void OnLateInitializeMelon()
    {
        if (ConfigManager.Instance.DebugMazeTests.Value) GameRandomTest.Run();
    }

    public override void OnUpdate()
    {
        foreach (var ui in pending.ToList()) Refresh(ui);
        foreach (var ui in UnityEngine.Object.FindObjectsOfType<ContractUI>()) ContractItemUI.Spin(ui);
    }

    [HarmonyPatch(typeof(ContractUI), nameof(ContractUI.UpdateUI))]
    private static class UpdateUIPatch
    {
        private static void Postfix(ContractUI __instance) => Refresh(__instance);
    }

    private static void Refresh(ContractUI ui)
    {
        // An offer destroyed since, or one without a contract, is dropped.
        if (ui == null || ui.Contract == null) { pending.Remove(ui); return; }
        var id = ContractPredictor.Predict(ui.Contract, false, out _, out _, out var waiting);
        if (waiting) pending.Add(ui); else pending.Remove(ui);
        ContractItemUI.Show(ui, ContractPredictor.GetPool((int)ui.Contract.MazeType) == null ? new() { AltIcon = "?" }
            : waiting ? new() { Loading = true } : id is int item ? View(item) : new());
    }

    // The item as the player's collection and save show it.
    private static ContractItemUI.View View(int id)
    {
        var manager = CustomizationManager.Instance;
        var item = manager.Collection.Items.ToArray().FirstOrDefault(i => i.ItemID == id);
        var owned = manager.CustomizationSave.IsItemUnlocked(id);
        return new()
        {
            Icon = item?.Icon,
            Frame = item == null ? null : manager.Collection.GetFrameSprite(item.ItemRarity),
            AltIcon = item?.Icon == null ? id.ToString() : null,
            New = !owned,
            Silhouette = !owned && !ConfigManager.Instance.RevealAll.Value,
        };
    }
}
