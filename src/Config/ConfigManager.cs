/*
 * Lazily builds one shared GameplayConfig the first time Instance is read, backed by a "Gameplay"
 * preferences category stored in TellMeCosmetics.cfg under MelonLoader's user data directory.
 * GameplayConfig then registers three boolean switches on that category, each defaulting to false.
 */
using MelonLoader;
using MelonLoader.Utils;
using System.IO;
using System.Text.Json;

namespace TellMeCosmetics.Config
{
    public static class ConfigManager
    {
        private static readonly string configPath = Path.Combine(MelonEnvironment.UserDataDirectory, "TellMeCosmetics.cfg");
        private static GameplayConfig instance;
        /// <summary>
        /// Load runs only while instance is null, so later reads return the same object and the
        /// category is created once.
        /// </summary>
        public static GameplayConfig Instance => instance ?? (instance = Load());

        private static GameplayConfig Load()
        {
            var cat = MelonPreferences.CreateCategory("Gameplay");
            // Points the category at the custom file before GameplayConfig adds its entries.
            cat.SetFilePath(configPath);

            return new GameplayConfig(cat);
        }
    }

    public class GameplayConfig
    {
        public MelonPreferences_Entry<bool> RevealAll { get; set; }
        public MelonPreferences_Entry<bool> DebugMazeTests { get; set; }
        public MelonPreferences_Entry<bool> DebugPerfTest { get; set; }

        public GameplayConfig(MelonPreferences_Category category)
        {
            RevealAll = category.CreateEntry("RevealAllItems", false);
            DebugMazeTests = category.CreateEntry("DebugMazeTests", false,
                description: "Compare every maze generation step against the game and log MATCH/MISMATCH (slower map loading)");
            DebugPerfTest = category.CreateEntry("DebugPerfTest", false,
                description: "Time 100 maze simulations per maze type in the lobby and log ⏱️Perf (the lobby stutters while it runs)");
        }
    }
}
