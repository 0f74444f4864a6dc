/*
 * Reads and writes a timer plan as JSON wrapped in a small namespaced XML part inside a .pptx or
 * .pptm package. Load and ContainsTimerData both go through TryReadJson, which tries the fixed
 * part URI first and then scans every part whose content type or root element marks it as timer
 * data. SaveJson works on a copy. WriteJsonToPackage removes every earlier timer part and its
 * package-level relationship and writes one fresh part. ValidateSavedTimer then reads that part
 * back through the same reader and parser before the copy replaces the original. JSON conversion
 * is left entirely to PresentationFileService, so both storage formats share one schema.
 */
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Timerinator.Models;

namespace Timerinator.Services;

/// <summary>
/// Stores Timerinator's exact native timer JSON inside modern PowerPoint packages.
///
/// Saving copies the existing PowerPoint file to a temporary sibling, updates only the hidden Timerinator
/// parts in that copy, validates the native timer payload, and then replaces the original file. This
/// leaves slides, masters, layouts, media, relationships, PowerPoint custom XML, and VBA parts untouched.
/// </summary>
public static class PowerPointTimerStorageService
{
    /// <summary>
    /// Thrown by Load and SaveJson for .ppt paths; it is public, so the same text is available
    /// outside this class.
    /// </summary>
    public const string UnsupportedLegacyPowerPointMessage =
        "Timerinator can embed timer data only in modern PowerPoint files. Save this presentation as a .pptx or .pptm file, then try again.";

    /// <summary>
    /// Public copy of the namespace used for the timer XML elements; TimerNamespace below must hold
    /// the same string, because reading matches the root element by namespace and name.
    /// </summary>
    public const string TimerNamespaceUri = "https://timerinator.app/powerpoint-timer/2026";

    private static readonly XNamespace TimerNamespace = TimerNamespaceUri;
    /// <summary>
    /// Parts written by this class use the generic XML content type, so the root element must also
    /// be checked before such a part counts as timer data.
    /// </summary>
    private const string TimerContentType = "application/xml";
    /// <summary>
    /// Parts with this content type are still recognised as timer parts, so the next save deletes
    /// them.
    /// </summary>
    private const string LegacyTimerContentType = "application/vnd.timerinator.timer+xml";
    private const string CustomXmlRelationshipType =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml";
    /// <summary>
    /// Fixed location of the timer part; reading checks it first, and writing always recreates the
    /// part here.
    /// </summary>
    private const string TimerPartPath = "/customXml/timerinator-timer.xml";

