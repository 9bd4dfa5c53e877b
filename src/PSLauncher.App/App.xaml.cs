/*
 * Starts the launcher: it creates a log folder, sets up a Serilog logger that writes to the debug
 * output and to daily rolling files, and hooks crash logging for UI and non-UI threads. It then
 * builds a hosted service container where the launcher's services are registered as singletons
 * sharing one HttpClient and one LocalConfig instance. The main window and its view model are
 * resolved from the container and shown. On exit, logs are flushed and the container is disposed.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Serilog;

using PSLauncher.App.Services;
using PSLauncher.App.ViewModels;
using PSLauncher.App.Views;
using PSLauncher.Core.Configuration;
using PSLauncher.Core.Downloads;
using PSLauncher.Core.Installations;
using PSLauncher.Core.Integrity;
using PSLauncher.Core.Licensing;
using PSLauncher.Core.Manifests;
using PSLauncher.Core.Process;
using PSLauncher.Core.Updates;
using PSLauncher.Models;

namespace PSLauncher.App;

public partial class App : Application
{
    /// <summary>
    /// Stays null until the host is built in OnStartup.
    /// </summary>
    private IHost _host = null!;
    public static string LogsDirectory { get; private set; } = string.Empty;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Lives under the user's local application data folder, and the folder is created before
        // the file sink tries to write there.
        LogsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PSLauncher", "logs");
        Directory.CreateDirectory(LogsDirectory);

        // UseSerilog() with no logger argument routes Microsoft.Extensions.Logging through the
        // static Log.Logger, so this must be assigned before the host is built.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(LogsDirectory, "app-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}",
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                fileSizeLimitBytes: 1024L * 1024L * 1024L,   // 1 GB cap per file
                retainedFileCountLimit: 10)                  // 10 daily rolls ≈ 10 GB max
            .CreateLogger();

        Log.Information("PSLauncher starting (logs in {Path})", LogsDirectory);

        // Covers exceptions on threads other than the WPF dispatcher, which
        // DispatcherUnhandledException does not see.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Fatal((Exception)args.ExceptionObject, "Unhandled exception (AppDomain)");
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled UI exception");
            args.Handled = false;   // let the host crash so we don't silently swallow it
        };

        _host = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices(services =>
            {
                services.AddSingleton<IConfigStore, ConfigStore>();
                // The config is loaded once, on first resolution, and every consumer then shares
                // that same LocalConfig object.
                services.AddSingleton(sp => sp.GetRequiredService<IConfigStore>().Load());

                services.AddSingleton(sp =>
                {
                    // One client serves all services. The five-minute pooled connection lifetime
                    // recycles sockets, so DNS changes on the server are picked up without
                    // restarting.
                    var http = new HttpClient(new SocketsHttpHandler
                    {
                        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                        AutomaticDecompression = System.Net.DecompressionMethods.All
                    })
                    {
                        // No absolute request timeout — large archives take many minutes on
                        // a slow broadband link.
                        Timeout = System.Threading.Timeout.InfiniteTimeSpan
                    };
                    // Every request from the shared client carries this product token in its
                    // User-Agent header.
                    http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("PSLauncher", "0.5"));
                    return http;
                });

                // The lambda reads InstallRoot on each call, not at construction, so later changes
                // to that property on the shared LocalConfig are seen by the registry.
                services.AddSingleton<IInstallationRegistry>(sp =>
                    new InstallationRegistry(
                        sp.GetRequiredService<ILogger<InstallationRegistry>>(),
                        () => sp.GetRequiredService<LocalConfig>().InstallRoot));
                services.AddSingleton<IProcessLauncher, ProcessLauncher>();
                services.AddSingleton<IIntegrityService, IntegrityService>();
                services.AddSingleton<IZipInstaller, ZipInstaller>();
                services.AddSingleton<IDownloadStateStore, DownloadStateStore>();

                // ServerBaseUrl is likewise read on each call, so a changed server address applies
                // to later manifest requests.
                services.AddSingleton<IManifestService>(sp =>
                    new ManifestService(
                        sp.GetRequiredService<HttpClient>(),
                        () => sp.GetRequiredService<LocalConfig>().ServerBaseUrl,
                        sp.GetRequiredService<ILogger<ManifestService>>()));

                services.AddSingleton<IDownloadManager, DownloadManager>();
                services.AddSingleton<IUpdateChecker, UpdateChecker>();
                services.AddSingleton<ILauncherSelfUpdater, LauncherSelfUpdater>();

                // The licence service receives both the store and the loaded config, alongside a
                // lambda for the current server address.
                services.AddSingleton<ILicenseService>(sp =>
                    new LicenseService(
                        sp.GetRequiredService<HttpClient>(),
                        () => sp.GetRequiredService<LocalConfig>().ServerBaseUrl,
                        sp.GetRequiredService<IConfigStore>(),
                        sp.GetRequiredService<LocalConfig>(),
                        sp.GetRequiredService<ILogger<LicenseService>>()));

                services.AddSingleton<IToastService, ToastService>();

                // SettingsViewModel is transient, not cached.
                services.AddTransient<SettingsViewModel>();

                services.AddSingleton<MainViewModel>();
                services.AddSingleton<MainWindow>();
            })
            .Build();

        // Resolving the window and view model builds their dependency graph, so the config is
        // loaded at this point at the latest.
        var window = _host.Services.GetRequiredService<MainWindow>();
        window.DataContext = _host.Services.GetRequiredService<MainViewModel>();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("PSLauncher shutting down");
        // Writes any buffered events to the log file before the process ends.
        Log.CloseAndFlush();
        // The null-conditional covers a startup that threw before the host was assigned.
        _host?.Dispose();
        base.OnExit(e);
    }
}
