/*
 * Stages photo metadata edits as edited copies, shows what changed, and then swaps the copies in
 * with the originals kept as backups. PrepareAsync hashes and copies each original, writes the
 * edits to the copies with ExifTool, and diffs the tags of the copy against those of the original.
 * ApplyAsync rechecks the hashes and writes a journal before replacing any file, so Recover can
 * undo an interrupted apply. It then records the backups in a history file that Restore uses
 * later. Batch state moves from Preview ready to Applying, Applied or Discarded, and only Preview
 * ready batches can be applied or discarded.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenameAndReorder.Core;

public sealed record MetadataChange(string Path, string Key, string Before, string After)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>Edited copies waiting for review: the values that change, and the originals as they were when the copies were made.</summary>
public sealed class MetadataBatch
{
    public const string PreviewReady = "Preview ready";

    internal MetadataBatch(string id, string title, IReadOnlyList<BatchFile> files, IReadOnlyList<MetadataChange> changes, int unchanged, string warnings)
        => (Id, Title, Files, Changes, Unchanged, Warnings) = (id, title, files, changes, unchanged, warnings);

    internal string Id { get; }
    internal IReadOnlyList<BatchFile> Files { get; }
    public string Title { get; }
    public int Count => Files.Count;
    public IReadOnlyList<MetadataChange> Changes { get; }
    public int Unchanged { get; }
    public string Warnings { get; }
    /// <summary>
    /// Only ApplyAsync and Discard change this value.
    /// </summary>
    public string State { get; internal set; } = PreviewReady;
}

/// <summary>
/// Hash is the hex SHA-256 of the original, taken before it was copied. ApplyAsync compares it to
/// catch changes made after the preview.
/// </summary>
internal sealed record BatchFile(string Original, string Copy, string Hash);

public sealed record EditHistoryFile(string Original, string Backup);

public sealed record EditHistoryEntry(string Id, string Title, DateTime Applied, IReadOnlyList<EditHistoryFile> Files, bool Restored = false);

/// <summary>
/// Photo details edits: written to copies in the hidden folder beside each photo, compared, and only then put
/// in place, with the verified original kept there as a backup that History &amp; restore can bring back.
/// </summary>
public sealed class MetadataTransactions(ExifToolClient tool, string dataDirectory)
{
    sealed record Journal(string Id, List<JournalFile> Files);
    /// <summary>
    /// Backup is where File.Replace leaves the displaced original. Recover moves it back from
    /// there.
    /// </summary>
    sealed record JournalFile(string Original, string Copy, string Backup);

    string JournalPath => Path.Combine(dataDirectory, "edit-journal.json");
    string HistoryPath => Path.Combine(dataDirectory, "edit-history.json");

    /// <summary>
    /// The journal exists only from the start of an apply until its history entry is saved. If one
    /// is left behind, an apply was interrupted.
    /// </summary>
    public bool NeedsRecovery => File.Exists(JournalPath);

    /// <summary>
    /// The list is stored newest first, because ApplyAsync prepends each new entry.
    /// </summary>
    public IReadOnlyList<EditHistoryEntry> History
        => File.Exists(HistoryPath) ? JsonSerializer.Deserialize<List<EditHistoryEntry>>(File.ReadAllText(HistoryPath))! : [];

    public async Task<MetadataBatch> PrepareAsync(IReadOnlyList<FileEditPlan> plans, string title, IProgress<string>? progress, CancellationToken cancellation)
    {
        // A UTC timestamp plus 8 hex characters from a GUID. The id names both the copies and the
        // backups.
        var id = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..8]}";
        var valueDirectory = Path.Combine(dataDirectory, "edit-values", id);
        var files = new List<BatchFile>();
        try
        {
            foreach (var plan in plans)
            {
                cancellation.ThrowIfCancellationRequested();
                progress?.Report($"Copying {files.Count + 1:N0} of {plans.Count:N0} photos…");
                var original = Path.GetFullPath(plan.Path);
                // The copy sits in the hidden work folder beside the photo, named by batch id and
                // position, and keeps the original extension.
                var copy = Path.Combine(WorkFolder(original), $"{id}-{files.Count}.edited{Path.GetExtension(original)}");
                var hash = await HashAsync(original, cancellation);
                File.Copy(original, copy);
                files.Add(new BatchFile(original, copy, hash));
            }
            progress?.Report("Writing the changes to preview copies…");
            // The copies were added in the same order as plans, so index i pairs each plan's edits
            // with its own copy.
            var warnings = await tool.WriteAsync([.. plans.Select((plan, i) => (files[i].Copy, plan.Edits))], valueDirectory, cancellation);
            progress?.Report("Reading the edited copies…");
            // Both reads are keyed by path ignoring case, so each file's before and after tags can
            // be looked up directly.
            var before = (await tool.ReadAsync(files.Select(f => f.Original), cancellation)).ToDictionary(p => p.Path, StringComparer.OrdinalIgnoreCase);
            var after = (await tool.ReadAsync(files.Select(f => f.Copy), cancellation)).ToDictionary(p => p.Path, StringComparer.OrdinalIgnoreCase);

            var changes = new List<MetadataChange>();
            var changed = new List<BatchFile>();
            foreach (var file in files)
            {
                var (old, edited) = (before[file.Original], after[file.Copy]);
                // Compares every tag found in either read. System: and ExifTool: keys describe the
                // file and the tool run rather than photo metadata, so they are left out. A tag
                // present on only one side compares as an empty string.
                var fileChanges = old.Values.Keys.Union(edited.Values.Keys, StringComparer.OrdinalIgnoreCase)
                    .Where(k => !k.StartsWith("System:", StringComparison.OrdinalIgnoreCase) && !k.StartsWith("ExifTool:", StringComparison.OrdinalIgnoreCase))
                    .Select(k => new MetadataChange(file.Original, k, old.Get(k), edited.Get(k)))
                    .Where(c => c.Before != c.After).ToList();
                // A copy whose tags came out identical is deleted at once and counted as unchanged
                // instead of being offered for apply.
                if (fileChanges.Count == 0) File.Delete(file.Copy);
                else { changes.AddRange(fileChanges); changed.Add(file); }
                // Rewrites the copy paths in ExifTool's messages to the original paths, so
                // warnings name the user's files.
                warnings = warnings.Replace(file.Copy, file.Original);
            }
            return new MetadataBatch(id, title, changed, changes, files.Count - changed.Count, warnings);
        }
        catch
        {
            // Any failure, including cancellation, removes every copy made so far before
            // rethrowing.
            foreach (var file in files) File.Delete(file.Copy);
            throw;
        }
        finally
        {
            // The value files handed to ExifTool are removed whether preparation succeeds or
            // fails.
            if (Directory.Exists(valueDirectory)) Directory.Delete(valueDirectory, true);
        }
    }

    public async Task ApplyAsync(MetadataBatch batch, IProgress<string>? progress)
    {
        if (batch.State != MetadataBatch.PreviewReady) throw new InvalidOperationException("This preview can no longer be applied. Prepare it again.");
        if (NeedsRecovery) throw new InvalidOperationException("An interrupted photo details edit needs recovery. Open History & restore.");
        progress?.Report("Checking that the originals have not changed…");
        // The originals are rehashed without cancellation, and every file is checked before any
        // file is touched.
        foreach (var file in batch.Files)
            if (await HashAsync(file.Original, CancellationToken.None) != file.Hash)
                throw new IOException($"{Path.GetFileName(file.Original)} changed after the preview was made. Nothing was applied; prepare the preview again.");

        // Backups go in the same work folder as the copies, named by batch id and position with
        // .original before the extension.
        var journal = new Journal(batch.Id, [.. batch.Files.Select((f, i) => new JournalFile(f.Original, f.Copy,
            Path.Combine(Path.GetDirectoryName(f.Copy)!, $"{batch.Id}-{i}.original{Path.GetExtension(f.Original)}")))]);
        Directory.CreateDirectory(dataDirectory);
        // The journal is written before the first replacement, so a crash partway through leaves
        // enough on disk for Recover.
        File.WriteAllText(JournalPath, JsonSerializer.Serialize(journal));
        batch.State = "Applying";
        for (var index = 0; index < journal.Files.Count; index++)
        {
            progress?.Report($"Saving photo details {index + 1:N0} of {journal.Files.Count:N0}…");
            // Moves the edited copy over the original and keeps the replaced original as the
            // backup. If this throws partway, the journal remains and State stays Applying.
            File.Replace(journal.Files[index].Copy, journal.Files[index].Original, journal.Files[index].Backup);
        }
        // The new entry goes first, ahead of the existing history.
        SaveHistory([new EditHistoryEntry(batch.Id, batch.Title, DateTime.Now, [.. journal.Files.Select(f => new EditHistoryFile(f.Original, f.Backup))]), .. History]);
        // The journal is deleted only after the history holding the backups is saved.
        File.Delete(JournalPath);
        batch.State = "Applied";
    }

    public void Discard(MetadataBatch batch)
    {
        // Any state other than Preview ready is a no-op, so an applied batch never loses its files
        // here.
        if (batch.State != MetadataBatch.PreviewReady) return;
        foreach (var file in batch.Files) File.Delete(file.Copy);
        batch.State = "Discarded";
    }

    /// <summary>Undoes an interrupted apply: every original that was replaced comes back, and the copies go.</summary>
    public IReadOnlyList<string> Recover()
    {
        // Expects the journal file to exist. NeedsRecovery tells callers whether one is there.
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath))!;
        foreach (var file in journal.Files)
        {
            // A file with no backup had not been replaced yet, so its original is still in place.
            // Only the files that had been replaced are moved back.
            if (File.Exists(file.Backup)) File.Move(file.Backup, file.Original, true);
            // A copy that File.Replace already consumed no longer exists, and File.Delete ignores
            // a missing file.
            File.Delete(file.Copy);
        }
        File.Delete(JournalPath);
        return [.. journal.Files.Select(f => f.Original)];
    }

    public void Restore(EditHistoryEntry entry, IProgress<string>? progress)
    {
        if (entry.Restored) throw new InvalidOperationException("These originals have already been restored.");
        // Every backup is confirmed to exist before any is moved, so a missing one leaves all
        // originals untouched.
        if (entry.Files.FirstOrDefault(f => !File.Exists(f.Backup)) is { } missing)
            throw new FileNotFoundException($"The original backup of {Path.GetFileName(missing.Original)} is missing. Nothing was restored.", missing.Backup);
        for (var index = 0; index < entry.Files.Count; index++)
        {
            progress?.Report($"Restoring {index + 1:N0} of {entry.Files.Count:N0} originals…");
            // The move consumes the backup, which is why the entry is then marked Restored and
            // refused next time.
            File.Move(entry.Files[index].Backup, entry.Files[index].Original, true);
        }
        // Rewrites the whole history with only the matching entry flagged as Restored.
        SaveHistory([.. History.Select(e => e.Id == entry.Id ? e with { Restored = true } : e)]);
    }

    /// <summary>
    /// Overwrites the history file. The data directory must already exist; ApplyAsync creates it
    /// before any history is saved.
    /// </summary>
    void SaveHistory(List<EditHistoryEntry> history) => File.WriteAllText(HistoryPath, JsonSerializer.Serialize(history));

    static string WorkFolder(string photo)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(photo)!, PhotoImportPaths.WorkFolderName));
        // The folder is created if missing and marked hidden each time a copy is made.
        folder.Attributes |= FileAttributes.Hidden;
        return folder.FullName;
    }

    static async Task<string> HashAsync(string path, CancellationToken cancellation)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation));
    }
}
