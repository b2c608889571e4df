/*
 * Tests RenamePlanner naming styles, template tokens, sort order and error reporting on in-memory
 * Photo objects. It checks that RenameOptions survive a JSON round trip. It also checks that
 * RenameService applies, undoes and recovers a three-file rename whose names form a cycle. Files
 * on disk are needed only where existing names or real renames matter.
 */
namespace RenameAndReorder.Core.Tests;

public class RenameTests
{
    /// <summary>
    /// minute is an offset from 10:00 on 1 May 2024; null leaves the photo without a capture time,
    /// and offsetHours null means no UTC offset.
    /// </summary>
    static Photo P(string folder, string name, string camera, int? minute, int? offsetHours = null)
    {
        var photo = new Photo { Path = Path.Combine(folder, name), CameraIdentity = camera, Metadata = [new("IFD0", "Model", camera)] };
        if (minute is { } m)
            photo.Times["capture"] = new(new DateTime(2024, 5, 1, 10, 0, 0).AddMinutes(m), offsetHours is { } h ? TimeSpan.FromHours(h) : null);
        return photo;
    }

    static string[] Names(RenamePlan plan) => [.. plan.Rows.Select(r => r.NewName)];

    [Fact]
    public void Names_photos_in_each_style_and_keeps_extensions()
    {
        var folder = TestPhotos.Folder();
        // An existing Trip_007.jpg is what ResumeNumberedStrip continues from.
        File.WriteAllText(Path.Combine(folder, "Trip_007.jpg"), "");
        Photo[] photos = [P(folder, "z.JPG", "Canon R6", 0), P(folder, "y.jpg", "Sony A7", 5), P(folder, "x.jpg", "Canon R6", 10)];
        RenamePlan Plan(NumberStyle style, string template = "") => RenamePlanner.Build(photos, new() { BaseName = "Trip", Style = style, Digits = 3, Template = template });

        // Numbers follow capture order (z, y, x at 0, 5 and 10 min), and each extension keeps its
        // case.
        Assert.Equal(["Trip_001.JPG", "Trip_002.jpg", "Trip_003.jpg"], Names(Plan(NumberStyle.NumberedStrip)));
        // Resuming starts after the highest existing number, 007, so the run is 008–010.
        Assert.Equal(["Trip_008.JPG", "Trip_009.jpg", "Trip_010.jpg"], Names(Plan(NumberStyle.ResumeNumberedStrip)));
        Assert.Equal(["Trip1.JPG", "Trip2.jpg", "Trip3.jpg"], Names(Plan(NumberStyle.CompactSequence)));
        Assert.Equal(["Trip001.JPG", "Trip002.jpg", "Trip003.jpg"], Names(Plan(NumberStyle.ZeroPaddedSequence)));
        // Known tokens expand, {original} is the old name without extension, {original:IFD0:Model}
        // reads a metadata value, and unknown {other} stays literal.
        var custom = Plan(NumberStyle.CustomTemplate, "{year}{month}{day}-{time} {number} {n} of {count} {camera} {original} {original:IFD0:Model} {other}");
        // y is second in capture order at 10:05, so the time is 100500 and the numbers are 002 / 2
        // of 3.
        Assert.Equal("20240501-100500 002 2 of 3 Sony A7 y Sony A7 {other}.jpg", custom.Rows[1].NewName);
        Assert.Equal(Path.Combine(folder, custom.Rows[1].NewName), custom.Rows[1].TargetPath);
        Assert.True(custom.CanApply);
    }

