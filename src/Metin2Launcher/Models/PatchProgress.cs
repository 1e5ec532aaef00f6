namespace Metin2Launcher.Models;

/// <summary>Průběh patchování: aktuální soubor, hotové/celkem soubory a procenta (0–100).</summary>
public record PatchProgress(string CurrentFile, int FilesDone, int FilesTotal, double Percent);
