using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviNix.ControlCenter.Models;

public sealed record AppConfiguration
{
    public string ApiBaseUrl { get; init; } = "http://localhost:3000";
    public string ReleaseChannel { get; init; } = "STABLE";
    public string InstallDirectory { get; init; } = @"%ProgramFiles%\UlasPOS";
    public string DalviNixExecutable { get; init; } = "DalviNix.exe";
    public string DependencyInstallerUrl { get; init; } = "";

    /// <summary>
    /// Installer'ın kurulumdan sonra çalıştırdığı ED migration komutu.
    /// Boşsa migration adımı atlanır.
    /// Örn: "py migrate.py" veya "C:\...\bin\ed.exe migration apply"
    /// </summary>
    public string MigrationCommand { get; init; } = "";

    /// <summary>
    /// Installer'ın kurulum sonrası çalıştırdığı sağlık kontrolü komutu.
    /// Exit code 0 → başarılı, diğer → hata.
    /// Boşsa health check adımı atlanır.
    /// Örn: "ed.exe health --json"
    /// </summary>
    public string HealthCheckCommand { get; init; } = "";

    /// <summary>
    /// Lisans belgelerinin Ed25519 imza doğrulaması için PEM kodlu genel anahtar.
    /// Erişime uygulamanın appsettings.json dosyasından okunur.
    /// </summary>
    public string LicensePublicKeyPem { get; init; } = "";

    public static AppConfiguration Load()
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(configPath)) return new AppConfiguration();

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        var config = JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(configPath), options) ?? new AppConfiguration();
        return config with
        {
            ApiBaseUrl = config.ApiBaseUrl.TrimEnd('/'),
            InstallDirectory = Environment.ExpandEnvironmentVariables(config.InstallDirectory)
        };
    }
}
