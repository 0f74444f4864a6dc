/*
 * Starts the pipe server in-process and sends a command as a second launch would. The test expects
 * both the OK reply and the delivered command text.
 */
using Timerinator.Services;

namespace Timerinator.Tests.Services;

public sealed class SingleInstanceServiceTests
{
    [Fact]
    public async Task ASecondLaunchHandsItsCommandToTheRunningCopyAndHearsOk()
    {
        // RunContinuationsAsynchronously keeps the test's await from resuming inside the server's
        // callback.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        SingleInstanceService.StartPipeServer(command => received.TrySetResult(command));
        try
        {
            Assert.True(SingleInstanceService.SendCommand("--start"));
            Assert.Equal("--start", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            // Released in finally, so a failed assertion doesn't leave this process as primary for
            // later tests.
            SingleInstanceService.ReleasePrimary();
        }
    }
}
