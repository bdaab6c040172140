/*
 * Checks signed offline license documents in a fixed order: header fields, then base64url
 * decoding, then an ECDSA P-256/SHA-256 signature over the raw payload bytes using the configured
 * public key, then payload fields against the device and the clock. TryValidate stops at the first
 * failure and explains it in message. It also exposes a detached text signature check and the
 * base64url helpers used by offline activation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalviNix.ControlCenter.Models;

namespace DalviNix.ControlCenter.Services;

public sealed class LicenseCryptoService
{
    private const string DocumentType = "dalvinix.offline-license";
    private const string Algorithm = "ECDSA_P256_SHA256";
    private readonly AppConfiguration _configuration;
    private readonly IAppLogger _logger;

    public LicenseCryptoService(AppConfiguration configuration, IAppLogger logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public bool TryValidate(
        SignedOfflineLicenseDocument? document,
        string expectedDeviceFingerprintHash,
        out OfflineLicensePayload? payload,
        out string message)
    {
        payload = null;
        message = "";

        if (document is null)
        {
            message = "Lisans belgesi yok.";
            return false;
        }

        // Version must be exactly 1, and both strings must match exactly with an ordinal,
        // case-sensitive comparison.
        if (document.DocumentType != DocumentType || document.Version != 1 || document.Algorithm != Algorithm)
        {
            message = "Lisans belgesi formati gecersiz.";
            return false;
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = FromBase64Url(document.Payload);
            signatureBytes = FromBase64Url(document.Signature);
        }
        catch
        {
            message = "Lisans belgesi kodlamasi gecersiz.";
            return false;
        }

        // The signature is checked over the decoded bytes before any JSON parsing, so only signed
        // content is ever deserialized.
        if (!Verify(payloadBytes, signatureBytes))
        {
            message = "Lisans imzasi dogrulanamadi.";
            return false;
        }

        try
        {
            // payload is assigned here, so the later checks return false with payload still set,
            // and callers see the parsed content even on rejection.
            payload = JsonSerializer.Deserialize<OfflineLicensePayload>(
                payloadBytes,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception exception)
        {
            _logger.LogError("LicenseCrypto.Payload", exception);
            message = "Lisans icerigi okunamadi.";
            return false;
        }

        if (payload is null)
        {
            message = "Lisans icerigi bos.";
            return false;
        }

        if (!StringComparer.OrdinalIgnoreCase.Equals(payload.DeviceFingerprintHash, expectedDeviceFingerprintHash))
        {
            message = "Lisans belgesi bu cihaza ait degil.";
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        if (!StringComparer.OrdinalIgnoreCase.Equals(payload.Status, "ACTIVE"))
        {
            message = "Lisans aktif degil.";
            return false;
        }

        if (payload.StartsAt > now)
        {
            message = "Lisans baslangic tarihi henuz gelmedi.";
            return false;
        }

        // Expiry is skipped when the license is unlimited or has no ExpiresAt.
        if (!payload.IsUnlimited && payload.ExpiresAt.HasValue && payload.ExpiresAt.Value < now)
        {
            message = "Lisans suresi dolmus.";
            return false;
        }

        // Applies to unlimited licenses too, so any document stops validating once OfflineUntil
        // passes.
        if (payload.OfflineUntil < now)
        {
            message = "Offline kullanim suresi dolmus.";
            return false;
        }

        message = "Lisans dogrulandi.";
        return true;
    }

    /// <summary>
    /// Every decoding or cryptographic error becomes false; the message is verified as its exact
    /// UTF-8 bytes.
    /// </summary>
    public bool VerifyDetachedTextSignature(string message, string signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        try
        {
            return Verify(Encoding.UTF8.GetBytes(message), FromBase64Url(signature));
        }
        catch
        {
            return false;
        }
    }

    private bool Verify(byte[] payloadBytes, byte[] signatureBytes)
    {
        // The key is imported from PEM on every call, and signatures must be DER-encoded
        // sequences, not the raw 64-byte r||s form.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(_configuration.LicensePublicKeyPem);
        return ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    public static string ToBase64Url(byte[] bytes)
    {
        // For example, 32 bytes encode to 44 characters ending in one '=', which trims to 43.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] FromBase64Url(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4: a length of 43 gives (4-3)%4 = 1 '=' for 44 characters, and a
        // length of 44 gives (4-0)%4 = 0.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }
}
