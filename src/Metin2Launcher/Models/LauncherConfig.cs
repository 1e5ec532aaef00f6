using System.Text.Json.Serialization;

namespace Metin2Launcher.Models;

/// <summary>Konfigurace spouštěče.</summary>
public class LauncherConfig
{
    public string ServerName { get; set; } = "Aurora";
    public string Environment { get; set; } = "dev";

    public string DevHost { get; set; } = "127.0.0.1";
    public string ProdHost { get; set; } = "203.0.113.10";

    public int AuthPort { get; set; } = 11002;
    public int GamePort { get; set; } = 13001;

    /// <summary>Cesta ke složce klienta (obsahuje metin2client.exe).</summary>
    public string ClientPath { get; set; } = "";

    /// <summary>Spouštěcí soubor v klientovi.</summary>
    public string ClientExecutable { get; set; } = "metin2client.exe";

    /// <summary>URL patch manifestu (JSON). Prázdné = hra se nepatchuje.</summary>
    public string PatchManifestUrl { get; set; } = "";

    /// <summary>URL novinek (JSON pole NewsItem).</summary>
    public string NewsUrl { get; set; } = "";

    /// <summary>True v production konfiguraci. Pokud chybí (null), bereme jako false (dev).</summary>
    [JsonIgnore]
    public bool IsProd => string.Equals(Environment, "prod", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any Environment value other than "prod", in any letter case, selects DevHost, so a
    /// misspelled value falls back to the dev host.
    /// </summary>
    [JsonIgnore]
    public string ActiveHost => IsProd ? ProdHost : DevHost;
}
