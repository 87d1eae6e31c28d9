/*
 * Boots the WPF application. OnStartup applies process-wide rendering and animation settings,
 * wires file logging for binding errors and for unhandled exceptions from the dispatcher, the
 * AppDomain and unobserved tasks, then queues Start to run at ApplicationIdle priority. Start
 * shows a splash window, registers every service and view model in a dependency-injection
 * container, builds it with validation, and shows the main window bound to the resolved
 * MainWindowViewModel. Any failure in that chain is logged to crash.log, reported in a message box
 * and ends the process with exit code -1, and OnExit disposes the container.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AlraRen.App.Licensing;
using AlraRen.App.Services;
using AlraRen.App.ViewModels;
using AlraRen.Engine.BuildCenter;
using AlraRen.Engine.CollectionManager;
using AlraRen.Engine.EaEnhancement;
using Microsoft.Extensions.DependencyInjection;

namespace AlraRen.App;

public partial class App : Application
{
    /// <summary>
    /// Null until Start builds the container, so Services throws if read earlier or after a failed
    /// startup.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Kept only while the splash is open, so OnExit can close it if Start failed after showing it.
    /// </summary>
    private Views.SplashWindow? _splash;
    /// <summary>
    /// Limits the dispatcher error box to the first error of the process; later errors are still
    /// logged.
    /// </summary>
    private bool _dispatcherErrorShown;

    public static IServiceProvider Services => 
        ((App)Current)._services ?? throw new InvalidOperationException("Services not initialized");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The first variable wins whenever it is set at all: with the first set to "0" and the
        // second to "1", software rendering stays off.
        if (string.Equals(
                Environment.GetEnvironmentVariable("ALRAREN_WINE_SOFTWARE_RENDER")
                ?? Environment.GetEnvironmentVariable("VALTETOR_WINE_SOFTWARE_RENDER"),
                "1",
                StringComparison.Ordinal))
        {
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        UiTooltipService.Initialize();

        try
        {
            // Lowers the default desired frame rate for every animation timeline to 30; any
            // exception is swallowed so startup carries on with the default.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(Timeline),
                new FrameworkPropertyMetadata(30
            ));
        }
        catch
        {
        }

        // Reset runs before the first Mark of this launch.
        Engine.Shared.CrashBreadcrumbs.Reset();
        Engine.Shared.CrashBreadcrumbs.Mark("App.OnStartup");

        // Binding diagnostics are optional, so a failure to create the log is ignored.
        try { SetupBindingDiagnostics(); }
        catch { }
        
        DispatcherUnhandledException += (_, ev) =>
        {
            LogFatal(ev.Exception, "DispatcherUnhandledException");
            string detail = ev.Exception?.GetBaseException().Message ?? ev.Exception?.Message ?? "Unknown error";
            // A 1000-character message is cut to its first 400 characters plus an ellipsis.
            if (detail.Length > 400) detail = detail[..400] + "…";

            // True while Start has not yet assigned MainWindow or the window has not finished
            // loading, which selects the startup wording and title.
            bool startupOrWindow = MainWindow is null || !MainWindow.IsLoaded;
            if (!_dispatcherErrorShown)
            {
                _dispatcherErrorShown = true;
                MessageBox.Show(
                    startupOrWindow
                        ? "AlraRen encountered a startup error.\n\n" + detail + "\n\nThe application will remain open so diagnostics can be collected.\nDetailed diagnostics were saved under %LOCALAPPDATA%\\AlraRen\\"
                        : "An unexpected UI error occurred:\n\n" + detail + "\n\nThe application will remain open so diagnostics can be collected.\nDetailed diagnostics were saved under %LOCALAPPDATA%\\AlraRen\\",
                    startupOrWindow ? "AlraRen - Startup Error" : "AlraRen - Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            // Marking the exception handled keeps the application running instead of letting WPF
            // terminate it.
            ev.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, ev) => LogFatal(ev.ExceptionObject as Exception, "AppDomain.UnhandledException");
        TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            LogFatal(ev.Exception, "UnobservedTaskException");
            // Observing the exception stops it from being escalated as a process failure.
            ev.SetObserved();
        };

        try
        {
            // Start is deferred until the dispatcher is idle, so the startup work after OnStartup
            // completes before the splash and container are created.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Start));
        }
        catch (Exception ex)
        {
            LogFatal(ex, "OnStartup");
            MessageBox.Show(
                "AlraRen could not start.\n\n" + ex.GetBaseException().Message + "\n\nDetailed diagnostics were saved under %LOCALAPPDATA%\\AlraRen\\",
                "AlraRen - Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
            Shutdown(-1);
        }
    }

    private void SetupBindingDiagnostics()
    {
        string dir = LocalDiagnosticsDirectory();
        Directory.CreateDirectory(dir);
        var listener = new TraceListenerProxy(Path.Combine(dir, "binding-errors.log"));
        // Refresh runs before listeners are added; the Error level passes only error-severity
        // binding and resource dictionary traces to the log file.
        PresentationTraceSources.Refresh();
        PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        PresentationTraceSources.ResourceDictionarySource.Listeners.Add(listener);
        PresentationTraceSources.ResourceDictionarySource.Switch.Level = SourceLevels.Error;
    }

    private string LocalDiagnosticsDirectory()
    {
        return Engine.Shared.AppDataPaths.BaseDirectory;
    }

    /// <summary>
    /// Appends a local timestamp in round-trip format, the source label and the exception text; a
    /// null exception leaves the text part empty. Every failure is swallowed so logging cannot
    /// raise a new exception from inside an exception handler.
    /// </summary>
    private void LogFatal(Exception? ex, string source)
    {
        try
        {
            string dir = LocalDiagnosticsDirectory();
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"), $"[{DateTime.Now:O}] {source}\n{ex}\n\n");
        }
        catch { }
    }

    /// <summary>
    /// A TextWriterTraceListener bound to the given file path and shared by both trace sources.
    /// </summary>
    private sealed class TraceListenerProxy : TextWriterTraceListener
    {
        public TraceListenerProxy(string path) : base(path)
        {
        }
    }

    private void Start()
    {
        try
        {
            var splash = new Views.SplashWindow();
            _splash = splash;
            splash.Show();
            // The splash is shown before the container is built so something is visible while
            // construction runs.
            splash.SetStatus("Loading application services...");

            var services = new ServiceCollection();
            services.AddSingleton<ThemeService>();
            services.AddSingleton<UpdateService>();
            services.AddSingleton<Engine.Shared.IWorkspaceHandoffBus, Engine.Shared.WorkspaceHandoffBus>();
            
            services.AddSingleton<CollectionManagerService>();
            services.AddSingleton<FileSystemConfigPresetStore>();
            // Settings persistence is created through a factory so it receives the settings.json
            // path under the application data directory.
            services.AddSingleton<Engine.Shared.IConfigPersistence>(
                _ => new JsonConfigPersistence(Engine.Shared.AppDataPaths.Combine("settings.json")));
            
            services.AddSingleton<Engine.BuildCenter.IBuildPathSettingsStore, Engine.BuildCenter.BuildPathSettingsStore>();
            
            services.AddSingleton<HedgingConversionEngine>();
            services.AddSingleton<EaEnhancementPipeline>();
            services.AddSingleton<MoneyManagementInjector>();
            services.AddSingleton<MetadataService>();
            services.AddSingleton<PortfolioMergeService>();
            services.AddSingleton<ProtectionService>();
            services.AddSingleton<DashboardInjector>();
            services.AddSingleton<PortfolioMergeViewModel>();
            services.AddSingleton<CollectionManagerViewModel>();
            services.AddSingleton<EaEnhancerViewModel>();
            services.AddSingleton<MainWindowViewModel>();

            services.AddSingleton<EAEnhancer.Licensing.IMachineFingerprintProvider, WmiMachineFingerprintProvider>();
            // These licensing registrations use factories because their constructors take paths
            // and values from LicenseConfiguration, not container services.
            services.AddSingleton<LicenseVerifier>(_ =>
                new LicenseVerifier(LicenseConfiguration.LicenseFilePath));
            services.AddSingleton<EAEnhancer.Licensing.CompilationUsageStore>(_ =>
                new EAEnhancer.Licensing.CompilationUsageStore("AlraRen", LicenseConfiguration.CompileUsageRegistryPath));
            services.AddSingleton<EAEnhancer.Licensing.TrialManager>(_ =>
                new EAEnhancer.Licensing.TrialManager("AlraRen", LicenseConfiguration.TrialRegistryPath, 14, 20));
            services.AddSingleton<LicenseManager>(sp => new LicenseManager(
                sp.GetRequiredService<LicenseVerifier>(),
                sp.GetRequiredService<EAEnhancer.Licensing.TrialManager>(),
                sp.GetRequiredService<EAEnhancer.Licensing.CompilationUsageStore>(),
                sp.GetRequiredService<EAEnhancer.Licensing.IMachineFingerprintProvider>()));
            services.AddTransient<Dialogs.AboutDialog>();
            services.AddTransient<ViewModels.AboutViewModel>();
            services.AddTransient<Dialogs.LicenseDialog>();

            services.AddSingleton<IEntitlementService, EntitlementService>();
            services.AddSingleton<CachedBuildEntitlementState>();
            // The quota service resolves the LicenseManager singleton once and hands it back
            // through a delegate on each call.
            services.AddSingleton<ICompilationQuotaService>(sp =>
            {
                var licenseManager = sp.GetRequiredService<LicenseManager>();
                return new LocalEntitlementQuotaService(() => licenseManager);
            });
            services.AddSingleton<ISecureWorkspaceManager, SecureWorkspaceManager>();
            services.AddSingleton<IMetaEditorResolver, MetaEditorResolver>();
            services.AddSingleton<IMetaEditorCompilationService, MetaEditorCompilationService>();
            services.AddSingleton<IEaBuildService, BuildOrchestrator>();
            services.AddSingleton<BuildCenterSessionState>();
            services.AddSingleton<BuildCenterPanelViewModel>();

            // ValidateOnBuild checks the registrations as the provider is built, so a missing
            // dependency fails here inside the try and is reported as a startup error rather than
            // on first use.
            _services = services.BuildServiceProvider(new ServiceProviderOptions
            {
                ValidateScopes = true,
                ValidateOnBuild = true
            });

            var mainWindowVm = _services.GetRequiredService<MainWindowViewModel>();
            MainWindow = new MainWindow
            {
                DataContext = mainWindowVm
            };

            // The main window is shown before the splash closes so the application always has an
            // open window.
            MainWindow.Show();
            splash.Close();
            _splash = null;
        }
        catch (Exception ex)
        {
            // The breadcrumb records the full exception text before the crash log is written.
            Engine.Shared.CrashBreadcrumbs.Mark("Startup", ex.ToString());
            LogFatal(ex, "Startup");
            MessageBox.Show(
                "AlraRen could not start.\n\n" + ex.GetBaseException().Message + "\n\nDetailed diagnostics were saved under %LOCALAPPDATA%\\AlraRen\\",
                "AlraRen - Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Closes a splash left open by a failed Start; an error from closing it does not stop
        // shutdown.
        try { _splash?.Close(); }
        catch { }
        // Disposing the provider disposes the disposable singletons it created.
        _services?.Dispose();
        base.OnExit(e);
    }
}
