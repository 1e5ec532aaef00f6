/*
 * Syncs a modpack manifest into a Valheim folder. The manifest URL and the folder come from the
 * arguments, or from AppConfig and ValheimLocator when they are not given. It stops with exit code
 * 1 unless IsValheimRoot accepts the folder. It then fetches the manifest and runs
 * verify-and-repair, printing every status and the repaired and removed files. It returns 1 when
 * the result is not Ok.
 */
#:project ../src/Aurora.Core/Aurora.Core.csproj
#:property PublishAot=false
// Syncs a modpack into a Valheim folder:
//   dotnet run examples/SyncModpack.cs -- [manifest-url] [game-folder]
using Aurora.Core;

var url = args.Length > 0 ? args[0] : AppConfig.ManifestUrl;
var root = args.Length > 1 ? args[1] : ValheimLocator.FindValheimRoot();
if (!ValheimLocator.IsValheimRoot(root))
{
    Console.Error.WriteLine($"Not a Valheim folder (no valheim.exe): {root ?? "none found"}");
    return 1;
}

// The check above has already rejected the folder, so the null-forgiving operator only quiets the
// compiler here.
var engine = new SyncEngine(root!);
var manifest = await engine.FetchManifestAsync(url);
Console.WriteLine($"{manifest.PackName} {manifest.PackVersion}");

var result = await engine.VerifyAndRepairAsync(manifest, new StatusPrinter());
foreach (var file in result.Repaired) Console.WriteLine($"repaired: {file}");
foreach (var file in result.RemovedUnauthorized) Console.WriteLine($"removed: {file}");
Console.WriteLine(result.Ok ? "Ok" : $"Error: {result.Error}");
return result.Ok ? 0 : 1;

sealed class StatusPrinter : IProgress<SyncProgress>
{
    public void Report(SyncProgress value) => Console.WriteLine(value.Status);
}
