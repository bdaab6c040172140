/*
 * Wraps the licensing server's HTTP endpoints. Activation and refresh share one request builder,
 * and device removal sends the same device shape. Release lookup reads a manifest, and log upload
 * never throws. Paths are relative, so the injected HttpClient needs a BaseAddress. License calls
 * fill Error in a fallback object instead of returning null when a body cannot be parsed, but
 * transport errors and cancellation still reach the caller, except in UploadLogAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DalviNix.ControlCenter.Models;

namespace DalviNix.ControlCenter.Services;

public sealed class LicenseApiClient
{
    private readonly HttpClient _httpClient;
    private readonly AppConfiguration _configuration;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Case-insensitive reading tolerates server casing, and the camelCase policy governs names
    /// written out; the anonymous payload names are already camelCase.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public LicenseApiClient(HttpClient httpClient, AppConfiguration configuration, IAppLogger logger)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _logger = logger;
    }

    public Task<LicenseActivationResponse?> ActivateAsync(string licenseKey, DeviceInfo deviceInfo, CancellationToken cancellationToken)
    {
        return SendLicenseRequestAsync("/api/license/activate", licenseKey, deviceInfo, cancellationToken);
    }

    /// <summary>
    /// Sends the same payload as activation; only the endpoint differs.
    /// </summary>
    public Task<LicenseActivationResponse?> RefreshAsync(string licenseKey, DeviceInfo deviceInfo, CancellationToken cancellationToken)
    {
        return SendLicenseRequestAsync("/api/license/refresh", licenseKey, deviceInfo, cancellationToken);
    }

    public async Task<ReleaseManifestResponse?> GetLatestReleaseAsync(CancellationToken cancellationToken)
    {
        // The channel is escaped for the query string, so "beta test" is sent as "beta%20test".
        var path = $"/api/releases/dalvinix/latest?channel={Uri.EscapeDataString(_configuration.ReleaseChannel)}";
        using var response = await _httpClient.GetAsync(path, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // On a failure status the server's own body is preferred; if it does not parse, a
            // synthesized Error carries the numeric status, such as "HTTP 503".
            return await TryReadJsonAsync<ReleaseManifestResponse>(response, cancellationToken) ?? new ReleaseManifestResponse
            {
                Error = $"HTTP {(int)response.StatusCode}"
            };
        }
        // The success path bypasses TryReadJsonAsync, so malformed JSON here throws to the caller,
        // and a JSON null body returns null.
        return await response.Content.ReadFromJsonAsync<ReleaseManifestResponse>(_jsonOptions, cancellationToken);
    }

    public async Task<LicenseDeviceRemoveResponse?> RemoveCurrentDeviceAsync(
        string licenseKey,
        DeviceInfo deviceInfo,
        CancellationToken cancellationToken)
    {
        // Only the device ID identifies the machine here; the fingerprint hash is not sent.
        var payload = new
        {
            licenseKey,
            device = new
            {
                deviceId = deviceInfo.DeviceId,
                computerName = deviceInfo.ComputerName,
                osDescription = deviceInfo.OsDescription,
                appVersion = deviceInfo.AppVersion,
                dalviNixVersion = deviceInfo.DalviNixVersion
            }
        };

        using var response = await _httpClient.PostAsJsonAsync("/api/license/device/remove", payload, _jsonOptions, cancellationToken);
        // The status code is not checked: any parseable body is returned as-is, and a non-null
        // result is always produced through the fallback.
        return await TryReadJsonAsync<LicenseDeviceRemoveResponse>(response, cancellationToken)
               ?? new LicenseDeviceRemoveResponse { Error = $"Sunucu yaniti okunamadi. HTTP {(int)response.StatusCode}" };
    }

    public async Task UploadLogAsync(
        string operation,
        string severity,
        string technicalDetail,
        OfflineLicensePayload? licensePayload,
        DeviceInfo deviceInfo,
        CancellationToken cancellationToken)
    {
        try
        {
            // License and device IDs come from the signed payload, not from deviceInfo, and are
            // null when no license is loaded.
            var payload = new
            {
                licenseId = licensePayload?.LicenseId,
                deviceId = licensePayload?.DeviceId,
                appVersion = deviceInfo.AppVersion,
                osVersion = deviceInfo.OsDescription,
                category = operation,
                severity,
                message = technicalDetail,
                createdAt = DateTimeOffset.UtcNow
            };

            using var response = await _httpClient.PostAsJsonAsync("/api/license/logs", payload, _jsonOptions, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Failures are only logged locally; nothing is reported back to the caller.
                _logger.LogWarning("Api.UploadLog", $"Server returned {(int)response.StatusCode}");
            }
        }
        catch (Exception exception)
        {
            // Catches every exception, cancellation included, so a failed upload never breaks the
            // caller's flow.
            _logger.LogWarning("Api.UploadLog", exception.Message);
        }
    }

    private async Task<LicenseActivationResponse?> SendLicenseRequestAsync(
        string path,
        string licenseKey,
        DeviceInfo deviceInfo,
        CancellationToken cancellationToken)
    {
        var payload = new
        {
            licenseKey,
            device = new
            {
                deviceId = deviceInfo.DeviceId,
                computerName = deviceInfo.ComputerName,
                osDescription = deviceInfo.OsDescription,
                appVersion = deviceInfo.AppVersion,
                dalviNixVersion = deviceInfo.DalviNixVersion
            }
        };

        using var response = await _httpClient.PostAsJsonAsync(path, payload, _jsonOptions, cancellationToken);
        // The fallback keeps this from ever returning null despite its signature; the HTTP status
        // is not inspected otherwise.
        return await TryReadJsonAsync<LicenseActivationResponse>(response, cancellationToken)
               ?? new LicenseActivationResponse { Error = $"Sunucu yaniti okunamadi. HTTP {(int)response.StatusCode}" };
    }

    /// <summary>
    /// Any read or parse failure is logged and yields default, which is null for the response
    /// classes; callers substitute their own fallback objects.
    /// </summary>
    private async Task<T?> TryReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Api.Json", exception.Message);
            return default;
        }
    }
}
