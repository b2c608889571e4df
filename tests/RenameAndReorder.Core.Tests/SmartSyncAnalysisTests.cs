/*
 * Runs the smart sync analysis end to end against a local OpenRouter stub. The static constructor
 * starts the stub on a free loopback port and points the client at it through an environment
 * variable. ShootAsync turns a table of camera shots into tagged JPEGs, visual embeddings and
 * candidate pairs. Run then hands these to the runner with p0c0 as the main camera, and every
 * client built here talks to that one stub.
 */
using System.Net;
using System.Net.Sockets;

namespace RenameAndReorder.Core.Tests;

public class SmartSyncAnalysisTests
{
    const string Key = "test-key";
    static readonly DateTime Day = new(2024, 5, 1, 10, 0, 0);
    static readonly SmartSyncCamera[] Cameras = [new("p0c0", "Ana", "R6"), new("p0c1", "Ana", "X100"), new("p1c0", "Ben", "Phone")];

    static SmartSyncAnalysisTests()
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped at once so
        // the stub can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        OpenRouterStub.OpenRouterStubServer.Start(port, Key);
        Environment.SetEnvironmentVariable("PHOTOTIMEFIXER_OPENROUTER_URL", $"http://127.0.0.1:{port}/api/v1");
    }

    /// <summary>
    /// Tests swap Runner with a with expression to run the same photos and candidates through
    /// another runner.
    /// </summary>
    sealed record Shoot(List<SmartSyncPhoto> Photos, IReadOnlyList<LocalVisualCandidate> Candidates, SmartSyncAnalysisRunner Runner);

    // Each camera photographs scenes ten minutes apart; its clock is off by the seconds given for each scene.
    static async Task<Shoot> ShootAsync(OpenRouterDecisionsClient client, string cache, params (string Camera, (int Scene, int ClockError)[] Shots)[] cameras)
    {
        var folder = TestPhotos.Folder();
        // Camera i gets shade 30 * i, so p0c0 is unwashed and later cameras are lighter copies of
        // the same scenes; scene 3 with error -20 is stamped 10:29:40.
        foreach (var (camera, shade) in cameras.Select((c, i) => (c, (byte)(30 * i))))
            foreach (var (scene, error) in camera.Shots)
                TestPhotos.Scene(Path.Combine(folder, camera.Camera, $"{scene}.jpg"), scene, shade,
                    $"ExifIFD:DateTimeOriginal={Day.AddMinutes(10 * scene).AddSeconds(error):yyyy:MM:dd HH:mm:ss}");
        var session = new LibrarySession(TestPhotos.Tool, TestPhotos.Folder());
        await session.AddPathsAsync([folder]);
        var indexer = new LocalVisualIndexer(TestPhotos.Tool, TestPhotos.VisionModel, TestPhotos.Folder());
        var index = await indexer.IndexAsync(session.Assets, null, default);
        // The camera id is taken from each photo's parent folder, which was named after the camera
        // above.
        var photos = session.Assets.Select((p, i) => new SmartSyncPhoto("image" + i, p.Path, Path.GetFileName(Path.GetDirectoryName(p.Path))!, p.Capture!.Local, index.Embeddings[p.Path])).ToList();
        using var search = new LocalVisualPairSearch();
        var pairs = await search.SearchAsync(photos, null, default);
        var assets = session.Assets.ToDictionary(p => p.Path);
        // The preview callback finds the asset by path and asks the indexer for a 768 preview
        // JPEG.
        return new Shoot(photos, pairs.Candidates, new SmartSyncAnalysisRunner(client, cache, (photo, ct) => indexer.CreateJpegPreviewAsync(assets[photo.Path], 768, ct)));
    }

    static OpenRouterDecisionsClient Client(SmartSyncAlignmentMode mode, int calls = 120)
        => new(new HttpClient(), Key, new OpenRouterDecisionOptions { MaximumCalls = calls, MaximumCostUsd = 0.5m, AlignmentMode = mode });

    static Task<SmartSyncRunResult> Run(Shoot shoot, SmartSyncAlignmentMode mode)
        => shoot.Runner.RunAsync(Cameras, shoot.Photos, shoot.Candidates, "p0c0", new SmartSyncRunOptions { MaximumComparisons = 120, AlignmentMode = mode }, null, default);

    [Fact]
    public async Task Connects_every_camera_to_the_main_clock_through_shared_moments()
    {
        var connect = SmartSyncAlignmentMode.UntilAllCamerasConnect;
        var cache = TestPhotos.Folder();
        (string, (int, int)[])[] cameras = [("p0c0", [(0, 0), (1, 0), (5, 0)]), ("p0c1", [(1, 125), (2, 125), (6, 125)]), ("p1c0", [(2, -3583), (3, -3583), (7, -3583)])];
        // In the table above, p0c0 and p0c1 share only scene 1, and p0c1 and p1c0 share only scene
        // 2, so p1c0 reaches the main clock only through p0c1. Its estimate chains two checks,
        // which gives it two pieces of evidence and a wider uncertainty.
        var client = Client(connect);
        await client.CheckConnectionAsync(default);
        var shoot = await ShootAsync(client, cache, cameras);

        var run = await Run(shoot, connect);

        var (near, far) = (run.Analysis.ForCamera("p0c1")!, run.Analysis.ForCamera("p1c0")!);
        Assert.Equal((SmartSyncStatus.ProvisionalConsensus, SmartSyncStatus.ProvisionalConsensus), (near.Status, far.Status));
        // p0c1 runs 125 s fast, so its correction is about -125; p1c0 runs 3583 s slow, so its
        // correction is about +3583.
        Assert.InRange(near.CorrectionSeconds!.Value, -125 - near.UncertaintySeconds, -125 + near.UncertaintySeconds);
        Assert.InRange(far.CorrectionSeconds!.Value, 3583 - far.UncertaintySeconds, 3583 + far.UncertaintySeconds);
        Assert.True(far.UncertaintySeconds > near.UncertaintySeconds);
        Assert.Equal(2, far.Evidence.Count);
        Assert.Contains("linked through Ana · X100", far.Description);
        Assert.Null(run.Analysis.ForCamera("p0c0"));
        Assert.Equal((2, 0, 2, 0, false), (run.Checks.Count, run.CachedChecks, run.NewCalls, run.PreviewFailures, run.Cancelled));
        Assert.InRange(run.AccountedCostUsd, 0.0001m, 0.5m);
        Assert.Empty(run.Analysis.Warnings);

        // A fresh runner over the same cache folder must answer both checks from the cache, make
        // no new calls and reach the same correction.
        var again = await Run(shoot with { Runner = (await ShootAsync(Client(connect), cache, cameras)).Runner }, connect);
        Assert.Equal((2, 2, 0), (again.Checks.Count, again.CachedChecks, again.NewCalls));
        Assert.Equal(far.CorrectionSeconds, again.Analysis.ForCamera("p1c0")!.CorrectionSeconds);

        // Each saved answer is overwritten with truncated JSON, and the next run must ask again
        // instead of using it.
        foreach (var saved in Directory.GetFiles(cache, "*.json", SearchOption.AllDirectories)) File.WriteAllText(saved, "{\"FirstCameraId\":");
        var redone = await Run(shoot, connect);
        Assert.Equal((2, 0, 2), (redone.Checks.Count, redone.CachedChecks, redone.NewCalls));
        Assert.Equal(far.CorrectionSeconds, redone.Analysis.ForCamera("p1c0")!.CorrectionSeconds);

        // With one allowed call, only one check runs: one camera keeps a provisional estimate, the
        // other needs more evidence, and a warning says the checks stopped early.
        var limited = await Run(await ShootAsync(Client(connect, calls: 1), TestPhotos.Folder(), cameras), connect);
        Assert.Single(limited.Checks);
        Assert.Contains(limited.Analysis.Warnings, w => w.StartsWith("Checks stopped early: The limit of 1 AI requests"));
        Assert.Equal([SmartSyncStatus.ProvisionalConsensus, SmartSyncStatus.NeedsMoreEvidence], limited.Analysis.Estimates.Select(e => e.Status).Order());

        var refused = new OpenRouterDecisionsClient(new HttpClient(), "wrong-key", new OpenRouterDecisionOptions());
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => refused.CheckConnectionAsync(default));
        Assert.Equal("OpenRouter did not accept this key. Check it in AI connection.", error.Message);
    }

    [Fact]
    public async Task Agreeing_moments_support_an_estimate_and_disagreeing_ones_conflict()
    {
        var corroborate = SmartSyncAlignmentMode.MultiplePrimaryWindows;
        // Scenes 0 and 1 put p0c1 100 s fast and scene 2 puts it 1000 s fast, yet the expected
        // estimate is -100 from three pieces of evidence. p1c0's two moments disagree by 450 s, so
        // it is expected to be conflicting with no correction.
        var shoot = await ShootAsync(Client(corroborate), TestPhotos.Folder(),
            ("p0c0", [(0, 0), (1, 0), (2, 0)]), ("p0c1", [(0, 100), (1, 100), (2, 1000)]), ("p1c0", [(0, 50), (1, -400)]));

        var run = await Run(shoot, corroborate);

        var (agreed, conflicting) = (run.Analysis.ForCamera("p0c1")!, run.Analysis.ForCamera("p1c0")!);
        Assert.Equal((SmartSyncStatus.Estimated, -100d, 3), (agreed.Status, agreed.CorrectionSeconds, agreed.Evidence.Count));
        Assert.Equal((SmartSyncStatus.Conflicting, null, 2), (conflicting.Status, conflicting.CorrectionSeconds, conflicting.Evidence.Count));
        Assert.False(conflicting.HasSupportedEstimate);
        // Every check pairs against the main camera, and at least one compares several photos on
        // each side.
        Assert.All(run.Checks, c => Assert.Equal("p0c0", c.FirstCameraId));
        Assert.Contains(run.Checks, c => c.FirstPaths.Count > 1 && c.SecondPaths.Count > 1);
    }
}
