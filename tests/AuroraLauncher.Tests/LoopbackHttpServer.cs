using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace AuroraLauncher.Tests;

/// <summary>
/// A plain static file server on 127.0.0.1 for the manifest and file downloads: it serves the
/// files under <see cref="Root"/> by their URL path, and answers 404 for anything else.
/// </summary>
public sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("aurora-http-").FullName;
    public string BaseUrl { get; }

    public LoopbackHttpServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Writes a file under the served root and returns its SHA-256 as hex.</summary>
    public string Put(string relativePath, string content) => Write(Root, relativePath, content);

    /// <summary>Writes a file under a folder, creating its subfolders, and returns its SHA-256 as hex.</summary>
    public static string Write(string root, string relativePath, string content)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var response = ctx.Response;
            var path = Path.Combine(Root, Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/'));
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                continue;
            }
            var bytes = await File.ReadAllBytesAsync(path);
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>Reports on the caller's thread, in order (unlike Progress&lt;T&gt;).</summary>
public sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
