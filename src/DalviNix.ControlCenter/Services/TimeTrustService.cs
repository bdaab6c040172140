/*
 * Detects a system clock that has moved backward by comparing the current UTC time and a tick
 * counter with values saved in the license state. Touch returns a new state stamped with the
 * current readings, and that state is what later checks compare against.
 */
using System.Diagnostics;
using DalviNix.ControlCenter.Models;

namespace DalviNix.ControlCenter.Services;

public sealed class TimeTrustService
{
    private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(10);

    public bool IsClockRollbackSuspected(LocalLicenseState state, out string message)
    {
        var now = DateTimeOffset.UtcNow;
        var monotonicNow = GetMonotonicMilliseconds();

        // Allows 10 minutes of skew. With last trusted 12:00, a current time of 11:55 gives 12:05,
        // which passes; 11:45 gives 11:55, which is earlier and is flagged.
        if (state.LastTrustedUtc.HasValue && now + AllowedClockSkew < state.LastTrustedUtc.Value)
        {
            message = "Sistem saati son guvenilir zamandan geride gorunuyor.";
            return true;
        }

        if (state.LastUseUtc.HasValue && now + AllowedClockSkew < state.LastUseUtc.Value)
        {
            message = "Sistem saati son kullanim zamanindan geride gorunuyor.";
            return true;
        }

        // Zero means no counter was ever recorded; the counter may be up to 1000 ms lower before
        // it is flagged.
        if (state.LastMonotonicMilliseconds > 0 && monotonicNow + 1000 < state.LastMonotonicMilliseconds)
        {
            message = "Yerel monotonik sayac beklenenden geride.";
            return true;
        }

        message = "";
        return false;
    }

    public LocalLicenseState Touch(LocalLicenseState state, bool trustedOnline)
    {
        var now = DateTimeOffset.UtcNow;
        // Only online-verified use advances the trusted and validation times, while every call
        // advances last use and the counter.
        return new LocalLicenseState
        {
            LicenseKey = state.LicenseKey,
            ApiBaseUrl = state.ApiBaseUrl,
            OfflineLicenseDocument = state.OfflineLicenseDocument,
            LastTrustedUtc = trustedOnline ? now : state.LastTrustedUtc,
            LastOnlineValidationUtc = trustedOnline ? now : state.LastOnlineValidationUtc,
            LastUseUtc = now,
            LastMonotonicMilliseconds = GetMonotonicMilliseconds(),
            InstallDirectory = state.InstallDirectory
        };
    }

    private static long GetMonotonicMilliseconds()
    {
        // Converts Stopwatch ticks to milliseconds: 50,000,000 ticks at 10 MHz give 5,000 ms.
        return Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;
    }
}
