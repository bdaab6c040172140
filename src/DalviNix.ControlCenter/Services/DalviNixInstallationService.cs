/*
 * Installs, updates, switches, deletes, starts and stops the DalviNix program on this machine, and
 * reports each step as a result record rather than throwing. InstallOrUpdateAsync stops running
 * copies, downloads and checks a release package, runs an optional dependency installer, and moves
 * the current files into a per-version backup folder. It then extracts the package and runs
 * optional migration and health-check commands. A JSON version record beside the install directory
 * names the active version, and each backup folder has a matching "<version>.json" next to it.
 * Activation and deletion work on those backup folders, and StopAsync is required before files are
 * moved.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DalviNix.ControlCenter.Models;

namespace DalviNix.ControlCenter.Services;

/// <summary>
/// Progress value passed to the caller; Percent runs from 5 to 100 in InstallOrUpdateAsync.
/// </summary>
public sealed record OperationProgress(int Percent, string Message);

/// <summary>
/// Outcome of a public operation; Message is user-facing text, including the exception message on
/// failure.
/// </summary>
public sealed record InstallationResult(bool Success, string Message);

public sealed class DalviNixInstallationService
{
    /// <summary>
    /// Returned by GetInstalledVersion when the program executable is missing.
    /// </summary>
    private const string NotInstalledText = "Kurulu degil";
    /// <summary>
    /// Per-process wait after a close request before StopAsync kills the process tree.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);
    private readonly AppConfiguration _configuration;
    private readonly ControlCenterPaths _paths;
    private readonly IAppLogger _logger;
    private readonly HttpClient _httpClient;
    private readonly LicenseCryptoService _cryptoService;
    private readonly DeviceFingerprintService _deviceFingerprintService;

    public DalviNixInstallationService(
        AppConfiguration configuration,
        ControlCenterPaths paths,
        IAppLogger logger,
        HttpClient httpClient,
        LicenseCryptoService cryptoService,
        DeviceFingerprintService deviceFingerprintService)
    {
        _configuration = configuration;
        _paths = paths;
        _logger = logger;
        _httpClient = httpClient;
        _cryptoService = cryptoService;
        _deviceFingerprintService = deviceFingerprintService;
    }

    public string InstallDirectory => _paths.InstallDirectory;

    /// <summary>
    /// Installation is judged only by whether the executable file exists, not by the version
    /// record.
    /// </summary>
    public bool IsInstalled()
    {
        return File.Exists(_deviceFingerprintService.GetInstallExecutablePath());
    }

    public string GetInstalledVersion()
    {
        if (!IsInstalled()) return NotInstalledText;
        // With the executable present but no readable record, a fixed fallback text is returned,
        // and KeepCurrentVersion then uses it as a backup folder name.
        return ReadVersionRecord(_paths.CurrentVersionFilePath)?.Version ?? "Bilinmiyor";
    }

    public bool IsRunning()
    {
        // The Process objects are only counted, so they are disposed at once.
        var processes = GetRunningProcesses();
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    public async Task<InstallationResult> InstallOrUpdateAsync(
        ReleaseManifestResponse manifest,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing File section ends up in the catch block and becomes a failed result.
            var file = manifest.File ?? throw new InvalidOperationException("Release manifest paket bilgisi icermiyor.");
            progress.Report(new OperationProgress(5, $"DalviNix {manifest.Version} kurulumu hazirlaniyor."));
            // Running copies are stopped before any file work; a failed stop is returned
            // unchanged.
            if (IsRunning())
            {
                progress.Report(new OperationProgress(10, "Calisan DalviNix kapatiliyor."));
                var stopResult = await StopAsync(cancellationToken);
                if (!stopResult.Success) return stopResult;
            }

            progress.Report(new OperationProgress(20, "Paket indiriliyor."));
            // Only the file-name part of the manifest name is used, so a name such as "../x.zip"
            // lands as "x.zip" in the staging folder.
            var packagePath = Path.Combine(_paths.StagingDirectory, Path.GetFileName(file.FileName));
            await DownloadAsync(file.DownloadUrl, packagePath, cancellationToken);

            progress.Report(new OperationProgress(45, "Paket dogrulaniyor."));
            // An unparsable SizeBytes counts as a mismatch, so the package must report an exact
            // integer byte length.
            if (!long.TryParse(file.SizeBytes, out var expectedSize) || new FileInfo(packagePath).Length != expectedSize)
                return new InstallationResult(false, "Paket boyutu release bilgisiyle uyusmuyor.");

            // The stream is closed by the end of this block, before the file is extracted and
            // deleted.
            await using (var package = File.OpenRead(packagePath))
            {
                // ToHexString gives upper-case hex, so the comparison ignores case to accept a
                // lower-case manifest hash.
                var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(package, cancellationToken));
                if (!string.Equals(sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return new InstallationResult(false, "Paket SHA-256 ozeti release bilgisiyle uyusmuyor.");
            }

            // The signature is checked over the hash text, not the package bytes, and only when
            // the manifest supplies one.
            if (!string.IsNullOrWhiteSpace(file.Signature) && !_cryptoService.VerifyDetachedTextSignature(file.Sha256, file.Signature))
                return new InstallationResult(false, "Paket imzasi dogrulanamadi.");

            if (!string.IsNullOrWhiteSpace(_configuration.DependencyInstallerUrl))
            {
                progress.Report(new OperationProgress(55, "Bagimliliklar kuruluyor."));
                // The relative installer URL is resolved against the client's BaseAddress only to
                // get a local file name; for "deps/setup.exe" this gives "setup.exe". BaseAddress
                // must be set.
                var installerPath = Path.Combine(
                    _paths.StagingDirectory,
                    Path.GetFileName(new Uri(_httpClient.BaseAddress!, _configuration.DependencyInstallerUrl).LocalPath));
                await DownloadAsync(_configuration.DependencyInstallerUrl, installerPath, cancellationToken);
                // A non-zero exit code stops the install before any existing files are touched.
                var installerExitCode = await RunProcessAsync(new ProcessStartInfo(installerPath), cancellationToken);
                if (installerExitCode != 0)
                    return new InstallationResult(false, $"Bagimlilik kurulumu basarisiz (cikis kodu {installerExitCode}).");
            }

            progress.Report(new OperationProgress(65, "Onceki surum yedekleniyor."));
            // Moves the active files and record into the backup folder, so the install directory
            // is empty before extraction.
            KeepCurrentVersion();

            progress.Report(new OperationProgress(75, "Paket kuruluyor."));
            Directory.CreateDirectory(InstallDirectory);
            // The package is deleted and the version record written only after extraction
            // succeeds.
            ZipFile.ExtractToDirectory(packagePath, InstallDirectory, overwriteFiles: true);
            File.Delete(packagePath);
            WriteVersionRecord(new VersionRecord(manifest.Version, DateTimeOffset.UtcNow));

            // Each tuple holds a display name, an optional shell command and its progress percent;
            // empty commands are skipped.
            var steps = new[] { ("Migration", _configuration.MigrationCommand, 85), ("Saglik kontrolu", _configuration.HealthCheckCommand, 95) };
            foreach (var (step, command, percent) in steps)
            {
                if (string.IsNullOrWhiteSpace(command)) continue;
                progress.Report(new OperationProgress(percent, $"{step} calistiriliyor."));
                var exitCode = await RunCommandAsync(command, cancellationToken);
                // By this point the new files and version record are already in place and the
                // previous version sits in backup, so a failed step leaves the new version active.
                if (exitCode != 0)
                    return new InstallationResult(false, $"{step} basarisiz (cikis kodu {exitCode}).");
            }

            progress.Report(new OperationProgress(100, "Kurulum tamamlandi."));
            return new InstallationResult(true, $"DalviNix {manifest.Version} kuruldu.");
        }
        catch (Exception exception)
        {
            _logger.LogError("Installation.InstallOrUpdate", exception);
            return new InstallationResult(false, $"Kurulum basarisiz: {exception.Message}");
        }
    }

    public IReadOnlyList<InstalledDalviNixVersion> GetInstalledVersions()
    {
        var versions = new List<InstalledDalviNixVersion>();
        if (IsInstalled())
        {
            // The active version is listed first and marked IsCurrent; its install time comes from
            // the current record.
            versions.Add(new InstalledDalviNixVersion
            {
                Version = GetInstalledVersion(),
                DirectoryPath = InstallDirectory,
                InstalledAt = ReadVersionRecord(_paths.CurrentVersionFilePath)?.InstalledAt,
                SizeBytes = GetDirectorySize(InstallDirectory),
                IsCurrent = true
            });
        }

        // Backups are ordered by path text, not by version number, so "1.9" comes before "1.10".
        foreach (var directory in Directory.GetDirectories(_paths.BackupDirectory).OrderDescending())
        {
            versions.Add(new InstalledDalviNixVersion
            {
                Version = Path.GetFileName(directory),
                DirectoryPath = directory,
                InstalledAt = ReadVersionRecord(directory + ".json")?.InstalledAt,
                SizeBytes = GetDirectorySize(directory)
            });
        }

        return versions;
    }

    public async Task<InstallationResult> ActivateInstalledVersionAsync(string version, CancellationToken cancellationToken)
    {
        // The version string is used directly as a folder name under the backup directory.
        var keptDirectory = Path.Combine(_paths.BackupDirectory, version);
        if (!Directory.Exists(keptDirectory))
            return new InstallationResult(false, $"{version} surumu bulunamadi.");

        try
        {
            var stopResult = await StopAsync(cancellationToken);
            if (!stopResult.Success) return stopResult;

            // The record is read before KeepCurrentVersion runs, so the chosen version's own
            // install time is kept; a missing record falls back to the current time.
            await Task.Run(() =>
            {
                var record = ReadVersionRecord(keptDirectory + ".json") ?? new VersionRecord(version, DateTimeOffset.UtcNow);
                KeepCurrentVersion();
                // The active files have been moved out first, so the backup contents become the
                // only files in the install directory.
                MoveDirectoryContents(keptDirectory, InstallDirectory);
                // MoveDirectoryContents leaves the emptied top folder behind, so it is removed
                // here along with its record.
                Directory.Delete(keptDirectory, recursive: true);
                File.Delete(keptDirectory + ".json");
                WriteVersionRecord(record);
            }, cancellationToken);
            return new InstallationResult(true, $"{version} surumu aktif edildi.");
        }
        catch (Exception exception)
        {
            _logger.LogError("Installation.ActivateVersion", exception);
            return new InstallationResult(false, $"{version} surumune donulemedi: {exception.Message}");
        }
    }

    public async Task<InstallationResult> DeleteInstalledVersionAsync(string version, CancellationToken cancellationToken)
    {
        var keptDirectory = Path.Combine(_paths.BackupDirectory, version);
        // The active version lives in the install directory, not the backup folder, so a request
        // naming it is refused. The name comparison ignores case.
        if (IsInstalled() && string.Equals(GetInstalledVersion(), version, StringComparison.OrdinalIgnoreCase))
            return new InstallationResult(false, "Aktif surum silinemez.");
        if (!Directory.Exists(keptDirectory))
            return new InstallationResult(false, $"{version} surumu bulunamadi.");

        try
        {
            await Task.Run(() =>
            {
                Directory.Delete(keptDirectory, recursive: true);
                File.Delete(keptDirectory + ".json");
            }, cancellationToken);
            return new InstallationResult(true, $"{version} surumu silindi.");
        }
        catch (Exception exception)
        {
            _logger.LogError("Installation.DeleteVersion", exception);
            return new InstallationResult(false, $"{version} surumu silinemedi: {exception.Message}");
        }
    }

    public InstallationResult Launch()
    {
        try
        {
            // Disposing the Process object only releases the handle; the started program keeps
            // running.
            using var process = Process.Start(new ProcessStartInfo(_deviceFingerprintService.GetInstallExecutablePath())
            {
                WorkingDirectory = InstallDirectory,
                UseShellExecute = false
            });
            return new InstallationResult(true, "DalviNix baslatildi.");
        }
        catch (Exception exception)
        {
            _logger.LogError("Installation.Launch", exception);
            return new InstallationResult(false, $"DalviNix baslatilamadi: {exception.Message}");
        }
    }

    public async Task<InstallationResult> StopAsync(CancellationToken cancellationToken)
    {
        var processes = GetRunningProcesses();
        try
        {
            foreach (var process in processes)
            {
                // A close request is sent only to processes with a main window; the wait ends on
                // exit, after StopTimeout or on cancellation.
                if (process.CloseMainWindow())
                    await Task.WhenAny(process.WaitForExitAsync(cancellationToken), Task.Delay(StopTimeout, cancellationToken));
                // Processes that did not exit in time, or had no window to close, are killed with
                // all their child processes.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
                // Waits for the exit after a kill as well, so the files are no longer in use when
                // the caller continues.
                await process.WaitForExitAsync(cancellationToken);
            }

            return new InstallationResult(true, "DalviNix kapatildi.");
        }
        catch (Exception exception)
        {
            _logger.LogError("Installation.Stop", exception);
            return new InstallationResult(false, $"DalviNix kapatilamadi: {exception.Message}");
        }
        finally
        {
            // The processes are disposed whether stopping succeeded, failed or was cancelled.
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Writes and deletes a uniquely named empty file in the install directory, creating the
    /// directory if needed. Only an access-denied error means elevation is needed; other I/O errors
    /// reach the caller.
    /// </summary>
    public bool RequiresElevationForInstall()
    {
        try
        {
            Directory.CreateDirectory(InstallDirectory);
            var probePath = Path.Combine(InstallDirectory, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probePath, "");
            File.Delete(probePath);
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    public InstallationResult RestartElevatedForInstall()
    {
        try
        {
            // Starts this executable again with the install argument through the shell "runas"
            // verb, which asks for administrator rights. The handle is released at once without
            // waiting.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, StartupOptions.InstallArgument)
            {
                UseShellExecute = true,
                Verb = "runas"
            })?.Dispose();
            return new InstallationResult(true, "Kurulum yonetici yetkisiyle yeniden baslatiliyor.");
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Installation.Elevate", exception.Message);
            return new InstallationResult(false, $"Kurulum icin yonetici yetkisi alinamadi: {exception.Message}");
        }
    }

    private Process[] GetRunningProcesses()
    {
        // Matches processes by the configured executable name without its extension, as
        // GetProcessesByName requires.
        return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_configuration.DalviNixExecutable));
    }

    private async Task DownloadAsync(string url, string targetPath, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
        // memory. Non-success status codes throw.
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // File.Create overwrites any earlier file left at the same staging path.
        await using var target = File.Create(targetPath);
        await response.Content.CopyToAsync(target, cancellationToken);
    }

    private Task<int> RunCommandAsync(string command, CancellationToken cancellationToken)
    {
        // The command runs through the platform shell; on Unix it is passed as one "-c" argument,
        // so its quoting is left to the shell.
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", "/c " + command)
            : new ProcessStartInfo("/bin/sh", ["-c", command]);
        startInfo.WorkingDirectory = InstallDirectory;
        startInfo.CreateNoWindow = true;
        return RunProcessAsync(startInfo, cancellationToken);
    }

    private static async Task<int> RunProcessAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        // Shell execution is turned off so that the process handle and exit code are available.
        startInfo.UseShellExecute = false;
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"{startInfo.FileName} baslatilamadi.");
        // Cancellation ends the wait with an exception; this method does not stop the started
        // process.
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    /// <summary>
    /// Aktif surumu BackupDirectory/&lt;surum&gt; altina tasir; surum kaydi yanina &lt;surum&gt;.json olarak gider.
    /// </summary>
    private void KeepCurrentVersion()
    {
        if (!IsInstalled()) return;

        // Any older backup with the same version name is replaced by the current files.
        var keptDirectory = Path.Combine(_paths.BackupDirectory, GetInstalledVersion());
        if (Directory.Exists(keptDirectory))
            Directory.Delete(keptDirectory, recursive: true);
        MoveDirectoryContents(InstallDirectory, keptDirectory);
        if (File.Exists(_paths.CurrentVersionFilePath))
            File.Move(_paths.CurrentVersionFilePath, keptDirectory + ".json", overwrite: true);
    }

    private static void MoveDirectoryContents(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // Files are moved one by one with overwrite, keeping their relative paths; for example,
        // "bin/app.dll" goes to "<destination>/bin/app.dll".
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(file, target, overwrite: true);
        }

        // Only the emptied subfolders are deleted, so the source folder itself remains.
        foreach (var directory in Directory.GetDirectories(source))
            Directory.Delete(directory, recursive: true);
    }

    private static long GetDirectorySize(string directory)
    {
        // Sums the byte lengths of all files in every subfolder; an empty folder gives 0.
        return Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
    }

    private static VersionRecord? ReadVersionRecord(string path)
    {
        // A missing file gives null; unreadable JSON throws to the caller.
        return File.Exists(path) ? JsonSerializer.Deserialize<VersionRecord>(File.ReadAllText(path)) : null;
    }

    private void WriteVersionRecord(VersionRecord record)
    {
        // Replaces the whole current-version record with the given version and time.
        File.WriteAllText(_paths.CurrentVersionFilePath, JsonSerializer.Serialize(record));
    }

    private sealed record VersionRecord(string Version, DateTimeOffset InstalledAt);
}
