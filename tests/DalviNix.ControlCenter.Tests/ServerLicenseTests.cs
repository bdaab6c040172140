/*
 * Runs the licence flows of MainViewModel against StubServer, which refuses every licence, to
 * check how the control center handles a refusal. Online activation must store nothing, and a
 * refused refresh clears the key and the stored state. A refresh against a stopped server keeps
 * the key and logs the error, and removing a licence deletes local state and reports the refused
 * device removal as a log upload.
 */
namespace DalviNix.ControlCenter.Tests;

public sealed class ServerLicenseTests
{
    private const string ValidKey = "ULAS-ABC123-DEF456-GHI789-JKL012";
    private const string Refusal = "Lisans gecersiz.";

    [Fact]
    public async Task OnlineActivationRefusedByServerStoresNothing()
    {
        await using var server = await StubServer.StartAsync();
        using var host = new ControlCenterHost(configuration => configuration with { ApiBaseUrl = server.BaseUrl });
        var viewModel = host.ViewModel;
        viewModel.LicenseKey = ValidKey;

        await ControlCenterHost.RunAsync(viewModel.ActivateOnlineCommand);

        Assert.Equal(Refusal, viewModel.ActivationMessage);
        Assert.Equal("Online dogrulama basarisiz", viewModel.ConnectionStatus);
        Assert.False(viewModel.IsActivated);
        Assert.False(File.Exists(host.Paths.StateFilePath));
    }

    [Fact]
    public async Task RefreshRejectedByServerClearsLicenseAndAStoppedServerIsReported()
    {
        var server = await StubServer.StartAsync();
        using var host = new ControlCenterHost(configuration => configuration with { ApiBaseUrl = server.BaseUrl });
        var viewModel = host.ViewModel;
        // Arbitrary bytes in the state file; the refused refresh must delete the file whatever it
        // holds.
        File.WriteAllBytes(host.Paths.StateFilePath, [1, 2, 3]);
        viewModel.LicenseKey = ValidKey;

        await ControlCenterHost.RunAsync(viewModel.RefreshLicenseCommand);

        Assert.Equal(Refusal, viewModel.ActivationMessage);
        Assert.Equal("Aktivasyon gerekli", viewModel.ConnectionStatus);
        Assert.Equal("", viewModel.LicenseKey);
        Assert.False(File.Exists(host.Paths.StateFilePath));

        // The server is disposed here by hand rather than by await using, so the second refresh
        // meets a closed port.
        await server.DisposeAsync();
        viewModel.LicenseKey = ValidKey;
        await ControlCenterHost.RunAsync(viewModel.RefreshLicenseCommand);

        // A connection failure is not a refusal: the key stays, the error reaches the operation
        // log and the busy message is cleared.
        Assert.NotEqual(Refusal, viewModel.ActivationMessage);
        Assert.Contains(viewModel.OperationLogs, entry => entry.Message == viewModel.ActivationMessage);
        Assert.Equal(ValidKey, viewModel.LicenseKey);
        Assert.Equal("", viewModel.BusyMessage);
    }

    [Fact]
    public async Task RemovingLicenseReportsRefusedDeviceRemovalToServer()
    {
        await using var server = await StubServer.StartAsync();
        using var host = new ControlCenterHost(configuration => configuration with { ApiBaseUrl = server.BaseUrl });
        var viewModel = host.ViewModel;
        // Both the state file and its backup are filled, so the test can see that the removal
        // deletes each of them.
        File.WriteAllBytes(host.Paths.StateFilePath, [1, 2, 3]);
        File.WriteAllBytes(host.Paths.BackupStateFilePath, [1, 2, 3]);
        viewModel.LicenseKey = ValidKey;

        await ControlCenterHost.RunAsync(viewModel.RemoveLicenseCommand);

        Assert.Equal(
            "Yerel lisans kaldirildi. Bagli cihaz sunucudan kaldirilamadi; internet gelince admin panelinden kontrol edin.",
            viewModel.ActivationMessage);
        Assert.Equal("", viewModel.LicenseKey);
        Assert.False(File.Exists(host.Paths.StateFilePath));
        Assert.False(File.Exists(host.Paths.BackupStateFilePath));
        // The refused device removal reaches the server as exactly one log upload, read from the
        // queue the stub fills.
        var upload = Assert.Single(server.LogUploads);
        Assert.Equal("license_device_remove", upload.GetProperty("category").GetString());
        Assert.Equal("WARNING", upload.GetProperty("severity").GetString());
        Assert.Equal(Refusal, upload.GetProperty("message").GetString());
    }
}
