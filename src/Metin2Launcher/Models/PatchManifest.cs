/*
 * Describes a patch release: a version, a download base URL, and the files it expects.
 */
namespace Metin2Launcher.Models;

public class PatchManifest
{
    public string Version { get; set; } = "0.0.0";
    public string BaseUrl { get; set; } = "";
    public List<PatchFile> Files { get; set; } = new();
}

public class PatchFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Compared case-insensitively against the hex SHA-256 of the local or downloaded file.
    /// </summary>
    public string Sha256 { get; set; } = "";
}
