/*
 * Checks MetadataTransactions as preview, apply, restore. Prepare writes edited copies into the
 * work folder and leaves the originals alone. Apply replaces the originals, keeping backups and a
 * history entry, and Restore puts the backups back. The tests also cover discarding a preview,
 * refusing an original changed after the preview, and recovering from an apply interrupted through
 * a throwing progress reporter.
 */
using SkiaSharp;

namespace RenameAndReorder.Core.Tests;

public class MetadataTransactionsTests
{
    /// <summary>
    /// Sets the artist and moves capture time one hour later.
    /// </summary>
    static readonly MetadataEdit[] Edits =
        [new("IFD0:Artist", EditMode.Set, "Ana Lima"), new("Composite:SubSecDateTimeOriginal", EditMode.ShiftTime, "3600")];

    /// <summary>
    /// a gains an artist and a new time, b only a new time, and c already matches with no time to
    /// shift, so it stays unchanged.
    /// </summary>
    static (string Folder, string[] Photos, MetadataTransactions Transactions) Library()
    {
        var folder = TestPhotos.Folder();
        string[] photos =
        [
            TestPhotos.Jpeg(Path.Combine(folder, "a.jpg"), SKColors.Red, "ExifIFD:DateTimeOriginal=2024:05:01 10:00:00"),
            TestPhotos.Jpeg(Path.Combine(folder, "b.jpg"), SKColors.Green, "ExifIFD:DateTimeOriginal=2024:05:01 11:00:00", "IFD0:Artist=Ana Lima"),
            TestPhotos.Jpeg(Path.Combine(folder, "c.jpg"), SKColors.Blue, "IFD0:Artist=Ana Lima"),
        ];
        return (folder, photos, new LibrarySession(TestPhotos.Tool, TestPhotos.Folder()).Transactions);
    }

    /// <summary>
    /// Lists the copies held in the work folder beside the photos.
    /// </summary>
    static string[] Work(string folder) => Directory.GetFiles(Path.Combine(folder, PhotoImportPaths.WorkFolderName));

    [Fact]
    public async Task Previews_on_copies_applies_with_a_backup_and_restores_from_history()
    {
        var (folder, photos, transactions) = Library();
        var originals = photos.Select(File.ReadAllBytes).ToArray();

        var batch = await transactions.PrepareAsync([.. photos.Select(p => new FileEditPlan(p, Edits))], "Photo details · 3 photos", null, default);

        // Two photos change and c is counted as unchanged.
        Assert.Equal((2, 1, "Preview ready"), (batch.Count, batch.Unchanged, batch.State));
        Assert.Contains(new MetadataChange(photos[0], "IFD0:Artist", "", "Ana Lima"), batch.Changes);
        // The shift on the composite tag is reported as a change to ExifIFD:DateTimeOriginal.
        Assert.Contains(new MetadataChange(photos[1], "ExifIFD:DateTimeOriginal", "2024:05:01 11:00:00", "2024:05:01 12:00:00"), batch.Changes);
        // Unchanged files and System: keys never appear among the changes.
        Assert.DoesNotContain(batch.Changes, c => c.Path == photos[2] || c.Key.StartsWith("System:"));
        // Preparing leaves the originals byte for byte the same and holds one copy per changed
        // photo.
        Assert.Equal(originals, photos.Select(File.ReadAllBytes));
        Assert.Equal(2, Work(folder).Length);

        await transactions.ApplyAsync(batch, null);

        var applied = await TestPhotos.Tool.ReadAsync(photos);
        Assert.Equal(["Ana Lima", "Ana Lima", "Ana Lima"], applied.Select(p => p.Get("IFD0:Artist")));
        Assert.Equal("2024-05-01 11:00:00", applied[0].CaptureText);
        var entry = Assert.Single(transactions.History);
        Assert.Equal(("Photo details · 3 photos", "Applied", false), (entry.Title, batch.State, transactions.NeedsRecovery));
        // The backup holds the file exactly as it was before applying.
        Assert.Equal(originals[0], File.ReadAllBytes(entry.Files[0].Backup));

        // Restore returns every original, marks the history entry, and empties the work folder.
        transactions.Restore(entry, null);
        Assert.Equal(originals, photos.Select(File.ReadAllBytes));
        Assert.True(transactions.History[0].Restored);
        Assert.Empty(Work(folder));
    }

    [Fact]
    public async Task Discards_copies_and_refuses_an_original_changed_after_the_preview()
    {
        var (folder, photos, transactions) = Library();
        var batch = await transactions.PrepareAsync([new FileEditPlan(photos[0], Edits)], "t", null, default);
        // Discarding deletes the preview copies.
        transactions.Discard(batch);
        Assert.Empty(Work(folder));

        batch = await transactions.PrepareAsync([new FileEditPlan(photos[0], Edits)], "t", null, default);
        // Tagging the original after the preview means it no longer matches what was previewed.
        TestPhotos.Tag(photos[0], "IFD0:Copyright=Changed elsewhere");
        var changed = File.ReadAllBytes(photos[0]);

        // The apply refuses, the changed file stays as it was, the batch stays previewed, and
        // nothing is recorded.
        await Assert.ThrowsAsync<IOException>(() => transactions.ApplyAsync(batch, null));
        Assert.Equal(changed, File.ReadAllBytes(photos[0]));
        Assert.Equal("Preview ready", batch.State);
        Assert.Empty(transactions.History);
    }

    /// <summary>
    /// Throws when a report begins with the given text, cutting an apply short at that step.
    /// </summary>
    sealed class FailingProgress(string failOn) : IProgress<string>
    {
        public void Report(string value) { if (value.StartsWith(failOn)) throw new IOException("The computer went to sleep."); }
    }

    [Fact]
    public async Task An_interrupted_apply_needs_recovery_and_recovers_the_originals()
    {
        var (folder, photos, transactions) = Library();
        var originals = photos.Select(File.ReadAllBytes).ToArray();
        var batch = await transactions.PrepareAsync([.. photos.Select(p => new FileEditPlan(p, Edits))], "t", null, default);

        // It fails on the second "Saving photo details" step, after the first photo was already
        // replaced.
        await Assert.ThrowsAsync<IOException>(() => transactions.ApplyAsync(batch, new FailingProgress("Saving photo details 2 of")));
        Assert.True(transactions.NeedsRecovery);
        Assert.NotEqual(originals[0], File.ReadAllBytes(photos[0]));
        // A further apply is refused while recovery is pending.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transactions.ApplyAsync(batch, null));

        // Recover returns the two changed photos' paths, restores their original bytes, clears the
        // work folder and records no history.
        Assert.Equal(photos[..2], transactions.Recover());
        Assert.False(transactions.NeedsRecovery);
        Assert.Equal(originals, photos.Select(File.ReadAllBytes));
        Assert.Empty(Work(folder));
        Assert.Empty(transactions.History);
    }
}
