/*
 * Stores license state as JSON encrypted with Windows DPAPI in machine scope with fixed entropy,
 * keeping a primary file and a backup copy. SaveAsync writes the primary, then mirrors it.
 * LoadAsync tries the primary, then the backup, and returns the first readable one. ClearAsync
 * deletes both.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalviNix.ControlCenter.Models;

namespace DalviNix.ControlCenter.Services;

public sealed class SecureLocalStore
{
    /// <summary>
    /// These bytes must stay identical, or files written earlier can no longer be decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalviNix.ControlCenter.LocalLicenseState.v1");
    private readonly ControlCenterPaths _paths;
    private readonly IAppLogger _logger;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public SecureLocalStore(ControlCenterPaths paths, IAppLogger logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public async Task<LocalLicenseState?> LoadAsync(CancellationToken cancellationToken)
    {
        foreach (var path in new[] { _paths.StateFilePath, _paths.BackupStateFilePath })
        {
            var state = await TryLoadFromPathAsync(path, cancellationToken);
            if (state is not null)
            {
                return state;
            }
        }

        return null;
    }

    public async Task SaveAsync(LocalLicenseState state, CancellationToken cancellationToken)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(state, _jsonOptions);
        // With LocalMachine scope, any account on this machine can decrypt the file, and it cannot
        // be decrypted on another machine.
        var protectedBytes = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);
        await File.WriteAllBytesAsync(_paths.StateFilePath, protectedBytes, cancellationToken);
        // The backup is refreshed only after the primary is written, so if the write throws, the
        // backup keeps the previous state.
        File.Copy(_paths.StateFilePath, _paths.BackupStateFilePath, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        foreach (var path in new[] { _paths.StateFilePath, _paths.BackupStateFilePath })
        {
            // Cancellation is checked before each delete, so cancelling can leave the backup in
            // place after the primary is gone.
            cancellationToken.ThrowIfCancellationRequested();
            TryDelete(path);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing file, failed decryption or bad JSON all return null so LoadAsync moves on to the
    /// backup; a file holding JSON null does too.
    /// </summary>
    private async Task<LocalLicenseState?> TryLoadFromPathAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
            var plaintext = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<LocalLicenseState>(plaintext);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("LocalStore.Load", $"Could not read local state from {path}: {exception.Message}");
            return null;
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning("LocalStore.Clear", $"Could not delete local state from {path}: {exception.Message}");
            // Rethrown after logging, so ClearAsync fails and does not try the next path.
            throw;
        }
    }
}
