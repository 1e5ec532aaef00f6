/*
 * Brings a game install into line with a fetched manifest. FetchManifestAsync downloads and parses
 * the manifest. VerifyAndRepairAsync then hashes each listed file, re-downloads missing or
 * mismatched ones through DownloadFileAsync, deletes unlisted files under the plugin and patcher
 * folders, and saves a state file. Every manifest path goes through LocalPath, which rejects paths
 * that resolve outside the install root. Progress is reported by changing and re-reporting one
 * SyncProgress object, so a receiver that keeps the reference sees later values.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace Aurora.Core;

public sealed class SyncProgress
{
    public string? CurrentFile;
    public int FilesTotal, FilesDone;
    public long BytesTotal, BytesDone;
    /// <summary>
    /// When there is nothing to transfer (BytesTotal 0), progress counts as complete, which avoids
    /// dividing by zero; 3 MB done of 12 MB gives 0.25.
    /// </summary>
    public double Fraction => BytesTotal == 0 ? 1 : (double)BytesDone / BytesTotal;
    public string Status = "";
}

public sealed class VerifyResult
{
    public List<string> Repaired { get; } = new();          // re-downloaded (missing or hash mismatch)
    public List<string> RemovedUnauthorized { get; } = new(); // extra files deleted
    public bool Ok;
    public string? Error;
    /// <summary>
    /// Any re-download or deletion sets this, so a first install that fetches missing files also
    /// counts.
    /// </summary>
    public bool Tampered => Repaired.Count > 0 || RemovedUnauthorized.Count > 0;
}

public sealed class SyncEngine
{
    private readonly HttpClient _http;
    private readonly string _valheimRoot;

    /// <summary>
    /// These are the only folders searched for files absent from the manifest; they use '/' so they
    /// compare directly with Norm output.
    /// </summary>
    private static readonly string[] StrictRoots = { "BepInEx/plugins", "BepInEx/patchers" };

    public SyncEngine(string valheimRoot, HttpClient? http = null)
    {
        _valheimRoot = valheimRoot;
        // A client passed in is used as it is; otherwise a new one is created with a ten-minute
        // timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task<ModManifest> FetchManifestAsync(string url, CancellationToken ct = default)
    {
        var sep = url.Contains('?') ? "&" : "?";
        // Appending the current Unix time makes each request URL distinct, so caches cannot return
        // an older manifest; '&' is used when a query already exists, so 'm.json?x=1' becomes
        // 'm.json?x=1&t=…'.
        var stamped = $"{url}{sep}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        var json = await _http.GetStringAsync(stamped, ct);
        // A body that is the JSON literal null deserializes to null and is turned into this
        // exception; malformed JSON throws from the deserializer itself.
        return JsonSerializer.Deserialize<ModManifest>(json, Json.Options)
               ?? throw new InvalidDataException("Manifest could not be parsed.");
    }

    // Verify the whole install against the manifest, repairing anything wrong or tampered.
    public async Task<VerifyResult> VerifyAndRepairAsync(ModManifest manifest, IProgress<SyncProgress>? progress, CancellationToken ct = default)
    {
        var result = new VerifyResult();
        try
        {
            // 1) Verify each manifest file by local SHA256.
            var toFix = new List<ModFile>();
            foreach (var f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var local = LocalPath(f.Path);
                // A file is queued when it is missing or its hash differs in any way other than
                // letter case.
                if (!File.Exists(local) || !Hashing.Sha256File(local).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                    toFix.Add(f);
            }

            // Totals cover only the queued files, so an intact install reports BytesTotal 0 and
            // therefore Fraction 1.
            var prog = new SyncProgress
            {
                FilesTotal = toFix.Count,
                BytesTotal = toFix.Sum(f => f.Size),
                Status = "Verifying game files…"
            };
            progress?.Report(prog);

            // 2) (Re)download damaged/missing files from the server.
            foreach (var f in toFix)
            {
                ct.ThrowIfCancellationRequested();
                prog.CurrentFile = f.Path;
                // Checked before the download starts, so the verb reflects whether a damaged copy
                // is present.
                var verb = File.Exists(LocalPath(f.Path)) ? "Repairing" : "Downloading";
                prog.Status = verb + " " + Path.GetFileName(f.Path);
                progress?.Report(prog);

                // A failure here leaves the loop for the outer catch, which returns Ok false;
                // files already repaired stay in place and stay listed in Repaired.
                await DownloadFileAsync(manifest, f, ct);
                result.Repaired.Add(Norm(f.Path));
                prog.FilesDone++;
                // Progress advances by the size declared in the manifest, not by the bytes
                // actually received.
                prog.BytesDone += f.Size;
                progress?.Report(prog);
            }

            // 3) Remove unauthorized files: anything in plugins/patchers not declared in the
            // manifest.
            prog.Status = "Checking for unauthorized mods…";
            prog.CurrentFile = null;
            progress?.Report(prog);

            // Allowed paths are normalized the same way as the scanned paths and compared ignoring
            // case.
            var allowed = manifest.Files.Select(f => Norm(f.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A root is searched only when the manifest lists at least one file beneath it. For
            // example, with no 'BepInEx/patchers/…' entries, that folder is left alone.
            foreach (var root in StrictRoots.Where(r => allowed.Any(p => p.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase))).ToArray())
            {
                var dir = LocalPath(root);
                if (!Directory.Exists(dir)) continue;
                foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    var rel = Norm(Path.GetRelativePath(_valheimRoot, path));
                    // Leftover temporary download files are skipped rather than deleted as
                    // unauthorized.
                    if (rel.EndsWith(".aurora-tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!allowed.Contains(rel))
                    {
                        // If a file cannot be deleted, the outer catch ends the run with Ok false,
                        // and the state file is not written.
                        File.Delete(path);
                        result.RemovedUnauthorized.Add(rel);
                    }
                }
            }

            // 4) Write local state.
            SaveState(new SyncState
            {
                PackVersion = manifest.PackVersion,
                InstalledFiles = manifest.Files.Select(f => Norm(f.Path)).ToList()
            });

            prog.Status = "Up to date";
            progress?.Report(prog);
            result.Ok = true;
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Failures other than cancellation are returned through Error instead of thrown,
            // because cancellation is rethrown by the catch above.
            result.Ok = false;
            result.Error = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Downloads into a sibling '.aurora-tmp' file and checks its hash before replacing the real
    /// file, so a failed or corrupt download leaves any existing copy untouched.
    /// </summary>
    private async Task DownloadFileAsync(ModManifest manifest, ModFile f, CancellationToken ct)
    {
        var url = CombineUrl(manifest.BaseUrl, f.Path);
        var local = LocalPath(f.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);

        var tmp = local + ".aurora-tmp";
        // Reading from the headers onward streams the body to disk instead of buffering it in
        // memory.
        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(tmp);
            await src.CopyToAsync(dst, ct);
        }

        // The temporary file's stream closed when the block above ended, so the file can be
        // reopened here for hashing.
        var actual = Hashing.Sha256File(tmp);
        if (!actual.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(tmp); } catch { }
            throw new InvalidDataException($"Hash mismatch for {f.Path} (corrupt download).");
        }

        // The old copy is removed first because File.Move without overwrite throws when the target
        // exists.
        if (File.Exists(local)) File.Delete(local);
        File.Move(tmp, local);
    }

    // Joins a manifest-relative path under the install root, keeping any "/" structure.
    private string LocalPath(string rel)
    {
        // An empty root resolves to the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(_valheimRoot) ? "." : _valheimRoot);
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // A trailing separator is required so that a sibling folder sharing the root's name as a
        // prefix does not pass; for example, 'BepInEx/../../x' resolves outside the root and
        // throws.
        var rootDir = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase) &&
            !full.Equals(Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Manifest path is outside the install folder: {rel}");
        return full;
    }

    /// <summary>
    /// This is the key format for all path comparisons: backslashes become '/', and surrounding
    /// whitespace is trimmed.
    /// </summary>
    private static string Norm(string p) => p.Replace('\\', '/').Trim();

    /// <summary>
    /// The path is not URL-escaped; a base of 'files/' with '\a\b.dll' gives 'files/a/b.dll'.
    /// </summary>
    private static string CombineUrl(string baseUrl, string rel) =>
        baseUrl.TrimEnd('/') + "/" + rel.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// The state file sits directly in BepInEx, outside the plugin and patcher folders that are
    /// searched.
    /// </summary>
    private string StatePath() => Path.Combine(_valheimRoot, "BepInEx", ".aurora-state.json");

    private void SaveState(SyncState s)
    {
        try
        {
            // The folder is created in case the manifest places no files inside BepInEx.
            Directory.CreateDirectory(Path.Combine(_valheimRoot, "BepInEx"));
            File.WriteAllText(StatePath(), JsonSerializer.Serialize(s, Json.Options));
        }
        catch { /* non-fatal: state is informational */ }
    }
}

/// <summary>
/// Records the pack version and the normalized manifest paths after a successful run.
/// </summary>
public sealed class SyncState
{
    public string PackVersion { get; set; } = "";
    public List<string> InstalledFiles { get; set; } = new();
}
