/*
 * Converts timer plans to and from indented JSON, leaving out null properties, and is the one
 * parser for both .timer files and timer data embedded in slide-deck packages. Every load path
 * goes through LoadFromJson, which clears runtime state on each section and break, so a loaded
 * plan starts fresh instead of resuming a saved run.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Timerinator.Models;

namespace Timerinator.Services;

public static class PresentationFileService
{
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static void Save(Presentation presentation, string filePath)
    {
        var json = JsonSerializer.Serialize(presentation, _options);
        File.WriteAllText(filePath, json);
    }

    public static string ToJson(Presentation presentation)
        => JsonSerializer.Serialize(presentation, _options);

    public static Presentation Load(string filePath)
    {
        var json = File.ReadAllText(filePath);
        return LoadFromJson(json);
    }

    public static Presentation LoadFromJson(string json)
    {
        // A JSON literal null deserializes to null and becomes this exception; malformed JSON
        // throws JsonException instead.
        var presentation = JsonSerializer.Deserialize<Presentation>(json, _options)
            ?? throw new InvalidDataException("Could not parse presentation file.");

        foreach (var section in presentation.Sections)
            section.ResetRuntime();
        foreach (var presentationBreak in presentation.Breaks)
            presentationBreak.ResetRuntime();

        return presentation;
    }
}
