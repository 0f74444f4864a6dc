using Timerinator.Services;

namespace Timerinator.Tests.Services;

public sealed class SingleInstanceServiceTests
{
    [Fact]
    public void ASecondLaunchHandsItsCommandToTheRunningCopyAndHearsOk()
    {
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        SingleInstanceService.StartPipeServer(command => received.TrySetResult(command));
        try
        {
            Assert.True(SingleInstanceService.SendCommand("--start"));
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal("--start", received.Task.Result);
        }
        finally
        {
            SingleInstanceService.ReleasePrimary();
        }
    }
}
