namespace RenameAndReorder.Core;

/// <summary>A photo as the rename preview and the details window show it: its sortable times and every tag.</summary>
public sealed class Photo
{
    public string Path { get; init; } = "";
    public string FileName => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public string CameraIdentity { get; init; } = "";
    public string? ManualCameraId { get; init; }
    public string Warning { get; init; } = "";
    public Dictionary<string, PhotoTime> Times { get; } = [];
    public List<MetadataValue> Metadata { get; init; } = [];
}

public sealed record MetadataValue(string Group, string Tag, string Value);

public sealed record SortField(string Key, string Label)
{
    /// <summary>
    /// "capture" and "modified" are the keys of the two standard sort fields.
    /// </summary>
    public static IReadOnlyList<SortField> Standard { get; } = [new("capture", "Capture time"), new("modified", "File modified time")];
    /// <summary>
    /// Returns Label, so anything that displays a sort field shows its label.
    /// </summary>
    public override string ToString() => Label;
}
