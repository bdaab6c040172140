/*
 * Unit checks of rules that need no server. They cover TimeTrustService's clock-rollback detection
 * and how Touch updates a LocalLicenseState, the logger's redaction of licence keys and long
 * tokens, and the command-line switch that asks for an install at start-up.
 */
using DalviNix.ControlCenter.Models;
using DalviNix.ControlCenter.Services;

namespace DalviNix.ControlCenter.Tests;

public sealed class RuleTests
{
    [Fact]
    public void ClockRollbackIsSuspectedOnlyBeyondTheAllowedSkew()
    {
        var timeTrust = new TimeTrustService();
        // A state just touched while online is the baseline, and it must not look rolled back.
        var touched = timeTrust.Touch(new LocalLicenseState { LicenseKey = "K" }, trustedOnline: true);
        Assert.False(timeTrust.IsClockRollbackSuspected(touched, out _));
        // A stored trusted time 9 minutes ahead of now passes and one 11 minutes ahead fails, so
        // the allowed skew lies between 9 and 11 minutes.
        Assert.False(timeTrust.IsClockRollbackSuspected(
            new LocalLicenseState { LastTrustedUtc = DateTimeOffset.UtcNow.AddMinutes(9) }, out _));

        Assert.True(timeTrust.IsClockRollbackSuspected(
            new LocalLicenseState { LastTrustedUtc = DateTimeOffset.UtcNow.AddMinutes(11) }, out var message));
        Assert.Equal("Sistem saati son guvenilir zamandan geride gorunuyor.", message);
        // Each condition is enough on its own: a last use one hour ahead, or a monotonic counter
        // 60 000 ms beyond the value just recorded, each with its own message.
        Assert.True(timeTrust.IsClockRollbackSuspected(
            new LocalLicenseState { LastUseUtc = DateTimeOffset.UtcNow.AddHours(1) }, out message));
        Assert.Equal("Sistem saati son kullanim zamanindan geride gorunuyor.", message);
        Assert.True(timeTrust.IsClockRollbackSuspected(
            new LocalLicenseState { LastMonotonicMilliseconds = touched.LastMonotonicMilliseconds + 60_000 }, out message));
        Assert.Equal("Yerel monotonik sayac beklenenden geride.", message);
    }

    [Fact]
    public void TouchAdvancesOnlineTrustOnlyWhenTrustedOnline()
    {
        var timeTrust = new TimeTrustService();
        var earlier = DateTimeOffset.UtcNow.AddDays(-3);
        var state = new LocalLicenseState { LicenseKey = "K", LastTrustedUtc = earlier, LastOnlineValidationUtc = earlier };

        // An offline touch moves only the last-use time; an online touch sets the trusted time and
        // the online-validation time to one and the same value.
        var offline = timeTrust.Touch(state, trustedOnline: false);
        Assert.Equal(earlier, offline.LastTrustedUtc);
        Assert.Equal(earlier, offline.LastOnlineValidationUtc);
        Assert.True(offline.LastUseUtc > earlier);

        var online = timeTrust.Touch(state, trustedOnline: true);
        Assert.True(online.LastTrustedUtc > earlier);
        Assert.Equal(online.LastTrustedUtc, online.LastOnlineValidationUtc);
    }

    [Fact]
    public void LoggerRedactsLicenseKeysAndTokens()
    {
        using var host = new ControlCenterHost();
        // A 64-character mixed-case hex string; the short abc123 in the message must come through
        // unchanged, so only long runs are treated as tokens.
        var token = new string('a', 32) + new string('F', 32);

        host.Get<IAppLogger>().LogWarning("Test", $"anahtar DRADANO-ABCD-1234-EFGH, belirtec {token}, kisa abc123");

        var log = File.ReadAllText(host.Paths.CurrentLogFilePath);
        Assert.Contains("anahtar DRADANO-[redacted], belirtec [redacted-token], kisa abc123", log);
        Assert.DoesNotContain(token, log);
    }

    [Fact]
    public void InstallArgumentRequestsInstallOnStartup()
    {
        // Matching ignores case and any other switches, and only the full --install-dalvinix name
        // counts; --install alone does not.
        Assert.True(StartupOptions.FromArguments(["--minimized", "--INSTALL-DALVINIX"]).RunInstallOnStartup);
        Assert.False(StartupOptions.FromArguments(["--install"]).RunInstallOnStartup);
        Assert.False(StartupOptions.FromArguments([]).RunInstallOnStartup);
    }
}
