/*
 * Composes and runs the WPF shell on the .NET generic host. OnStartup registers singletons, builds
 * and starts the host, shows the main window, then either allows automation project creation or
 * restores the last project, starts the automation bridge and fires an update check without
 * awaiting it. OnExit tears down in a fixed order: stop the bridge, stop the host under a
 * five-second token, dispose view models, disconnect the PLC, then dispose the host. The host and
 * logger fields are the state that startup and exit share.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Device;
using DorleRio.PlcStudio.Engineering;
using DorleRio.PlcStudio.Infrastructure;
using DorleRio.PlcStudio.Presentation.ViewModels;
using DorleRio.PlcStudio.Presentation.Views;

namespace DorleRio.PlcStudio.App;

/// <summary>The WPF process composition boundary and host lifetime owner.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Null until the builder runs, so OnExit skips all teardown if startup failed before building
    /// the host.
    /// </summary>
    private IHost? host;
    private ILogger<App>? logger;

    /// <summary>
    /// Being async void, an exception thrown after an await is raised on the WPF dispatcher and
    /// reaches OnDispatcherUnhandledException rather than a caller.
    /// </summary>
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // The handlers are attached before composition, but they only log once the logger is
        // resolved below, so earlier failures go unlogged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(e.Args);
        builder.Services.AddSingleton<ILadderCsvImportService, LadderCsvImportService>();
        builder.Services.AddSingleton<IEngineeringInteraction, EngineeringInteraction>();
        builder.Services.AddSingleton<IProjectRepository, SyrilinProjectRepository>();
        builder.Services.AddSingleton<IAppUpdateService, AppUpdateService>();
        builder.Services.AddSingleton<IRecentProjectStore, RecentProjectStore>();
        builder.Services.AddSingleton<ILastProjectStore, LastProjectStore>();
        // One concrete session instance backs each session interface.
        builder.Services.AddSingleton<VirtualPlcSession>();
        // Resolving the concrete singleton through a factory makes this interface and the two
        // other session interfaces share that one instance; a plain interface-to-type registration
        // would create a separate instance for each.
        builder.Services.AddSingleton<IVirtualPlcSession>(static services => services.GetRequiredService<VirtualPlcSession>());
        builder.Services.AddSingleton<IVirtualCpuPanelService, VirtualCpuPanelService>();
        builder.Services.AddSingleton<IPlcConnectionService>(static services => services.GetRequiredService<VirtualPlcSession>());
        builder.Services.AddSingleton<IPlcProgramTransferService>(static services => services.GetRequiredService<VirtualPlcSession>());
        builder.Services.AddSingleton<IPlcDiscoveryService, FxPlcDiscoveryService>();
        builder.Services.AddSingleton<IConnectionDialogService, ConnectionDialogService>();
        builder.Services.AddSingleton<IProgramTransferDialogService, ProgramTransferDialogService>();
        builder.Services.AddSingleton<ConnectionViewModel>();
        builder.Services.AddSingleton<FreeWatchWorkspaceViewModel>();
        builder.Services.AddSingleton<MainWindowViewModel>();
        builder.Services.AddSingleton<MainWindow>();
        // The factory captures the application's UI dispatcher, so it cannot be a static lambda
        // like the session factories.
        builder.Services.AddSingleton(services => new AutomationBridge(
            services.GetRequiredService<MainWindowViewModel>(),
            Dispatcher));

        host = builder.Build();
        logger = host.Services.GetRequiredService<ILogger<App>>();
        // ConfigureAwait(true) resumes on the UI thread, which creating and showing the window
        // requires.
        await host.StartAsync().ConfigureAwait(true);

        var window = host.Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
        // Yielding at Loaded priority lets the window finish loading before project restore
        // starts.
        await Dispatcher.Yield(DispatcherPriority.Loaded);
        // --blank-mcp opts out of the implicit startup-project restore.
        if (e.Args.Contains("--blank-mcp", StringComparer.OrdinalIgnoreCase))
            host.Services.GetRequiredService<MainWindowViewModel>().AllowAutomationProjectCreation();
        else await host.Services.GetRequiredService<MainWindowViewModel>().RestoreLastProjectAsync().ConfigureAwait(true);
        // Started only after the project state is settled.
        host.Services.GetRequiredService<AutomationBridge>().Start();
        // Discarded so startup does not wait for it; if it faults and is never observed,
        // OnUnobservedTaskException logs it.
        _ = host.Services.GetRequiredService<MainWindowViewModel>().CheckForUpdatesOnStartupAsync();
        ShellStarted(logger, null);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        if (host is not null)
        {
            // Quiesce external input first. The generic host timeout below bounds ordinary
            // shutdown; WPF events are not deferred for async work.
            Task.Run(async () => await host!.Services.GetRequiredService<AutomationBridge>().StopAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
            // The token cancels five seconds after creation, which bounds how long host shutdown
            // can block exit.
            CancellationTokenSource? shutdownCancellation = new(TimeSpan.FromSeconds(5));
            try
            {
                try
                {
                    // Running on the thread pool with ConfigureAwait(false) keeps continuations
                    // off the blocked UI thread, avoiding a deadlock while GetResult waits.
                    Task.Run(async () => await host!.StopAsync(shutdownCancellation.Token).ConfigureAwait(false)).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    if (logger is not null)
                        ShutdownTimeout(logger, null);
                }

                // VirtualCpu may be null, for example when no virtual CPU was created.
                host.Services.GetRequiredService<MainWindowViewModel>().VirtualCpu?.Dispose();
                host.Services.GetRequiredService<FreeWatchWorkspaceViewModel>().Dispose();
                host.Services.GetRequiredService<ConnectionViewModel>().Dispose();
                // Disconnect before the host is disposed.
                Task.Run(async () => await host!.Services.GetRequiredService<IPlcConnectionService>().DisconnectAsync(CancellationToken.None).ConfigureAwait(false)).GetAwaiter().GetResult();
                // Async disposal is preferred when the host supports it, so async-disposable
                // services are released properly.
                if (host is IAsyncDisposable asyncDisposable)
                {
                    Task.Run(async () => await asyncDisposable.DisposeAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
                }
                else host.Dispose();
            }
            finally
            {
                // Runs even if disposal throws, so the token source's timer is always released.
                shutdownCancellation.Dispose();
            }
        }

        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(
        object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (logger is not null)
        {
            // Handled is not set, so WPF's default handling of the exception still continues after
            // logging.
            DispatcherFailure(logger, e.Exception);
        }
    }

    private void OnUnobservedTaskException(
        object? sender, UnobservedTaskExceptionEventArgs e)
    {
        if (logger is not null)
        {
            BackgroundTaskFailure(logger, e.Exception);
        }

        // Marks the exception observed so the runtime treats it as handled.
        e.SetObserved();
    }

    /// <summary>
    /// LoggerMessage.Define builds each message delegate once; the four events use IDs 1000 to
    /// 1003.
    /// </summary>
    private static readonly Action<ILogger, Exception?> ShellStarted =
        LoggerMessage.Define(
            LogLevel.Information,
            new EventId(1000, nameof(ShellStarted)),
            "DorleRio PLC Studio Shell started.");

    private static readonly Action<ILogger, Exception?> ShutdownTimeout =
        LoggerMessage.Define(
            LogLevel.Warning,
            new EventId(1001, nameof(ShutdownTimeout)),
            "Application host shutdown exceeded the five-second boundary.");

    private static readonly Action<ILogger, Exception?> DispatcherFailure =
        LoggerMessage.Define(
            LogLevel.Critical,
            new EventId(1002, nameof(DispatcherFailure)),
            "Unhandled WPF dispatcher exception. The application will terminate safely.");

    private static readonly Action<ILogger, Exception?> BackgroundTaskFailure =
        LoggerMessage.Define(
            LogLevel.Error,
            new EventId(1003, nameof(BackgroundTaskFailure)),
            "Unobserved background task exception.");
}
