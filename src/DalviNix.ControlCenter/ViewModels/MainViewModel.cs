/*
 * Drives a desktop license and installation control panel: it activates a license key online or
 * through an offline request/response code pair, keeps the validated license document in a local
 * store, and controls installing, updating, launching and stopping the managed application.
 * InitializeAsync loads the stored state and revalidates its document against this device's
 * fingerprint hash, then either installs or starts a background online refresh. Each license path
 * ends the same way: it validates the payload, rebuilds the saved state through the time trust
 * service, saves it and fills the dashboard. _state, _licensePayload and _latestManifest are
 * shared across these flows, and most long operations run through RunBusyAsync, which turns
 * exceptions into UI messages and uploaded client logs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using DalviNix.ControlCenter.Models;
using DalviNix.ControlCenter.Services;

namespace DalviNix.ControlCenter.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Anchored pattern: the literal prefix plus four dash-separated groups of six letters or
    /// digits. IgnoreCase makes lowercase keys match too, so a key typed in lowercase passes the
    /// format check.
    /// </summary>
    private static readonly Regex LicenseKeyFormatRegex = new(
        @"^ULAS-[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly SecureLocalStore _localStore;
    private readonly LicenseApiClient _apiClient;
    private readonly DeviceFingerprintService _deviceFingerprintService;
    private readonly LicenseCryptoService _cryptoService;
    private readonly OfflineActivationService _offlineActivationService;
    private readonly TimeTrustService _timeTrustService;
    private readonly DalviNixInstallationService _installationService;
    private readonly StartupOptions _startupOptions;
    private readonly AppConfiguration _configuration;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Null until InitializeAsync loads a saved state, and set back to null when the license is
    /// removed or rejected; while set, its LicenseKey takes priority over the text box in refresh
    /// and device removal.
    /// </summary>
    private LocalLicenseState? _state;
    /// <summary>
    /// Last validated payload; UploadClientLogAsync sends it along with every client log, and it is
    /// null when no license is active.
    /// </summary>
    private OfflineLicensePayload? _licensePayload;
    /// <summary>
    /// Filled only by a successful CheckUpdatesCoreAsync and cleared when a check fails;
    /// InstallOrUpdateAsync installs exactly this manifest.
    /// </summary>
    private ReleaseManifestResponse? _latestManifest;
    private bool _isActivated;
    private bool _isDalviNixInstalled;
    private bool _isDalviNixRunning;
    private bool _isUpdateAvailable;
    private int _progressValue;
    private string _licenseKey = "";
    private string _activationMessage = "";
    private string _connectionStatus = "Baglanti durumu kontrol ediliyor";
    private string _offlineRequestCode = "";
    private string _offlineResponseCode = "";
    private string _deviceSummary = "";
    private string _customerName = "Lisans yok";
    private string _licenseStatus = "Bilinmiyor";
    private string _startsAtText = "Yok";
    private string _expiresAtText = "Yok";
    private string _remainingDaysText = "Yok";
    private string _lastOnlineValidationText = "Yok";
    private string _offlineUntilText = "Yok";
    private string _offlineRemainingText = "Yok";
    private string _installedVersion = "Kontrol ediliyor";
    private string _latestVersion = "Denetleniyor";
    private string _updateStatus = "Guncellemeler denetleniyor";
    private string _busyMessage = "";

    public ObservableCollection<OperationLogEntry> OperationLogs { get; } = [];

    public MainViewModel(
        SecureLocalStore localStore,
        LicenseApiClient apiClient,
        DeviceFingerprintService deviceFingerprintService,
        LicenseCryptoService cryptoService,
        OfflineActivationService offlineActivationService,
        TimeTrustService timeTrustService,
        DalviNixInstallationService installationService,
        StartupOptions startupOptions,
        AppConfiguration configuration,
        IAppLogger logger)
    {
        _localStore = localStore;
        _apiClient = apiClient;
        _deviceFingerprintService = deviceFingerprintService;
        _cryptoService = cryptoService;
        _offlineActivationService = offlineActivationService;
        _timeTrustService = timeTrustService;
        _installationService = installationService;
        _startupOptions = startupOptions;
        _configuration = configuration;
        _logger = logger;
        // Online activation and offline request generation are only executable while the key
        // matches the format; the LicenseKey setter re-raises CanExecuteChanged so the buttons
        // follow typing.
        ActivateOnlineCommand = new AsyncRelayCommand(ActivateOnlineAsync, () => IsLicenseKeyFormatValid);
        GenerateOfflineRequestCommand = new RelayCommand(GenerateOfflineRequest, () => IsLicenseKeyFormatValid);
        ApplyOfflineResponseCommand = new AsyncRelayCommand(ApplyOfflineResponseAsync);
        RefreshLicenseCommand = new AsyncRelayCommand(RefreshLicenseAsync);
        CheckUpdatesCommand = new AsyncRelayCommand(CheckUpdatesAsync);
        InstallCommand = new AsyncRelayCommand(InstallOrUpdateAsync);
        UpdateCommand = new AsyncRelayCommand(InstallOrUpdateAsync);
        // LaunchCommand's CanExecute depends on installation state, so OnActionVisibilityChanged
        // must raise CanExecuteChanged whenever that state changes.
        LaunchCommand = new AsyncRelayCommand(LaunchOrStopDalviNixAsync, () => IsLaunchButtonEnabled);
        RemoveLicenseCommand = new AsyncRelayCommand(RemoveLicenseAsync);
    }

    public AsyncRelayCommand ActivateOnlineCommand { get; }
    public RelayCommand GenerateOfflineRequestCommand { get; }
    public AsyncRelayCommand ApplyOfflineResponseCommand { get; }
    public AsyncRelayCommand RefreshLicenseCommand { get; }
    public AsyncRelayCommand CheckUpdatesCommand { get; }
    public AsyncRelayCommand InstallCommand { get; }
    public AsyncRelayCommand UpdateCommand { get; }
    public AsyncRelayCommand LaunchCommand { get; }
    public AsyncRelayCommand RemoveLicenseCommand { get; }

    public bool IsActivated
    {
        get => _isActivated;
        private set
        {
            // SetProperty reports whether the value changed, so the two view-switch notifications
            // fire only on a real transition between activation and dashboard views.
            if (SetProperty(ref _isActivated, value))
            {
                OnPropertyChanged(nameof(IsActivationVisible));
                OnPropertyChanged(nameof(IsDashboardVisible));
            }
        }
    }

    public bool IsActivationVisible => !IsActivated;
    public bool IsDashboardVisible => IsActivated;

    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            if (SetProperty(ref _licenseKey, value))
            {
                // A request code is built from the key, so any edit to the key discards the
                // pending request and response and hides the response field again.
                ClearOfflineActivationFlow();
                OnPropertyChanged(nameof(IsLicenseKeyFormatValid));
                ActivateOnlineCommand.RaiseCanExecuteChanged();
                GenerateOfflineRequestCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsLicenseKeyFormatValid => HasValidLicenseKeyFormat(LicenseKey);

    public string ActivationMessage
    {
        get => _activationMessage;
        private set => SetProperty(ref _activationMessage, value);
    }

    public string ConnectionStatus
    {
        get => _connectionStatus;
        private set => SetProperty(ref _connectionStatus, value);
    }

    public string OfflineRequestCode
    {
        get => _offlineRequestCode;
        private set
        {
            // The response input is shown only after a request code exists; clearing the request
            // code hides it.
            if (SetProperty(ref _offlineRequestCode, value))
                OnPropertyChanged(nameof(IsOfflineResponseVisible));
        }
    }

    public string OfflineResponseCode
    {
        get => _offlineResponseCode;
        set => SetProperty(ref _offlineResponseCode, value);
    }

    public bool IsOfflineResponseVisible => !string.IsNullOrWhiteSpace(OfflineRequestCode);

    public string DeviceSummary
    {
        get => _deviceSummary;
        private set => SetProperty(ref _deviceSummary, value);
    }

    public string CustomerName
    {
        get => _customerName;
        private set => SetProperty(ref _customerName, value);
    }

    public string LicenseStatus
    {
        get => _licenseStatus;
        private set => SetProperty(ref _licenseStatus, value);
    }

    public string StartsAtText
    {
        get => _startsAtText;
        private set => SetProperty(ref _startsAtText, value);
    }

    public string ExpiresAtText
    {
        get => _expiresAtText;
        private set => SetProperty(ref _expiresAtText, value);
    }

    public string RemainingDaysText
    {
        get => _remainingDaysText;
        private set => SetProperty(ref _remainingDaysText, value);
    }

    public string LastOnlineValidationText
    {
        get => _lastOnlineValidationText;
        private set => SetProperty(ref _lastOnlineValidationText, value);
    }

    public string OfflineUntilText
    {
        get => _offlineUntilText;
        private set => SetProperty(ref _offlineUntilText, value);
    }

    public string OfflineRemainingText
    {
        get => _offlineRemainingText;
        private set => SetProperty(ref _offlineRemainingText, value);
    }

    public string InstalledVersion
    {
        get => _installedVersion;
        private set => SetProperty(ref _installedVersion, value);
    }

    public string LatestVersion
    {
        get => _latestVersion;
        private set => SetProperty(ref _latestVersion, value);
    }

    public string UpdateStatus
    {
        get => _updateStatus;
        private set => SetProperty(ref _updateStatus, value);
    }

    /// <summary>
    /// Read straight from the installation service on each access, without a change notification of
    /// its own.
    /// </summary>
    public string InstallDirectory => _installationService.InstallDirectory;

    public bool IsDalviNixInstalled
    {
        get => _isDalviNixInstalled;
        private set
        {
            if (SetProperty(ref _isDalviNixInstalled, value))
                OnActionVisibilityChanged();
        }
    }

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set
        {
            if (SetProperty(ref _isUpdateAvailable, value))
                OnActionVisibilityChanged();
        }
    }

    public bool IsDalviNixRunning
    {
        get => _isDalviNixRunning;
        private set
        {
            if (SetProperty(ref _isDalviNixRunning, value))
                OnActionVisibilityChanged();
        }
    }

    /// <summary>
    /// These flags are derived from the installed, running and update-available fields, so
    /// OnActionVisibilityChanged re-raises every one of them together.
    /// </summary>
    public bool IsInstallButtonVisible => !IsDalviNixInstalled;
    public bool IsLaunchButtonVisible => IsDalviNixInstalled;
    public bool IsLaunchButtonEnabled => IsLaunchButtonVisible;
    public string LaunchButtonText => IsDalviNixRunning ? "DalviNix'u Kapat" : "DalviNix'u Başlat";
    public bool IsUpdateButtonVisible => IsDalviNixInstalled && IsUpdateAvailable;

    /// <summary>
    /// Unlike the startup check, exceptions from the update check are not caught here and reach the
    /// caller.
    /// </summary>
    public async Task RefreshInstallationAndCheckUpdatesAsync(CancellationToken cancellationToken)
    {
        RefreshInstallationState();
        await CheckUpdatesCoreAsync(cancellationToken);
    }

    public void RefreshInstallationStatus()
    {
        RefreshInstallationState();
    }

    public string BusyMessage
    {
        get => _busyMessage;
        private set => SetProperty(ref _busyMessage, value);
    }

    public int ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    public async Task InitializeAsync()
    {
        RefreshInstallationState();
        // Runs in the background without being awaited; CheckUpdatesOnStartupAsync catches its own
        // exceptions so a failed check cannot fault unobserved.
        _ = CheckUpdatesOnStartupAsync(CancellationToken.None);

        var device = GetDeviceInfo();
        // The range slice needs a device id of at least 12 characters and shows only that prefix.
        DeviceSummary = $"{device.ComputerName} | {device.OsDescription} | {device.DeviceId[..12]}";
        _state = await _localStore.LoadAsync(CancellationToken.None);
        // A missing state and a state without an offline document both count as not activated.
        if (_state?.OfflineLicenseDocument is null)
        {
            ConnectionStatus = "Aktivasyon bekleniyor";
            AddLog("Yerel lisans bulunamadi.");
            return;
        }

        // Assigning through the property clears any offline flow and updates command availability
        // as if the user had typed the key.
        LicenseKey = _state.LicenseKey;
        // A suspected clock rollback only sets a warning; validation below still runs, so the
        // license can still activate from the stored document.
        if (_timeTrustService.IsClockRollbackSuspected(_state, out var clockReason))
        {
            ConnectionStatus = "Saat dogrulamasi gerekli";
            ActivationMessage = $"{clockReason} Lutfen internete baglanip lisansi tekrar kontrol edin.";
            AddLog(ActivationMessage);
        }

        if (_cryptoService.TryValidate(_state.OfflineLicenseDocument, device.DeviceFingerprintHash, out var payload, out var message)
            && payload is not null)
        {
            _licensePayload = payload;
            ApplyPayloadToDashboard(payload);
            // Startup validation records an untrusted (offline) touch and persists it before the
            // dashboard becomes active.
            _state = _timeTrustService.Touch(_state, trustedOnline: false);
            await _localStore.SaveAsync(_state, CancellationToken.None);
            IsActivated = true;
            ConnectionStatus = "Offline lisans belgesi gecerli";
            AddLog(message);
            if (_startupOptions.RunInstallOnStartup)
            {
                await InstallOrUpdateAsync(CancellationToken.None);
            }
            else
            {
                // Not awaited: the online refresh runs in the background and RunBusyAsync absorbs
                // its exceptions.
                _ = RefreshLicenseAsync(CancellationToken.None);
            }
        }
        else
        {
            ConnectionStatus = "Aktivasyon gerekli";
            ActivationMessage = message;
            AddLog(message);
        }
    }

    private async Task ActivateOnlineAsync(CancellationToken cancellationToken)
    {
        var key = LicenseKey.Trim();
        // Rechecked after trimming even though CanExecute already checks the format, because the
        // command can also be invoked directly.
        if (!HasValidLicenseKeyFormat(key))
        {
            ActivationMessage = "Lisans anahtari formati gecersiz.";
            return;
        }

        await RunBusyAsync("Lisans dogrulaniyor.", async () =>
        {
            var device = GetDeviceInfo();
            // The response is passed on unchecked; ApplyOnlineLicenseResponseAsync handles failed
            // or document-less responses.
            var response = await _apiClient.ActivateAsync(key, device, cancellationToken);
            await ApplyOnlineLicenseResponseAsync(key, response, device, "Online aktivasyon tamamlandi.", cancellationToken);
        });
    }

    private async Task RefreshLicenseAsync(CancellationToken cancellationToken)
    {
        // Prefers the saved key over the text box so a refresh targets the license actually stored
        // on disk.
        var key = (_state?.LicenseKey ?? LicenseKey).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ActivationMessage = "Lisans anahtari yok.";
            return;
        }

        await RunBusyAsync("Lisans sessizce yenileniyor.", async () =>
        {
            var device = GetDeviceInfo();
            var response = await _apiClient.RefreshAsync(key, device, cancellationToken);
            // Three outcomes: a good response replaces the stored document, a definitive server
            // rejection wipes the local license, and any other failure falls back to the offline
            // document already saved.
            if (response.Ok && response.OfflineLicenseDocument is not null)
            {
                await ApplyOnlineLicenseResponseAsync(key, response, device, "Online lisans yenilendi.", cancellationToken);
                return;
            }

            if (IsAuthoritativeLicenseRejection(response))
            {
                await ClearLocalLicenseAfterServerRejectionAsync(response, cancellationToken);
                return;
            }

            // Reached for network-style failures and for server codes not in
            // IsAuthoritativeLicenseRejection. An exception thrown by RefreshAsync skips this
            // fallback and ends in RunBusyAsync's catch instead.
            ConnectionStatus = "Sunucuya erisilemedi, offline belge kullaniliyor";
            AddLog(response.Error ?? "Online lisans yenileme basarisiz.");

            // The stored document is revalidated against the current fingerprint; if it fails, the
            // view state is left unchanged.
            if (_state?.OfflineLicenseDocument is not null
                && _cryptoService.TryValidate(_state.OfflineLicenseDocument, device.DeviceFingerprintHash, out var payload, out var message)
                && payload is not null)
            {
                _licensePayload = payload;
                ApplyPayloadToDashboard(payload);
                IsActivated = true;
                AddLog(message);
            }
        });
    }

    private void GenerateOfflineRequest()
    {
        // Uses the text box when it holds non-blank text, otherwise the saved key; e.g. a box
        // containing only spaces falls back to _state.LicenseKey.
        var key = (LicenseKey.Trim().Length > 0 ? LicenseKey : _state?.LicenseKey ?? "").Trim();
        if (!HasValidLicenseKeyFormat(key))
        {
            ActivationMessage = "Offline talep kodu icin lisans anahtari formati gecersiz.";
            return;
        }

        // Setting the request code also makes the response input visible.
        OfflineRequestCode = _offlineActivationService.CreateRequestCode(key, GetDeviceInfo());
        ActivationMessage = "Offline talep kodu uretildi.";
        AddLog("Offline aktivasyon talep kodu uretildi.");
    }

    private async Task ApplyOfflineResponseAsync(CancellationToken cancellationToken)
    {
        var key = (LicenseKey.Trim().Length > 0 ? LicenseKey : _state?.LicenseKey ?? "").Trim();
        // Only blankness is checked here, not the key format; the response code itself must pass
        // TryReadResponseCode below.
        if (string.IsNullOrWhiteSpace(key))
        {
            ActivationMessage = "Offline cevap uygulanmadan once lisans anahtarini girin.";
            return;
        }

        var device = GetDeviceInfo();
        // The response is read against this device's fingerprint hash, and both the document and
        // the payload must be present for it to count.
        if (!_offlineActivationService.TryReadResponseCode(OfflineResponseCode, device.DeviceFingerprintHash, out var document, out var payload, out var message)
            || document is null
            || payload is null)
        {
            ActivationMessage = message;
            AddLog(message);
            return;
        }

        // With no online contact, the last trusted time is seeded from the payload's issue time,
        // the online validation time stays null, and the state is touched as untrusted.
        _state = _timeTrustService.Touch(new LocalLicenseState
        {
            LicenseKey = key,
            ApiBaseUrl = _configuration.ApiBaseUrl,
            OfflineLicenseDocument = document,
            LastTrustedUtc = payload.IssuedAt,
            LastOnlineValidationUtc = null,
            InstallDirectory = InstallDirectory
        }, trustedOnline: false);
        await _localStore.SaveAsync(_state, cancellationToken);
        _licensePayload = payload;
        // _state is assigned before the dashboard fills, because ApplyPayloadToDashboard reads its
        // LastOnlineValidationUtc.
        ApplyPayloadToDashboard(payload);
        IsActivated = true;
        ConnectionStatus = "Offline aktivasyon tamamlandi";
        ActivationMessage = message;
        AddLog(message);
    }

    private async Task CheckUpdatesAsync(CancellationToken cancellationToken)
    {
        // The busy wrapper catches failures here, which is why InstallOrUpdateAsync can call this
        // to fetch a missing manifest without try/catch.
        await RunBusyAsync("Guncellemeler kontrol ediliyor.", async () =>
        {
            await CheckUpdatesCoreAsync(cancellationToken);
        });
    }

    private async Task CheckUpdatesOnStartupAsync(CancellationToken cancellationToken)
    {
        try
        {
            await CheckUpdatesCoreAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError("Startup.UpdateCheck", ex);
            UpdateStatus = "Guncelleme kontrol edilemedi";
            AddLog(UpdateStatus);
        }
    }

    private async Task CheckUpdatesCoreAsync(CancellationToken cancellationToken)
    {
        // Installation state is refreshed first so the status text and the version comparison
        // below use the current install.
        RefreshInstallationState();
        LatestVersion = "Denetleniyor";
        UpdateStatus = IsDalviNixInstalled ? "Guncellemeler denetleniyor" : "Kurulum gerekli";

        var manifest = await _apiClient.GetLatestReleaseAsync(cancellationToken);
        // Any of a null reply, a not-Ok reply or a manifest without a file clears the cached
        // manifest, so a later install fetches it again.
        if (manifest is null || !manifest.Ok || manifest.File is null)
        {
            _latestManifest = null;
            IsUpdateAvailable = false;
            // The setter only notifies on change, so this explicit call refreshes the buttons even
            // when the flag was already false.
            OnActionVisibilityChanged();
            UpdateStatus = IsDalviNixInstalled
                ? manifest?.Error ?? "Guncel surum bilgisi alinamadi."
                : "Kurulum gerekli, guncel surum bilgisi alinamadi.";
            AddLog(UpdateStatus);
            return;
        }

        _latestManifest = manifest;
        LatestVersion = manifest.Version;
        if (!IsDalviNixInstalled)
        {
            IsUpdateAvailable = false;
            OnActionVisibilityChanged();
            UpdateStatus = "Kurulum gerekli";
            AddLog("Son surum bulundu: " + manifest.Version);
            return;
        }

        // Plain case-insensitive string inequality, not a version ordering: installed "1.3.0"
        // against manifest "1.2.0" is still flagged as an update.
        IsUpdateAvailable = !string.Equals(InstalledVersion, manifest.Version, StringComparison.OrdinalIgnoreCase);
        UpdateStatus = IsUpdateAvailable
            ? manifest.UpdateRequirement == "REQUIRED" ? "Zorunlu guncelleme var" : "Guncelleme var"
            : "Guncel";
        OnActionVisibilityChanged();
        AddLog("Son surum bulundu: " + manifest.Version);
    }

    private async Task InstallOrUpdateAsync(CancellationToken cancellationToken)
    {
        // When elevation is needed, the app relaunches itself elevated and this instance shuts
        // down only if that relaunch succeeded; either way nothing is installed by this process.
        if (_installationService.RequiresElevationForInstall())
        {
            var elevation = _installationService.RestartElevatedForInstall();
            AddLog(elevation.Message);
            ActivationMessage = elevation.Message;
            if (elevation.Success)
                System.Windows.Application.Current.Shutdown();
            return;
        }

        // Fetches a manifest if none is cached; the check is repeated afterwards because that
        // fetch can fail quietly.
        if (_latestManifest?.File is null)
        {
            await CheckUpdatesAsync(cancellationToken);
        }

        if (_latestManifest?.File is null)
        {
            AddLog("Kurulum icin release manifest bulunamadi.");
            return;
        }

        // Progress<T> posts its callback to the synchronization context captured when it is
        // constructed, so each report updates the progress bar, busy text and log from that
        // context.
        var progress = new Progress<OperationProgress>(item =>
        {
            ProgressValue = item.Percent;
            BusyMessage = item.Message;
            AddLog(item.Message);
        });

        await RunBusyAsync("Kurulum baslatildi.", async () =>
        {
            var result = await _installationService.InstallOrUpdateAsync(_latestManifest, progress, cancellationToken);
            // Re-read after the install so the installed version reflects the new files before the
            // update flag is recomputed.
            RefreshInstallationState();
            if (result.Success && _latestManifest is not null)
            {
                // Only a successful install recomputes the flag; on failure it keeps its earlier
                // value.
                IsUpdateAvailable = !string.Equals(InstalledVersion, _latestManifest.Version, StringComparison.OrdinalIgnoreCase);
            }

            UpdateStatus = result.Success ? "Kurulum tamamlandi" : "Kurulum basarisiz";
            AddLog(result.Message);
            // Failed installs are also reported to the server log before the busy state ends.
            if (!result.Success)
                await UploadClientLogAsync("install_or_update", "ERROR", result.Message, cancellationToken);
        });
    }

    /// <summary>
    /// A single button toggles: it stops the application when running and launches it otherwise,
    /// checking the installation first so missing files re-enable the install button.
    /// </summary>
    private async Task LaunchOrStopDalviNixAsync(CancellationToken cancellationToken)
    {
        RefreshInstallationState();
        if (!IsDalviNixInstalled)
        {
            UpdateStatus = "Kurulum bulunamadi";
            ActivationMessage = "DalviNix kurulum dosyalari bulunamadi. Kur butonu tekrar aktif edildi.";
            AddLog("DalviNix kurulum dosyalari bulunamadi. Kur butonu tekrar aktif edildi.");
            return;
        }

        if (IsDalviNixRunning)
        {
            var stopResult = await _installationService.StopAsync(cancellationToken);
            RefreshInstallationState();
            AddLog(stopResult.Message);
            UpdateStatus = stopResult.Success ? "DalviNix kapatildi" : "DalviNix kapatilamadi";
            if (!stopResult.Success)
                ActivationMessage = stopResult.Message;
            return;
        }

        var launchResult = _installationService.Launch();
        AddLog(launchResult.Message);
        if (launchResult.Success)
        {
            // Marked running directly from the launch result without querying the process state
            // again.
            IsDalviNixRunning = true;
            UpdateStatus = "DalviNix calisiyor";
            return;
        }

        // After a failed launch the installation is rechecked to tell missing files apart from
        // other launch errors.
        RefreshInstallationState();
        if (!IsDalviNixInstalled)
        {
            UpdateStatus = "Kurulum bulunamadi";
            ActivationMessage = "DalviNix kurulum dosyalari bulunamadi. Kur butonu tekrar aktif edildi.";
            AddLog("DalviNix kurulum dosyalari bulunamadi. Kur butonu tekrar aktif edildi.");
            return;
        }

        ActivationMessage = launchResult.Message;
    }

    private async Task RemoveLicenseAsync(CancellationToken cancellationToken)
    {
        await RunBusyAsync("Yerel lisans kaldiriliyor.", async () =>
        {
            // The server is contacted first, while _state and the key still exist; failures come
            // back as a message rather than an exception, so the local wipe still proceeds.
            var serverRemovalMessage = await RemoveCurrentDeviceFromServerAsync(cancellationToken);
            await _localStore.ClearAsync(cancellationToken);
            _state = null;
            _licensePayload = null;
            LicenseKey = "";
            OfflineRequestCode = "";
            OfflineResponseCode = "";
            ResetDashboard();
            IsActivated = false;
            ConnectionStatus = "Aktivasyon bekleniyor";
            ActivationMessage = string.IsNullOrWhiteSpace(serverRemovalMessage)
                ? "Yerel lisans kaldirildi. Yeni lisans girebilirsiniz."
                : "Yerel lisans kaldirildi. " + serverRemovalMessage;
            AddLog("Yerel lisans kaldirildi.");
        });
    }

    /// <summary>
    /// Returns null when there is no key or the server confirmed removal, and a user-facing warning
    /// when the server refused or could not be reached.
    /// </summary>
    private async Task<string?> RemoveCurrentDeviceFromServerAsync(CancellationToken cancellationToken)
    {
        var key = (_state?.LicenseKey ?? LicenseKey).Trim();
        if (string.IsNullOrWhiteSpace(key))
            return null;

        try
        {
            var response = await _apiClient.RemoveCurrentDeviceAsync(key, GetDeviceInfo(), cancellationToken);
            if (response.Ok)
            {
                AddLog("Cihaz lisans baglantisi sunucudan kaldirildi.");
                return null;
            }

            var reason = response.Error ?? "Cihaz lisans baglantisi sunucudan kaldirilamadi.";
            AddLog(reason);
            await UploadClientLogAsync("license_device_remove", "WARNING", reason, cancellationToken);
            return "Bagli cihaz sunucudan kaldirilamadi; internet gelince admin panelinden kontrol edin.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning("License.DeviceRemove", ex.Message);
            AddLog("Cihaz lisans baglantisi sunucuya bildirilemedi.");
            await UploadClientLogAsync("license_device_remove", "WARNING", ex.Message, cancellationToken);
            return "Bagli cihaz sunucuya bildirilemedi; internet gelince admin panelinden kontrol edin.";
        }
    }

    /// <summary>
    /// Same local reset as RemoveLicenseAsync but without contacting the server, and it shows the
    /// server's own error text.
    /// </summary>
    private async Task ClearLocalLicenseAfterServerRejectionAsync(LicenseActivationResponse response, CancellationToken cancellationToken)
    {
        await _localStore.ClearAsync(cancellationToken);
        _state = null;
        _licensePayload = null;
        LicenseKey = "";
        OfflineRequestCode = "";
        OfflineResponseCode = "";
        ResetDashboard();
        IsActivated = false;
        ConnectionStatus = "Aktivasyon gerekli";
        ActivationMessage = response.Error ?? "Lisans sunucu tarafindan gecersiz sayildi.";
        AddLog(ActivationMessage);
    }

    private async Task ApplyOnlineLicenseResponseAsync(
        string licenseKey,
        LicenseActivationResponse response,
        DeviceInfo device,
        string successMessage,
        CancellationToken cancellationToken)
    {
        // Repeated here because activation passes the raw server response without checking it
        // first.
        if (!response.Ok || response.OfflineLicenseDocument is null)
        {
            ActivationMessage = response.Error ?? "Lisans dogrulanamadi.";
            ConnectionStatus = "Online dogrulama basarisiz";
            AddLog(ActivationMessage);
            return;
        }

        // Even a server-approved document must validate against this device's fingerprint before
        // it is stored.
        if (!_cryptoService.TryValidate(response.OfflineLicenseDocument, device.DeviceFingerprintHash, out var payload, out var message)
            || payload is null)
        {
            ActivationMessage = message;
            AddLog(message);
            return;
        }

        // A fresh state is built and touched as trusted online; unlike the offline path, no
        // trusted or validation times are set explicitly here.
        _state = _timeTrustService.Touch(new LocalLicenseState
        {
            LicenseKey = licenseKey,
            ApiBaseUrl = _configuration.ApiBaseUrl,
            OfflineLicenseDocument = response.OfflineLicenseDocument,
            InstallDirectory = InstallDirectory
        }, trustedOnline: true);
        await _localStore.SaveAsync(_state, cancellationToken);
        _licensePayload = payload;
        ApplyPayloadToDashboard(payload);
        IsActivated = true;
        ConnectionStatus = successMessage;
        // Cleared so an earlier error or clock warning no longer shows after a successful online
        // check.
        ActivationMessage = "";
        AddLog(successMessage);
    }

    /// <summary>
    /// Refreshes installation state as a side effect, so every device info, and every call that
    /// uses one, carries the installed version current at that moment.
    /// </summary>
    private DeviceInfo GetDeviceInfo()
    {
        RefreshInstallationState();
        return _deviceFingerprintService.GetDeviceInfo(InstalledVersion);
    }

    private void ApplyPayloadToDashboard(OfflineLicensePayload payload)
    {
        CustomerName = payload.CustomerName;
        // Only "ACTIVE" is shown translated; any other status appears as raw text.
        LicenseStatus = payload.Status == "ACTIVE" ? "Aktif" : payload.Status;
        StartsAtText = FormatDate(payload.StartsAt);
        ExpiresAtText = payload.IsUnlimited ? "Sinirsiz" : FormatDate(payload.ExpiresAt);
        // Days are rounded up and clamped at zero: 2.1 days left shows 3, and an expiry in the
        // past shows 0.
        RemainingDaysText = payload.IsUnlimited
            ? "Sinirsiz"
            : payload.ExpiresAt is null ? "Yok" : Math.Max(0, (int)Math.Ceiling((payload.ExpiresAt.Value - DateTimeOffset.UtcNow).TotalDays)).ToString(CultureInfo.InvariantCulture);
        // Read from _state rather than the payload, so callers must set _state before calling
        // this.
        LastOnlineValidationText = FormatDate(_state?.LastOnlineValidationUtc);
        OfflineUntilText = FormatDate(payload.OfflineUntil);
        // OfflineUntil is always present, so unlike ExpiresAt it needs no null branch; it uses the
        // same round-up and zero clamp.
        OfflineRemainingText = Math.Max(0, (int)Math.Ceiling((payload.OfflineUntil - DateTimeOffset.UtcNow).TotalDays))
            .ToString(CultureInfo.InvariantCulture) + " gun";
    }

    private void ResetDashboard()
    {
        CustomerName = "Lisans yok";
        LicenseStatus = "Bilinmiyor";
        StartsAtText = "Yok";
        ExpiresAtText = "Yok";
        RemainingDaysText = "Yok";
        LastOnlineValidationText = "Yok";
        OfflineUntilText = "Yok";
        OfflineRemainingText = "Yok";
    }

    private void RefreshInstallationState()
    {
        InstalledVersion = _installationService.GetInstalledVersion();
        IsDalviNixInstalled = _installationService.IsInstalled();
        // The running check is made only when installed, so a missing install is never reported as
        // running.
        IsDalviNixRunning = IsDalviNixInstalled && _installationService.IsRunning();
        // Without an install there is nothing to update, so the flag is forced off.
        if (!IsDalviNixInstalled)
            IsUpdateAvailable = false;
    }

    private void OnActionVisibilityChanged()
    {
        OnPropertyChanged(nameof(IsInstallButtonVisible));
        OnPropertyChanged(nameof(IsLaunchButtonVisible));
        OnPropertyChanged(nameof(IsLaunchButtonEnabled));
        OnPropertyChanged(nameof(LaunchButtonText));
        OnPropertyChanged(nameof(IsUpdateButtonVisible));
        // Refreshes LaunchCommand's CanExecute along with the derived visibility properties.
        LaunchCommand.RaiseCanExecuteChanged();
    }

    private async Task RunBusyAsync(string message, Func<Task> operation)
    {
        BusyMessage = message;
        // Progress never drops below 4, so a bar left at a higher value from an earlier install
        // keeps that value.
        ProgressValue = Math.Max(ProgressValue, 4);
        AddLog(message);
        try
        {
            // Any exception is logged, shown as the activation message, added to the list and
            // uploaded; the upload uses CancellationToken.None so a cancelled operation is still
            // reported.
            await operation();
        }
        catch (Exception ex)
        {
            _logger.LogError("ViewModel.Operation", ex);
            ActivationMessage = ex.Message;
            AddLog(ex.Message);
            await UploadClientLogAsync("desktop_operation", "ERROR", ex.Message, CancellationToken.None);
        }
        finally
        {
            // Runs on success and failure, clearing the busy text; ProgressValue is left as it is.
            BusyMessage = "";
        }
    }

    private async Task UploadClientLogAsync(string operation, string severity, string detail, CancellationToken cancellationToken)
    {
        // Sends the current payload (null when unlicensed) and fresh device info, which also
        // refreshes installation state.
        await _apiClient.UploadLogAsync(operation, severity, detail, _licensePayload, GetDeviceInfo(), cancellationToken);
    }

    private void AddLog(string message)
    {
        // Blank messages are ignored, so empty server error strings never become log rows.
        if (string.IsNullOrWhiteSpace(message))
            return;

        _logger.LogInfo("UI", message);
        // Newest entries go to the top and the list is trimmed from the bottom to at most 100
        // entries.
        OperationLogs.Insert(0, new OperationLogEntry(message));
        while (OperationLogs.Count > 100)
            OperationLogs.RemoveAt(OperationLogs.Count - 1);
    }

    private void ClearOfflineActivationFlow()
    {
        OfflineRequestCode = "";
        OfflineResponseCode = "";
    }

    private static bool HasValidLicenseKeyFormat(string licenseKey)
        => LicenseKeyFormatRegex.IsMatch(licenseKey.Trim());

    /// <summary>
    /// These codes mean the server definitively refused the license or device, which wipes local
    /// state; every other code keeps the stored offline document.
    /// </summary>
    private static bool IsAuthoritativeLicenseRejection(LicenseActivationResponse response)
        => response.Code is
            "INVALID_LICENSE"
            or "LICENSE_EXPIRED"
            or "LICENSE_NOT_ACTIVE"
            or "LICENSE_NOT_STARTED"
            or "DEVICE_BLOCKED"
            or "DEVICE_REMOVED"
            or "DEVICE_LIMIT_REACHED";

    /// <summary>
    /// Converts to local time and formats as day.month.year hour:minute in Turkish culture; a null
    /// date shows "Yok".
    /// </summary>
    private static string FormatDate(DateTimeOffset? value)
        => value?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR")) ?? "Yok";
}
