/*
 * Describes a speaker by id, name, initials, colour and optional avatar; GenerateInitials derives
 * initials from a name.
 */
using System;
using System.Text.RegularExpressions;

namespace Timerinator.Models;

public class Speaker
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Initials { get; set; } = "";
    public string ColorHex { get; set; } = "#1E88E5";
    public string? AvatarDataUrl { get; set; }

    public static string GenerateInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";

        // Splits on runs of whitespace after trimming, so "  ann  bee " gives "AB".
        var parts = Regex.Split(name.Trim(), @"\s+");
        if (parts.Length == 1)
        {
            // A single word gives its first two letters uppercased ("maria" becomes "MA"), and a
            // one-letter word is returned uppercased.
            if (name.Trim().Length < 2) return name.Trim().ToUpperInvariant();
            return name.Trim().Substring(0, 2).ToUpperInvariant();
        }

        // Middle words are ignored: "ann cy bee" gives "AB".
        var first = parts[0].Length > 0 ? parts[0][0].ToString() : "";
        var last = parts[^1].Length > 0 ? parts[^1][0].ToString() : "";
        return (first + last).ToUpperInvariant();
    }

    public Speaker Clone() => new()
    {
        Id = Id,
        Name = Name,
        Initials = Initials,
        ColorHex = ColorHex,
        AvatarDataUrl = AvatarDataUrl
    };
}
