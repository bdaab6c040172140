/*
 * Derives a device identity from the Windows machine GUID, the computer name and the OS
 * architecture, hashes it with SHA-256, and packs it with descriptive details into a DeviceInfo.
 * The license client sends that DeviceInfo to the server, and signed licenses are matched against
 * its fingerprint hash.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using DalviNix.ControlCenter.Models;

namespace DalviNix.ControlCenter.Services;

public sealed class DeviceFingerprintService
{
    private readonly AppConfiguration _configuration;

    public DeviceFingerprintService(AppConfiguration configuration)
    {
        _configuration = configuration;
    }

    public DeviceInfo GetDeviceInfo(string installedDalviNixVersion)
    {
        var machine = ReadMachineGuid();
        // Hashes "guid|name|arch", so renaming the computer or changing architecture yields a new
        // ID that no longer matches licenses issued for the old one.
        var deviceId = Sha256Hex(string.Join(
            "|",
            machine,
            Environment.MachineName,
            RuntimeInformation.OSArchitecture));

        return new DeviceInfo
        {
            DeviceId = deviceId,
            DeviceFingerprintHash = Sha256Hex(deviceId.ToLowerInvariant()),
            ComputerName = Environment.MachineName,
            OsDescription = RuntimeInformation.OSDescription,
            AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0",
            DalviNixVersion = installedDalviNixVersion
        };
    }

    public string GetInstallExecutablePath()
    {
        return Path.Combine(_configuration.InstallDirectory, _configuration.DalviNixExecutable);
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the real key rather than a redirected
            // one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Uses the computer name when the key or value is missing, and in the catch on any
            // error; the ID then contains the name twice.
            return key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
        }
        catch
        {
            return Environment.MachineName;
        }
    }

    private static string Sha256Hex(string value)
    {
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
