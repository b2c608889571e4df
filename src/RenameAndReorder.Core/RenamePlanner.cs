/*
 * Turns a batch of photos and the rename settings into a preview plan of new names, and only reads
 * the file system while doing so. Build orders the photos by the chosen time and numbers them. It
 * forms each stem from the number style, then marks rows whose names are invalid, collide with
 * each other, or would land on a file outside the batch. Fill expands template tokens, and
 * HighestNumber scans the photos' folders so that a resumed strip continues after numbers already
 * used. RenameService.Apply accepts the resulting plan only when it has no errors.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenameAndReorder.Core;

/// <summary>
/// The declaration order matters: Build treats every style up to ResumeNumberedStrip as a strip
/// that puts the separator between the base name and the number.
/// </summary>
public enum NumberStyle { NumberedStrip, ResumeNumberedStrip, CompactSequence, ZeroPaddedSequence, CustomTemplate }

public enum MissingTimePolicy { PlaceAtEnd, Exclude }

/// <summary>The rename settings, as RenameView reads them and saves them to preferences.json.</summary>
public sealed class RenameOptions
{
    public string BaseName { get; init; } = "";
    public NumberStyle Style { get; init; }
    public long Start { get; init; } = 1;
    public long Step { get; init; } = 1;
    public int Digits { get; init; } = 4;
    public string Separator { get; init; } = "_";
    public string Template { get; init; } = "{year}-{month}-{day}_{time}_{n}";
    public string SortKey { get; init; } = "capture";
    public bool Descending { get; init; }
    public bool GroupByCamera { get; init; }
    public MissingTimePolicy MissingTime { get; init; }
    public bool NormalizeOffsets { get; init; }
    public TimeSpan AssumedOffset { get; init; }
}

/// <summary>
/// Missing is true when the photo has no time under the sort key. Excluded rows keep their current
/// name and path and never count as a change.
/// </summary>
public sealed record RenameRow(Photo Photo, string NewName, string TargetPath, string TimeText, string Status, bool Missing, bool Excluded)
{
    public string Current => Photo.FileName;
    public string Camera => Photo.CameraIdentity;
    public bool Changes => !Excluded && NewName != Current;
}

public sealed record RenamePlan(IReadOnlyList<RenameRow> Rows, IReadOnlyList<string> Errors)
{
    public bool CanApply => Errors.Count == 0 && Rows.Any(r => r.Changes);
}

public static class RenamePlanner
{
    /// <summary>
    /// New names may not contain these reserved punctuation characters or the control characters 0
    /// to 31.
    /// </summary>
    static readonly char[] Forbidden = [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(c => (char)c)];
    /// <summary>
    /// Matches {token} or {token:argument}, and the argument may itself hold colons:
    /// "{original:EXIF:Model}" gives token "original" and argument "EXIF:Model".
    /// </summary>
    static readonly Regex Token = new(@"\{(\w+)(?::([^}]+))?\}", RegexOptions.CultureInvariant);

    public static RenamePlan Build(IReadOnlyList<Photo> photos, RenameOptions options)
    {
        var errors = new List<string>();
        // Errors are collected rather than thrown so the view can show them all. The digit count
        // is still clamped below so that formatting can go on.
        if (options.Digits is < 1 or > 10) errors.Add("Digits must be between 1 and 10.");
        if (options.Step == 0) errors.Add("Step cannot be zero.");

        // TimeOf is null when the photo has no time under the sort key. Ticks is only called on
        // photos already filtered to have one.
        PhotoTime? TimeOf(Photo photo) => photo.Times.GetValueOrDefault(options.SortKey);
        long Ticks(Photo photo) => TimeOf(photo)!.SortTicks(options.NormalizeOffsets, options.AssumedOffset);
        var byName = StringComparer.OrdinalIgnoreCase;
        // Sorting is by camera identity when grouping is on (every photo gets the same empty key
        // when it is off), then by ticks, with the file name as the final tie-break.
        var timed = photos.Where(p => TimeOf(p) is not null).OrderBy(p => options.GroupByCamera ? p.CameraIdentity : "", byName);
        timed = options.Descending ? timed.ThenByDescending(Ticks) : timed.ThenBy(Ticks);
        var missing = photos.Where(p => TimeOf(p) is null).OrderBy(p => p.FileName, byName).ToList();
        // Timed photos come first. Photos without a time follow in file-name order only under
        // PlaceAtEnd; otherwise they become excluded rows below.
        List<Photo> included = [.. timed.ThenBy(p => p.FileName, byName), .. options.MissingTime == MissingTimePolicy.PlaceAtEnd ? missing : []];

        // These are the paths of the whole batch. A target equal to one of them is not a conflict,
        // because that file moves away during the rename.
        var sources = photos.Select(p => p.Path).ToHashSet(byName);
        // Only the two strip styles add the separator, and only after a non-empty base name:
        // "Trip_0007" for a strip, but "Trip0007" for ZeroPaddedSequence.
        var prefix = options.BaseName.Length > 0 && options.Style <= NumberStyle.ResumeNumberedStrip ? options.BaseName + options.Separator : options.BaseName;
        // Example: with Trip_0041.jpg outside the batch in a target folder and Start 1, numbering
        // resumes at 42. With no such file it starts at Start.
        var start = options.Style == NumberStyle.ResumeNumberedStrip ? Math.Max(options.Start, HighestNumber(included, prefix, sources) + 1) : options.Start;
        var digits = Math.Clamp(options.Digits, 1, 10);

        var rows = new List<RenameRow>();
        for (var index = 0; index < included.Count; index++)
        {
            var photo = included[index];
            // Example: Start 1, Step 2 and Digits 4 give 1, 3, 5, 7 for the first four photos,
            // padded as 0001 to 0007. A negative step counts down.
            var number = start + index * options.Step;
            var padded = number.ToString("D" + digits, CultureInfo.InvariantCulture);
            var stem = options.Style switch
            {
                NumberStyle.CompactSequence => prefix + number.ToString(CultureInfo.InvariantCulture),
                NumberStyle.CustomTemplate => Token.Replace(options.Template, m => Fill(m, photo, TimeOf(photo), padded, number, included.Count)),
                _ => prefix + padded
            };
            // The extension is taken unchanged from the current path, case included.
            var name = stem + Path.GetExtension(photo.Path);
            var missingTime = TimeOf(photo) is null;
            rows.Add(new RenameRow(photo, name, Path.Combine(photo.Folder, name), TimeOf(photo)?.ToString() ?? "—",
                missingTime ? "No time · placed at end" : name == photo.FileName ? "Unchanged" : "Ready", missingTime, false));
        }
        // Excluded photos still get rows so that their unchanged paths take part in the collision
        // check.
        rows.AddRange(options.MissingTime == MissingTimePolicy.Exclude
            ? missing.Select(p => new RenameRow(p, p.FileName, p.Path, "—", "Excluded · no time", true, true)) : []);

        // Target paths are compared ignoring case. Every row that shares a target is marked,
        // including an excluded row sitting on its own path.
        var shared = rows.GroupBy(r => r.TargetPath, byName).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(byName);
        var problems = new List<string>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            string? problem = null;
            // The tests run in priority order, so a row reports only its first problem. A stem
            // made only of spaces counts as invalid.
            if (Path.GetFileNameWithoutExtension(row.NewName).Trim().Length == 0 || row.NewName.IndexOfAny(Forbidden) >= 0)
                problem = $"\"{row.NewName}\" contains characters that a file name can't hold.";
            else if (shared.Contains(row.TargetPath))
                problem = $"Two photos would be named {row.NewName}.";
            else if (row.Changes && !sources.Contains(row.TargetPath) && File.Exists(row.TargetPath))
                problem = $"{row.NewName} already exists in {row.Photo.Folder}.";
            // Conflicting rows keep their proposed name but get the status Conflict. Identical
            // messages collapse into one through Distinct.
            if (problem is null) continue;
            problems.Add(problem);
            rows[index] = row with { Status = "Conflict" };
        }
        return new RenamePlan(rows, [.. errors, .. problems.Distinct()]);
    }

    /// <summary>
    /// Date tokens use the photo's local time and become empty when it has none. "{original}" alone
    /// gives the current stem, and unknown tokens stay as written, braces included.
    /// </summary>
    static string Fill(Match token, Photo photo, PhotoTime? time, string padded, long number, int count) => token.Groups[1].Value switch
    {
        "number" => padded,
        "n" => number.ToString(CultureInfo.InvariantCulture),
        "count" => count.ToString(CultureInfo.InvariantCulture),
        "year" => time?.Local.ToString("yyyy", CultureInfo.InvariantCulture) ?? "",
        "month" => time?.Local.ToString("MM", CultureInfo.InvariantCulture) ?? "",
        "day" => time?.Local.ToString("dd", CultureInfo.InvariantCulture) ?? "",
        "time" => time?.Local.ToString("HHmmss", CultureInfo.InvariantCulture) ?? "",
        "camera" => photo.CameraIdentity,
        "original" when token.Groups[2].Success => photo.Metadata.FirstOrDefault(v =>
            string.Equals($"{v.Group}:{v.Tag}", token.Groups[2].Value, StringComparison.OrdinalIgnoreCase)
            || string.Equals(v.Tag, token.Groups[2].Value, StringComparison.OrdinalIgnoreCase))?.Value ?? "",
        "original" => Path.GetFileNameWithoutExtension(photo.Path),
        _ => token.Value
    };

    // The highest number that files outside this batch already hold under the prefix in the target folders.
    static long HighestNumber(IEnumerable<Photo> photos, string prefix, HashSet<string> sources)
    {
        // The pattern allows at most 18 digits, so long.Parse cannot overflow. It must match the
        // whole stem, so "Trip_0041-edit" is ignored.
        var pattern = new Regex("^" + Regex.Escape(prefix) + @"(\d{1,18})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Only the top level of existing folders of the included photos is scanned, and files of
        // the batch itself are skipped. With no match the result is 0.
        return photos.Select(p => p.Folder).Distinct().Where(Directory.Exists)
            .SelectMany(Directory.EnumerateFiles)
            .Where(f => !sources.Contains(f))
            .Select(f => pattern.Match(Path.GetFileNameWithoutExtension(f)))
            .Where(m => m.Success)
            .Select(m => long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
            .DefaultIfEmpty(0).Max();
    }
}
