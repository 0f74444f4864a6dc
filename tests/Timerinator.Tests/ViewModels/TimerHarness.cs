/*
 * Drives MainViewModel in tests. The view model measures every clock as DateTime.Now minus an
 * anchor it holds, so Pass makes time go by moving each of its DateTime anchors back by the same
 * span and then, while its timer is enabled, raising the timer's Tick through the WPF shim. Before
 * any test runs, the user's application data folder (XDG_CONFIG_HOME on Linux) is pointed at an
 * empty temporary folder, so the speaker cache a notes scan reads is the tests' own.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Timerinator.Models;
using Timerinator.Services.PowerPoint;
using Timerinator.ViewModels;

namespace Timerinator.Tests.ViewModels;

internal static class TimerHarness
{
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), $"timerinator-config-{Guid.NewGuid():N}");

    [ModuleInitializer]
    internal static void UseTemporaryConfigFolder()
    {
        Directory.CreateDirectory(ConfigFolder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ConfigFolder, recursive: true);
    }

    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;

    public static DispatcherTimer Timer(this MainViewModel vm) =>
        (DispatcherTimer)typeof(MainViewModel).GetField("_timer", Instance)!.GetValue(vm)!;

    /// <summary>Lets the wall clock run on by the given span, then lets the timer tick if it runs.</summary>
    public static void Pass(this MainViewModel vm, TimeSpan span)
    {
        foreach (var field in typeof(MainViewModel).GetFields(Instance))
        {
            var value = field.GetValue(vm);
            if (value is DateTime anchor)
                field.SetValue(vm, anchor - span);
        }

        if (vm.Timer().IsEnabled)
            vm.Timer().RaiseTick();
    }

    public static void Pass(this MainViewModel vm, double minutes) => vm.Pass(TimeSpan.FromMinutes(minutes));

    public static void ShowSlide(this MainViewModel vm, int slide, int slideId = 0) =>
        vm.UpdatePptSlideStatus(new PptSlideStatus
        {
            IsSlideShowActive = true,
            SlideIndexInPresentation = slide,
            SlideId = slideId,
            SlideIndexInSection = 1,
            SlideCountInSection = 1,
        });

    public static PresentationSection Section(string name, int minutes, int slides) =>
        new() { Name = name, DurationSeconds = minutes * 60, Slides = slides };

    public static MainViewModel Load(params PresentationSection[] sections) => Load(new Presentation { Sections = [.. sections] });

    public static MainViewModel Load(Presentation presentation)
    {
        var vm = new MainViewModel();
        vm.LoadPresentation(presentation);
        return vm;
    }

    /// <summary>Slides 1-5 in a 5 min section, 6-15 in a 10 min one, 16-20 in a 5 min one.</summary>
    public static MainViewModel ThreeSections() =>
        Load(Section("Intro", 5, 5), Section("Body", 10, 10), Section("End", 5, 5));

    /// <summary>
    /// Equal within three seconds: each start or resume anchors a clock at the whole second, which
    /// can add up to a second each time.
    /// </summary>
    public static void AssertAbout(TimeSpan expected, TimeSpan actual) =>
        Assert.InRange(actual, expected - TimeSpan.FromSeconds(3), expected + TimeSpan.FromSeconds(3));

    public static void AssertAbout(double expectedMinutes, TimeSpan actual) =>
        AssertAbout(TimeSpan.FromMinutes(expectedMinutes), actual);
}
