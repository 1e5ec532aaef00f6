/*
 * Finds the game's install folder by reading the Steam location from the Windows registry, then
 * checking Steam's own folder and each library listed in libraryfolders.vdf for the game
 * executable under steamapps/common. The first candidate that passes wins, and null means no
 * library held it.
 */
using System.IO;
using Microsoft.Win32;

namespace Aurora.Core;

public static class ValheimLocator
{
    public static string? FindValheimRoot()
    {
        foreach (var lib in GetSteamLibraryPaths())
        {
            var candidate = Path.Combine(lib, "steamapps", "common", "Valheim");
            if (IsValheimRoot(candidate)) return candidate;
        }
        return null;
    }

    public static bool IsValheimRoot(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, AppConfig.GameExeName));

    public static IEnumerable<string> GetSteamLibraryPaths()
    {
        var steam = GetSteamPath();
        if (steam == null) yield break;
        // Steam's own folder counts as a library and is tried before the libraries read from the
        // file.
        yield return steam;

        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;

        foreach (var line in File.ReadLines(vdf))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("\"path\"", StringComparison.OrdinalIgnoreCase)) continue;
            // Only lines that begin with "path" are used, and the last quoted piece is kept with
            // doubled backslashes collapsed, so a value written as D:\\Games yields D:\Games.
            var parts = trimmed.Split('"', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                yield return parts[^1].Replace("\\\\", "\\");
        }
    }

    private static string? GetSteamPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // The per-user key is tried first, and its forward slashes are converted to
            // backslashes.
            if (key?.GetValue("SteamPath") is string p && Directory.Exists(p))
                return p.Replace('/', '\\');
        }
        catch { }
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            // This fallback reads the machine-wide 32-bit registry view; registry errors are
            // swallowed so the next source can be tried.
            if (key?.GetValue("InstallPath") is string p && Directory.Exists(p)) return p;
        }
        catch { }
        return null;
    }
}
