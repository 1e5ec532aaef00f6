/*
 * Holds fixed settings shared across the launcher: the manifest address, the pack's display name,
 * and the game's identifiers.
 */
namespace Aurora.Core;

/// <summary>App-wide constants.</summary>
public static class AppConfig
{
    public const string ManifestUrl = "https://play.modpack.example:8410/manifest.json";

    public const string PackDisplayName = "Aurora Episode III";
    public const int SteamAppId = 892970; // Valheim
    public const string GameExeName = "valheim.exe";
}
