/*
 * Builds three scenes shot twice, files a and b, plus one broken file, and indexes them with
 * LocalVisualIndexer. A second run must reuse the cache in the cache folder and return the same
 * features. LocalVisualPairSearch is then expected to compare only across cameras, rank pairs by
 * similarity and put the matching scenes first. A second test checks that previews are resized
 * JPEGs with no identifying metadata.
 */
namespace RenameAndReorder.Core.Tests;

public class LocalVisionTests
{
    /// <summary>
    /// Collects every progress report so the messages can be counted afterwards.
    /// </summary>
    sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Reports { get; } = [];
        public void Report(T value) => Reports.Add(value);
    }

    [Fact]
    public async Task Indexes_every_photo_once_and_finds_the_same_scene_in_the_other_camera()
    {
        var folder = TestPhotos.Folder();
        // Scene numbers 0–2 each produce an "a" and a "b" file; the file's first letter later
        // serves as its camera id.
        var paths = Enumerable.Range(0, 3).SelectMany(scene => new[]
        {
            TestPhotos.Scene(Path.Combine(folder, $"a{scene}.jpg"), scene, 0),
            TestPhotos.Scene(Path.Combine(folder, $"b{scene}.jpg"), scene, 40),
        }).ToList();
        // Text named .jpg must appear in Failures and not among the embeddings.
        File.WriteAllText(Path.Combine(folder, "broken.jpg"), "not a picture");
        var session = new LibrarySession(TestPhotos.Tool, TestPhotos.Folder());
        await session.AddPathsAsync([folder]);
        var cache = TestPhotos.Folder();
        using var indexer = new LocalVisualIndexer(TestPhotos.Tool, TestPhotos.VisionModel, cache);

        var first = new Recorder<LocalVisualProgress>();
        var index = await indexer.IndexAsync(session.Assets, first, default);
        var second = new Recorder<LocalVisualProgress>();
        var again = await indexer.IndexAsync(session.Assets, second, default);

        Assert.Equal(paths.Order(), index.Embeddings.Keys.Order());
        Assert.Equal([Path.Combine(folder, "broken.jpg")], index.Failures);
        // Each embedding has unit length to three decimals.
        Assert.All(index.Embeddings.Values, e => Assert.Equal(1, Math.Sqrt(e.Sum(v => v * v)), 3));
        Assert.All(first.Reports, r => Assert.Equal("Indexing photos locally", r.Message));
        // All six readable photos come from the cache on the second pass.
        Assert.Equal(6, second.Reports.Count(r => r.Message == "Reusing saved image features"));
        Assert.Equal(index.Embeddings[paths[0]], again.Embeddings[paths[0]]);

        var photos = paths.Select((p, i) => new SmartSyncPhoto("image" + i, p, Path.GetFileName(p)[..1], DateTime.Today, index.Embeddings[p])).ToList();
        using var search = new LocalVisualPairSearch();
        var pairs = await search.SearchAsync(photos, null, default);

        // Three "a" photos times three "b" photos gives 9 comparisons over 6 images; same-camera
        // pairs are not compared.
        Assert.Equal((9, 6), (pairs.Comparisons, pairs.ImagesCompared));
        Assert.All(pairs.Candidates, c => Assert.NotEqual(c.First.CameraId, c.Second.CameraId));
        // Candidates arrive sorted by descending similarity.
        Assert.Equal(pairs.Candidates.OrderByDescending(c => c.Similarity), pairs.Candidates);
        var top = pairs.Candidates.Take(3).Select(c => (Path.GetFileName(c.First.Path), Path.GetFileName(c.Second.Path))).Order();
        // The three best pairs each join the two shots of one scene.
        Assert.Equal([("a0.jpg", "b0.jpg"), ("a1.jpg", "b1.jpg"), ("a2.jpg", "b2.jpg")], top);
    }

    [Fact]
    public async Task Previews_are_reduced_jpegs_without_metadata()
    {
        var folder = TestPhotos.Folder();
        // Identifying camera and GPS tags are added to show that they do not survive into the
        // preview.
        var path = TestPhotos.Scene(Path.Combine(folder, "raw-like.jpg"), 7, 0, "IFD0:Make=Canon", "ExifIFD:SerialNumber=998877", "GPS:GPSLatitude=48.85");
        var photo = Assert.Single(await TestPhotos.Tool.ReadAsync([path]));
        using var indexer = new LocalVisualIndexer(TestPhotos.Tool, TestPhotos.VisionModel, TestPhotos.Folder());

        var preview = Path.Combine(folder, "preview.jpg");
        await File.WriteAllBytesAsync(preview, await indexer.CreateJpegPreviewAsync(photo, 100, default));

        var sent = Assert.Single(await TestPhotos.Tool.ReadAsync([preview]));
        // Asking for 100 gives a 100 × 75 file.
        Assert.Equal(("100", "75"), (sent.Get("File:ImageWidth"), sent.Get("File:ImageHeight")));
        // No IFD0, EXIF or GPS group remains in the preview.
        Assert.DoesNotContain(sent.Values.Keys, k => k.StartsWith("IFD0:") || k.StartsWith("ExifIFD:") || k.StartsWith("GPS:"));
    }
}
