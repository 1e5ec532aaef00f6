/*
 * Reads a launcher config from JSON, reports whether the auth port of the active host accepts
 * connections, then brings the client folder up to date from the patch manifest. The manifest step
 * runs only when LoadManifestAsync returns a manifest; on null the script exits with 0 and touches
 * nothing. Only the files that GetOutdatedFilesAsync reports are handed to DownloadFilesAsync, so
 * files that already match are not fetched again.
 */
#:project ../src/Metin2Launcher/Metin2Launcher.csproj
#:property PublishAot=false
// Checks the game server and patches the client folder from a launcher config:
//   dotnet run examples/PatchClient.cs -- launcher.json
using System.Text.Json;
using Metin2Launcher.Models;
using Metin2Launcher.Services;

var configPath = args.Length > 0 ? args[0] : "launcher.json";
// Property names match case-insensitively, so the keys in launcher.json may be written in any
// casing.
var config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(configPath),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

var online = await ServerStatusService.IsOnlineAsync(config.ActiveHost, config.AuthPort);
Console.WriteLine($"{config.ServerName}: {config.ActiveHost}:{config.AuthPort} is {(online ? "online" : "offline")}");

// One HttpClient serves both the manifest request and the file downloads, and it is disposed when
// the script ends.
using var http = new HttpClient();
var manifest = await PatchService.LoadManifestAsync(http, config.PatchManifestUrl);
if (manifest == null)
{
    Console.WriteLine("No PatchManifestUrl: the client is not patched.");
    return 0;
}

var outdated = await PatchService.GetOutdatedFilesAsync(manifest, config.ClientPath);
foreach (var file in outdated) Console.WriteLine($"outdated: {file.Path}");
await PatchService.DownloadFilesAsync(http, manifest, outdated, config.ClientPath, new ProgressPrinter());
Console.WriteLine($"Client is up to date (version {manifest.Version}).");
return 0;

/// <summary>
/// Writes each report synchronously as one console line, with the percentage to one decimal place.
/// </summary>
sealed class ProgressPrinter : IProgress<PatchProgress>
{
    public void Report(PatchProgress value) =>
        Console.WriteLine($"{value.CurrentFile} {value.FilesDone}/{value.FilesTotal} {value.Percent:0.0}%");
}
