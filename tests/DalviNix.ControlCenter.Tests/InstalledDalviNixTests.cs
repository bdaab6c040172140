/*
 * Exercises installed-version handling on the real DalviNixInstallationService. It covers listing
 * the current install along with its backups, switching to and deleting backup versions through
 * InstalledVersionsViewModel, starting and stopping the installed executable from MainViewModel,
 * and deciding whether an install needs elevation. Installs are set up by writing the shell-script
 * executable and version files straight into the host's directories.
 */
using DalviNix.ControlCenter.ViewModels;

namespace DalviNix.ControlCenter.Tests;

public sealed class InstalledDalviNixTests
{
    [Fact]
    public async Task InstalledVersionsAreListedSwitchedAndDeleted()
    {
        using var host = new ControlCenterHost();
        ControlCenterHost.WriteExecutable(host.Configuration.InstallDirectory);
        // Marks the install directory as version 1.1.0; the InstalledAt given here is expected on
        // the 1.1.0 entry later, after it has moved to the backups.
        File.WriteAllText(host.Paths.CurrentVersionFilePath, "{\"Version\":\"1.1.0\",\"InstalledAt\":\"2026-12-01T10:00:00+00:00\"}");
        ControlCenterHost.WriteExecutable(Path.Combine(host.Paths.BackupDirectory, "1.0.0"));
        // This file exists only in the 1.0.0 backup, so a switch to 1.0.0 shows up as the file
        // appearing in the install directory.
        File.WriteAllText(Path.Combine(host.Paths.BackupDirectory, "1.0.0", "old.txt"), "1.0.0");
        var changes = 0;
        // The second delegate always returns true; the third counts its calls, which the test
        // waits on because the commands complete asynchronously.
        var viewModel = new InstalledVersionsViewModel(host.Installation, _ => true, _ => Task.FromResult(++changes));

        // The current version is listed first, then the backups; the current one is selected and
        // can't be deleted, either through the command or directly through the service.
        Assert.Equal(["1.1.0", "1.0.0"], viewModel.Versions.Select(version => version.Version));
        Assert.True(viewModel.SelectedVersion!.IsCurrent);
        Assert.False(viewModel.DeleteCommand.CanExecute(null));
        Assert.False((await host.Installation.DeleteInstalledVersionAsync("1.1.0", CancellationToken.None)).Success);

        viewModel.SelectedVersion = viewModel.Versions[1];
        viewModel.ActivateCommand.Execute(null);
        await ControlCenterHost.WaitUntil(() => changes == 1);

        Assert.Equal("1.0.0", host.Installation.GetInstalledVersion());
        Assert.True(File.Exists(Path.Combine(host.Configuration.InstallDirectory, "old.txt")));
        // After the switch, 1.0.0 is current and the former 1.1.0 is listed second as a backup.
        Assert.Equal(["1.0.0", "1.1.0"], viewModel.Versions.Select(version => version.Version));
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), viewModel.Versions[1].InstalledAt);

        viewModel.SelectedVersion = viewModel.Versions[1];
        viewModel.DeleteCommand.Execute(null);
        await ControlCenterHost.WaitUntil(() => changes == 2);

        Assert.Equal(["1.0.0"], viewModel.Versions.Select(version => version.Version));
        // Deleting the 1.1.0 backup leaves the backup directory empty.
        Assert.Empty(Directory.GetFileSystemEntries(host.Paths.BackupDirectory));

        // A listed version whose folder is gone since: the failure stays shown.
        foreach (var command in new[] { viewModel.ActivateCommand, viewModel.DeleteCommand })
        {
            // Index 1 below is this 0.9.0 entry, because the current 1.0.0 is listed first; its
            // folder is removed only after the entry has been selected.
            var gone = Directory.CreateDirectory(Path.Combine(host.Paths.BackupDirectory, "0.9.0"));
            viewModel.RefreshVersions();
            viewModel.SelectedVersion = viewModel.Versions[1];
            gone.Delete();
            command.Execute(null);
            await ControlCenterHost.WaitUntil(() => viewModel.Message == "0.9.0 surumu bulunamadi.");
        }
    }

    [Fact]
    public async Task LaunchCommandStartsAndStopsDalviNix()
    {
        using var host = new ControlCenterHost();
        ControlCenterHost.WriteExecutable(host.Configuration.InstallDirectory);
        var viewModel = host.ViewModel;
        viewModel.RefreshInstallationStatus();
        Assert.False(viewModel.IsDalviNixRunning);

        // The same command starts the process when it is not running and stops it when it is; the
        // button text follows that state.
        viewModel.LaunchCommand.Execute(null);
        await ControlCenterHost.WaitUntil(host.Installation.IsRunning);
        Assert.Equal("DalviNix calisiyor", viewModel.UpdateStatus);
        Assert.Equal("DalviNix'u Kapat", viewModel.LaunchButtonText);

        viewModel.LaunchCommand.Execute(null);
        await ControlCenterHost.WaitUntil(() => viewModel.UpdateStatus == "DalviNix kapatildi");
        Assert.False(host.Installation.IsRunning());
        Assert.False(viewModel.IsDalviNixRunning);
    }

    [Fact]
    public void InstallRequiresElevationOnlyWhereTheDirectoryIsNotWritable()
    {
        using (var host = new ControlCenterHost())
            Assert.False(host.Installation.RequiresElevationForInstall());

        // Not even root may create a directory in sysfs.
        using (var host = new ControlCenterHost(configuration => configuration with { InstallDirectory = "/sys/DalviNix" }))
            Assert.True(host.Installation.RequiresElevationForInstall());
    }
}
