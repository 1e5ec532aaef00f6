/*
 * Tests SyncEngine and ValheimLocator against a loopback HTTP server and a temporary game folder,
 * which Dispose removes. One test runs a full sync: it fetches the manifest, downloads missing
 * files, repairs altered ones, deletes unlisted plugins and writes the state file. Another shows
 * that failures come back in the result's Error instead of as exceptions, and that temp files are
 * cleaned up. The last pins down what counts as a Valheim root.
 */
using System.Text.Json;
using Aurora.Core;

namespace AuroraLauncher.Tests;

public sealed class SyncEngineTests : IDisposable
{
    private readonly LoopbackHttpServer _server = new();
    private readonly string _game = Directory.CreateTempSubdirectory("aurora-game-").FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_game, recursive: true);
    }

    private string GamePath(string rel) => Path.Combine(_game, rel);

    private ModFile Serve(string rel, string content) =>
        new() { Path = rel, Sha256 = _server.Put(rel, content), Size = content.Length };

    [Fact]
    public async Task Sync_downloads_missing_repairs_altered_and_removes_unlisted_plugins()
    {
        // Files is filled by a collection initializer, so the manifest must already hold a list;
        // the three entries stand for a missing plugin, an altered plugin and a correct config.
        var manifest = new ModManifest
        {
            PackName = "Test Pack",
            PackVersion = "3.1",
            BaseUrl = _server.BaseUrl,
            Files =
            {
                Serve("BepInEx/plugins/Missing.dll", "missing plugin"),
                Serve("BepInEx/plugins/Altered.dll", "server plugin"),
                Serve("BepInEx/config/Right.cfg", "right config"),
            }
        };
        // Serializing with Json.Options, the same options used later to read the state file, keeps
        // property naming consistent with what FetchManifestAsync reads.
        File.WriteAllText(Path.Combine(_server.Root, "manifest.json"), JsonSerializer.Serialize(manifest, Json.Options));
        LoopbackHttpServer.Write(_game, "BepInEx/plugins/Altered.dll", "tampered plugin");
        LoopbackHttpServer.Write(_game, "BepInEx/config/Right.cfg", "right config");
        // The write time is saved so the test can later prove the matching config was not
        // rewritten.
        var rightWritten = File.GetLastWriteTimeUtc(GamePath("BepInEx/config/Right.cfg"));
        // Neither file is in the manifest, but only Cheat.dll under plugins is expected to be
        // deleted; user.cfg under config must survive.
        LoopbackHttpServer.Write(_game, "BepInEx/plugins/extra/Cheat.dll", "unlisted");
        LoopbackHttpServer.Write(_game, "BepInEx/config/user.cfg", "outside the strict roots");

        var engine = new SyncEngine(_game);
        var fetched = await engine.FetchManifestAsync(_server.BaseUrl + "manifest.json");
        var statuses = new List<string>();
        // InlineProgress records statuses in call order, so statuses[^1] really is the last
        // status.
        var result = await engine.VerifyAndRepairAsync(fetched, new InlineProgress<SyncProgress>(p => statuses.Add(p.Status)));

        Assert.True(result.Ok, result.Error);
        // Both the missing and the altered file count as repaired, listed in manifest order;
        // Tampered is expected to be true for this setup.
        Assert.Equal(new[] { "BepInEx/plugins/Missing.dll", "BepInEx/plugins/Altered.dll" }, result.Repaired);
        Assert.Equal(new[] { "BepInEx/plugins/extra/Cheat.dll" }, result.RemovedUnauthorized);
        Assert.True(result.Tampered);
        Assert.Equal("missing plugin", File.ReadAllText(GamePath("BepInEx/plugins/Missing.dll")));
        Assert.Equal("server plugin", File.ReadAllText(GamePath("BepInEx/plugins/Altered.dll")));
        Assert.Equal(rightWritten, File.GetLastWriteTimeUtc(GamePath("BepInEx/config/Right.cfg")));
        Assert.False(File.Exists(GamePath("BepInEx/plugins/extra/Cheat.dll")));
        Assert.True(File.Exists(GamePath("BepInEx/config/user.cfg")));
        // Status texts name only the file name, not its relative path.
        Assert.Contains("Downloading Missing.dll", statuses);
        Assert.Contains("Repairing Altered.dll", statuses);
        Assert.Equal("Up to date", statuses[^1]);

        // The state file in BepInEx records the pack version and the installed paths in manifest
        // order.
        var state = JsonSerializer.Deserialize<SyncState>(
            File.ReadAllText(GamePath("BepInEx/.aurora-state.json")), Json.Options)!;
        Assert.Equal("3.1", state.PackVersion);
        Assert.Equal(manifest.Files.Select(f => f.Path), state.InstalledFiles);
    }

    [Fact]
    public async Task Sync_fails_on_a_corrupt_download_or_a_path_outside_the_game_folder()
    {
        var corrupt = Serve("BepInEx/plugins/Corrupt.dll", "served content");
        corrupt.Sha256 = new string('0', 64);
        var engine = new SyncEngine(_game);

        // Progress may be null, and a hash mismatch is reported through Ok and Error; no
        // *.aurora-tmp file may remain anywhere in the game folder.
        var result = await engine.VerifyAndRepairAsync(
            new ModManifest { BaseUrl = _server.BaseUrl, Files = { corrupt } }, null);

        Assert.False(result.Ok);
        Assert.Contains("Hash mismatch for BepInEx/plugins/Corrupt.dll", result.Error);
        Assert.Empty(Directory.GetFiles(_game, "*.aurora-tmp", SearchOption.AllDirectories));

        // A relative path that climbs out with ".." is rejected with an error before any hash is
        // involved.
        var escaping = await engine.VerifyAndRepairAsync(
            new ModManifest { BaseUrl = _server.BaseUrl, Files = { new ModFile { Path = "../outside.dll" } } }, null);

        Assert.False(escaping.Ok);
        Assert.Contains("outside the install folder", escaping.Error);
    }

    [Fact]
    public void IsValheimRoot_accepts_only_a_folder_with_the_game_exe()
    {
        // Only a folder that holds valheim.exe is accepted; its content does not matter, and an
        // empty path is rejected.
        Assert.False(ValheimLocator.IsValheimRoot(_game));
        Assert.False(ValheimLocator.IsValheimRoot(""));
        LoopbackHttpServer.Write(_game, "valheim.exe", "");
        Assert.True(ValheimLocator.IsValheimRoot(_game));
    }
}
