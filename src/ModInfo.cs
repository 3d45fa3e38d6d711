/*
 * Supplies the name, version and author that the MelonInfo attribute registers for the Mod class.
 */
using MelonLoader;

[assembly: MelonInfo(typeof(TellMeCosmetics.Mod), ModInfo.Name, ModInfo.Version, ModInfo.Author)]

internal static class ModInfo
{
    public const string Name = "Tell Me Cosmetics";
    public const string Version = "1.0.3";
    public const string Author = "EvlaRa";
}
