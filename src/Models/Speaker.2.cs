using System;

namespace Timerinator.Models;

/// <summary>
/// Presenter.
/// Initials: first letter of first name + first letter of last name.
/// Single name → first 2 letters of that name.
/// </summary>
public class Speaker
{
    public string Id          { get; set; } = Guid.NewGuid().ToString();
    public string Name        { get; set; } = "";
    /// <summary>
    /// Setting Name does not update this, so call GenerateInitials again.
    /// </summary>
    public string Initials    { get; set; } = "";
    public string ColorHex    { get; set; } = "#1E88E5";
    public string? AvatarDataUrl { get; set; }  // headshot as data URL

    /// <summary>
    /// Generate initials from Name.
    ///   - 1 word: use first 2 letters (e.g. "Anna" → "AN")
    ///   - 2+ words: first letter of first + first letter of last (e.g. "Jane Doe" → "JD")
    /// </summary>
    public static string GenerateInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        // The name is trimmed and split on runs of whitespace, so "Jane   Doe" still gives two
        // parts.
        var parts = System.Text.RegularExpressions.Regex.Split(name.Trim(), @"\s+");
        if (parts.Length == 1)
            return name.Trim().Length >= 2 ? name.Trim()[..2].ToUpperInvariant() : name.Trim().ToUpperInvariant();
        var first = parts[0].Length > 0 ? parts[0][0].ToString() : "";
        // Middle words are ignored, so "Mary Ann Lee" gives "ML".
        var last  = parts[^1].Length > 0 ? parts[^1][0].ToString() : "";
        return (first + last).ToUpperInvariant();
    }

    public Speaker Clone() => new()
    {
        Id = Id, Name = Name, Initials = Initials, ColorHex = ColorHex, AvatarDataUrl = AvatarDataUrl
    };
}
