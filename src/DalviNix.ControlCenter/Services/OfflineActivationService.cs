/*
 * Handles manual activation without a network connection. It builds a request code to be taken to
 * the server, then turns the code the server returns into a signed document and checks it through
 * LicenseCryptoService.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalviNix.ControlCenter.Models;

namespace DalviNix.ControlCenter.Services;

public sealed class OfflineActivationService
{
    private readonly LicenseCryptoService _cryptoService;

    public OfflineActivationService(LicenseCryptoService cryptoService)
    {
        _cryptoService = cryptoService;
    }

    public string CreateRequestCode(string licenseKey, DeviceInfo deviceInfo)
    {
        // The key is trimmed and uppercased, and the 32-byte random nonce makes every code
        // different even for identical inputs.
        var requestPayload = new
        {
            LicenseKey = licenseKey.Trim().ToUpperInvariant(),
            deviceInfo.DeviceId,
            deviceInfo.AppVersion,
            CreatedAt = DateTimeOffset.UtcNow.ToString("O"),
            Nonce = LicenseCryptoService.ToBase64Url(RandomNumberGenerator.GetBytes(32))
        };
        var json = JsonSerializer.Serialize(requestPayload);
        // The request code is only base64url-encoded JSON; it is neither signed nor encrypted.
        return LicenseCryptoService.ToBase64Url(Encoding.UTF8.GetBytes(json));
    }

    public bool TryReadResponseCode(
        string responseCode,
        string expectedDeviceFingerprintHash,
        out SignedOfflineLicenseDocument? document,
        out OfflineLicensePayload? payload,
        out string message)
    {
        document = null;
        payload = null;
        message = "";
        try
        {
            // Trim drops whitespace picked up when pasting; base64, UTF-8 and JSON errors all
            // produce the same message.
            var json = Encoding.UTF8.GetString(LicenseCryptoService.FromBase64Url(responseCode.Trim()));
            document = JsonSerializer.Deserialize<SignedOfflineLicenseDocument>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            message = "Offline cevap kodu okunamadi.";
            return false;
        }

        // A response that decodes to JSON null arrives as a null document and is rejected by
        // TryValidate.
        return _cryptoService.TryValidate(document, expectedDeviceFingerprintHash, out payload, out message);
    }
}
