/*
 * Converts typed durations to whole seconds and back to text, and rounds seconds up to whole
 * minutes. TryParseSeconds first swaps unit words for single letters, then tries a colon form,
 * then space-separated unit tokens, and finally a bare integer taken as minutes. FormatSeconds
 * writes hours and minutes, adding seconds only when they are non-zero, in a form the colon branch
 * reads back to the same value.
 */
using System.Globalization;

namespace Timerinator.Views;

internal static class DurationInput
{
    /// <summary>
    /// totalSeconds is 0 whenever the method returns, except after a successful parse; emptyAsZero
    /// decides whether blank input counts as success, and with allowZero false a duration of zero
    /// is rejected.
    /// </summary>
    public static bool TryParseSeconds(string? text, out int totalSeconds, bool emptyAsZero = false, bool allowZero = true)
    {
        if (TryParseAnySeconds(text, out totalSeconds, emptyAsZero) && (allowZero || totalSeconds > 0))
        {
            return true;
        }

        totalSeconds = 0;
        return false;
    }

    private static bool TryParseAnySeconds(string? text, out int totalSeconds, bool emptyAsZero)
    {
        totalSeconds = 0;
        text = text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return emptyAsZero;
        }

        // Longer words are replaced before their prefixes; replacing "min" first would turn
        // "minutes" into "mutes".
        text = text
            .Replace("hours", "h", StringComparison.OrdinalIgnoreCase)
            .Replace("hour", "h", StringComparison.OrdinalIgnoreCase)
            .Replace("minutes", "m", StringComparison.OrdinalIgnoreCase)
            .Replace("minute", "m", StringComparison.OrdinalIgnoreCase)
            .Replace("mins", "m", StringComparison.OrdinalIgnoreCase)
            .Replace("min", "m", StringComparison.OrdinalIgnoreCase)
            .Replace("seconds", "s", StringComparison.OrdinalIgnoreCase)
            .Replace("second", "s", StringComparison.OrdinalIgnoreCase)
            .Replace("secs", "s", StringComparison.OrdinalIgnoreCase)
            .Replace("sec", "s", StringComparison.OrdinalIgnoreCase);

        // The first field is always hours, so "1:30" gives 5400 and "0:01:30" gives 90; minutes
        // and seconds must be 0–59, and other field counts fail.
        if (text.Contains(':'))
        {
            var parts = text.Split(':', StringSplitOptions.TrimEntries);
            if ((parts.Length != 2 && parts.Length != 3)
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
                || hours < 0
                || minutes is < 0 or > 59)
            {
                return false;
            }

            if (parts.Length == 2)
            {
                totalSeconds = hours * 3600 + minutes * 60;
                return true;
            }

            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                || seconds is < 0 or > 59)
            {
                return false;
            }

            totalSeconds = hours * 3600 + minutes * 60 + seconds;
            return true;
        }

        // Each space-separated token must be a number followed at once by one unit letter; "1.5h
        // 20s" gives 5400 + 20 = 5420, and "0.5s" rounds away from zero to 1.
        if (text.Contains('h', StringComparison.OrdinalIgnoreCase)
            || text.Contains('m', StringComparison.OrdinalIgnoreCase)
            || text.Contains('s', StringComparison.OrdinalIgnoreCase))
        {
            var total = 0;
            foreach (var unparsedPart in text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var part = unparsedPart.ToLowerInvariant();
                if (part.Length < 2 || part[^1] is not ('h' or 'm' or 's')
                    || !double.TryParse(part[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)
                    || amount < 0)
                {
                    return false;
                }

                total += part[^1] switch
                {
                    'h' => (int)Math.Round(amount * 3600, MidpointRounding.AwayFromZero),
                    'm' => (int)Math.Round(amount * 60, MidpointRounding.AwayFromZero),
                    _ => (int)Math.Round(amount, MidpointRounding.AwayFromZero)
                };
            }

            totalSeconds = total;
            return true;
        }

        // A bare integer means minutes, so "90" gives 5400.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var plainMinutes)
            || plainMinutes < 0)
        {
            return false;
        }

        totalSeconds = plainMinutes * 60;
        return true;
    }

    /// <summary>
    /// Partial minutes round up: 61 gives 2, 60 gives 1, and zero or negative gives 0.
    /// </summary>
    public static int SecondsToWholeMinutes(int seconds) => seconds <= 0 ? 0 : (int)Math.Ceiling(seconds / 60.0);

    public static string FormatSeconds(int totalSeconds)
    {
        // Negative input is formatted as "00:00".
        totalSeconds = Math.Max(0, totalSeconds);
        var hours = totalSeconds / 3600;
        var minutes = totalSeconds % 3600 / 60;
        var seconds = totalSeconds % 60;
        // Seconds are left out only when they are zero: 5400 gives "01:30" and 5430 gives
        // "01:30:30", and hours above 99 print with more digits.
        return seconds == 0 ? $"{hours:D2}:{minutes:D2}" : $"{hours:D2}:{minutes:D2}:{seconds:D2}";
    }
}
