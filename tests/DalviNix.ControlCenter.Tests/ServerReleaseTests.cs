/*
 * Drives release checks and installs end to end against StubServer, which serves the zip packages
 * each test publishes with AddRelease. One test compares the installed version with the latest
 * release. Another installs and then updates, checking that the earlier version is kept as a
 * backup and that the migration and health-check shell commands ran in the install directory. The
 * last checks that a failing health check, or a manifest whose size, SHA-256 or signature doesn't
 * match, fails the install and leaves the existing install and backups as they were.
 */
using DalviNix.ControlCenter.Models;
using DalviNix.ControlCenter.Services;

namespace DalviNix.ControlCenter.Tests;

public sealed class ServerReleaseTests
{
    [Fact]
    public async Task CheckForUpdatesComparesInstalledWithLatestRelease()
    {
        await using var server = await StubServer.StartAsync();
        using var host = new ControlCenterHost(configuration => configuration with { ApiBaseUrl = server.BaseUrl });
        var viewModel = host.ViewModel;
        ControlCenterHost.WriteExecutable(host.Configuration.InstallDirectory);
        File.WriteAllText(host.Paths.CurrentVersionFilePath, "{\"Version\":\"1.0.0\",\"InstalledAt\":\"2026-12-01T10:00:00+00:00\"}");

        await ControlCenterHost.RunAsync(viewModel.CheckUpdatesCommand);
        // With no release published, the stub answers 404 and its error text for the STABLE
        // channel becomes the update status.
        Assert.Equal("STABLE kanalinda DalviNix surumu bulunamadi.", viewModel.UpdateStatus);
        Assert.False(viewModel.IsUpdateAvailable);

        server.AddRelease("1.4.0");
        // With 1.4.0 published and 1.0.0 installed, an update is offered; once the version file
        // says 1.4.0, the same check reports the install as current.
        await ControlCenterHost.RunAsync(viewModel.CheckUpdatesCommand);
        Assert.Equal("1.4.0", viewModel.LatestVersion);
        Assert.True(viewModel.IsUpdateAvailable);
        Assert.True(viewModel.IsUpdateButtonVisible);
        Assert.Equal("Guncelleme var", viewModel.UpdateStatus);

        File.WriteAllText(host.Paths.CurrentVersionFilePath, "{\"Version\":\"1.4.0\",\"InstalledAt\":\"2026-12-01T10:00:00+00:00\"}");
        await ControlCenterHost.RunAsync(viewModel.CheckUpdatesCommand);
        Assert.False(viewModel.IsUpdateAvailable);
        Assert.Equal("Guncel", viewModel.UpdateStatus);
    }

    [Fact]
    public async Task InstallThenUpdateKeepsEarlierVersionAndRunsMigrationAndHealthCheck()
    {
        await using var server = await StubServer.StartAsync();
        using var host = new ControlCenterHost(configuration => configuration with
        {
            ApiBaseUrl = server.BaseUrl,
            MigrationCommand = "cat version.txt >> migrations.txt",
            HealthCheckCommand = "test -f migrations.txt"
        });
        var installDirectory = host.Configuration.InstallDirectory;

        server.AddRelease("1.0.0");
        var install = await InstallLatestAsync(host);
        Assert.True(install.Success, install.Message);
        Assert.Equal("1.0.0", host.Installation.GetInstalledVersion());
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(installDirectory, "version.txt")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(installDirectory, "migrations.txt")));

        server.AddRelease("1.1.0");
        var update = await InstallLatestAsync(host);
        Assert.True(update.Success, update.Message);
        Assert.Equal("1.1.0", host.Installation.GetInstalledVersion());
        // migrations.txt holds just 1.1.0 rather than 1.0.0 followed by 1.1.0, because the append
        // starts from a file with no earlier content, so the old file was not carried into the
        // updated install directory.
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(installDirectory, "migrations.txt")));
        Assert.Equal(
            [("1.1.0", true), ("1.0.0", false)],
            host.Installation.GetInstalledVersions().Select(version => (version.Version, version.IsCurrent)));
        // The earlier install is kept under the backup directory in a folder named by its version.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(host.Paths.BackupDirectory, "1.0.0", "version.txt")));
    }

    [Fact]
    public async Task FailingHealthCheckOrUnverifiedPackageFailsTheInstall()
    {
        await using var server = await StubServer.StartAsync();
        using var host = new ControlCenterHost(configuration => configuration with { ApiBaseUrl = server.BaseUrl, HealthCheckCommand = "exit 3" });
        server.AddRelease("1.0.0");

        var unhealthy = await InstallLatestAsync(host);
        Assert.False(unhealthy.Success);
        // The health check's exit code 3 appears in the failure message.
        Assert.Equal("Saglik kontrolu basarisiz (cikis kodu 3).", unhealthy.Message);

        // A snapshot of the install directory after the failed health check; each refused manifest
        // below must leave exactly these files, keep 1.0.0 reported as installed and create no
        // backup.
        var installed = Directory.GetFiles(host.Configuration.InstallDirectory);
        // The real manifest of the published 1.0.0 package is the base for the altered copies.
        var file = (await host.Get<LicenseApiClient>().GetLatestReleaseAsync(CancellationToken.None))!.File!;
        var refusals = new (ReleaseFileManifest File, string Message)[]
        {
            (Copy(file, file.SizeBytes + "1", file.Sha256, null), "Paket boyutu release bilgisiyle uyusmuyor."),
            (Copy(file, file.SizeBytes, new string('0', 64), null), "Paket SHA-256 ozeti release bilgisiyle uyusmuyor."),
            (Copy(file, file.SizeBytes, file.Sha256, "imza"), "Paket imzasi dogrulanamadi.")
        };
        foreach (var (tampered, message) in refusals)
        {
            // Each altered file entry is wrapped in a minimal manifest with a new version number.
            var manifest = new ReleaseManifestResponse { Ok = true, Version = "1.0.1", File = tampered };
            var result = await host.Installation.InstallOrUpdateAsync(manifest, new Progress<OperationProgress>(), CancellationToken.None);
            Assert.False(result.Success);
            Assert.Equal(message, result.Message);
            Assert.Equal(installed, Directory.GetFiles(host.Configuration.InstallDirectory));
            Assert.Equal("1.0.0", host.Installation.GetInstalledVersion());
            Assert.Empty(Directory.GetFileSystemEntries(host.Paths.BackupDirectory));
        }
    }

    private static async Task<InstallationResult> InstallLatestAsync(ControlCenterHost host)
    {
        var manifest = await host.Get<LicenseApiClient>().GetLatestReleaseAsync(CancellationToken.None);
        return await host.Installation.InstallOrUpdateAsync(manifest!, new Progress<OperationProgress>(), CancellationToken.None);
    }

    /// <summary>
    /// Builds a file entry from the original's name and download URL with the given size, hash and
    /// signature; any other field of the original is left at its default.
    /// </summary>
    private static ReleaseFileManifest Copy(ReleaseFileManifest file, string sizeBytes, string sha256, string? signature) => new()
    {
        FileName = file.FileName,
        DownloadUrl = file.DownloadUrl,
        SizeBytes = sizeBytes,
        Sha256 = sha256,
        Signature = signature
    };
}
