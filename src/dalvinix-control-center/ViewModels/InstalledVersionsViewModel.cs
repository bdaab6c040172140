/*
 * Backs the installed-versions window. It lists the versions the installation service reports,
 * tracks a selection, and runs activate and delete either on the selection or on a version passed
 * as a command parameter. Each operation calls the service, reloads the list and shows the
 * service's result message. On success it then awaits the injected change callback, reloads again
 * and updates the message. Deletion first asks the injected confirmation callback and stops if
 * that returns false.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DalviNix.ControlCenter.Models;
using DalviNix.ControlCenter.Services;

namespace DalviNix.ControlCenter.ViewModels;

public sealed class InstalledVersionsViewModel : ObservableObject
{
    private readonly DalviNixInstallationService _installationService;
    private readonly Func<InstalledDalviNixVersion, bool> _confirmDelete;
    private readonly Func<CancellationToken, Task> _installationChanged;
    private InstalledDalviNixVersion? _selectedVersion;
    private string _message = "";

    public ObservableCollection<InstalledDalviNixVersion> Versions { get; } = new();

    public InstalledVersionsViewModel(
        DalviNixInstallationService installationService,
        Func<InstalledDalviNixVersion, bool> confirmDelete,
        Func<CancellationToken, Task> installationChanged)
    {
        _installationService = installationService;
        _confirmDelete = confirmDelete;
        _installationChanged = installationChanged;
        RefreshCommand = new RelayCommand(RefreshVersions);
        // The selection-based predicates read SelectedVersion when evaluated, which is why its
        // setter raises CanExecuteChanged.
        ActivateCommand = new AsyncRelayCommand(ActivateSelectedVersionAsync, () => SelectedVersion?.CanActivate == true);
        DeleteCommand = new AsyncRelayCommand(DeleteSelectedVersionAsync, () => SelectedVersion?.CanDelete == true);
        ActivateVersionCommand = new AsyncRelayCommand<InstalledDalviNixVersion>(ActivateVersionAsync, version => version?.CanActivate == true);
        DeleteVersionCommand = new AsyncRelayCommand<InstalledDalviNixVersion>(DeleteVersionAsync, version => version?.CanDelete == true);
        // Loading in the constructor fills the list and sets the initial selection and message
        // before the window shows them.
        RefreshVersions();
    }

    public InstalledDalviNixVersion? SelectedVersion
    {
        get => _selectedVersion;
        set
        {
            // SetProperty returns false when the value is unchanged, so commands are re-queried
            // only on a real selection change.
            if (SetProperty(ref _selectedVersion, value))
            {
                ActivateCommand.RaiseCanExecuteChanged();
                DeleteCommand.RaiseCanExecuteChanged();
                // The parameter commands are notified as well, so that buttons bound per item
                // re-query too.
                ActivateVersionCommand.RaiseCanExecuteChanged();
                DeleteVersionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public RelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ActivateCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand<InstalledDalviNixVersion> ActivateVersionCommand { get; }
    public AsyncRelayCommand<InstalledDalviNixVersion> DeleteVersionCommand { get; }

    public void RefreshVersions()
    {
        // Clearing replaces every item, so the old selection may no longer be in the list. The
        // selection is re-picked below.
        Versions.Clear();
        foreach (var version in _installationService.GetInstalledVersions())
        {
            Versions.Add(version);
        }

        // The current version is preferred, then the first item, then null when the list is empty.
        // Example: [A, B] with only B current selects B.
        SelectedVersion = Versions.FirstOrDefault(version => version.IsCurrent) ?? Versions.FirstOrDefault();
        Message = Versions.Count == 0 ? "Yüklü DalviNix sürümü bulunamadı." : "";
    }

    private async Task ActivateSelectedVersionAsync(CancellationToken cancellationToken)
    {
        // Returns without acting when nothing is selected.
        if (SelectedVersion == null) return;
        await ActivateVersionAsync(SelectedVersion, cancellationToken);
    }

    private async Task ActivateVersionAsync(InstalledDalviNixVersion version, CancellationToken cancellationToken)
    {
        Message = $"{version.Version} sürümüne dönülüyor.";
        // The list is reloaded right after the call and before the success check, so it reflects
        // the service's state even when the operation fails.
        var result = await _installationService.ActivateInstalledVersionAsync(version.Version, cancellationToken);
        RefreshVersions();
        Message = result.Message;
        if (result.Success)
        {
            Message = $"{result.Message} Güncellemeler kontrol ediliyor.";
            // The callback is awaited before the second reload, so the final list and message
            // reflect the state after the main view model's refresh.
            await _installationChanged(cancellationToken);
            RefreshVersions();
            Message = $"{result.Message} Güncelleme durumu yenilendi.";
        }
    }

    private async Task DeleteSelectedVersionAsync(CancellationToken cancellationToken)
    {
        if (SelectedVersion == null) return;
        await DeleteVersionAsync(SelectedVersion, cancellationToken);
    }

    private async Task DeleteVersionAsync(InstalledDalviNixVersion version, CancellationToken cancellationToken)
    {
        // Confirmation comes before any message or service call, so a refusal leaves the list and
        // the message untouched.
        if (!_confirmDelete(version)) return;
        Message = $"{version.Version} sürümü siliniyor.";
        var result = await _installationService.DeleteInstalledVersionAsync(version.Version, cancellationToken);
        RefreshVersions();
        Message = result.Message;
        if (result.Success)
        {
            Message = $"{result.Message} Güncellemeler kontrol ediliyor.";
            await _installationChanged(cancellationToken);
            RefreshVersions();
            Message = $"{result.Message} Güncelleme durumu yenilendi.";
        }
    }
}
