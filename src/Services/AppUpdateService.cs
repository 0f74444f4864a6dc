/*
 * Where the app looks for updates and which version it shows: the feed URL comes from the
 * TIMERINATOR_UPDATE_URL environment variable, else from the TimerinatorUpdateUrl assembly
 * metadata (blank means no update check); the version is the installed Velopack release, else the
 * assembly's own version.
 */
namespace Timerinator.Services;

using System.Reflection;
using Velopack.Locators;

public static class AppUpdateService
{
    private const string UpdateUrlEnvironmentVariable = "TIMERINATOR_UPDATE_URL";
    private const string UpdateUrlMetadataKey = "TimerinatorUpdateUrl";

    public static string DisplayVersion
    {
        get
        {
            var installed = VelopackLocator.IsCurrentSet ? VelopackLocator.Current.CurrentlyInstalledVersion : null;
            if (installed is not null)
                return installed.ToString();

            var assembly = typeof(AppUpdateService).Assembly;
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // The SDK appends "+<commit>" to the informational version; only the version is shown.
            return informational?.Split('+')[0] ?? assembly.GetName().Version?.ToString(3) ?? "";
        }
    }

    public static string? GetUpdateUrl()
    {
        var environmentUrl = Environment.GetEnvironmentVariable(UpdateUrlEnvironmentVariable);
        // The environment variable takes precedence over the assembly metadata value.
        if (!string.IsNullOrWhiteSpace(environmentUrl))
        {
            return environmentUrl;
        }

        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == UpdateUrlMetadataKey)
            ?.Value;
    }
}
