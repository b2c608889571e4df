/*
 * Applies manual camera corrections end to end: SmartSyncEditPlanner builds the edits, and the
 * session's transactions prepare and apply them before a reload reads the files back. A second
 * test pins the input ranges of ManualCorrection and the wording of FormatDuration.
 */
using SkiaSharp;

namespace RenameAndReorder.Core.Tests;

public class ManualSyncTests
{
    [Fact]
    public async Task Moves_each_corrected_camera_and_keeps_subseconds_and_offsets()
    {
        var folder = TestPhotos.Folder();
        var reference = TestPhotos.Jpeg(Path.Combine(folder, "main.jpg"), SKColors.Red, "Composite:SubSecDateTimeOriginal=2024:05:01 10:00:00.1+02:00");
        var early = TestPhotos.Jpeg(Path.Combine(folder, "b.jpg"), SKColors.Green,
            "Composite:SubSecDateTimeOriginal=2024:05:01 11:02:03.5+02:00", "Composite:SubSecCreateDate=2024:05:01 11:02:04.5+02:00");
        var late = TestPhotos.Jpeg(Path.Combine(folder, "c.jpg"), SKColors.Blue, "ExifIFD:DateTimeOriginal=2024:05:01 09:58:30");
        var unassigned = TestPhotos.Jpeg(Path.Combine(folder, "u.jpg"), SKColors.Gray, "ExifIFD:DateTimeOriginal=2024:05:01 12:00:00");
        var session = new LibrarySession(TestPhotos.Tool, TestPhotos.Folder());
        await session.AddPathsAsync([folder]);
        // u.jpg is left out of the assignment, so it must stay as it is.
        var assignment = new Dictionary<string, string> { [reference] = "p0c0", [early] = "p0c1", [late] = "p1c0" };
        var corrections = new Dictionary<string, double>
        {
            ["p0c1"] = SmartSyncLanguage.ManualCorrection(true, 1, 2, 3),
            ["p1c0"] = SmartSyncLanguage.ManualCorrection(false, 0, 1, 30),
        };

        var plan = SmartSyncEditPlanner.Build(session.Assets, assignment, corrections, "p0c0", CameraSyncPlanner.TimeFields[..2]);
        // Prepare writes copies, Apply commits them, and the reload re-reads the files so the
        // assertions see the written values.
        var batch = await session.Transactions.PrepareAsync(plan.Files, "Camera sync · 3 cameras", null, default);
        await session.Transactions.ApplyAsync(batch, null);
        await session.ReloadAsync(null, null);

        // Two files change (b and c); the reference and the unassigned photo make up the 2
        // unchanged.
        Assert.Equal((2, 2), (plan.Files.Count, plan.Unchanged));
        Assert.Equal([-3723, 90], plan.Corrections.Select(c => c.FirstCorrectionSeconds));
        var photos = session.Assets.ToDictionary(p => p.Path);
        Assert.Equal("2024-05-01 10:00:00.1 +02:00", photos[reference].CaptureText);
        // 11:02:03.5 − 3723 s = 10:00:00.5, keeping the subseconds and +02:00.
        Assert.Equal("2024-05-01 10:00:00.5 +02:00", photos[early].CaptureText);
        // The second selected field moved by the same amount: 11:02:04.5 becomes 10:00:01.5.
        Assert.Equal("2024:05:01 10:00:01.5+02:00", photos[early].Get("Composite:SubSecCreateDate"));
        // 09:58:30 + 90 s = 10:00:00 on a photo without an offset.
        Assert.Equal("2024-05-01 10:00:00", photos[late].CaptureText);
        Assert.Equal("2024-05-01 12:00:00", photos[unassigned].CaptureText);
    }

    [Fact]
    public void Corrections_keep_to_their_ranges_and_read_as_words()
    {
        // The upper bound itself is accepted; one hour more is refused.
        Assert.Equal(8784 * 3600d, SmartSyncLanguage.ManualCorrection(false, 8784, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => SmartSyncLanguage.ManualCorrection(false, 8785, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => SmartSyncLanguage.ManualCorrection(true, 0, 60, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => SmartSyncLanguage.ManualCorrection(true, 0, 0, -1));

        // The negative sign is dropped and three parts get a serial comma.
        Assert.Equal("1 hour, 2 minutes, and 3 seconds", SmartSyncLanguage.FormatDuration(-3723));
        Assert.Equal("2 hours and 1 second", SmartSyncLanguage.FormatDuration(7201));
        // 59.6 rounds up to a whole minute.
        Assert.Equal("1 minute", SmartSyncLanguage.FormatDuration(59.6));
        Assert.Equal("0 seconds", SmartSyncLanguage.FormatDuration(0.2));
    }
}
