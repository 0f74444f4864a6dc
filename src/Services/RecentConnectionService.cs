/*
 * Keeps the last connection address in a single text file under the user's application data folder
 * and overwrites it on every save. Reading trims the text and returns null when the file is
 * missing or holds only whitespace.
 */
namespace Timerinator.Services;

using System.IO;

public static class RecentConnectionService
{
    private static readonly string _settingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Timerinator");
    private static readonly string _recentAddressPath = Path.Combine(_settingsDirectory, "recent-connection.txt");

    public static void SaveLastAddress(string address)
    {
        Directory.CreateDirectory(_settingsDirectory);
        // The address is stored exactly as given; trimming happens only on read.
        File.WriteAllText(_recentAddressPath, address);
    }
    public static string? TryGetLastAddress()
    {
        if (File.Exists(_recentAddressPath) == false)
            return null;
        var address = File.ReadAllText(_recentAddressPath).Trim();
        if (string.IsNullOrWhiteSpace(address) == false)
            return address;
        return null;
    }
}
