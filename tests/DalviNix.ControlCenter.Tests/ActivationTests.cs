/*
 * Checks the activation side of MainViewModel over a ControlCenterHost with no server listening.
 * It covers start-up without a stored licence, which licence-key shapes enable the online and
 * offline commands, what the offline request code carries, and the refusal of offline response
 * codes that can't be read or don't verify. Each test builds its own host, so no stored state
 * carries over from one test to the next.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalviNix.ControlCenter.Services;

namespace DalviNix.ControlCenter.Tests;

public sealed class ActivationTests
{
    /// <summary>
    /// Lower-case on purpose: the tests expect activation to accept this key with surrounding
    /// spaces and the request code to carry it upper-cased.
    /// </summary>
    private const string ValidKey = "ulas-abc123-def456-ghi789-jkl012";

    [Fact]
    public async Task StartUpWithoutStoredLicenseWaitsForActivation()
    {
        using var host = new ControlCenterHost();
        var viewModel = host.ViewModel;

        await viewModel.InitializeAsync();

        Assert.Equal("Aktivasyon bekleniyor", viewModel.ConnectionStatus);
        Assert.False(viewModel.IsActivated);
        Assert.Contains(Environment.MachineName, viewModel.DeviceSummary);
        Assert.Equal("Kurulu degil", viewModel.InstalledVersion);
        // The host's ApiBaseUrl is a free port nobody listens on, so the start-up update check has
        // to fail; WaitUntil polls because that check may still be running when InitializeAsync
        // returns.
        await ControlCenterHost.WaitUntil(() => viewModel.UpdateStatus == "Guncelleme kontrol edilemedi");
    }

    [Fact]
    public void OnlyWellFormedLicenseKeysEnableActivation()
    {
        using var host = new ControlCenterHost();
        var viewModel = host.ViewModel;

        // All three are refused: an empty key, a key with four groups instead of five, and a key
        // with a different prefix but the right group count.
        foreach (var key in new[] { "", "ULAS-ABC123-DEF456-GHI789", "DRADANO-ABC123-DEF456-GHI789-JKL012" })
        {
            viewModel.LicenseKey = key;
            Assert.False(viewModel.ActivateOnlineCommand.CanExecute(null), key);
            Assert.False(viewModel.GenerateOfflineRequestCommand.CanExecute(null), key);
        }

        viewModel.LicenseKey = " " + ValidKey + " ";
        Assert.True(viewModel.ActivateOnlineCommand.CanExecute(null));
        Assert.True(viewModel.GenerateOfflineRequestCommand.CanExecute(null));
    }

    [Fact]
    public void OfflineRequestCodeCarriesKeyAndDevice()
    {
        using var host = new ControlCenterHost();
        var viewModel = host.ViewModel;
        viewModel.LicenseKey = ValidKey;

        viewModel.GenerateOfflineRequestCommand.Execute(null);

        // The request code is base64url-encoded JSON, so decoding it with the service's own helper
        // and parsing it gives the LicenseKey and DeviceId fields that are checked below.
        using var request = JsonDocument.Parse(LicenseCryptoService.FromBase64Url(viewModel.OfflineRequestCode));
        Assert.Equal(ValidKey.ToUpperInvariant(), request.RootElement.GetProperty("LicenseKey").GetString());
        Assert.Equal(
            host.Get<DeviceFingerprintService>().GetDeviceInfo("").DeviceId,
            request.RootElement.GetProperty("DeviceId").GetString());
        Assert.True(viewModel.IsOfflineResponseVisible);
    }

    [Fact]
    public void OfflineResponseNotSignedByConfiguredKeyIsRefused()
    {
        // Only the public half is kept: nothing here can sign a licence document.
        string publicKeyPem;
        // A fresh P-256 key pair whose private half is disposed with this block, so no signature
        // made here can ever verify against the configured key.
        using (var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            publicKeyPem = throwaway.ExportSubjectPublicKeyInfoPem();
        using var host = new ControlCenterHost(configuration => configuration with { LicensePublicKeyPem = publicKeyPem });
        var viewModel = host.ViewModel;
        viewModel.LicenseKey = ValidKey;

        // The first case is text that isn't a base64url JSON document, so the code must fail while
        // reading it, before any signature check.
        viewModel.OfflineResponseCode = "bu bir cevap kodu degil";
        viewModel.ApplyOfflineResponseCommand.Execute(null);
        Assert.Equal("Offline cevap kodu okunamadi.", viewModel.ActivationMessage);

        // The second case is a well-formed document with an ACTIVE payload but 70 random bytes as
        // its signature, so only the signature check can reject it.
        var document = new
        {
            version = 1,
            documentType = "dalvinix.offline-license",
            algorithm = "ECDSA_P256_SHA256",
            keyId = "test",
            payload = LicenseCryptoService.ToBase64Url(Encoding.UTF8.GetBytes("{\"status\":\"ACTIVE\"}")),
            signature = LicenseCryptoService.ToBase64Url(RandomNumberGenerator.GetBytes(70))
        };
        viewModel.OfflineResponseCode = LicenseCryptoService.ToBase64Url(JsonSerializer.SerializeToUtf8Bytes(document));
        viewModel.ApplyOfflineResponseCommand.Execute(null);
        Assert.Equal("Lisans imzasi dogrulanamadi.", viewModel.ActivationMessage);
        Assert.False(viewModel.IsActivated);
        // A refused response must leave no licence state file on disk.
        Assert.False(File.Exists(host.Paths.StateFilePath));
    }
}
