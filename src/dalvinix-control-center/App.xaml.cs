/*
 * Boots the WPF application and shuts it down. It hooks two global exception handlers, builds a
 * dependency-injection container from the parsed command-line options and the loaded
 * configuration, then resolves the main window from that container and shows it. The container is
 * disposed on exit. Every registration is a singleton, so the window, its view model and the
 * services each share one instance for the app's lifetime.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using DalviNix.ControlCenter.Models;
using DalviNix.ControlCenter.Services;
using DalviNix.ControlCenter.ViewModels;

namespace DalviNix.ControlCenter;

public partial class App : Application
{
    private ServiceProvider? _serviceProvider;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The handlers find the logger through null-conditional lookups, so an exception raised
        // before the provider is built is still handled but not logged. Setting Handled keeps the
        // app running after the warning dialog.
        DispatcherUnhandledException += (_, args) =>
        {
            _serviceProvider?.GetService<IAppLogger>()?.LogError("DispatcherUnhandledException", args.Exception);
            MessageBox.Show(
                "Beklenmeyen bir hata olustu. Detaylar log dosyasina kaydedildi.",
                "DalviNix Denetim Merkezi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            args.Handled = true;
        };
        // Exceptions raised off the UI thread can only be logged here. ExceptionObject is not
        // guaranteed to be an Exception, hence the type check.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                _serviceProvider?.GetService<IAppLogger>()?.LogError("UnhandledException", exception);
            }
        };

        var services = new ServiceCollection();
        ConfigureServices(services, StartupOptions.FromArguments(e.Args));
        _serviceProvider = services.BuildServiceProvider();

        // Resolving MainWindow also constructs its view model and installation service. Assigning
        // it to MainWindow makes it the application's main window.
        var window = _serviceProvider.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This releases the disposable singletons that the container constructed itself.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    private static void ConfigureServices(IServiceCollection services, StartupOptions startupOptions)
    {
        var configuration = AppConfiguration.Load();
        var paths = new ControlCenterPaths(configuration);

        services.AddSingleton(startupOptions);
        services.AddSingleton(configuration);
        services.AddSingleton(paths);
        // The logger is created eagerly from the same paths instance that is registered above.
        services.AddSingleton<IAppLogger>(new FileAppLogger(paths));
        services.AddSingleton<DeviceFingerprintService>();
        services.AddSingleton<SecureLocalStore>();
        services.AddSingleton<LicenseCryptoService>();
        services.AddSingleton<TimeTrustService>();
        services.AddSingleton<OfflineActivationService>();
        services.AddSingleton<DalviNixInstallationService>();
        // A single HttpClient instance is registered, so every consumer shares its base address
        // from ApiBaseUrl and its 20-second timeout.
        services.AddSingleton(new HttpClient
        {
            BaseAddress = new Uri(configuration.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(20)
        });
        services.AddSingleton<LicenseApiClient>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
    }
}
