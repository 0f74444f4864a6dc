/*
 * Checks how a single launch argument becomes an AppLaunchCommand: switches, plain file paths,
 * timerinator: links, and input that yields no command.
 */
using Timerinator.Services;

namespace Timerinator.Tests.Services;

public sealed class AppLaunchCommandTests
{
    [Fact]
    public void SwitchesAndFilePathsBecomeTheirCommands()
    {
        Assert.Equal(AppLaunchCommandKind.Start, AppLaunchCommand.Parse("--start").Kind);
        // The upper-case switch still matches, so switch comparison ignores case.
        Assert.Equal(AppLaunchCommandKind.DelayedStart, AppLaunchCommand.Parse("--DELAYED-START").Kind);
        Assert.Equal(new AppLaunchCommand(AppLaunchCommandKind.OpenPath, @"C:\Talks\My Talk.timer"), AppLaunchCommand.Parse(@"C:\Talks\My Talk.timer"));
        // Surrounding spaces and double quotes are removed before the path is kept. Equal compares
        // the whole command, so the path must match exactly.
        Assert.Equal(new AppLaunchCommand(AppLaunchCommandKind.OpenPath, @"C:\Talks\My Talk.pptx"), AppLaunchCommand.Parse(" \"C:\\Talks\\My Talk.pptx\" "));
    }

    [Fact]
    public void ALinkOpensTheTimerOfTheDeckItNames()
    {
        // The text after the scheme is percent-decoded: %5C becomes a backslash and %20 a space,
        // which gives the path asserted below.
        var command = AppLaunchCommand.Parse("timerinator:C:%5CTalks%5CMy%20Talk.pptm");

        Assert.Equal(AppLaunchCommandKind.OpenPowerPointTimer, command.Kind);
        Assert.Equal(@"C:\Talks\My Talk.pptm", command.PowerPointRequest?.PresentationPath);
    }

    [Fact]
    public void NothingUsableGivesNoCommand()
    {
        // A missing argument, a link with nothing after the scheme, and a file of another
        // extension all give None with no PowerPoint request.
        foreach (var text in new[] { null, "timerinator:", @"C:\notes.txt" })
        {
            var command = AppLaunchCommand.Parse(text);
            Assert.Equal(AppLaunchCommandKind.None, command.Kind);
            Assert.Null(command.PowerPointRequest);
        }
    }
}
