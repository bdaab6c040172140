/*
 * Builds, for each test, a dependency-injection container of the control center's services over a
 * fresh temporary directory. The API base URL points at a free loopback port, so no server answers
 * unless a test starts one and overrides it. Tests reach services through Get or the ViewModel and
 * Installation shortcuts; every registration is a singleton, so repeated calls return the same
 * instance for the life of the host. Static helpers write a shell-script executable, poll a
 * condition, run an async command to its end and find a free port.
 */
using System.Net;
using System.Net.Sockets;
using DalviNix.ControlCenter.Models;
using DalviNix.ControlCenter.Services;
using DalviNix.ControlCenter.ViewModels;
using Microsoft.Extensions.DependencyInjection;

// ControlCenterPaths writes under CommonApplicationData, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalviNix.ControlCenter.Tests;

/// <summary>
/// The real services joined as App.ConfigureServices joins them, over a temporary install directory.
/// Disposing it clears the control center's data directory.
/// </summary>
public sealed class ControlCenterHost : IDisposable
{
    /// <summary>
    /// Each host gets its own temporary root; the install directory lives under it, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dalvinix-tests-").FullName;
    private readonly ServiceProvider _services;

    public ControlCenterHost(Func<AppConfiguration, AppConfiguration>? configure = null)
    {
        var configuration = new AppConfiguration
        {
            ApiBaseUrl = $"http://127.0.0.1:{FreePort()}",
            InstallDirectory = Path.Combine(_root, "install"),
            DalviNixExecutable = "DalviNix"
        };
        // The configure callback receives the defaults and its result replaces them; a null
        // callback or a null result keeps the defaults. Paths is built from the final
        // configuration, so data locations follow any override.
        Configuration = configure?.Invoke(configuration) ?? configuration;
        Paths = new ControlCenterPaths(Configuration);

        var services = new ServiceCollection();
        // An empty argument list, so RunInstallOnStartup is false.
        services.AddSingleton(StartupOptions.FromArguments([]));
        services.AddSingleton(Configuration);
        services.AddSingleton(Paths);
        services.AddSingleton<IAppLogger>(new FileAppLogger(Paths));
        services.AddSingleton<DeviceFingerprintService>();
        services.AddSingleton<SecureLocalStore>();
        services.AddSingleton<LicenseCryptoService>();
        services.AddSingleton<TimeTrustService>();
        services.AddSingleton<OfflineActivationService>();
        services.AddSingleton<DalviNixInstallationService>();
        // One shared HttpClient points at the configured API; the 20-second timeout bounds calls
        // to a server that accepts a connection but never answers.
        services.AddSingleton(new HttpClient
        {
            BaseAddress = new Uri(Configuration.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(20)
        });
        services.AddSingleton<LicenseApiClient>();
        services.AddSingleton<MainViewModel>();
        _services = services.BuildServiceProvider();
    }

    public AppConfiguration Configuration { get; }
    public ControlCenterPaths Paths { get; }
    public MainViewModel ViewModel => Get<MainViewModel>();
    public DalviNixInstallationService Installation => Get<DalviNixInstallationService>();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>A DalviNix stand-in that runs until it is stopped.</summary>
    public static void WriteExecutable(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "DalviNix");
        // A /bin/sh script that sleeps for 60 seconds, which is long enough for the launch and
        // stop tests to see it running.
        File.WriteAllText(path, "#!/bin/sh\nsleep 60\n");
        // Sets owner read, write and execute only; without the execute bit the process could not
        // be started.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms up to 300 times, about 15 seconds, before the final assertion reports
        // the condition as still false.
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>Executes the command and waits until it has run.</summary>
    public static async Task RunAsync(AsyncRelayCommand command)
    {
        // Execute returns before the async work ends, so this helper relies on the command
        // reporting CanExecute false while it runs and true again once it has finished.
        command.Execute(null);
        await WaitUntil(() => command.CanExecute(null));
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port; the listener is released when the
        // method ends, so that number can then be given to another listener.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _services.Dispose();
        // The container is disposed first, then the temporary root and the control center's data
        // directory are deleted; the data directory is not under the root.
        Directory.Delete(_root, recursive: true);
        Directory.Delete(Paths.DataDirectory, recursive: true);
    }
}
