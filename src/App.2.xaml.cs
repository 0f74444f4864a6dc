using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Timerinator.Services;

namespace Timerinator;

public partial class App : System.Windows.Application
{
    private const string UpdateUrlEnvironmentVariable = "TIMERINATOR_UPDATE_URL";
    private const string UpdateUrlMetadataKey = "TimerinatorUpdateUrl";
    private static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Timerinator",
        "startup-crash.log");

    private static int _isHandlingDispatcherException;

    [System.STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run before any WPF object exists. Its install, update and uninstall hooks
        // register or remove the file associations.
        Velopack.VelopackApp.Build()
            .OnAfterInstallFastCallback((_) => FileAssociationService.Register())
            .OnAfterUpdateFastCallback((_) => FileAssociationService.Register())
            .OnBeforeUninstallFastCallback((_) => FileAssociationService.Unregister())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    public App()
    {
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        try
        {
            base.OnStartup(e);
            ThemeService.ApplyCurrentTheme();

            var startupArgument = e.Args.Length > 0 ? e.Args[0] : null;
            var isPrimary = SingleInstanceService.TryBecomePrimary();

            if (!isPrimary)
            {
                // With no argument an empty string is sent. OnRemoteCommand then only restores and
                // activates the window, because the empty string matches no loading case.
                SingleInstanceService.SendCommand(startupArgument ?? string.Empty);
                Shutdown();
                return;
            }

            // The pipe server starts before MainWindow is assigned. Commands that arrive in that
            // gap are dropped by the MainWindow check in OnRemoteCommand.
            SingleInstanceService.StartPipeServer(OnRemoteCommand);
            RegisterJumpList();
            var openedFromCommand = startupArgument == "--start" || startupArgument == "--delayed-start";
            // The home screen shows for a bare launch or a timer command, but not when a file path
            // is being opened.
            var mainWindow = new MainWindow(showHomeScreen: startupArgument is null || openedFromCommand);
            MainWindow = mainWindow;
            ThemeService.ApplyWindowTheme(mainWindow);
            mainWindow.Show();
            // Not awaited. CheckForUpdatesAsync catches and logs its own exceptions, so none can
            // go unobserved.
            _ = CheckForUpdatesAsync(mainWindow);

            switch (startupArgument)
            {
                case "--start":
                    mainWindow.StartTimer();
                    break;
                case "--delayed-start":
                    mainWindow.StartTimerDelayed();
                    break;
                case null:
                    break;
                default:
                    mainWindow.LoadPresentationFromPath(startupArgument);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            WriteCrashLog("Fatal startup exception", ex);
            System.Windows.MessageBox.Show(
                $"Timerinator failed to start. A crash log was written to:\n\n{LogFilePath}",
                "Timerinator startup error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            // Exit codes tell failure paths apart: 100 startup, 101 AppDomain, 102 dispatcher, 103
            // unobserved task.
            Shutdown(100);
        }
    }

    private static async Task CheckForUpdatesAsync(System.Windows.Window owner)
    {
        var updateUrl = GetUpdateUrl();
        if (string.IsNullOrWhiteSpace(updateUrl))
        {
            return;
        }

        try
        {
            var updateManager = new Velopack.UpdateManager(updateUrl);
            // Only an installed copy can apply updates, so a run without an install skips the
            // check.
            if (!updateManager.IsInstalled)
            {
                return;
            }

            var update = await updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                return;
            }

            await updateManager.DownloadUpdatesAsync(update);
            // The window may have closed during the download. In that case there is no owner to
            // prompt.
            if (!owner.IsVisible)
            {
                return;
            }

            // No is the default button, so pressing Enter never restarts during a presentation.
            var result = System.Windows.MessageBox.Show(
                owner,
                "A new version of Timerinator is ready. Restart now to finish updating?",
                "Timerinator update",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information,
                System.Windows.MessageBoxResult.No);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                updateManager.ApplyUpdatesAndRestart(update);
            }
        }
        catch (System.Exception ex)
        {
            WriteCrashLog("Update check failed", ex);
        }
    }

    private static string? GetUpdateUrl()
    {
        var environmentUrl = Environment.GetEnvironmentVariable(UpdateUrlEnvironmentVariable);
        // The environment variable takes precedence over the assembly metadata value.
        if (!string.IsNullOrWhiteSpace(environmentUrl))
        {
            return environmentUrl;
        }

        return System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == UpdateUrlMetadataKey)
            ?.Value;
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // The static SystemEvents handler holds a reference to this instance until it is removed.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        SingleInstanceService.ReleasePrimary();
        base.OnExit(e);
    }

    private void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (e.Category is Microsoft.Win32.UserPreferenceCategory.Color or Microsoft.Win32.UserPreferenceCategory.General)
        {
            // SystemEvents may raise this off the UI thread, so theme changes are marshalled to
            // the dispatcher.
            Dispatcher.Invoke(ThemeService.ApplyCurrentTheme);
        }
    }

    private void OnRemoteCommand(string command)
    {
        if (MainWindow is not MainWindow mainWindow)
        {
            return;
        }

        if (mainWindow.WindowState == System.Windows.WindowState.Minimized)
        {
            mainWindow.WindowState = System.Windows.WindowState.Normal;
        }

        mainWindow.Activate();

        switch (command)
        {
            case "--start":
                mainWindow.StartTimer();
                break;
            case "--delayed-start":
                mainWindow.StartTimerDelayed();
                break;
            case null:
                break;
            case { Length: > 0 }:
                mainWindow.LoadPresentationFromPath(command);
                break;
        }
    }

    private static void RegisterJumpList()
    {
        var jumpList = new System.Windows.Shell.JumpList();
        System.Windows.Shell.JumpList.SetJumpList(System.Windows.Application.Current, jumpList);

        // ProcessPath can be null.
        var executablePath = Environment.ProcessPath
                             // Fallback: construct exe path from AppContext
                             ?? Path.Combine(AppContext.BaseDirectory, "Timerinator.exe");

        jumpList.JumpItems.Add(new System.Windows.Shell.JumpTask
        {
            Title = "Start",
            Description = "Start the timer immediately",
            Arguments = "--start",
            IconResourcePath = executablePath,
            IconResourceIndex = 0
        });

        jumpList.JumpItems.Add(new System.Windows.Shell.JumpTask
        {
            Title = "Delayed Start",
            Description = "Start the timer with a scheduled delay",
            Arguments = "--delayed-start",
            IconResourcePath = executablePath,
            IconResourceIndex = 0
        });

        jumpList.Apply();
    }

    private static void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is System.Exception ex)
        {
            WriteCrashLog("Unhandled AppDomain exception", ex);
        }
        else
        {
            // ExceptionObject is not guaranteed to be an Exception.
            WriteLog($"Unhandled AppDomain exception object: {e.ExceptionObject}");
        }

        Environment.ExitCode = 101;
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog("Unhandled WPF dispatcher exception", e.Exception);
        // Marking the exception handled stops WPF from tearing the process down before the message
        // box is shown.
        e.Handled = true;

        // The message box pumps messages, so further dispatcher exceptions can arrive while it is
        // open. Only the first one shows a box and shuts down; later ones are just logged.
        if (Interlocked.Exchange(ref _isHandlingDispatcherException, 1) != 0)
        {
            return;
        }

        System.Windows.MessageBox.Show(
            $"Timerinator encountered an unexpected error. A crash log was written to:\n\n{LogFilePath}",
            "Timerinator error",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
        Current?.Shutdown(102);
    }

    private static void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        WriteCrashLog("Unobserved task exception", e.Exception);
        e.SetObserved();
        Environment.ExitCode = 103;
    }

    private static void WriteCrashLog(string title, System.Exception ex)
    {
        WriteLog($"{title}:{Environment.NewLine}{ex}");
    }

    private static void WriteLog(string message)
    {
        var directory = Path.GetDirectoryName(LogFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Entries are separated by a blank line and stamped with a round-trip ("O") timestamp.
        File.AppendAllText(LogFilePath, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}{Environment.NewLine}");
    }
}
