/*
 * Builds a plan that moves photo timestamps from several camera groups onto the clock of one
 * reference group. Build checks its inputs, turns each group's anchor images into ticks and
 * derives a constant offset, plus a linear drift scale when drift is on. It then computes a tick
 * delta for each timed photo and emits Set edits for the selected fields that the photo actually
 * has. GetTime resolves each field with a fallback tag, and ExifDate writes the shifted time back
 * as EXIF text.
 */
using System.Globalization;

namespace RenameAndReorder.Core;

public static class CameraSyncPlanner
{
    public static readonly string[] TimeFields =
        ["Composite:SubSecDateTimeOriginal", "Composite:SubSecCreateDate", "Composite:SubSecModifyDate"];

    public static SyncPlan Build(IReadOnlyList<PhotoAsset> photos, IReadOnlyList<CameraCalibration> cameras,
        string referenceCamera, IReadOnlyList<string> fields, bool drift, bool useOffsets)
    {
        // Duplicate names are rejected before the count check, so the single-match lookup for the
        // reference camera further down cannot hit two groups.
        if (cameras.Select(c => c.CameraId).Distinct().Count() != cameras.Count)
            throw new ArgumentException("Camera groups must have distinct names.");
        if (cameras.Count < 2) throw new ArgumentException("At least two camera groups are needed.");
        var reference = cameras.SingleOrDefault(c => c.CameraId == referenceCamera)
            ?? throw new ArgumentException("Choose a reference camera.");
        if (fields.Count == 0) throw new ArgumentException("Select at least one timestamp to update.");
        if (fields.Any(f => !TimeFields.Contains(f))) throw new ArgumentException("Unsupported synchronization field.");

        // Every stamp in one call uses the same useOffsets mode. Mixing offset-aware and recorded
        // times would make the differences between them meaningless.
        static long Stamp(PhotoAsset photo, bool useOffsets)
        {
            var time = photo.Capture ?? throw new ArgumentException($"{photo.FileName} has no capture time. Choose another reference image.");
            if (useOffsets && !time.Offset.HasValue)
                throw new ArgumentException($"{photo.FileName} has no UTC offset. Use recorded camera times or set the missing offsets first.");
            return time.SortTicks(useOffsets, TimeSpan.Zero);
        }

        // The reference camera's anchors define the target clock that every group is mapped onto.
        var targetFirst = Stamp(reference.First, useOffsets);
        var targetSecond = 0L;
        if (drift)
        {
            if (reference.Second is null)
                throw new ArgumentException("Choose a second moment for the reference camera.");
            targetSecond = Stamp(reference.Second, useOffsets);
            if (targetSecond <= targetFirst)
                throw new ArgumentException("The second reference moment must be later than the first.");
        }

        var edits = new List<FileEditPlan>();
        var corrections = new List<SyncCorrection>();
        var warnings = new List<string>();
        var unchanged = 0;

        foreach (var camera in cameras)
        {
            if (camera.First.CameraId != camera.CameraId ||
                (camera.Second is not null && camera.Second.CameraId != camera.CameraId))
                throw new ArgumentException("An anchor image does not belong to its camera group.");
            var firstStamp = Stamp(camera.First, useOffsets);
            var scale = 1m;
            if (drift)
            {
                if (camera.Second is null)
                    throw new ArgumentException($"Choose a second moment for {camera.CameraId}.");
                var cameraSecond = Stamp(camera.Second, useOffsets);
                if (cameraSecond <= firstStamp)
                    throw new ArgumentException($"The second moment for {camera.CameraId} must be later than the first.");
                // For example, if the reference spans 3600 s between its two moments and this
                // camera spans 3599 s, the scale is about 1.000278. That is well under the 1%
                // warning threshold.
                scale = (decimal)(targetSecond - targetFirst) / (cameraSecond - firstStamp);
                if (Math.Abs(scale - 1m) > 0.01m)
                    warnings.Add($"{camera.CameraId}: more than 1% clock drift. Recheck the two matching moments.");
            }

            var firstCorrection = (targetFirst - firstStamp) / (double)TimeSpan.TicksPerSecond;
            var offsets = new List<double>();
            var changed = 0;
            foreach (var photo in photos.Where(p => p.CameraId == camera.CameraId))
            {
                if (photo.Capture is null) { unchanged++; continue; }
                var stamp = Stamp(photo, useOffsets);
                // The delta is the offset at the first anchor plus drift that grows with time
                // since that anchor. With a 10 s offset, scale 1.0001 and a photo 3600 s after the
                // anchor, the delta is 10.36 s, rounded to whole ticks.
                var delta = decimal.ToInt64(decimal.Round((targetFirst - firstStamp) + (stamp - firstStamp) * (scale - 1)));
                // Offsets are recorded before the skip below, so the minimum and maximum also
                // cover reference photos and zero-delta photos.
                offsets.Add(delta / (double)TimeSpan.TicksPerSecond);
                // Skipped photos here are not counted as unchanged.
                if (camera.CameraId == referenceCamera || delta == 0) continue;

                var photoEdits = new List<MetadataEdit>();
                foreach (var field in fields)
                    if (GetTime(photo, field) is { } time)
                        photoEdits.Add(new MetadataEdit(field, EditMode.Set, ExifDate(time with { Local = time.Local.AddTicks(delta) })));
                // A photo with none of the selected fields present counts as unchanged.
                if (photoEdits.Count == 0) { unchanged++; continue; }
                edits.Add(new FileEditPlan(photo.Path, photoEdits));
                changed++;
            }

            // Scale 1.0001 gives 100 ppm. A group with no timed photos falls back to its
            // first-anchor correction for both minimum and maximum.
            corrections.Add(new SyncCorrection(camera.CameraId, changed, firstCorrection,
                drift ? (double)((scale - 1m) * 1_000_000) : null,
                offsets.Count == 0 ? firstCorrection : offsets.Min(),
                offsets.Count == 0 ? firstCorrection : offsets.Max()));
        }

        if (photos.Any(p => p.Serial.Length == 0 && p.ManualCameraId is null))
            warnings.Add("Some cameras have no serial number. Confirm that same-model bodies have been separated correctly.");
        warnings.Add("Corrections are estimates from your chosen moments. Subject motion and shutter timing affect their accuracy.");
        return new SyncPlan(edits, corrections, unchanged, warnings);
    }

