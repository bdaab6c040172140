/*
 * Builds the fixed set of file and folder locations under the machine-wide application data folder
 * and creates the folders on construction, so the logger and local store can write without
 * checking first. The install folder comes from configuration rather than from the data folder.
 */
using DalviNix.ControlCenter.Models;

namespace DalviNix.ControlCenter.Services;

public sealed class ControlCenterPaths
{
    public ControlCenterPaths(AppConfiguration configuration)
    {
        DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DalviNix",
            "ControlCenter");
        LogDirectory = Path.Combine(DataDirectory, "logs");
        StagingDirectory = Path.Combine(DataDirectory, "staging");
        BackupDirectory = Path.Combine(DataDirectory, "backups");
        StateFilePath = Path.Combine(DataDirectory, "license-state.bin");
        BackupStateFilePath = Path.Combine(DataDirectory, "license-state.backup.bin");
        CurrentVersionFilePath = Path.Combine(DataDirectory, "dalvinix-current.json");
        InstallDirectory = configuration.InstallDirectory;

        // CreateDirectory does nothing for a folder that already exists, so constructing this
        // class more than once leaves existing logs and state untouched.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(StagingDirectory);
        Directory.CreateDirectory(BackupDirectory);
    }

    public string DataDirectory { get; }
    public string LogDirectory { get; }
    public string StagingDirectory { get; }
    public string BackupDirectory { get; }
    public string StateFilePath { get; }
    public string BackupStateFilePath { get; }
    public string CurrentVersionFilePath { get; }
    public string InstallDirectory { get; }
    /// <summary>
    /// Computed again on every read, so a long-running process switches to a new file when the UTC
    /// date changes, giving one log file per UTC day.
    /// </summary>
    public string CurrentLogFilePath => Path.Combine(LogDirectory, $"control-center-{DateTime.UtcNow:yyyyMMdd}.log");
}
