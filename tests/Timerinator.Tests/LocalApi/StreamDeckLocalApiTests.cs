/*
 * The Stream Deck jobs over HTTP: the real local API host on a free loopback port with the real
 * command service; a test window adapter over a real MainViewModel stands where MainWindow would
 * be, and a dispatcher that runs each call inline stands for WPF's.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using Timerinator.LocalApi;
using Timerinator.Models;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;

namespace Timerinator.Tests.LocalApi;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own view model, window and
/// host: the constructor loads the presentation, InitializeAsync starts the host on a fresh port,
/// and DisposeAsync stops it.
/// </summary>
public sealed class StreamDeckLocalApiTests : IAsyncLifetime
{
    /// <summary>
    /// Replies are read with web defaults, so camelCase names match without regard to case, and
    /// with enums read as names, the form the status body is checked for below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The same view model backs the window adapter and the tests' assertions, so a command's
    /// effect on it can be checked directly.
    /// </summary>
    private readonly MainViewModel _vm = new();
    private readonly TestWindow _window;
    private readonly StreamDeckLocalApiHost _host = new();
    private HttpClient _http = null!;

    public StreamDeckLocalApiTests()
    {
        // Two sections of 300 and 600 seconds: the status test expects 900 for the whole session
        // and Intro's name, colour and length as the current section's.
        _vm.LoadPresentation(new Presentation
        {
            Sections =
            [
                new PresentationSection { Name = "Intro", DurationSeconds = 300, ColorHex = "#112233" },
                new PresentationSection { Name = "Demo", DurationSeconds = 600 }
            ]
        });
        _window = new TestWindow(_vm);
    }

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the system pick a free loopback port; the listener is stopped
        // again so the host can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await _host.StartAsync(new StreamDeckCommandService(_window, new InlineDispatcher()), port);
        // The trailing slash keeps the last segment, so a relative route such as health resolves
        // to /api/streamdeck/health rather than replacing streamdeck.
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/streamdeck/") };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _host.DisposeAsync();
    }

    [Fact]
    public async Task HealthAndStatusAnswerWithTheRunningTimersSnapshot()
    {
        var health = await _http.GetFromJsonAsync<StreamDeckHealthDto>("health", Json);
        Assert.Equal((true, "Timerinator"), (health!.Ok, health.App));

        // One forced tick after Start moves the running timer without waiting on a real
        // dispatcher, which is why elapsed time is only checked to lie between 0 and 2 seconds.
        _vm.Start();
        RaiseTick(_vm);
        _vm.ActiveClientSignal = new ClientSignalMessage { SignalType = ClientSignalType.RaiseHand, IsActive = true };

        // The raw body is read first to check how the signal is written on the wire: by its enum
        // name under a camelCase key.
        using var response = await _http.GetAsync("status");
        var body = await response.Content.ReadAsStringAsync();
        var status = JsonSerializer.Deserialize<TimerinatorStatusDto>(body, Json)!;

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"activeLiveSignal\":\"RaiseHand\"", body);
        Assert.True(status.IsTimerRunning);
        Assert.False(status.IsPaused);
        Assert.Equal(("Intro", "#112233", 300), (status.CurrentSectionName, status.CurrentSectionColorHex, status.CurrentSectionDurationSeconds));
        Assert.Equal(900, status.WholeSessionDurationSeconds);
        Assert.InRange(status.WholeSessionElapsedSeconds, 0, 2);
        // Whatever the elapsed time, remaining and elapsed add up to the 900-second budget.
        Assert.Equal(900, status.WholeSessionRemainingSeconds + status.WholeSessionElapsedSeconds);
        Assert.Equal(["Intro", "Demo"], status.Sections.Select(section => section.Name));
    }

    [Fact]
    public async Task StartPauseActsAndAnswersWithTheNewStatus()
    {
        using var response = await _http.PostAsync("timer/start-pause", null);
        var result = await response.Content.ReadFromJsonAsync<CommandResultDto>(Json);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal((true, "OK", true), (result!.Success, result.Message, result.Status!.IsTimerRunning));
        Assert.True(_vm.IsRunning);
        // The command acts and then hands focus back, in that order.
        Assert.Equal(["start-pause", "focus"], _window.Calls);
    }

    [Theory]
    [InlineData("slides/next", "next")]
    [InlineData("slides/previous", "previous")]
    public async Task SlideCommandsAct(string route, string call)
    {
        using var response = await _http.PostAsync(route, null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal([call, "focus"], _window.Calls);
    }

    [Theory]
    [InlineData("timer/start-pause", "start-pause")]
    [InlineData("slides/next", "next")]
    [InlineData("slides/previous", "previous")]
    public async Task ACommandTheWindowCannotTakeAnswers409AndDoesNothing(string route, string command)
    {
        // Blocking a command turns its matching Can property false, so the service must refuse it.
        _window.Blocked = command;

        using var response = await _http.PostAsync(route, null);
        var result = await response.Content.ReadFromJsonAsync<CommandResultDto>(Json);

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        // A refused command answers 409 with no status, calls nothing on the window, not even
        // focus, and leaves the timer stopped.
        Assert.Equal((false, "Timer is not ready.", null), (result!.Success, result.Message, result.Status));
        Assert.Empty(_window.Calls);
        Assert.False(_vm.IsRunning);
    }

    [Fact]
    public async Task LiveSignalIsSentByName()
    {
        using var response = await _http.PostAsJsonAsync("live-signal", new { signal = "RaiseHand" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(["signal RaiseHand", "focus"], _window.Calls);
    }

    [Fact]
    public async Task AnUnknownLiveSignalAnswers400()
    {
        // Applause is a name the service doesn't accept: it answers 400 before touching the
        // window.
        using var response = await _http.PostAsJsonAsync("live-signal", new { signal = "Applause" });
        var result = await response.Content.ReadFromJsonAsync<CommandResultDto>(Json);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Unknown live signal.", result!.Message);
        Assert.Empty(_window.Calls);
    }

    [Fact]
    public async Task AFailingWindowAnswers500WithoutItsDetails()
    {
        // Only NextSlide throws Failure, hence the slides/next route; the reply carries a general
        // message and not the exception's own text.
        _window.Failure = new InvalidOperationException("window is gone");

        using var response = await _http.PostAsync("slides/next", null);
        var result = await response.Content.ReadFromJsonAsync<CommandResultDto>(Json);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal((false, "Unexpected error."), (result!.Success, result.Message));
    }

    /// <summary>
    /// Fetches the view model's private _timer by reflection and calls RaiseTick on it; renaming
    /// that field or changing its type breaks this helper.
    /// </summary>
    private static void RaiseTick(MainViewModel vm) =>
        ((DispatcherTimer)typeof(MainViewModel)
            .GetField("_timer", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(vm)!).RaiseTick();

    /// <summary>Stands where MainWindow would be: reads the real view model, records each action.</summary>
    private sealed class TestWindow(MainViewModel vm) : IStreamDeckControlAdapter
    {
        /// <summary>The one command the window says it cannot take now.</summary>
        public string? Blocked { get; set; }
        public Exception? Failure { get; set; }
        public List<string> Calls { get; } = [];

        public TimerinatorStatusDto GetStatus() => StreamDeckStatusMapper.FromViewModel(vm);
        public bool CanToggleStartPause => Blocked != "start-pause";
        public bool CanNavigateNext => Blocked != "next";
        public bool CanNavigatePrevious => Blocked != "previous";
        /// <summary>
        /// Live signals are blocked as a whole by the name signal, whatever their kind.
        /// </summary>
        public bool CanSendLiveSignal(LiveSignalKind signal) => Blocked != "signal";

        public void ToggleStartPause()
        {
            Calls.Add("start-pause");
            // Goes through the real PlayPause, so IsRunning and the status returned reflect the
            // toggle.
            vm.PlayPause();
        }

        public void NextSlide()
        {
            if (Failure is not null) throw Failure;
            // Records only after the Failure check, so a failing call leaves no entry.
            Calls.Add("next");
        }

        public void PreviousSlide() => Calls.Add("previous");
        public void SendLiveSignal(LiveSignalKind signal) => Calls.Add($"signal {signal}");
        public void ReturnFocusToApplication() => Calls.Add("focus");
    }

    /// <summary>Runs each call at once, as WPF's dispatcher does when called on its own thread.</summary>
    private sealed class InlineDispatcher : IStreamDeckUiDispatcher
    {
        /// <summary>
        /// The action runs at once on the calling thread; the token is not read, and an exception
        /// from the action is thrown out of InvokeAsync itself rather than returned in a faulted
        /// task.
        /// </summary>
        public Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken) =>
            Task.FromResult(action());
    }
}