    /// <summary>
    /// The named tag is tried first. The composite keys then fall back to their plain EXIF tags,
    /// and any other key yields null.
    /// </summary>
    public static PhotoTime? GetTime(PhotoAsset photo, string key)
        => photo.Time(key) ?? key switch
        {
            "Composite:SubSecDateTimeOriginal" => photo.Time("ExifIFD:DateTimeOriginal"),
            "Composite:SubSecCreateDate" => photo.Time("ExifIFD:CreateDate"),
            "Composite:SubSecModifyDate" => photo.Time("IFD0:ModifyDate"),
            _ => null
        };

    public static string ExifDate(PhotoTime stamp)
    {
        var text = stamp.Local.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The sub-second ticks are written as seven digits with trailing zeros trimmed. For
        // example, 1,500,000 ticks gives ".15", and a whole second adds no fraction.
        var fraction = stamp.Local.Ticks % TimeSpan.TicksPerSecond;
        if (fraction > 0)
            text += "." + fraction.ToString("D7", CultureInfo.InvariantCulture).TrimEnd('0');
        if (stamp.Offset is { } offset)
            text += $"{(offset < TimeSpan.Zero ? "-" : "+")}{offset.Duration():hh\\:mm}";
        return text;
    }
}

/// <summary>
/// Second is only required when drift correction is requested.
/// </summary>
public sealed record CameraCalibration(string CameraId, PhotoAsset First, PhotoAsset? Second = null);

public sealed record SyncCorrection(string CameraId, int ChangedFiles, double FirstCorrectionSeconds, double? DriftPartsPerMillion,
    double MinimumCorrectionSeconds, double MaximumCorrectionSeconds);

/// <summary>
/// Unchanged counts untimed photos and photos with no selected field present.
/// </summary>
public sealed record SyncPlan(IReadOnlyList<FileEditPlan> Files, IReadOnlyList<SyncCorrection> Corrections, int Unchanged, IReadOnlyList<string> Warnings);
