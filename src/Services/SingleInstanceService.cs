/*
 * Keeps one running copy per user. The first process takes a named mutex and serves a named pipe;
 * a later process sends its command over that pipe and checks for an OK reply. The server runs on
 * a background thread that accepts one client at a time, replies OK before handing the command to
 * the WPF dispatcher, and loops until ReleasePrimary cancels its token. Both names include the
 * user name, so each user gets a separate primary.
 */
namespace Timerinator.Services;

using System.IO;
using System.IO.Pipes;

internal static class SingleInstanceService
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session.
    /// </summary>
    private static readonly string MutexName = $@"Local\Timerinator_SingleInstance_{Environment.UserName}";
    private static readonly string PipeName = $"Timerinator_IPC_{Environment.UserName}";

    private static Mutex? _mutex;
    private static CancellationTokenSource? _serverCts;

    /// <summary>
    /// Attempt to become the primary instance.
    /// Returns true if this process owns the mutex (first instance).
    /// </summary>
    public static bool TryBecomePrimary()
    {
        // Ownership is requested at creation; createdNew is true only when no mutex with this name
        // existed, and only then does this process own it.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (createdNew == false)
        {
            // A secondary instance keeps no handle to the mutex.
            _mutex.Dispose();
            _mutex = null;
        }
        return createdNew;
    }

    public static void ReleasePrimary()
    {
        // Cancelling ends the server loop's wait for a client. ReleaseMutex throws
        // ApplicationException when called from a thread that does not own the mutex; that
        // exception is ignored.
        _serverCts?.Cancel();
        _serverCts?.Dispose();
        _serverCts = null;

        if (_mutex == null)
            return;
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
        _mutex = null;
    }

    /// <summary>
    /// Connect to the running primary instance's pipe and send a command.
    /// Returns true on success.
    /// </summary>
    public static bool SendCommand(string command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            // Waits up to two seconds for the server; when no primary is listening this throws and
            // the method returns false.
            pipe.Connect(timeout: 2000);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(command);
            // The wait for a reply is also capped at two seconds, so a stalled primary cannot hang
            // this process.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var reply = reader.ReadLineAsync(timeout.Token).AsTask().GetAwaiter().GetResult();
            // Any reply other than exactly OK counts as failure, including null when the pipe
            // closes.
            return string.Equals(reply, "OK", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Start the background pipe server. Incoming command strings are forwarded
    /// to <paramref name="onCommand"/> on the WPF dispatcher thread.
    /// </summary>
    public static void StartPipeServer(Action<string> onCommand)
    {
        _serverCts = new CancellationTokenSource();
        var token = _serverCts.Token;
        // Read on the calling thread, so StartPipeServer needs a running WPF Application.
        var dispatcher = System.Windows.Application.Current.Dispatcher;

        var thread = new Thread(() =>
        {
            while (token.IsCancellationRequested == false)
            {
                try
                {
                    // Only one server instance exists at a time, restricted to the current user; a
                    // new one is created for each connection after the previous one is disposed.
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly);

                    // Blocks until a client connects; cancelling the token throws
                    // OperationCanceledException, which ends the loop.
                    server.WaitForConnectionAsync(token).GetAwaiter().GetResult();

                    using var reader = new StreamReader(server);
                    // A client that disconnects without sending a line gives null, which still
                    // gets an OK but dispatches nothing.
                    var command = reader.ReadLine();

                    using var writer = new StreamWriter(server) { AutoFlush = true };
                    // BeginInvoke queues the command without waiting, so the reply goes out before
                    // the UI thread handles it.
                    ProcessForwardedCommand(command, writer, text =>
                        dispatcher.BeginInvoke(() => onCommand(text)));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException)
                {
                    // Sender disconnected or connection was cancelled — loop back and accept again.
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch
                {
                    // Transient pipe error — don't drop the server on a single failure.
                    Thread.Sleep(250);
                }
            }
        })
        {
            // Being a background thread, it does not keep the process alive at exit.
            IsBackground = true,
            Name = "SingleInstance-PipeServer"
        };
        thread.Start();
    }

    /// <summary>
    /// Takes any TextWriter and callback, so the reply-then-dispatch order does not depend on a
    /// real pipe.
    /// </summary>
    internal static void ProcessForwardedCommand(
        string? command,
        TextWriter acknowledgementWriter,
        Action<string> dispatchCommand)
    {
        ArgumentNullException.ThrowIfNull(acknowledgementWriter);
        ArgumentNullException.ThrowIfNull(dispatchCommand);

        // Acknowledge the secondary instance before WPF processes the file/URI. Doing real work first
        // (for example, opening PowerPoint) could otherwise cause a spurious
        // launch failure even when the primary instance successfully handled the request.
        acknowledgementWriter.WriteLine("OK");
        // Null means the client closed the connection without sending a line.
        if (command == null)
            return;

        dispatchCommand(command);
    }
}