    [Fact]
    public void Sorts_by_time_camera_direction_and_utc_with_missing_times_last_or_excluded()
    {
        var f = TestPhotos.Folder();
        // Local times: a 11:00 (+2), b 09:30 (no offset), e and c 09:45 (+0), d none.
        Photo[] photos = [P(f, "a.jpg", "Sony", 60, 2), P(f, "b.jpg", "Canon", -30), P(f, "e.jpg", "Canon", -15, 0), P(f, "c.jpg", "Canon", -15, 0), P(f, "d.jpg", "Canon", null)];
        string[] Order(RenameOptions options) => [.. RenamePlanner.Build(photos, options).Rows.Select(r => r.Current)];

        // Default order is by local time; c and e tie and come out in name order, and d, with no
        // time, is last.
        Assert.Equal(["b.jpg", "c.jpg", "e.jpg", "a.jpg", "d.jpg"], Order(new()));
        // In UTC, a is 09:00 and b, assumed -7, is 16:30, so a moves first and b last among the
        // timed photos.
        Assert.Equal(["a.jpg", "c.jpg", "e.jpg", "b.jpg", "d.jpg"], Order(new() { NormalizeOffsets = true, AssumedOffset = TimeSpan.FromHours(-7) }));
        // Grouping keeps the Canon photos together and puts Sony's a after them; with +7, b is
        // 02:30 UTC and stays first.
        Assert.Equal(["b.jpg", "c.jpg", "e.jpg", "a.jpg", "d.jpg"], Order(new() { GroupByCamera = true, NormalizeOffsets = true, AssumedOffset = TimeSpan.FromHours(7) }));
        // Descending reverses the timed photos, keeps c before e, and leaves d last.
        Assert.Equal(["a.jpg", "c.jpg", "e.jpg", "b.jpg", "d.jpg"], Order(new() { Descending = true }));

        var excluded = RenamePlanner.Build(photos, new() { BaseName = "p", MissingTime = MissingTimePolicy.Exclude });
        // With Exclude, d keeps its own name; the default is four digits with an underscore.
        Assert.Equal(["p_0001.jpg", "p_0002.jpg", "p_0003.jpg", "p_0004.jpg", "d.jpg"], Names(excluded));
        // The excluded row is marked missing and unchanged.
        Assert.Equal((true, true, false), (excluded.Rows[4].Excluded, excluded.Rows[4].Missing, excluded.Rows[4].Changes));
        var placed = RenamePlanner.Build(photos, new() { BaseName = "p" }).Rows[4];
        // Without Exclude, d is numbered last and its time shows as "—".
        Assert.Equal(("p_0005.jpg", true, false, "—"), (placed.NewName, placed.Missing, placed.Excluded, placed.TimeText));
    }

    [Fact]
    public void Reports_what_stops_a_rename()
    {
        var folder = TestPhotos.Folder();
        // An unrelated file already holds the first planned name.
        File.WriteAllText(Path.Combine(folder, "p_0001.jpg"), "someone else's photo");
        Photo[] photos = [P(folder, "a.jpg", "Cam:1", 0), P(folder, "b.jpg", "Cam:1", 1)];
        string[] Errors(RenameOptions options) => [.. RenamePlanner.Build(photos, options).Errors];

        // With Digits 0, that is the only error reported.
        Assert.Equal(["Digits must be between 1 and 10."], Errors(new() { Digits = 0, BaseName = "q" }));
        Assert.Contains("Step cannot be zero.", Errors(new() { Step = 0, BaseName = "q" }));
        // The colon in the camera name cannot appear in a file name.
        Assert.Equal(["\"Cam:1.jpg\" contains characters that a file name can't hold."], Errors(new() { Style = NumberStyle.CustomTemplate, Template = "{camera}" }));
        // A template with no token gives both photos the same name.
        Assert.Equal(["Two photos would be named same.jpg."], Errors(new() { Style = NumberStyle.CustomTemplate, Template = "same" }));
        // A planned name that belongs to a file outside the plan is an error that names the
        // folder.
        Assert.Equal([$"p_0001.jpg already exists in {folder}."], Errors(new() { BaseName = "p" }));
        // When every name stays the same, nothing can be applied, though nothing is wrong.
        var unchanged = RenamePlanner.Build(photos, new() { Style = NumberStyle.CustomTemplate, Template = "{original}" });
        Assert.False(unchanged.CanApply);
        Assert.Empty(unchanged.Errors);
    }

