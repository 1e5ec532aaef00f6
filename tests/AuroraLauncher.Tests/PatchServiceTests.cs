/*
 * End-to-end tests of PatchService and ServerStatusService against a loopback HTTP server and a
 * TCP listener. Each test gets its own instance, so it also gets a fresh server, HttpClient and
 * temporary client folder, and Dispose removes all three. The tests publish a manifest over HTTP,
 * compare local files with it, download and check the outdated ones, and probe a port by TCP.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Metin2Launcher.Models;
using Metin2Launcher.Services;

namespace AuroraLauncher.Tests;

public sealed class PatchServiceTests : IDisposable
{
    private readonly LoopbackHttpServer _server = new();
    private readonly HttpClient _http = new();
    private readonly string _client = Directory.CreateTempSubdirectory("metin2-client-").FullName;

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        Directory.Delete(_client, recursive: true);
    }

    private string ClientPath(string rel) => Path.Combine(_client, rel);

    /// <summary>
    /// The recorded hash is the real SHA-256 of the served file, and Size counts characters, which
    /// equals the byte count for the ASCII contents used here.
    /// </summary>
    private PatchFile Serve(string rel, string content) =>
        new() { Path = rel, Sha256 = _server.Put(rel, content), Size = content.Length };

    /// <summary>
    /// Writes the manifest as patch.json and loads it back over HTTP, so the tests run on what the
    /// service parses, with BaseUrl pointing file downloads at the same server.
    /// </summary>
    private async Task<PatchManifest> PublishAsync(params PatchFile[] files)
    {
        var manifest = new PatchManifest { Version = "1.2.0", BaseUrl = _server.BaseUrl, Files = files.ToList() };
        File.WriteAllText(Path.Combine(_server.Root, "patch.json"), JsonSerializer.Serialize(manifest));
        return (await PatchService.LoadManifestAsync(_http, _server.BaseUrl + "patch.json"))!;
    }

    [Fact]
    public async Task Patch_downloads_missing_and_changed_files_and_keeps_the_right_one()
    {
        // Covers three cases: a file missing locally, whose path has spaces and nested folders, a
        // file whose content changed, and a file identical to the served one.
        var manifest = await PublishAsync(
            Serve("pack/sub dir/item list.eix", "new items"),
            Serve("metin2client.exe", "new client"),
            Serve("config.cfg", "same config"));
        LoopbackHttpServer.Write(_client, "metin2client.exe", "old client");
        LoopbackHttpServer.Write(_client, "config.cfg", "same config");

        var outdated = await PatchService.GetOutdatedFilesAsync(manifest, _client);
        // The expected list keeps manifest order and leaves out the identical config.cfg.
        Assert.Equal(new[] { "pack/sub dir/item list.eix", "metin2client.exe" }, outdated.Select(f => f.Path));

        var reports = new List<PatchProgress>();
        await PatchService.DownloadFilesAsync(_http, manifest, outdated, _client,
            new InlineProgress<PatchProgress>(reports.Add));

        Assert.Equal("new items", File.ReadAllText(ClientPath("pack/sub dir/item list.eix")));
        Assert.Equal("new client", File.ReadAllText(ClientPath("metin2client.exe")));
        // A second check finds nothing outdated, which shows the downloaded files now match their
        // manifest hashes.
        Assert.Empty(await PatchService.GetOutdatedFilesAsync(manifest, _client));
        // The final progress report must show every file done, with Percent at 100.
        Assert.Equal(reports[^1].FilesTotal, reports[^1].FilesDone);
        Assert.Equal(100, reports[^1].Percent);
    }

    [Fact]
    public async Task Patch_is_skipped_without_url_and_stops_on_a_bad_download()
    {
        Assert.Null(await PatchService.LoadManifestAsync(_http, ""));

        var bad = Serve("root.epk", "served content");
        bad.Sha256 = new string('0', 64);
        var manifest = await PublishAsync(bad);
        LoopbackHttpServer.Write(_client, "root.epk", "old content");

        // The recorded hash no longer matches the served bytes, so the download must throw; the
        // asserts below require that no root.epk.part file remains and that the old local file is
        // kept.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PatchService.DownloadFilesAsync(
            _http, manifest, manifest.Files, _client, new InlineProgress<PatchProgress>(_ => { })));

        Assert.False(File.Exists(ClientPath("root.epk.part")));
        Assert.Equal("old content", File.ReadAllText(ClientPath("root.epk")));
    }

    [Fact]
    public async Task Server_status_checks_the_active_host_by_tcp_connect()
    {
        // Port 0 lets the OS choose a free port; the host counts as online while the listener is
        // running and as offline after Stop.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var config = new LauncherConfig { DevHost = "127.0.0.1", AuthPort = ((IPEndPoint)listener.LocalEndpoint).Port };

        // With no Environment set, ActiveHost falls back to DevHost; the checks below show that
        // "PROD" selects ProdHost and that null falls back again.
        Assert.Equal(config.DevHost, config.ActiveHost);
        Assert.True(await ServerStatusService.IsOnlineAsync(config.ActiveHost, config.AuthPort));
        listener.Stop();
        Assert.False(await ServerStatusService.IsOnlineAsync(config.ActiveHost, config.AuthPort));

        config.Environment = "PROD";
        Assert.Equal(config.ProdHost, config.ActiveHost);
        config.Environment = null!;
        Assert.Equal(config.DevHost, config.ActiveHost);
    }
}
