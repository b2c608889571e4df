/*
 * Checks CameraSyncPlanner.Build on eight fixed photos from cameras A, B and C, each group
 * anchored by one photo, or by two when drift is on. It traces offset-only and drift-corrected
 * results, and the exact message of each refused plan.
 */
namespace RenameAndReorder.Core.Tests;

public class CameraSyncPlannerTests
{
    /// <summary>
    /// Only the first synchronization field is edited, so each changed file has one edit, which
    /// After relies on.
    /// </summary>
    static readonly string[] Capture = [CameraSyncPlanner.TimeFields[0]];
    static readonly PhotoAsset A1 = TestPhotos.Asset("/p/a1.jpg", "A", "2024:05:01 10:00:00", "1");
    static readonly PhotoAsset A2 = TestPhotos.Asset("/p/a2.jpg", "A", "2024:05:01 11:00:00", "1");
    static readonly PhotoAsset B1 = TestPhotos.Asset("/p/b1.jpg", "B", "2024:05:01 10:01:00", "2");
    static readonly PhotoAsset B2 = TestPhotos.Asset("/p/b2.jpg", "B", "2024:05:01 11:01:06", "2");
    /// <summary>
    /// B3 carries a +02:00 offset, which the planned value keeps.
    /// </summary>
    static readonly PhotoAsset B3 = TestPhotos.Asset("/p/b3.jpg", "B", "2024:05:01 10:31:03+02:00", "2");
    static readonly PhotoAsset C1 = TestPhotos.Asset("/p/c1.jpg", "C", "2024:05:01 09:00:00.25", "3");
    /// <summary>
    /// C2 has no capture time, so it cannot be shifted.
    /// </summary>
    static readonly PhotoAsset C2 = TestPhotos.Asset("/p/c2.jpg", "C", null, "3");
    static readonly PhotoAsset C3 = TestPhotos.Asset("/p/c3.jpg", "C", "2024:05:01 10:00:00", "3");
    static readonly PhotoAsset[] Photos = [A1, A2, B1, B2, B3, C1, C2, C3];

    /// <summary>
    /// Null means the photo got no file plan. Single throws if a plan holds more than one edit.
    /// </summary>
    static string? After(SyncPlan plan, PhotoAsset photo) => plan.Files.SingleOrDefault(f => f.Path == photo.Path)?.Edits.Single().Value;

    [Fact]
    public void Moves_every_camera_onto_the_reference_clock_with_and_without_drift()
    {
        var plan = CameraSyncPlanner.Build(Photos, [new("A #1", A1), new("B #2", B1), new("C #3", C1)], "A #1", Capture, false, false);

        Assert.Equal(["/p/b1.jpg", "/p/b2.jpg", "/p/b3.jpg", "/p/c1.jpg", "/p/c3.jpg"], plan.Files.Select(f => f.Path));
        // B1 at 10:01:00 against A1 at 10:00:00 gives -60 s, so 10:31:03 becomes 10:30:03 with its
        // offset kept.
        Assert.Equal("2024:05:01 10:30:03+02:00", After(plan, B3));
        Assert.Equal("2024:05:01 10:00:00", After(plan, C1));
        // The reference row is 0. C: 10:00:00 − 09:00:00.25 = 3599.75 s, which also moves C1 to
        // exactly 10:00:00.
        Assert.Equal([0, -60, 3599.75], plan.Corrections.Select(c => c.FirstCorrectionSeconds));
        Assert.Equal(1, plan.Unchanged);

        // A's anchors span 3600 s and B's span 3606 s. B3 lies 1803 s after B1, and 1803 × 3600 /
        // 3606 = 1800 s, so it lands at 10:30:00.
        var drift = CameraSyncPlanner.Build(Photos, [new("A #1", A1, A2), new("B #2", B1, B2), new("C #3", C1, C3)], "A #1", Capture, true, false);
        Assert.Equal("2024:05:01 10:30:00+02:00", After(drift, B3));
        Assert.Equal("2024:05:01 11:00:00", After(drift, B2));
        // The result agrees with (3600 − 3606) / 3606 × 10⁶ ≈ −1663.9, checked to one decimal
        // place.
        Assert.Equal(-1663.9, drift.Corrections[1].DriftPartsPerMillion!.Value, 1);
    }

    [Fact]
    public void Refuses_plans_it_cannot_make()
    {
        void Refused(string message, IReadOnlyList<CameraCalibration> cameras, string reference = "A #1", bool drift = false, bool offsets = false)
            => Assert.Equal(message, Assert.Throws<ArgumentException>(() => CameraSyncPlanner.Build(Photos, cameras, reference, Capture, drift, offsets)).Message);

        Refused("At least two camera groups are needed.", [new("A #1", A1)]);
        Refused("Camera groups must have distinct names.", [new("A #1", A1), new("A #1", A2)]);
        Refused("Choose a reference camera.", [new("A #1", A1), new("B #2", B1)], "C #3");
        // The anchors are given in reverse order, B2 before B1.
        Refused("The second moment for B #2 must be later than the first.", [new("A #1", A1, A2), new("B #2", B2, B1)], drift: true);
        // With offsets on, the reference anchor A1 has no UTC offset, so the plan is refused.
        Refused("a1.jpg has no UTC offset. Use recorded camera times or set the missing offsets first.", [new("A #1", A1), new("B #2", B3)], offsets: true);
        // C1 belongs to camera C but anchors group B.
        Refused("An anchor image does not belong to its camera group.", [new("A #1", A1), new("B #2", C1)]);
    }
}