    [Fact]
    public void Preferences_come_back_as_they_were_saved()
    {
        var saved = new RenameOptions { BaseName = "Wedding", Style = NumberStyle.CustomTemplate, Start = 10, Step = 5, Digits = 3, Separator = "-", Template = "{n}",
            SortKey = "tag:ExifIFD:CreateDate", Descending = true, GroupByCamera = true, MissingTime = MissingTimePolicy.Exclude, NormalizeOffsets = true, AssumedOffset = TimeSpan.FromHours(-7) };

        // Every option, including enum values and the TimeSpan offset, must survive serialization,
        // and strict equivalence checks all members.
        var loaded = System.Text.Json.JsonSerializer.Deserialize<RenameOptions>(System.Text.Json.JsonSerializer.Serialize(saved))!;

        Assert.Equivalent(saved, loaded, strict: true);
    }

    /// <summary>
    /// The planned names form a cycle: early x_002 → x_001, middle x_003 → x_002, and late x_001 →
    /// x_003, so no direct rename is free.
    /// </summary>
    static (string Folder, RenamePlan Plan) Swap()
    {
        var folder = TestPhotos.Folder();
        File.WriteAllText(Path.Combine(folder, "x_002.jpg"), "early");
        File.WriteAllText(Path.Combine(folder, "x_001.jpg"), "late");
        File.WriteAllText(Path.Combine(folder, "x_003.jpg"), "middle");
        var plan = RenamePlanner.Build([P(folder, "x_002.jpg", "C", 0), P(folder, "x_001.jpg", "C", 20), P(folder, "x_003.jpg", "C", 10)], new() { BaseName = "x", Digits = 3 });
        Assert.True(plan.CanApply);
        return (folder, plan);
    }

    static string Content(string folder, string name) => File.ReadAllText(Path.Combine(folder, name));

    [Fact]
    public void Applies_a_swap_and_undoes_it()
    {
        var (folder, plan) = Swap();
        var renamer = new RenameService(TestPhotos.Folder());

        renamer.Apply(plan, null);
        Assert.Equal(["early", "middle", "late"], new[] { "x_001.jpg", "x_002.jpg", "x_003.jpg" }.Select(n => Content(folder, n)));
        Assert.True(renamer.CanUndo);
        // No temporary names are left behind.
        Assert.Equal(3, Directory.GetFiles(folder).Length);

        var restored = renamer.Undo(null);
        Assert.Equal(["late", "early", "middle"], new[] { "x_001.jpg", "x_002.jpg", "x_003.jpg" }.Select(n => Content(folder, n)));
        // Undo returns the original paths in row order.
        Assert.Equal([.. plan.Rows.Select(r => r.Photo.Path)], restored);
        Assert.False(renamer.CanUndo);
    }

    /// <summary>
    /// Throws on the failAt-th report, counting across the whole apply.
    /// </summary>
    sealed class FailingProgress(int failAt) : IProgress<string>
    {
        int calls;
        public void Report(string value) { if (++calls == failAt) throw new IOException("The disk was removed."); }
    }

    [Fact]
    public void An_interrupted_rename_is_recovered_to_one_consistent_set_of_names()
    {
        // Failing at each of six report points checks that recovery always ends in one complete
        // set of names.
        for (var failAt = 1; failAt <= 6; failAt++)
        {
            var (folder, plan) = Swap();
            var renamer = new RenameService(TestPhotos.Folder());

            Assert.Throws<IOException>(() => renamer.Apply(plan, new FailingProgress(failAt)));
            Assert.True(renamer.HasPending);
            var paths = renamer.Recover(null);

            Assert.False(renamer.HasPending);
            var contents = paths.Select(File.ReadAllText).ToArray();
            // Contents in the returned order are early, middle, late whichever way recovery went.
            Assert.Equal(["early", "middle", "late"], contents);
            // Failures after the third report recover forward to the new names and can be undone;
            // earlier ones return to the old names.
            Assert.Equal(failAt > 3, paths[0].EndsWith("x_001.jpg"));
            Assert.Equal(failAt > 3, renamer.CanUndo);
            // Recovery leaves exactly three files.
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }
    }
}
