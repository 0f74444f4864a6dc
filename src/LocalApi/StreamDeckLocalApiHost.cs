/*
 * Hosts a small HTTP server bound to the loopback address that forwards button-panel requests to
 * an injected command service. StartAsync builds and starts the app once, and DisposeAsync stops
 * it, so the two share the single app field. Each endpoint calls the service through one of two
 * wrappers. These wrappers turn results, cancellations and exceptions into JSON replies with
 * matching status codes: 200, 409, 499 or 500. Live-signal requests are validated by the signal
 * mapper before the service is called.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Timerinator.Services.Sync;

namespace Timerinator.LocalApi;

public sealed class StreamDeckLocalApiHost : IAsyncDisposable
{
    /// <summary>
    /// Fallback port chosen by NormalizePort for any value outside the valid TCP range.
    /// </summary>
    public const int DefaultPort = 8787;

    /// <summary>
    /// Stays null until a start fully succeeds. A failed start leaves it null, so a later call can
    /// try again with a fresh builder.
    /// </summary>
    private WebApplication? _app;

    public async Task StartAsync(
        IStreamDeckCommandService commandService,
        int port,
        CancellationToken cancellationToken = default)
    {
        // A repeated start does nothing, even if a different port or service is passed.
        if (_app is not null)
        {
            return;
        }

        // For example, 0 or 70000 becomes 8787, while 5000 is kept.
        var normalizedPort = NormalizePort(port);
        ShareDiagnostics.Write($"Starting Stream Deck local API on http://127.0.0.1:{normalizedPort}.");
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.AddDebug();
        // CamelCase naming and string enums apply to both replies and request bodies. The
        // live-signal body field is read as "signal", and enum values are written as names rather
        // than numbers.
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        // Registers the caller's own instance, so every endpoint's service parameter resolves to
        // that one object.
        builder.Services.AddSingleton(commandService);
        builder.WebHost.UseKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, normalizedPort);
        });

        var app = builder.Build();
        MapEndpoints(app);

        // Endpoints must be mapped before the app starts, which is why MapEndpoints runs first. An
        // app that fails to start is disposed, so a later start builds a fresh one.
        try
        {
            await app.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        _app = app;
        ShareDiagnostics.Write($"Stream Deck local API listening on http://127.0.0.1:{normalizedPort}.");
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is null)
        {
            return;
        }

        ShareDiagnostics.Write("Stopping Stream Deck local API.");
        // Gives in-flight requests up to two seconds to finish before disposal.
        await _app.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
        // Clearing the field makes a second dispose a no-op and lets StartAsync run again.
        _app = null;
        ShareDiagnostics.Write("Stream Deck local API stopped.");
    }

    public static int NormalizePort(int port)
    {
        // Accepts 1 through 65535. Zero and negative values fall back to the default.
        return port is > 0 and <= 65535 ? port : DefaultPort;
    }

    private static void MapEndpoints(WebApplication app)
    {
        // Does not use the command service, so it answers whenever the server is running.
        app.MapGet("/api/streamdeck/health", () => Results.Json(new StreamDeckHealthDto
        {
            Ok = true,
            App = "Timerinator",
            Version = GetAppVersion()
        }));

        // Minimal APIs bind this token to the request-abort signal, so a disconnecting client
        // cancels the service call.
        app.MapGet("/api/streamdeck/status", async (
            IStreamDeckCommandService service,
            CancellationToken cancellationToken) =>
        {
            return await ExecuteJsonAsync(
                () => service.GetStatusAsync(cancellationToken),
                app.Logger,
                "status").ConfigureAwait(false);
        });

        app.MapPost("/api/streamdeck/timer/start-pause", async (
            IStreamDeckCommandService service,
            CancellationToken cancellationToken) =>
        {
            return await ExecuteCommandAsync(
                () => service.ToggleStartPauseAsync(cancellationToken),
                app.Logger,
                "start/pause").ConfigureAwait(false);
        });

        app.MapPost("/api/streamdeck/slides/next", async (
            IStreamDeckCommandService service,
            CancellationToken cancellationToken) =>
        {
            return await ExecuteCommandAsync(
                () => service.NextSlideAsync(cancellationToken),
                app.Logger,
                "next slide").ConfigureAwait(false);
        });

        app.MapPost("/api/streamdeck/slides/previous", async (
            IStreamDeckCommandService service,
            CancellationToken cancellationToken) =>
        {
            return await ExecuteCommandAsync(
                () => service.PreviousSlideAsync(cancellationToken),
                app.Logger,
                "previous slide").ConfigureAwait(false);
        });

        // The JSON body binds to LiveSignalRequest. An unrecognized name gets a 400 reply, and the
        // service is never called.
        app.MapPost("/api/streamdeck/live-signal", async (
            LiveSignalRequest request,
            IStreamDeckCommandService service,
            CancellationToken cancellationToken) =>
        {
            if (!StreamDeckLiveSignalMapper.TryParse(request.Signal, out var signal))
            {
                return Results.BadRequest(new CommandResultDto
                {
                    Success = false,
                    Message = "Unknown live signal."
                });
            }

            return await ExecuteCommandAsync(
                () => service.SendLiveSignalAsync(signal, cancellationToken),
                app.Logger,
                $"live signal {signal}").ConfigureAwait(false);
        });
    }

    private static async Task<IResult> ExecuteJsonAsync<T>(
        Func<Task<T>> action,
        ILogger logger,
        string operationName)
    {
        try
        {
            // Status requests log at Debug level, and every other operation logs at Information.
            if (string.Equals(operationName, "status", StringComparison.Ordinal))
            {
                logger.LogDebug("Stream Deck API {OperationName} requested.", operationName);
            }
            else
            {
                logger.LogInformation("Stream Deck API {OperationName} requested.", operationName);
            }

            var value = await action().ConfigureAwait(false);
            return Results.Json(value);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, whatever its source, becomes the nonstandard 499 code with an
            // empty body.
            return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
        }
        catch (Exception exception)
        {
            // The full exception goes to the logger and to diagnostics. The client sees only a
            // generic message.
            logger.LogError(exception, "Stream Deck API {OperationName} failed.", operationName);
            ShareDiagnostics.Write($"Stream Deck API {operationName} failed: {exception}");
            return Results.Json(new CommandResultDto
            {
                Success = false,
                Message = "Unexpected error."
            }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> ExecuteCommandAsync(
        Func<Task<CommandResultDto>> action,
        ILogger logger,
        string operationName)
    {
        try
        {
            logger.LogInformation("Stream Deck API command {OperationName} requested.", operationName);
            var result = await action().ConfigureAwait(false);
            // A failure reported by the service returns 409 with the service's own message and
            // status. Only thrown exceptions produce 500.
            return result.Success
                ? Results.Json(result)
                : Results.Json(result, statusCode: StatusCodes.Status409Conflict);
        }
        catch (OperationCanceledException)
        {
            return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Stream Deck API command {OperationName} failed.", operationName);
            ShareDiagnostics.Write($"Stream Deck API command {operationName} failed: {exception}");
            return Results.Json(new CommandResultDto
            {
                Success = false,
                Message = "Unexpected error."
            }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static string GetAppVersion()
    {
        // Falls back to "unknown" when the assembly has no version.
        return typeof(StreamDeckLocalApiHost).Assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Expected body shape, for example {"signal":"Pause"}.
    /// </summary>
    private sealed record LiveSignalRequest(string Signal);
}
