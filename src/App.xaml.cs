/*
 * Starts the desktop app, picks one of two startup paths, and wires up the crash logging used by
 * every later step. OnStartup reads the command-line arguments. Each diagnostic mode (a
 * slide-timing trace or one of three sharing tests) runs alone and then shuts the app down.
 * Otherwise the launch command is handed to an instance that is already running, or this process
 * becomes the primary one. In that case it opens the main window, starts the local control API and
 * the update check in the background, and runs the launch command after any splash load finishes.
 * Exit and unhandled-exception handlers write to one shared log file and set the process exit
 * codes.
 */
using System.Windows;
using System.IO;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Sync = Timerinator.Services.Sync;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Timerinator;

public partial class App : Application
{
    /// <summary>
    /// Set to 1 by the first dispatcher exception and never cleared, so only that one exception
    /// shows a message box and starts shutdown.
    /// </summary>
    private static int _isHandlingDispatcherException;

    /// <summary>
    /// ShouldContinue false means this process exits at once; ShouldStartPipeServer true only for
    /// the primary instance, which receives commands from later launches.
    /// </summary>
    internal readonly record struct SingleInstanceStartupDecision(bool ShouldContinue, bool ShouldStartPipeServer);

    /// <summary>
    /// Custom entry point; WPF requires the STA thread model for its UI thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run before any WPF objects are created, so its install, update and
        // uninstall hooks run here. Each hook registers or removes the file associations and then
        // returns.
        Velopack.VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => FileAssociationService.Register())
            .OnAfterUpdateFastCallback(_ => FileAssociationService.Register())
            .OnBeforeUninstallFastCallback(_ => FileAssociationService.Unregister())
            .Run();

        var app = new App();
        // Loads the resources declared in App.xaml before Run raises Startup.
        app.InitializeComponent();
        app.Run();
    }
    /// <summary>
    /// Subscribes the handlers before Run, so failures inside OnStartup itself are still logged.
    /// </summary>
    public App()
    {
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            base.OnStartup(e);
            // Applies the theme before any window is created, so the first window opens with the
            // right colours.
            ThemeService.ApplyCurrentTheme();
            var shareServiceUrl = GetOptionValue(e.Args, "--share-service-url");
            if (!string.IsNullOrWhiteSpace(shareServiceUrl))
            {
                // Sets the variable for this process only; both the value form and the
                // separate-argument form of the option are accepted.
                Environment.SetEnvironmentVariable("TIMERINATOR_SHARE_SERVICE_URL", shareServiceUrl);
            }

            if (e.Args.Any(arg => string.Equals(arg, "--share-trace", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.SetEnvironmentVariable("TIMERINATOR_SHARE_TRACE", "1");
            }

            Sync.ShareDiagnostics.Write($"Startup args: {string.Join(" ", e.Args)}");
            Sync.ShareDiagnostics.Write($"Resolved share service URL: {Sync.SharingService.ResolveServiceBaseUrl()}");

            // The four diagnostic modes are checked in this order and only the first one present
            // runs. Each switches to explicit shutdown, because no window is ever shown, and each
            // test calls Shutdown itself when it finishes.
            var pptSlideMaxTracePath = GetOptionValue(e.Args, "--ppt-slide-max-trace");
            if (pptSlideMaxTracePath is not null)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _ = RunPowerPointSlideMaxTraceAsync(pptSlideMaxTracePath);
                return;
            }

            if (e.Args.Any(arg => string.Equals(arg, "--share-roundtrip-test", StringComparison.OrdinalIgnoreCase)))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _ = RunShareRoundTripTestAsync();
                return;
            }

            var shareHostTestSeconds = GetOptionValue(e.Args, "--share-host-test");
            // GetOptionValue returns null for a bare trailing "--share-host-test", so the plain
            // flag is checked too; RunShareHostTestAsync then falls back to its default hold time.
            if (shareHostTestSeconds is not null || e.Args.Any(arg => string.Equals(arg, "--share-host-test", StringComparison.OrdinalIgnoreCase)))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _ = RunShareHostTestAsync(shareHostTestSeconds);
                return;
            }

            var shareConnectTestTarget = GetOptionValue(e.Args, "--share-connect-test");
            if (shareConnectTestTarget is not null)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _ = RunShareConnectTestAsync(shareConnectTestTarget);
                return;
            }

            // Either spelling turns off the single-instance check for this launch.
            var allowMultipleInstances = e.Args.Any(arg =>
                string.Equals(arg, "--allow-multiple-instances", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--multi-instance", StringComparison.OrdinalIgnoreCase));

            var startupCommand = GetStartupCommand(e.Args);
            var parsedStartupCommand = AppLaunchCommand.Parse(startupCommand);

            // A later launch that reaches a running instance stops here. The primary instance goes
            // on to open its window and listen for commands.
            var singleInstanceDecision = EvaluateSingleInstanceStartup(
                allowMultipleInstances,
                startupCommand,
                SingleInstanceService.TryBecomePrimary,
                SingleInstanceService.SendCommand);

            if (!singleInstanceDecision.ShouldContinue)
            {
                Shutdown();
                return;
            }

            if (singleInstanceDecision.ShouldStartPipeServer)
            {
                SingleInstanceService.StartPipeServer(OnRemoteCommand);
            }

            RegisterJumpList();

            // The splash load runs when there is no command or when the command only starts the
            // timer. Opening a file skips it, because the file supplies its own timings.
            var showStartupSplash = startupCommand is null ||
                                    parsedStartupCommand.Kind is AppLaunchCommandKind.Start or AppLaunchCommandKind.DelayedStart;

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            ThemeService.ApplyWindowTheme(mainWindow);
            mainWindow.Show();

            // The host is created here, before its asynchronous start, so OnExit can dispose it
            // even when startup is still running or has failed.
            _streamDeckLocalApiHost = new Timerinator.LocalApi.StreamDeckLocalApiHost();
            _ = StartStreamDeckLocalApiAsync(mainWindow);

            _ = CheckForUpdatesAsync(mainWindow);

            // For file-opening commands this is an already-completed task, so the command runs
            // without waiting.
            var startupLoadTask = showStartupSplash
                ? mainWindow.BeginStartupTimerLoadAsync()
                : Task.CompletedTask;

            // Runs after OnStartup returns. The awaited method catches and logs its own failures,
            // so nothing escapes this discarded task.
            _ = ExecuteInitialLaunchCommandAsync(mainWindow, parsedStartupCommand, startupLoadTask);
        }
        catch (Exception ex)
        {
            // Any exception during normal startup is logged and reported, and the app exits with
            // code 100.
            WriteCrashLog("Fatal startup exception", ex);
            MessageBox.Show(
                "Timerinator failed to start. A crash log was written to:\n\n" + LogFilePath,
                "Timerinator startup error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Shutdown(100);
        }
    }

    /// <summary>
    /// Decides how the launch proceeds using two callbacks supplied by the caller (claim the
    /// primary role, send the command). If multiple instances are allowed, it continues without a
    /// pipe server. If the primary role is won, it continues and listens. If the running instance
    /// acknowledges the command, this process exits. If not, it continues as a visible fallback
    /// that never listens.
    /// </summary>
    internal static SingleInstanceStartupDecision EvaluateSingleInstanceStartup(
        bool allowMultipleInstances,
        string? command,
        Func<bool> tryBecomePrimary,
        Func<string, bool> sendCommand)
    {
        if (allowMultipleInstances)
        {
            return new SingleInstanceStartupDecision(ShouldContinue: true, ShouldStartPipeServer: false);
        }

        if (tryBecomePrimary())
        {
            return new SingleInstanceStartupDecision(ShouldContinue: true, ShouldStartPipeServer: true);
        }

        // With no command, an empty string is still sent, so a plain second launch asks the
        // running instance to come forward.
        if (sendCommand(command ?? string.Empty))
        {
            return new SingleInstanceStartupDecision(ShouldContinue: false, ShouldStartPipeServer: false);
        }

        Sync.ShareDiagnostics.Write("Existing Timerinator instance did not acknowledge the launch command; starting a visible fallback instance.");
        return new SingleInstanceStartupDecision(ShouldContinue: true, ShouldStartPipeServer: false);
    }

    /// <summary>
    /// Accepts "--name=value" or "--name value", with the name matched case-insensitively. For
    /// example, ["--share-connect-test", "ABC"] yields "ABC". A name in the last position has no
    /// value after it and yields null, as does an absent option.
    /// </summary>
    private static string? GetOptionValue(string[] args, string optionName)
    {
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            if (arg.StartsWith(optionName + "=", StringComparison.OrdinalIgnoreCase))
            {
                return arg[(optionName.Length + 1)..];
            }

            if (string.Equals(arg, optionName, StringComparison.OrdinalIgnoreCase) &&
                index + 1 < args.Length)
            {
                return args[index + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first argument that is not one of this class's own switches, or null when there
    /// is none. Options that take a separate value also skip the following argument. For example,
    /// ["--multi-instance", "--share-service-url", "x", "--start"] yields "--start".
    /// </summary>
    internal static string? GetStartupCommand(string[] args)
    {
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];

            if (string.Equals(arg, "--allow-multiple-instances", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--multi-instance", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--share-trace", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--share-roundtrip-test", StringComparison.OrdinalIgnoreCase) ||
                arg.StartsWith("--share-host-test=", StringComparison.OrdinalIgnoreCase) ||
                arg.StartsWith("--share-connect-test=", StringComparison.OrdinalIgnoreCase) ||
                arg.StartsWith("--ppt-slide-max-trace=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(arg, "--share-host-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--share-connect-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--ppt-slide-max-trace", StringComparison.OrdinalIgnoreCase))
            {
                index++;
                continue;
            }

            if (arg.StartsWith("--share-service-url=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(arg, "--share-service-url", StringComparison.OrdinalIgnoreCase))
            {
                index++;
                continue;
            }

            return BuildStartupCommand(args, index);
        }

        return null;
    }

    /// <summary>
    /// Switches, protocol links and existing launch files are returned as the single argument. Any
    /// other argument may be an unquoted path that the shell split at its spaces, so following
    /// non-switch arguments are joined one by one until the result names an existing launch file.
    /// For example, "My" then "Talk.pptx" becomes "My Talk.pptx" if that file exists. If no join
    /// matches, only the first argument is returned.
    /// </summary>
    private static string BuildStartupCommand(string[] args, int startIndex)
    {
        var first = args[startIndex];
        if (first.StartsWith("--", StringComparison.OrdinalIgnoreCase) ||
            first.StartsWith("timerinator:", StringComparison.OrdinalIgnoreCase) ||
            IsExistingLaunchFile(first))
        {
            return first;
        }

        var combined = first;
        for (var index = startIndex + 1; index < args.Length; index++)
        {
            var arg = args[index];
            if (arg.StartsWith("--", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            combined = $"{combined} {arg}";
            if (IsExistingLaunchFile(combined))
            {
                return combined;
            }
        }

        return first;
    }

    /// <summary>
    /// Strips surrounding whitespace and quotes. Returns true only for an existing file whose
    /// extension is .timer, .pptx, .pptm or .ppt, in any letter case.
    /// </summary>
    private static bool IsExistingLaunchFile(string path)
    {
        var normalized = path.Trim().Trim('"');
        if (!File.Exists(normalized))
        {
            return false;
        }

        var extension = Path.GetExtension(normalized);
        return string.Equals(extension, ".timer", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".pptx", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".pptm", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".ppt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hosts a sample session and then requests access as a participant, using the web link or else
    /// the participant code. The outcome is written to the share diagnostics log.
    /// </summary>
    private async Task RunShareRoundTripTestAsync()
    {
        // The service is stopped in finally only if it was created, including when StartAsync
        // failed part way.
        SharingService? service = null;
        try
        {
            Sync.ShareDiagnostics.Write("Share roundtrip test starting.");
            var activation = new ActivationService();
            service = new SharingService();
            service.PresentationState.PresentationJson = "{\"Title\":\"Roundtrip test\",\"Speakers\":[]}";
            await service.StartAsync(activation.GetActivationRequest(), port: 5173).ConfigureAwait(false);
            var participantTarget = service.ParticipantWebUrl ?? service.ParticipantCode ?? "";
            Sync.ShareDiagnostics.Write($"Share roundtrip test session created. HostCode={service.ShareCode}; ParticipantCode={service.ParticipantCode}; LinkOrCode={participantTarget}");
            var access = await Sync.ConnectClientService.GetSessionAccessAsync(participantTarget).ConfigureAwait(false);
            Sync.ShareDiagnostics.Write(access is null
                ? "Share roundtrip test failed: access was null."
                : $"Share roundtrip test succeeded. SessionCode={access.SessionCode}; IsTrustedSpeaker={access.IsTrustedSpeaker}");
        }
        catch (Exception ex)
        {
            Sync.ShareDiagnostics.WriteException("Share roundtrip test failed", ex);
        }
        finally
        {
            if (service is not null)
            {
                await service.StopAsync().ConfigureAwait(false);
            }

            // The awaits above use ConfigureAwait(false), so execution may be on a pool thread
            // here; Shutdown is marshalled back to the UI thread.
            Dispatcher.Invoke(Shutdown);
        }
    }

    private async Task RunShareHostTestAsync(string? secondsText)
    {
        SharingService? service = null;
        try
        {
            // The hold time is clamped to 1 through 300 seconds, so "0" becomes 1 and "900"
            // becomes 300. Missing or non-numeric text gives 45.
            var seconds = int.TryParse(secondsText, out var parsedSeconds)
                ? Math.Clamp(parsedSeconds, 1, 300)
                : 45;

            Sync.ShareDiagnostics.Write($"Share host test starting. HoldSeconds={seconds}");
            var activation = new ActivationService();
            service = new SharingService();
            service.PresentationState.PresentationJson = "{\"Title\":\"Host test\",\"Speakers\":[]}";
            await service.StartAsync(activation.GetActivationRequest(), port: 5173).ConfigureAwait(false);
            Sync.ShareDiagnostics.Write($"Share host test ready. HostCode={service.ShareCode}; ParticipantCode={service.ParticipantCode}; ParticipantWebUrl={service.ParticipantWebUrl}");
            await Task.Delay(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
            Sync.ShareDiagnostics.Write("Share host test hold completed.");
        }
        catch (Exception ex)
        {
            Sync.ShareDiagnostics.WriteException("Share host test failed", ex);
        }
        finally
        {
            if (service is not null)
            {
                await service.StopAsync().ConfigureAwait(false);
            }

            Dispatcher.Invoke(Shutdown);
        }
    }

    /// <summary>
    /// Checks session access for a link or code and then joins with a real client. The client is
    /// disposed when the try block ends, before shutdown.
    /// </summary>
    private async Task RunShareConnectTestAsync(string target)
    {
        try
        {
            Sync.ShareDiagnostics.Write($"Share connect test starting. Target={target}");
            var access = await Sync.ConnectClientService.GetSessionAccessAsync(target).ConfigureAwait(false);
            Sync.ShareDiagnostics.Write(access is null
                ? "Share connect test failed: access was null."
                : $"Share connect test access succeeded. SessionCode={access.SessionCode}; IsTrustedSpeaker={access.IsTrustedSpeaker}; Speaker={access.Speaker?.Initials ?? access.Speaker?.Name ?? ""}");
            await using var client = new Sync.ConnectClientService();
            await client.ConnectAsync(target).ConfigureAwait(false);
            Sync.ShareDiagnostics.Write($"Share connect test join succeeded. IsConnected={client.IsConnected}; IsTrustedSpeaker={client.IsTrustedSpeaker}; TrustedSpeakerName={client.TrustedSpeakerName ?? ""}");
        }
        catch (Exception ex)
        {
            Sync.ShareDiagnostics.WriteException("Share connect test failed", ex);
        }
        finally
        {
            Dispatcher.Invoke(Shutdown);
        }
    }

    /// <summary>
    /// Loads a slide deck's sections and note timings into a fresh view model. It then simulates
    /// being on slides 8 and 9 and logs the view model's current slide maximum next to the values
    /// from both maps, one keyed by slide position and one by slide id.
    /// </summary>
    private async Task RunPowerPointSlideMaxTraceAsync(string target)
    {
        try
        {
            var path = Path.GetFullPath(target);
            Sync.ShareDiagnostics.Write($"PPT slide max trace starting. Path={path}");
            using var service = new PowerPointService();
            var sections = service.TryLoadSectionsByPath(path, null);
            var notes = service.TryExtractNotesData(path);
            Sync.ShareDiagnostics.Write($"PPT slide max trace extraction. Sections={sections.Count}; SlideMaximums={FormatDoubleMap(notes.SlideMaximumSecondsMap)}; SlideMaximumsById={FormatDoubleMap(notes.SlideMaximumSecondsBySlideId)}");

            var viewModel = new ViewModels.MainViewModel();
            viewModel.LoadPresentation(new Models.Presentation
            {
                Name = Path.GetFileNameWithoutExtension(path),
                Title = Path.GetFileNameWithoutExtension(path),
                PowerPointPath = path,
                Sections = sections.Select(ToPresentationSection).ToList()
            });
            viewModel.ApplyNotesData(
                notes.SpeakerMap,
                notes.CalloutMap,
                notes.SlideMaximumSecondsMap,
                notes.SlideAnimationStepCountsMap,
                notes.SlideMaximumSecondsBySlideId);

            foreach (var slideIndex in new[] { 8, 9 })
            {
                var slideId = service.TryGetSlideIdByIndex(slideIndex, path);
                // The simulated status places every traced slide in section 1. The slide count is
                // at least the slide index, so the index is never beyond the count.
                viewModel.UpdatePptSlideStatus(new PptSlideStatus
                {
                    IsSlideShowActive = true,
                    SectionIndex = 1,
                    SlideIndexInPresentation = slideIndex,
                    SlideIndexInSection = slideIndex,
                    SlideCountInSection = Math.Max(slideIndex, sections.Sum(section => section.SlideCount)),
                    SlideId = slideId
                });
                Sync.ShareDiagnostics.Write($"PPT slide max trace VM. Slide={slideIndex}; SlideId={slideId}; CurrentSlide={viewModel.CurrentSlideIndexInPresentation}; CurrentSlideId={viewModel.CurrentSlideId}; CurrentSlideMax={viewModel.CurrentSlideMaximumSeconds:F3}; ByVisible={LookupDouble(notes.SlideMaximumSecondsMap, slideIndex):F3}; ById={LookupDouble(notes.SlideMaximumSecondsBySlideId, slideId):F3}");
            }
        }
        catch (Exception ex)
        {
            Sync.ShareDiagnostics.WriteException("PPT slide max trace failed", ex);
        }
        finally
        {
            // With no earlier await, this whole method would run synchronously inside OnStartup.
            // Yielding lets OnStartup return before Shutdown is called.
            await Task.Yield();
            Dispatcher.Invoke(Shutdown);
        }
    }

    /// <summary>
    /// When no duration is given, a section gets 60 seconds per slide, with a minimum of 1. For
    /// example, 5 slides give 300, while 0 slides give 0, which is raised to 1. A blank name
    /// becomes "Section", and any type other than Demo or QA maps to Slides.
    /// </summary>
    internal static Models.PresentationSection ToPresentationSection(PptSectionInfo section)
    {
        return new Models.PresentationSection
        {
            Name = string.IsNullOrWhiteSpace(section.Name) ? "Section" : section.Name,
            DurationSeconds = Math.Max(1, section.DurationSeconds ?? section.SlideCount * 60),
            Slides = Math.Max(0, section.SlideCount),
            PowerPointSectionFirstSlideId = section.FirstSlideId,
            SectionType = section.SectionType switch
            {
                PptSectionType.Demo => Models.PresentationSectionType.Demo,
                PptSectionType.QA => Models.PresentationSectionType.QA,
                _ => Models.PresentationSectionType.Slides
            },
            MinimumDurationSeconds = section.MinimumDurationSeconds
        };
    }

    /// <summary>
    /// Lists the entries ordered by key as "key:value" with three decimals, for example
    /// "1:30.000,4:12.500". An empty map gives "(none)".
    /// </summary>
    private static string FormatDoubleMap(IReadOnlyDictionary<int, double> values)
    {
        if (values.Count == 0)
        {
            return "(none)";
        }

        return string.Join(",", values
            .OrderBy(pair => pair.Key)
            .Select(pair => $"{pair.Key}:{pair.Value:F3}"));
    }

    /// <summary>
    /// A missing key reads as 0.0, so the log cannot tell a missing entry from an explicit zero.
    /// </summary>
    private static double LookupDouble(IReadOnlyDictionary<int, double> values, int key)
    {
        return values.TryGetValue(key, out var value) ? value : 0.0;
    }

    private static async Task CheckForUpdatesAsync(Window owner)
    {
        // Give the window a moment to render before showing modal dialogs.
        await Task.Delay(TimeSpan.FromSeconds(2));

        // Returns without calling Leave, because the coordinator was not entered. Every path after
        // a successful entry calls Leave exactly once: either just below, or in the finally block.
        if (!await AppUpdateCoordinator.TryEnterAsync())
        {
            return;
        }

        var url = AppUpdateService.GetUpdateUrl();
        if (string.IsNullOrWhiteSpace(url))
        {
            AppUpdateCoordinator.Leave();
            return;
        }

        try
        {
            var mgr = new Velopack.UpdateManager(url);
            if (!mgr.IsInstalled) return; // Skip when running unpackaged (development)

            // An update downloaded earlier but not yet applied only needs a restart prompt, so no
            // new check is made.
            var pending = mgr.UpdatePendingRestart;
            if (pending is not null)
            {
                PromptForRestart(owner, mgr, pending, "An update is ready. Restart Timerinator to finish updating?");
                return;
            }

            var updateInfo = await mgr.CheckForUpdatesAsync();

            if (updateInfo is null) return;
            // Every dialog step first checks that the main window is still visible. If the user
            // closed it during an await, the flow stops silently.
            if (!owner.IsVisible) return;

            var answer = Views.ThemedConfirmationDialog.Show(
                owner,
                "Timerinator update",
                "A new version of Timerinator is available. Download and restart now?",
                "Download and restart",
                "Not now");

            if (!answer) return;

            // The version is only used in the progress dialog's caption.
            var version = updateInfo.TargetFullRelease.Version.ToString();
            var downloadSucceeded = await DownloadUpdateWithProgressAsync(owner, mgr, updateInfo, version);
            if (!downloadSucceeded)
            {
                return;
            }

            if (!owner.IsVisible) return;

            PromptForRestart(owner, mgr, updateInfo, "A new version of Timerinator is ready. Restart now to finish updating?");
        }
        catch (Exception ex)
        {
            WriteCrashLog("Update check failed", ex);
            // Don't surface update errors to the user — fail silently
        }
        finally
        {
            AppUpdateCoordinator.Leave();
        }
    }

    /// <summary>
    /// Returns true only when the download completes. On failure it logs the error, tells the user
    /// if the window is visible, and returns false. The progress dialog is closed on every path.
    /// </summary>
    private static async Task<bool> DownloadUpdateWithProgressAsync(
        Window owner,
        Velopack.UpdateManager updateManager,
        Velopack.UpdateInfo update,
        string version)
    {
        var progressDialog = new Views.UpdateProgressDialog($"Downloading version {version}...");

        // Without a visible owner the dialog is never shown. The download still runs and reports
        // progress to the hidden dialog.
        if (owner.IsVisible)
        {
            progressDialog.Owner = owner;
            progressDialog.Show();
        }

        try
        {
            await updateManager.DownloadUpdatesAsync(
                update,
                progress => progressDialog.Dispatcher.Invoke(() => progressDialog.SetProgress(progress)));
            return true;
        }
        catch (Exception ex)
        {
            WriteCrashLog("Update download failed", ex);
            if (owner.IsVisible)
            {
                Views.ThemedConfirmationDialog.ShowMessage(
                    owner,
                    "Timerinator update",
                    "We couldn't download the update. Check your connection and try again.",
                    "OK");
            }

            return false;
        }
        finally
        {
            if (progressDialog.IsVisible)
            {
                progressDialog.Close();
            }
        }
    }

    /// <summary>
    /// Does nothing if the owner is hidden or the user declines. Accepting applies the given update
    /// and restarts the app through Velopack.
    /// </summary>
    private static void PromptForRestart(Window owner, Velopack.UpdateManager updateManager, Velopack.VelopackAsset update, string message)
    {
        if (!owner.IsVisible)
        {
            return;
        }

        var restartNow = Views.ThemedConfirmationDialog.Show(
            owner,
            "Timerinator update",
            message,
            "Restart now",
            "Not now");

        if (restartNow)
        {
            updateManager.ApplyUpdatesAndRestart(update);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Waits synchronously, because OnExit cannot await. A disposal failure is only logged,
            // so the remaining cleanup still runs.
            _streamDeckLocalApiHost?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Sync.ShareDiagnostics.Write($"Stream Deck local API shutdown failed: {ex}");
        }

        // SystemEvents is static and would otherwise keep a reference to this app and its handler.
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        // Gives up the primary role, so the next launch can claim it instead of forwarding to this
        // exiting process.
        SingleInstanceService.ReleasePrimary();
        base.OnExit(e);
    }

    private Timerinator.LocalApi.StreamDeckLocalApiHost? _streamDeckLocalApiHost;

    /// <summary>
    /// Reads the API port from the saved preferences. The command service is created from the main
    /// window before the first await. If startup fails it is only logged, and the timer keeps
    /// running without the local API.
    /// </summary>
    private async Task StartStreamDeckLocalApiAsync(MainWindow mainWindow)
    {
        try
        {
            var preferences = AppPreferenceService.Load();
            var commandService = mainWindow.CreateStreamDeckCommandService();
            await _streamDeckLocalApiHost!.StartAsync(commandService, preferences.StreamDeckApiPort).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Sync.ShareDiagnostics.Write($"Stream Deck local API startup failed: {ex}");
        }
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only colour and general preference changes trigger a theme refresh. The handler marshals
        // the refresh onto the UI dispatcher with Invoke.
        if (e.Category is UserPreferenceCategory.Color or UserPreferenceCategory.General)
        {
            Dispatcher.Invoke(ThemeService.ApplyCurrentTheme);
        }
    }

    /// <summary>
    /// Handles a command forwarded by a later launch. It does nothing if the main window has not
    /// been assigned yet. Otherwise it restores, shows and activates the window, then runs the
    /// command without the startup loading status.
    /// </summary>
    private void OnRemoteCommand(string command)
    {
        if (MainWindow is not MainWindow mainWindow)
            return;

        var parsedCommand = AppLaunchCommand.Parse(command);

        if (mainWindow.WindowState == WindowState.Minimized)
            mainWindow.WindowState = WindowState.Normal;

        if (!mainWindow.IsVisible)
            mainWindow.Show();

        mainWindow.Activate();

        _ = ExecuteLaunchCommandAsync(mainWindow, parsedCommand, showLoadingStatus: false);
    }

    private static async Task ExecuteInitialLaunchCommandAsync(
        MainWindow mainWindow,
        AppLaunchCommand command,
        Task startupLoadTask)
    {
        try
        {
            // Waits for the splash load to finish first, so the command acts on the loaded timer
            // rather than racing it. Failures from either step go to the crash log.
            await startupLoadTask;
            await ExecuteLaunchCommandAsync(mainWindow, command, showLoadingStatus: true);
        }
        catch (Exception ex)
        {
            WriteCrashLog("Initial launch command failed", ex);
        }
    }

    /// <summary>
    /// Dispatches on the command kind; kinds not listed here do nothing. showLoadingStatus selects
    /// the awaited variants that show startup progress; otherwise the file path is loaded by a
    /// direct call that is not awaited.
    /// </summary>
    private static async Task ExecuteLaunchCommandAsync(
        MainWindow mainWindow,
        AppLaunchCommand command,
        bool showLoadingStatus)
    {
        switch (command.Kind)
        {
            case AppLaunchCommandKind.Start:
                mainWindow.StartTimer();
                break;
            case AppLaunchCommandKind.DelayedStart:
                mainWindow.StartTimerDelayed();
                break;
            case AppLaunchCommandKind.OpenPowerPointTimer:
                // An open command with no request, or with a blank path, is ignored.
                if (command.PowerPointRequest is not null)
                {
                    if (showLoadingStatus)
                    {
                        await mainWindow.OpenPowerPointTimerFromAddInWithStartupStatusAsync(command.PowerPointRequest);
                    }
                    else
                    {
                        await mainWindow.OpenPowerPointTimerFromAddInAsync(command.PowerPointRequest);
                    }
                }

                break;
            case AppLaunchCommandKind.OpenPath:
                if (!string.IsNullOrWhiteSpace(command.Path))
                {
                    if (showLoadingStatus)
                    {
                        await mainWindow.LoadPresentationFromPathWithStartupStatusAsync(
                            command.Path,
                            startPresentationFirstSlideWhenPresentationMode: true,
                            showLoadingStatus: true,
                            suppressEmptySectionsWhenPresentationMode: ShouldSuppressEmptySectionsDuringLaunch(command));
                    }
                    else
                    {
                        mainWindow.LoadPresentationFromPath(
                            command.Path,
                            startPresentationFirstSlideWhenPresentationMode: true,
                            suppressEmptySectionsWhenPresentationMode: ShouldSuppressEmptySectionsDuringLaunch(command));
                    }
                }

                break;
        }
    }

    /// <summary>
    /// In the OpenPath branch above this always returns true.
    /// </summary>
    internal static bool ShouldSuppressEmptySectionsDuringLaunch(AppLaunchCommand command)
    {
        return command.Kind is AppLaunchCommandKind.OpenPath or AppLaunchCommandKind.OpenPowerPointTimer;
    }

    /// <summary>
    /// Adds two taskbar tasks that relaunch the executable with "--start" or "--delayed-start".
    /// GetStartupCommand turns that argument into the launch command, which goes to the running
    /// instance when there is one.
    /// </summary>
    private static void RegisterJumpList()
    {
        var jumpList = new System.Windows.Shell.JumpList();
        System.Windows.Shell.JumpList.SetJumpList(Current, jumpList);

        // Falls back to the executable name in the app folder when the process path is
        // unavailable. The path also supplies the icon at index 0.
        var exePath = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "Timerinator.exe");

        jumpList.JumpItems.Add(new System.Windows.Shell.JumpTask
        {
            Title = "Start",
            Description = "Start the timer immediately",
            Arguments = "--start",
            IconResourcePath = exePath,
            IconResourceIndex = 0
        });

        jumpList.JumpItems.Add(new System.Windows.Shell.JumpTask
        {
            Title = "Delayed Start",
            Description = "Start the timer with a scheduled delay",
            Arguments = "--delayed-start",
            IconResourcePath = exePath,
            IconResourceIndex = 0
        });

        jumpList.Apply();
    }

    /// <summary>
    /// Logs the exception and records exit code 101. If the exception object is not an Exception,
    /// its text is logged instead.
    /// </summary>
    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            WriteCrashLog("Unhandled AppDomain exception", ex);
        }
        else
        {
            WriteLog($"Unhandled AppDomain exception object: {e.ExceptionObject}");
        }

        Environment.ExitCode = 101;
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog("Unhandled WPF dispatcher exception", e.Exception);

        // Marking the exception handled stops WPF from terminating right away. The flag then lets
        // only the first exception show the message box, so an error raised while the box is open
        // is logged but does not open a second box.
        e.Handled = true;
        if (Interlocked.Exchange(ref _isHandlingDispatcherException, 1) != 0)
        {
            return;
        }

        MessageBox.Show(
            "Timerinator encountered an unexpected error. A crash log was written to:\n\n" + LogFilePath,
            "Timerinator error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Shuts down with exit code 102, if the application still exists.
        Current?.Shutdown(102);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteCrashLog("Unobserved task exception", e.Exception);
        // Marking the exception observed keeps it from escalating. Exit code 103 is recorded, but
        // the app keeps running.
        e.SetObserved();
        Environment.ExitCode = 103;
    }

    private static void WriteCrashLog(string title, Exception ex)
    {
        WriteLog($"{title}:{Environment.NewLine}{ex}");
    }

    /// <summary>
    /// Creates the folder if needed and appends the message with a round-trip timestamp and a blank
    /// separator line. Nothing here catches I/O errors, so they propagate to the caller.
    /// </summary>
    private static void WriteLog(string message)
    {
        var directory = Path.GetDirectoryName(LogFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.AppendAllText(
            LogFilePath,
            $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}{Environment.NewLine}");
    }

    /// <summary>
    /// One file under the user's local application data folder holds every log entry, not just
    /// startup ones. It is a static initializer, so it is set before any member uses it even though
    /// it is declared last.
    /// </summary>
    private static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Timerinator",
        "startup-crash.log");
}
