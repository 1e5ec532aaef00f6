/*
 * Brings the game client in line with a server-published manifest and checks whether a server is
 * reachable. LoadManifestAsync fetches and parses the manifest, or gives null when no URL is set.
 * GetOutdatedFilesAsync picks the files whose local copy is missing or has a different hash.
 * DownloadFilesAsync fetches only those, reporting progress weighted by byte size. Each file is
 * written to a ".part" file and replaces the real file only after its hash matches, so a failed
 * file leaves the previous copy in place.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Metin2Launcher.Models;

namespace Metin2Launcher.Services;

public static class PatchService
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Načte manifest ze serveru. Null když URL manifestu není zadána (nepatchuje se).</summary>
    public static async Task<PatchManifest?> LoadManifestAsync(HttpClient http, string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        var json = await http.GetStringAsync(url);
        // Property matching ignores case, so "files" and "Files" both bind.
        return JsonSerializer.Deserialize<PatchManifest>(json, Options);
    }

    /// <summary>Vrátí soubory, které v klientovi chybí nebo se liší od manifestu.</summary>
    public static async Task<List<PatchFile>> GetOutdatedFilesAsync(PatchManifest manifest, string clientPath)
    {
        var outdated = new List<PatchFile>();
        foreach (var file in manifest.Files)
        {
            // Manifest paths use '/', which is converted to the local separator. Because of the
            // short-circuit, hashing only happens for files that exist.
            var local = Path.Combine(clientPath, file.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(local) || !string.Equals(await ComputeSha256Async(local), file.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                outdated.Add(file);
        }
        return outdated;
    }

    /// <summary>
    /// Stáhne zastaralé soubory ze serveru.
    /// Po stažení vždy ověří SHA-256 a vadný soubor smaže.
    /// </summary>
    public static async Task DownloadFilesAsync(
        HttpClient http,
        PatchManifest manifest,
        IReadOnlyList<PatchFile> files,
        string clientPath,
        IProgress<PatchProgress> progress,
        CancellationToken ct = default)
    {
        // Makes the base end in exactly one slash, so "base//" becomes "base/".
        var baseUrl = manifest.BaseUrl.TrimEnd('/') + "/";
        // Each file counts at least 1 byte: sizes 0 and 500 give a total of 501. This keeps the
        // percentage defined when all sizes are zero.
        var totalBytes = files.Sum(f => Math.Max(f.Size, 1));
        long doneBytes = 0;

        for (int i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var localPath = Path.Combine(clientPath, file.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            progress.Report(new PatchProgress(file.Path, i, files.Count, 100.0 * doneBytes / totalBytes));

            // EscapeDataString also encodes '/', so it is restored: "pack/a b.eix" becomes
            // "pack/a%20b.eix".
            var url = baseUrl + Uri.EscapeDataString(file.Path).Replace("%2F", "/");
            var tmpPath = localPath + ".part";

            // Reading headers only lets the body stream to disk instead of being buffered in
            // memory.
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = File.Create(tmpPath);

                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    doneBytes += read;
                    // The clamp keeps progress at or below 100 when the downloaded bytes exceed
                    // the declared sizes.
                    progress.Report(new PatchProgress(file.Path, i, files.Count,
                        Math.Min(100.0, 100.0 * doneBytes / totalBytes)));
                }
            }

            // Stažený soubor MUSÍ souhlasit se serverem, jinak ho neinstalujeme.
            var hash = await ComputeSha256Async(tmpPath);
            if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmpPath);
                throw new InvalidOperationException(
                    $"Soubor {file.Path} má po stažení neplatný SHA-256 – patch přerušen.");
            }
            // Overwriting replaces the outdated local file in one move, after the hash has
            // matched.
            File.Move(tmpPath, localPath, overwrite: true);
            progress.Report(new PatchProgress(file.Path, i + 1, files.Count, 100.0 * doneBytes / totalBytes));
        }

        // The final report uses an empty path to signal that all files are done.
        progress.Report(new PatchProgress("", files.Count, files.Count, 100));
    }

    /// <summary>
    /// Returns uppercase hex, which is why callers compare without regard to case.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }
}

public static class ServerStatusService
{
    /// <summary>Ověří, že server naslouchá na portu (krátký TCP connect = dostupnost).</summary>
    public static async Task<bool> IsOnlineAsync(string host, int port, int timeoutMs = 3000)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            // The token cancels the connect after timeoutMs. The resulting exception falls into
            // the catch below.
            await client.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch
        {
            // Any failure, including refusal, a DNS error or the timeout, is reported as offline.
            return false;
        }
    }
}
