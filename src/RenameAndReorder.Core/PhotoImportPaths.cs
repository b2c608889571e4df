namespace RenameAndReorder.Core;

/// <summary>Which files count as photos, and where the program keeps its own copies beside them.</summary>
public static class PhotoImportPaths
{
    /// <summary>The hidden folder beside photos that holds preview copies and original backups.</summary>
    public const string WorkFolderName = ".photo-time-fixer";

    /// <summary>
    /// Inaccessible folders are skipped instead of throwing. The ordinal, case-ignoring sort gives
    /// the same order on every run.
    /// </summary>
    public static IEnumerable<string> EnumerateFolder(string folder, bool includeSubfolders = true)
        => Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = includeSubfolders, IgnoreInaccessible = true })
            .Where(p => IsPhoto(p) && IsOriginalPhotoPath(p))
            .Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A path is excluded when any of its segments is the work folder, in any case. The full path
    /// is used so that relative paths are judged the same way.
    /// </summary>
    public static bool IsOriginalPhotoPath(string path)
        => !Path.GetFullPath(path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains(WorkFolderName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The extension includes the dot and is matched ignoring case. A file without an extension
    /// gives "" and never matches.
    /// </summary>
    internal static bool IsPhoto(string path) => MetadataReader.Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

public static class MetadataReader
{
    public static IReadOnlyList<string> Extensions { get; } =
    [
        ".jpg", ".jpeg", ".jpe", ".heic", ".heif", ".avif", ".tif", ".tiff", ".png", ".gif", ".webp", ".jxl",
        ".dng", ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".raf", ".orf", ".rw2", ".pef", ".srw", ".x3f", ".3fr", ".iiq", ".rwl"
    ];
}

public enum FilterOperator { Contains, Equals }

/// <summary>A rule row of the photo details view: a field, contains or equals, and a value, ignoring case.</summary>
public sealed record MetadataFilter(string Field, FilterOperator Operator, string Value)
{
    public bool Matches(PhotoAsset photo)
    {
        var text = Field switch
        {
            "$filename" => photo.FileName,
            "$camera" => photo.CameraId,
            "$lens" => photo.Lens,
            _ => photo.Get(Field)
        };
        return Operator == FilterOperator.Equals
            ? string.Equals(text, Value.Trim(), StringComparison.OrdinalIgnoreCase)
            : text.Contains(Value.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public override string ToString() => $"{Field} {(Operator == FilterOperator.Equals ? "equals" : "contains")} \"{Value.Trim()}\"";
}
