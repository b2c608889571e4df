/*
 * Holds the list of loaded photos, plus the shared busy flag and status line that the windows
 * read. Changed fires whenever the photo list or a manual camera group changes; StateChanged fires
 * on every busy or status update. All reading of photo details goes through ReadAsync, which asks
 * ExifTool for the whole batch and falls back to one file at a time.
 */
using System.Text.Json;

namespace RenameAndReorder.Core;

/// <summary>The loaded photos that every screen works on, with the busy state and status line they share.</summary>
public sealed class LibrarySession(ExifToolClient tool, string dataDirectory)
{
    List<PhotoAsset> assets = [];

    public ExifToolClient Tool { get; } = tool;
    public MetadataTransactions Transactions { get; } = new(tool, dataDirectory);
    public IReadOnlyList<PhotoAsset> Assets => assets;
    public bool IsBusy { get; private set; }
    public string Status { get; private set; } = "";
    public event EventHandler? Changed;
    public event EventHandler? StateChanged;

    public void SetBusy(bool busy, string? message = null)
    {
        IsBusy = busy;
        if (message is not null) Status = message;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Report(string message)
    {
        Status = message;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddPathsAsync(IEnumerable<string> paths, bool includeSubfolders = true)
    {
        SetBusy(true, "Reading photo details…");
        try
        {
            // The set removes duplicates case-insensitively, both against photos already loaded
            // and within this batch, since Add returns false for a repeat. For example, adding
            // x.jpg twice when X.JPG in the same folder is already loaded reads nothing.
            var known = assets.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var files = await Task.Run(() => paths.Select(Path.GetFullPath)
                .SelectMany(p => Directory.Exists(p) ? PhotoImportPaths.EnumerateFolder(p, includeSubfolders) : [p])
                .Where(p => PhotoImportPaths.IsPhoto(p) && known.Add(p)).ToList());
            var (read, failed) = await ReadAsync(files);
            assets.AddRange(read);
            Status = $"Added {read.Count:N0} photos." + (failed > 0 ? $" {failed:N0} could not be read." : "");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Status = error.Message; }
        finally { SetBusy(false); }
        // Raised after the busy flag is cleared, and only when no unexpected exception escaped the
        // try.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reads the photos again. Without paths the current photos are read; without groups each keeps its own.</summary>
    public async Task ReloadAsync(IReadOnlyList<string>? paths, IReadOnlyDictionary<string, string>? manualGroups)
    {
        // Manual groups are captured before reading, because the read creates new PhotoAsset
        // objects that carry none; they are then reapplied by path.
        var groups = manualGroups ?? assets.Where(p => p.ManualCameraId is not null)
            .ToDictionary(p => p.Path, p => p.ManualCameraId!, StringComparer.OrdinalIgnoreCase);
        var (read, failed) = await ReadAsync([.. paths ?? assets.Select(p => p.Path)]);
        foreach (var photo in read) photo.ManualCameraId = groups.GetValueOrDefault(photo.Path);
        // The list becomes exactly what was read, so photos that fail or were left out of paths
        // drop out.
        assets = read;
        if (failed > 0) Report($"{failed:N0} photos could not be read again.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Remove(IEnumerable<string> paths)
    {
        var removed = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        assets.RemoveAll(p => removed.Contains(p.Path));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        assets = [];
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Puts photos in a camera group chosen by the user; no name returns them to their detected body.</summary>
    public void AssignCameraGroup(IEnumerable<string> paths, string? group)
    {
        var chosen = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var photo in assets.Where(p => chosen.Contains(p.Path)))
            photo.ManualCameraId = string.IsNullOrWhiteSpace(group) ? null : group.Trim();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ExifTool refuses a whole batch when one file has gone; then each file is read on its own.
    async Task<(List<PhotoAsset> Read, int Failed)> ReadAsync(IReadOnlyList<string> files)
    {
        List<PhotoAsset> read;
        // Per-file reading is used as a fallback only when the tool is available; otherwise the
        // batch error propagates. Files that also fail on their own are skipped.
        try { read = await Tool.ReadAsync(files); }
        catch (Exception error) when (error is IOException or JsonException && Tool.IsAvailable)
        {
            read = [];
            foreach (var file in files)
                try { read.AddRange(await Tool.ReadAsync([file])); }
                catch (Exception single) when (single is IOException or JsonException) { }
        }
        // Entries that ExifTool flags with an error count as failed: with 10 files of which 1 is
        // flagged, 9 are returned and Failed is 1.
        read.RemoveAll(p => p.Values.ContainsKey("ExifTool:Error"));
        return (read, files.Count - read.Count);
    }
}
