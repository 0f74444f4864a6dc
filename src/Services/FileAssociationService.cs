/*
 * Registers and removes per-user shell handlers under HKEY_CURRENT_USER\Software\Classes, so the
 * running executable opens .timer files and timerinator: links. Register writes three things: the
 * extension-to-ProgId mapping, the ProgId's icon and open command, and the protocol key. It then
 * notifies the shell. Unregister undoes this, but keeps an extension default that another program
 * has since claimed.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Timerinator.Services;

internal static class FileAssociationService
{
    private const string Extension = ".timer";
    private const string ProgId = "Timerinator.timer";
    private const string ProtocolScheme = "timerinator";
    private const string FileTypeDescription = "Timerinator timer file";
    private const string ProtocolDescription = "URL:Timerinator protocol";
    private const int TimerFileIconResourceIndex = -2;
    private const uint ShcneAssocchanged = 0x08000000;
    private const uint ShcnfIdlist = 0x00000000;

    /// <summary>
    /// Called after every change so Explorer refreshes icons and handlers.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    [SupportedOSPlatform("windows")]
    public static void Register()
    {
        // Quoted once so that a path with spaces stays a single argument in both open commands and
        // all icon values.
        var executablePath = Quote(GetExecutablePath());

        using (var extensionKey = Registry.CurrentUser.CreateSubKey(@$"Software\Classes\{Extension}"))
        {
            // CreateSubKey also opens existing keys, so repeated runs overwrite the same values
            // rather than failing.
            extensionKey!.SetValue(null, ProgId);
            using var progIdsKey = extensionKey.CreateSubKey("OpenWithProgids");
            // A zero-length value of kind None is enough to list the ProgId as an Open With
            // candidate.
            progIdsKey!.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }

        using (var fileTypeKey = Registry.CurrentUser.CreateSubKey(@$"Software\Classes\{ProgId}"))
        {
            fileTypeKey!.SetValue(null, FileTypeDescription);

            using var iconKey = fileTypeKey.CreateSubKey("DefaultIcon");
            iconKey!.SetValue(null, $"{executablePath},{TimerFileIconResourceIndex}");

            using var commandKey = fileTypeKey.CreateSubKey(@"shell\open\command");
            // The shell replaces %1 with the opened file's path; the quotes keep paths with spaces
            // intact.
            commandKey!.SetValue(null, $"{executablePath} \"%1\"");
        }

        using (var protocolKey = Registry.CurrentUser.CreateSubKey(@$"Software\Classes\{ProtocolScheme}"))
        {
            protocolKey!.SetValue(null, ProtocolDescription);
            // This empty value marks the key as a URL scheme handler; for links, %1 receives the
            // whole URI.
            protocolKey.SetValue("URL Protocol", string.Empty);

            using var iconKey = protocolKey.CreateSubKey("DefaultIcon");
            iconKey!.SetValue(null, $"{executablePath},0");

            using var commandKey = protocolKey.CreateSubKey(@"shell\open\command");
            commandKey!.SetValue(null, $"{executablePath} \"%1\"");
        }

        NotifyShellAssociationsChanged();
    }

    [SupportedOSPlatform("windows")]
    public static void Unregister()
    {
        using var classesRoot = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true);
        if (classesRoot is null)
            return;

        using (var extensionKey = classesRoot.OpenSubKey(Extension, writable: true))
        {
            if (extensionKey is not null)
            {
                // Clears the extension's default only when it still names this ProgId, leaving
                // another program's claim on .timer in place.
                if (string.Equals(extensionKey.GetValue(null) as string, ProgId, StringComparison.OrdinalIgnoreCase))
                {
                    extensionKey.DeleteValue(string.Empty, throwOnMissingValue: false);
                }

                using var progIdsKey = extensionKey.OpenSubKey("OpenWithProgids", writable: true);
                progIdsKey?.DeleteValue(ProgId, throwOnMissingValue: false);
            }
        }

        classesRoot.DeleteSubKeyTree(ProgId, throwOnMissingSubKey: false);
        classesRoot.DeleteSubKeyTree(ProtocolScheme, throwOnMissingSubKey: false);

        NotifyShellAssociationsChanged();
    }

    /// <summary>
    /// ProcessPath can be null, so this falls back to the expected executable in the app's base
    /// directory.
    /// </summary>
    private static string GetExecutablePath()
        => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Timerinator.exe");

    private static string Quote(string value)
        => $"\"{value}\"";

    [SupportedOSPlatform("windows")]
    private static void NotifyShellAssociationsChanged()
        => SHChangeNotify(ShcneAssocchanged, ShcnfIdlist, nint.Zero, nint.Zero);
}
