// Stand-in for the DalviNix licence and release server, which can't be had here.
// It serves only the paths that LicenseApiClient calls. It refuses every licence: it holds no key and
// signs nothing. Releases are the zip packages in <releases>/<channel>/, named DalviNix-<version>.zip.
// Start: dotnet run --project stubs/DalviNixApi -- --urls http://127.0.0.1:3000 --releases <folder>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalviNix.Api.Stub;

public static class DalviNixApi
{
    private const string RefusalText = "Lisans gecersiz.";

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var releases = Path.GetFullPath(builder.Configuration["releases"] ?? "releases");
        builder.Services.AddSingleton(new ConcurrentQueue<JsonElement>());
        var app = builder.Build();

        app.MapPost("/api/license/activate", (LicenseRequest request) => RefuseLicense(request));
        app.MapPost("/api/license/refresh", (LicenseRequest request) => RefuseLicense(request));
        app.MapPost("/api/license/device/remove", (LicenseRequest request) => request.IsComplete
            ? Results.Json(new { ok = false, removed = false, error = RefusalText, code = "INVALID_LICENSE" }, statusCode: 403)
            : MissingFields());

        app.MapPost("/api/license/logs", (JsonElement upload, ConcurrentQueue<JsonElement> uploads) =>
        {
            uploads.Enqueue(upload.Clone());
            Console.WriteLine($"Log yuklendi: {upload.GetRawText()}");
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/releases/dalvinix/latest", (string channel) =>
        {
            var latest = Directory.Exists(Path.Combine(releases, channel))
                ? Directory.GetFiles(Path.Combine(releases, channel), "DalviNix-*.zip")
                    .Select(path => (Path: path, Version: Version.TryParse(Path.GetFileNameWithoutExtension(path)["DalviNix-".Length..], out var version) ? version : null))
                    .Where(release => release.Version is not null)
                    .OrderByDescending(release => release.Version).FirstOrDefault()
                : default;
            if (latest.Path is null)
                return Results.Json(new { ok = false, error = $"{channel} kanalinda DalviNix surumu bulunamadi." }, statusCode: 404);

            var fileName = Path.GetFileName(latest.Path);
            using var package = File.OpenRead(latest.Path);
            return Results.Json(new
            {
                ok = true,
                applicationCode = "DALVINIX",
                version = latest.Version!.ToString(),
                channel,
                updateRequirement = "OPTIONAL",
                publishedAt = File.GetLastWriteTimeUtc(latest.Path).ToString("O"),
                file = new
                {
                    id = fileName,
                    fileName,
                    sizeBytes = package.Length.ToString(),
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
                    downloadUrl = $"/api/releases/dalvinix/files/{Uri.EscapeDataString(channel)}/{Uri.EscapeDataString(fileName)}"
                }
            });
        });

        app.MapGet("/api/releases/dalvinix/files/{channel}/{fileName}", (string channel, string fileName) =>
        {
            var path = Path.Combine(releases, channel, fileName);
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        return app;
    }

    private static IResult RefuseLicense(LicenseRequest request) => request.IsComplete
        ? Results.Json(new { ok = false, error = RefusalText, code = "INVALID_LICENSE" }, statusCode: 403)
        : MissingFields();

    private static IResult MissingFields() =>
        Results.Json(new { ok = false, error = "licenseKey ve device.deviceId gerekli.", code = "BAD_REQUEST" }, statusCode: 400);

    private sealed record LicenseRequest(string? LicenseKey, LicenseDevice? Device)
    {
        public bool IsComplete => !string.IsNullOrWhiteSpace(LicenseKey) && !string.IsNullOrWhiteSpace(Device?.DeviceId);
    }

    private sealed record LicenseDevice(string? DeviceId);
}
