/*
 * Defines the data shapes exchanged with the license and release API or kept locally: a signed
 * offline license envelope whose payload string carries the license terms, the stored license
 * state, device identity, and response objects for activation, device removal and release
 * manifests. Only the envelope has explicit JSON names; the other types depend on the serializer
 * options the caller supplies. The types carry values only and contain no logic.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviNix.ControlCenter.Models;

public sealed class SignedOfflineLicenseDocument
{
    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("documentType")]
    public string DocumentType { get; init; } = "";

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; init; } = "";

    [JsonPropertyName("keyId")]
    public string KeyId { get; init; } = "";

    /// <summary>
    /// Signing is performed over the exact UTF-8 bytes of this canonical payload.
    /// Consumers must not parse and re-serialize it before verification.
    /// </summary>
    [JsonPropertyName("payload")]
    public string Payload { get; init; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; init; } = "";
}

/// <summary>
/// Holds the license terms inside the signed Payload string once it is parsed; with no
/// JsonPropertyName attributes, member names must match the payload keys under the serializer
/// options in use.
/// </summary>
public sealed class OfflineLicensePayload
{
    public int DocumentVersion { get; init; }

    public string DocumentId { get; init; } = "";

    public string LicenseId { get; init; } = "";

    public string CustomerId { get; init; } = "";

    public string CustomerName { get; init; } = "";

    public string DeviceId { get; init; } = "";

    public string DeviceFingerprintHash { get; init; } = "";

    public string Status { get; init; } = "";

    public DateTimeOffset StartsAt { get; init; }

    /// <summary>
    /// Nullable, unlike StartsAt, so a missing end date deserializes to null rather than a default
    /// timestamp.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    public bool IsUnlimited { get; init; }

    public DateTimeOffset OfflineUntil { get; init; }

    public int OfflineGraceDays { get; init; }

    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// Feature values stay as raw JsonElement, so any JSON type can be held without a fixed schema;
    /// readers must check ValueKind before converting.
    /// </summary>
    public Dictionary<string, JsonElement> Features { get; init; } = new();
}

/// <summary>
/// Stored license data: the key, the API address and install folder kept with it, the last signed
/// document, and timestamps of trusted, online-checked and last use.
/// </summary>
public sealed class LocalLicenseState
{
    public string LicenseKey { get; init; } = "";

    public string ApiBaseUrl { get; init; } = "";

    public string InstallDirectory { get; init; } = "";

    public SignedOfflineLicenseDocument? OfflineLicenseDocument { get; init; }

    public DateTimeOffset? LastTrustedUtc { get; init; }

    public DateTimeOffset? LastOnlineValidationUtc { get; init; }

    public DateTimeOffset? LastUseUtc { get; init; }

    public long LastMonotonicMilliseconds { get; init; }
}

public sealed class DeviceInfo
{
    public string DeviceId { get; init; } = "";

    /// <summary>
    /// Ham donanım seri numaraları değil, sadece cihaz kimliği/desteği için oluşturulan hash.
    /// </summary>
    public string DeviceFingerprintHash { get; init; } = "";

    public string ComputerName { get; init; } = "";

    public string OsDescription { get; init; } = "";

    public string AppVersion { get; init; } = "";

    public string? DalviNixVersion { get; init; }
}

/// <summary>
/// Dates arrive as strings rather than DateTimeOffset, so consumers parse them; RemainingDays is
/// null when the server sends none.
/// </summary>
public sealed class LicenseSummaryDto
{
    public string Id { get; init; } = "";

    public string CustomerName { get; init; } = "";

    public string StartsAt { get; init; } = "";

    public string? ExpiresAt { get; init; }

    public bool IsUnlimited { get; init; }

    public int? RemainingDays { get; init; }

    public string Status { get; init; } = "";

    public int OfflineGraceDays { get; init; }

    public string? LastValidatedAt { get; init; }
}

public sealed class LicenseDeviceDto
{
    public string Id { get; init; } = "";

    public string Status { get; init; } = "";

    public string FirstActivatedAt { get; init; } = "";

    public string? LastSeenAt { get; init; }
}

/// <summary>
/// Ok, Error and Code follow the same shape as the other responses; on failure the license, device
/// and document members can stay null.
/// </summary>
public sealed class LicenseActivationResponse
{
    public bool Ok { get; init; }

    public LicenseSummaryDto? License { get; init; }

    public LicenseDeviceDto? Device { get; init; }

    public SignedOfflineLicenseDocument? OfflineLicenseDocument { get; init; }

    public string? Error { get; init; }

    public string? Code { get; init; }
}

public sealed class LicenseDeviceRemoveResponse
{
    public bool Ok { get; init; }

    public bool Removed { get; init; }

    public string? RemovedAt { get; init; }

    public string? Error { get; init; }

    public string? Code { get; init; }
}

public sealed class ReleaseManifestResponse
{
    public bool Ok { get; init; }

    public string ApplicationCode { get; init; } = "";

    public string Version { get; init; } = "";

    public string Channel { get; init; } = "";

    public string UpdateRequirement { get; init; } = "";

    public string? MinControlCenterVersion { get; init; }

    public string? ReleaseNotes { get; init; }

    public string? PublishedAt { get; init; }

    public ReleaseFileManifest? File { get; init; }

    public string? Error { get; init; }
}

public sealed class ReleaseFileManifest
{
    public string Id { get; init; } = "";

    public string FileName { get; init; } = "";

    /// <summary>
    /// Size is carried as text defaulting to "0", so a consumer must parse it before using it as a
    /// number.
    /// </summary>
    public string SizeBytes { get; init; } = "0";

    public string Sha256 { get; init; } = "";

    public string? Signature { get; init; }

    public string? SignatureKeyId { get; init; }

    public string DownloadUrl { get; init; } = "";
}