    /// <summary>
    /// Only the extension decides; the file is not opened, so a misnamed file passes here and only
    /// fails once a package is opened.
    /// </summary>
    public static bool IsSupportedPowerPointFile(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".pptx", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".pptm", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLegacyPowerPointFile(string path)
        => string.Equals(Path.GetExtension(path), ".ppt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any exception while opening or reading the package, such as a corrupt or locked file, yields
    /// false instead of propagating.
    /// </summary>
    public static bool ContainsTimerData(string path)
    {
        try
        {
            return TryReadJson(path, out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The checks run in this order so a .ppt path gets the specific legacy message rather than the
    /// generic extension message.
    /// </summary>
    public static Presentation Load(string path)
    {
        if (IsLegacyPowerPointFile(path))
            throw new NotSupportedException(UnsupportedLegacyPowerPointMessage);

        if (!IsSupportedPowerPointFile(path))
            throw new NotSupportedException("Choose a .pptx or .pptm PowerPoint file.");

        // A valid package with no readable timer part ends here; errors from opening the package
        // are not caught and propagate unchanged.
        if (!TryReadJson(path, out var json))
            throw new InvalidDataException("This presentation does not contain Timerinator data.");

        // Uses the same parser as .timer files, so runtime state is reset here too.
        return PresentationFileService.LoadFromJson(json);
    }

    public static void Save(Presentation presentation, string path)
        => SaveJson(PresentationFileService.ToJson(presentation), path);

    public static string ToTimerXml(Presentation presentation)
        => ToTimerXml(PresentationFileService.ToJson(presentation));

    /// <summary>
    /// Produces the same element shape that is written into packages, on a single line and without
    /// an XML declaration.
    /// </summary>
    public static string ToTimerXml(string presentationJson)
        => CreateTimerDocument(presentationJson).ToString(SaveOptions.DisableFormatting);

    public static void SaveJson(string json, string path)
    {
        if (IsLegacyPowerPointFile(path))
            throw new NotSupportedException(UnsupportedLegacyPowerPointMessage);
        if (!IsSupportedPowerPointFile(path))
            throw new NotSupportedException("Choose a .pptx or .pptm PowerPoint file.");
        if (!File.Exists(path))
            throw new FileNotFoundException("The PowerPoint file could not be found.", path);

        // The copy must sit in the same folder as the original, because File.Replace needs both
        // files on the same volume.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))
            ?? throw new InvalidOperationException("The PowerPoint file path is not valid.");
        var extension = Path.GetExtension(path);
        // For example, C:\Talks\deck.pptx gets the copy C:\Talks\.deck.<32 hex digits>.pptx. The
        // fresh Guid avoids clashing with an existing file, which File.Copy with overwrite false
        // would reject.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileNameWithoutExtension(path)}.{Guid.NewGuid():N}{extension}");

        try
        {
            // The original is never opened for writing, so if any step before Replace throws, the
            // original stays as it was and only the copy is discarded.
            File.Copy(path, temporaryPath, overwrite: false);
            WriteJsonToPackage(temporaryPath, json);
            // Validation reads the copy after WriteJsonToPackage has disposed its package, so the
            // check sees the flushed parts on disk.
            ValidateSavedTimer(temporaryPath);
            // Swaps the validated copy into place without keeping a backup; errors while carrying
            // over metadata such as attributes or access lists are ignored.
            File.Replace(temporaryPath, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
        catch (IOException exception)
        {
            // The underlying error stays available as InnerException. InvalidDataException from
            // validation and JSON parse errors are not caught by these handlers and propagate
            // unchanged.
            throw new IOException(
                "Timerinator could not update the PowerPoint file. Close the presentation in PowerPoint, make sure it is not read-only, and try again.",
                exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new UnauthorizedAccessException(
                "Timerinator could not update the PowerPoint file. Check that the file is not read-only and that you have permission to change it.",
                exception);
        }
        finally
        {
            // Also runs after a successful save, when Replace has already moved the copy away, so
            // it does nothing then.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Returns false for a missing file or an unsupported extension, but lets exceptions from
    /// Package.Open reach the caller.
    /// </summary>
    private static bool TryReadJson(string path, out string json)
    {
        json = null;
        if (!File.Exists(path) || !IsSupportedPowerPointFile(path))
            return false;

        // FileShare.ReadWrite allows the package to be read while another program holds it open
        // for writing.
        using var package = Package.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var timerPartUri = PackUriHelper.CreatePartUri(new Uri(TimerPartPath, UriKind.Relative));
        // This is the fast path through the fixed URI. If that part is absent or is not timer XML,
        // every part is scanned, so data under another name or with the older content type is
        // still found.
        if (package.PartExists(timerPartUri) && TryReadJsonFromPart(package.GetPart(timerPartUri), out json))
            return true;

        foreach (var part in package.GetParts())
        {
            if (!IsTimerPart(part))
                continue;
            // The first part that parses wins; an older-type part without valid timer XML fails
            // here and the scan continues.
            if (TryReadJsonFromPart(part, out json))
                return true;
        }

        return false;
    }

    private static void WriteJsonToPackage(string path, string json)
    {
        // Opened read-write on the temporary copy only; disposing the package at the end of the
        // method writes the changes to disk.
        using var package = Package.Open(path, FileMode.Open, FileAccess.ReadWrite);
        var timerPartUri = PackUriHelper.CreatePartUri(new Uri(TimerPartPath, UriKind.Relative));
        // Clearing first leaves exactly one timer part and one relationship after saving, even if
        // earlier saves or other tools left extras.
        DeleteExistingTimerParts(package, timerPartUri);

        // CreatePart would throw if the URI already existed, which is why DeleteExistingTimerParts
        // removes that URI explicitly.
        using (var stream = package.CreatePart(
                   timerPartUri,
                   TimerContentType,
                   CompressionOption.Maximum).GetStream(FileMode.Create, FileAccess.Write))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            CreateTimerDocument(json).Save(writer);
        }

        package.CreateRelationship(timerPartUri, TargetMode.Internal, CustomXmlRelationshipType);
    }

    /// <summary>
    /// Relationships are removed before parts, because recognising a timer relationship requires
    /// its target part to still exist.
    /// </summary>
    private static void DeleteExistingTimerParts(Package package, Uri timerPartUri)
    {
        var timerRelationshipIds = package.GetRelationshipsByType(CustomXmlRelationshipType)
            .Where(relationship => PackageRelationshipPointsToTimerPart(package, relationship))
            .Select(relationship => relationship.Id)
            .ToList();
        foreach (var relationshipId in timerRelationshipIds)
            package.DeleteRelationship(relationshipId);

        var timerPartUris = package.GetParts()
            .Where(IsTimerPart)
            .Select(part => part.Uri)
            .ToList();
        foreach (var uri in timerPartUris)
            package.DeletePart(uri);

        // The fixed URI is cleared even when its content is not timer data, since a part is about
        // to be created there.
        if (package.PartExists(timerPartUri))
            package.DeletePart(timerPartUri);
    }

    private static bool PackageRelationshipPointsToTimerPart(
        Package package,
        PackageRelationship relationship)
    {
        // Package-level relationship targets are relative to the package root, so they are
        // resolved against "/".
        var relationshipTargetUri = PackUriHelper.ResolvePartUri(
            new Uri("/", UriKind.Relative),
            relationship.TargetUri);
        // A relationship whose target part does not exist is left in place.
        if (!package.PartExists(relationshipTargetUri))
            return false;

        return IsTimerPart(package.GetPart(relationshipTargetUri));
    }

    /// <summary>
    /// A generic XML part counts only if it parses as timer XML; a part with the older content type
    /// counts without its content being read.
    /// </summary>
    private static bool IsTimerPart(PackagePart part)
    {
        if (string.Equals(part.ContentType, TimerContentType, StringComparison.OrdinalIgnoreCase))
            return IsTimerXmlPart(part);
        return string.Equals(part.ContentType, LegacyTimerContentType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used as a LINQ predicate, so a failure reading one part must become false rather than abort
    /// the whole scan.
    /// </summary>
    private static bool IsTimerXmlPart(PackagePart part)
    {
        try
        {
            return TryReadJsonFromPart(part, out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the root is timer in the timer namespace and presentationJson holds
    /// non-whitespace text; malformed XML or an unreadable stream gives false.
    /// </summary>
    private static bool TryReadJsonFromPart(PackagePart part, out string json)
    {
        json = null;
        try
        {
            using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
            var document = XDocument.Load(stream);
            if (document.Root?.Name != TimerNamespace + "timer")
                return false;

            // Value returns the unescaped text, so JSON containing < or & round-trips unchanged.
            json = document.Root.Element(TimerNamespace + "presentationJson")?.Value;
            return !string.IsNullOrWhiteSpace(json);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The root timer element carries version="1" and one child holding the JSON as escaped text;
    /// reading does not look at the version attribute.
    /// </summary>
    private static XDocument CreateTimerDocument(string json)
        => new(
            new XElement(TimerNamespace + "timer",
                new XAttribute("version", "1"),
                new XElement(TimerNamespace + "presentationJson", json)));

    private static void ValidateSavedTimer(string path)
    {
        if (!TryReadJson(path, out var json))
            throw new InvalidDataException("Timerinator could not validate the embedded timer data.");
        // Fully deserializes and discards the result, so JSON that PresentationFileService cannot
        // parse throws here and stops SaveJson before Replace.
        _ = PresentationFileService.LoadFromJson(json);
    }

    /// <summary>
    /// Called from a finally block, so throwing here would hide the exception raised by the save
    /// steps.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Cleanup of the temporary package is intentionally best effort.
        }
    }
}
