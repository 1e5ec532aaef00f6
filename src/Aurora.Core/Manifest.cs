/*
 * Describes the manifest the server publishes: the pack version, a base URL for downloads, and
 * each file's install-relative path with '/' separators, expected SHA-256, size and category. The
 * shown code uses size only for progress totals.
 */
namespace Aurora.Core;

public enum FileCategory
{
    Plugin,
    Config
}

public sealed class ModFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public FileCategory Category { get; set; }
}

public sealed class ModManifest
{
    public string? LauncherVersion { get; set; }
    public string? LauncherUrl { get; set; }
    public string PackName { get; set; } = "Aurora Modpack";
    public string PackVersion { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public List<ModFile> Files { get; set; } = new();
}
