/*
 * Converts a manual earlier or later correction into signed seconds, renders a number of seconds
 * as words, and turns per-camera corrections into timestamp edits. The signed seconds from
 * ManualCorrection are the per-camera values that Build reads from its corrections dictionary.
 * Build skips photos that are unassigned, on the reference camera, or on a camera with no or zero
 * correction. It shifts the local part of each selected time the photo has, and reports one
 * correction row per non-reference camera.
 */
using System.Globalization;

namespace RenameAndReorder.Core;

/// <summary>The amounts of SyncView's fine-tune step: earlier or later, in hours, minutes and seconds.</summary>
public static class SmartSyncLanguage
{
    /// <summary>
    /// Negative values mean earlier. Example: earlier, 1 h 2 min 3 s gives -(3600 + 120 + 3) =
    /// -3723. The hours limit 8784 is 366 × 24, so the largest accepted amount is 31,622,400
    /// seconds.
    /// </summary>
    public static double ManualCorrection(bool earlier, int hours, int minutes, int seconds)
    {
        if (hours is < 0 or > 8784) throw new ArgumentOutOfRangeException(nameof(hours), "Choose an amount within 366 days.");
        if (minutes is < 0 or > 59) throw new ArgumentOutOfRangeException(nameof(minutes), "Minutes run from 0 to 59.");
        if (seconds is < 0 or > 59) throw new ArgumentOutOfRangeException(nameof(seconds), "Seconds run from 0 to 59.");
        var total = hours * 3600d + minutes * 60 + seconds;
        return earlier ? -total : total;
    }

    public static string FormatDuration(double seconds)
    {
        // The sign is dropped and the value rounded to whole seconds, so -3723 reads as an amount,
        // 59.6 becomes 60 ("1 minute"), and 0.2 becomes 0 ("0 seconds").
        var total = (long)Math.Round(Math.Abs(seconds));
        var parts = new List<string>();
        // Hours are not folded into days, so 90000 s reads "25 hours". A zero unit is left out, so
        // 7201 s gives "2 hours and 1 second".
        foreach (var (amount, unit) in new[] { (total / 3600, "hour"), (total / 60 % 60, "minute"), (total % 60, "second") })
            if (amount > 0) parts.Add($"{amount.ToString("N0", CultureInfo.CurrentCulture)} {unit}{(amount == 1 ? "" : "s")}");
        return parts.Count switch
        {
            0 => "0 seconds",
            1 => parts[0],
            2 => $"{parts[0]} and {parts[1]}",
            _ => $"{parts[0]}, {parts[1]}, and {parts[2]}"
        };
    }
}

/// <summary>Turns each camera's correction into edits of the selected timestamps of its assigned photos.</summary>
public static class SmartSyncEditPlanner
{
    public static SyncPlan Build(IReadOnlyList<PhotoAsset> assets, IReadOnlyDictionary<string, string> assignment,
        IReadOnlyDictionary<string, double> corrections, string referenceId, IReadOnlyList<string> fields)
    {
        if (fields.Count == 0) throw new ArgumentException("Select at least one timestamp to update.");
        if (fields.Any(f => !CameraSyncPlanner.TimeFields.Contains(f))) throw new ArgumentException("Unsupported synchronization field.");

        var files = new List<FileEditPlan>();
        var changed = new Dictionary<string, int>();
        foreach (var photo in assets)
        {
            // A camera's correction is looked up only after its assignment is found, so a photo
            // with no assignment, on the reference camera, or on a camera with a missing or zero
            // correction gets no file plan.
            if (!assignment.TryGetValue(photo.Path, out var camera) || camera == referenceId
                || !corrections.TryGetValue(camera, out var seconds) || seconds == 0)
                continue;
            // The correction is rounded to whole ticks once per photo. Example: -3723 s gives
            // -37,230,000,000 ticks.
            var ticks = (long)Math.Round(seconds * TimeSpan.TicksPerSecond);
            // A selected field that the photo lacks is dropped. Only Local is shifted; the rest of
            // the time, such as its UTC offset, is carried over by the with expression.
            List<MetadataEdit> edits = [.. fields.Select(f => (Field: f, Time: CameraSyncPlanner.GetTime(photo, f)))
                .Where(f => f.Time is not null)
                .Select(f => new MetadataEdit(f.Field, EditMode.Set, CameraSyncPlanner.ExifDate(f.Time! with { Local = f.Time.Local.AddTicks(ticks) })))];
            // A photo that has none of the selected fields gets no edits, so it adds no file and
            // no count.
            if (edits.Count == 0) continue;
            files.Add(new FileEditPlan(photo.Path, edits));
            changed[camera] = changed.GetValueOrDefault(camera) + 1;
        }
        // Each non-reference camera in the corrections gets one row, even if none of its photos
        // changed (count 0). The requested seconds fill three value slots.
        var cameraCorrections = corrections.Where(c => c.Key != referenceId)
            .Select(c => new SyncCorrection(c.Key, changed.GetValueOrDefault(c.Key), c.Value, null, c.Value, c.Value)).ToList();
        // Unchanged counts every asset without a file plan, including reference and unassigned
        // photos.
        return new SyncPlan(files, cameraCorrections, assets.Count - files.Count, []);
    }
}
