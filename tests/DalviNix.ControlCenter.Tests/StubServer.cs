/*
 * Hosts the stub API inside the test process on a free loopback port, over a releases folder made
 * fresh for each instance, and exposes the log uploads the stub has queued. Create it only through
 * StartAsync, which starts listening before it returns. Tests publish packages with AddRelease and
 * dispose the server to stop it and delete the folder.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using DalviNix.Api.Stub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DalviNix.ControlCenter.Tests;

/// <summary>The API stand-in in stubs/, started on a free loopback port over a temporary releases folder.</summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly string _releases = Directory.CreateTempSubdirectory("dalvinix-releases-").FullName;
    private readonly WebApplication _app;

    private StubServer()
    {
        BaseUrl = $"http://127.0.0.1:{ControlCenterHost.FreePort()}";
        // The arguments go through the same command-line configuration as a standalone start; the
        // Warning log level keeps routine request logging quiet.
        _app = DalviNixApi.Create(["--urls", BaseUrl, "--releases", _releases, "--Logging:LogLevel:Default=Warning"]);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// This is the singleton queue the logs endpoint fills, read as it is at the moment of access.
    /// </summary>
    public IReadOnlyCollection<JsonElement> LogUploads => _app.Services.GetRequiredService<ConcurrentQueue<JsonElement>>();

    public static async Task<StubServer> StartAsync()
    {
        var server = new StubServer();
        await server._app.StartAsync();
        return server;
    }

    /// <summary>Publishes DalviNix-&lt;version&gt;.zip on the STABLE channel, holding the DalviNix stand-in and a version file.</summary>
    public void AddRelease(string version)
    {
        var package = Path.Combine(_releases, "STABLE", $"DalviNix-{version}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
        // version.txt holds exactly the version string with no newline, so install tests can
        // compare its content directly.
        foreach (var (name, content) in new[] { ("DalviNix", "#!/bin/sh\nsleep 60\n"), ("version.txt", version) })
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(content);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_releases, recursive: true);
    }
}
