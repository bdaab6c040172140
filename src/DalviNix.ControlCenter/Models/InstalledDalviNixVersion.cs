/*
 * Describes one installed DalviNix package for display: its version, folder, install time and
 * size, plus text forms of these and flags that block activating or deleting the current package.
 */
namespace DalviNix.ControlCenter.Models;

public sealed class InstalledDalviNixVersion
{
    public string Version { get; init; } = "";

    public string DirectoryPath { get; init; } = "";

    public DateTimeOffset? InstalledAt { get; init; }

    public long SizeBytes { get; init; }

    public bool IsCurrent { get; init; }

    /// <summary>
    /// Mevcut aktif paket aktif tutuluyor; sadece diğer paketler geçiş için seçilebilir.
    /// </summary>
    public bool CanActivate => !IsCurrent;

    public bool CanDelete => !IsCurrent;

    public string StatusText => IsCurrent ? "Aktif" : "Yüklü";

    public string InstalledAtText => InstalledAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "Bilinmiyor";

    public string SizeText => FormatBytes(SizeBytes);

    /// <summary>
    /// Picks the largest unit the value reaches, dividing by 1024 per step; for example 1536 bytes
    /// gives 1.5 KB and 5,242,880 gives 5.0 MB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
        if (bytes < 1024L * 1024L * 1024L) return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.0} GB";
    }
}
