/*
 * Finds likely same-moment photo pairs across cameras by brute-force dot products of their
 * embeddings on a background task. Each pair of photos with different camera ids is scored once.
 * Offer keeps, for each photo, the three best-scoring partners from every other camera. The kept
 * lists are then merged into one list of unique pairs, highest score first.
 */
namespace RenameAndReorder.Core;

/// <summary>A photo in a camera sync analysis. Its id (image0, image1…) is the only name the AI sees.</summary>
public sealed record SmartSyncPhoto(string Id, string Path, string CameraId, DateTime RecordedTime, float[] Embedding);

public sealed record LocalVisualCandidate(SmartSyncPhoto First, SmartSyncPhoto Second, float Similarity);

public sealed record LocalVisualPairResult(IReadOnlyList<LocalVisualCandidate> Candidates, long Comparisons, int ImagesCompared, string DeviceLabel);

/// <summary>Compares every pair of photos from different cameras and keeps the most alike pairs for each photo and camera.</summary>
public sealed class LocalVisualPairSearch : IDisposable
{
    /// <summary>
    /// The number of best matches kept per photo for each other camera.
    /// </summary>
    const int PerPhotoAndCamera = 3;

    public Task<LocalVisualPairResult> SearchAsync(IReadOnlyList<SmartSyncPhoto> photos, IProgress<string>? progress, CancellationToken cancellation)
        => Task.Run(() =>
        {
            var best = new Dictionary<(int Photo, string Camera), List<(int Other, float Similarity)>>();
            void Offer(int photo, int other, float similarity)
            {
                // Each photo gets a separate list for each other camera, so a strong camera can't
                // crowd out the matches from a weaker one.
                if (!best.TryGetValue((photo, photos[other].CameraId), out var kept)) best[(photo, photos[other].CameraId)] = kept = [];
                kept.Add((other, similarity));
                // Once a list passes three entries, its lowest score is dropped. For example,
                // offering scores 0.9, 0.4, 0.7 and 0.8 leaves 0.9, 0.7 and 0.8.
                if (kept.Count > PerPhotoAndCamera) kept.Remove(kept.MinBy(k => k.Similarity));
            }

            var comparisons = 0L;
            for (var i = 0; i < photos.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                if (i % 100 == 0) progress?.Report($"Comparing photo {i + 1:N0} of {photos.Count:N0} with every other camera…");
                for (var j = i + 1; j < photos.Count; j++)
                {
                    if (photos[i].CameraId == photos[j].CameraId) continue;
                    var (a, b) = (photos[i].Embedding, photos[j].Embedding);
                    var similarity = 0f;
                    // Sums over the shorter vector's length. For unit-length vectors such as
                    // LocalVisualIndexer produces, this is the cosine similarity.
                    for (var k = 0; k < Math.Min(a.Length, b.Length); k++) similarity += a[k] * b[k];
                    // Counts only pairs from different cameras, since same-camera pairs are
                    // skipped before this point.
                    comparisons++;
                    // The score is offered from both sides, so a pair survives if either photo
                    // ranks it among its top three.
                    Offer(i, j, similarity);
                    Offer(j, i, similarity);
                }
            }
            // Orders each pair as (lower index, higher index). Both sides carry the same computed
            // score, so Distinct collapses a pair that both photos kept into one candidate.
            var candidates = best.SelectMany(b => b.Value.Select(k => (First: Math.Min(b.Key.Photo, k.Other), Second: Math.Max(b.Key.Photo, k.Other), k.Similarity)))
                .Distinct().OrderByDescending(p => p.Similarity)
                .Select(p => new LocalVisualCandidate(photos[p.First], photos[p.Second], p.Similarity)).ToList();
            return new LocalVisualPairResult(candidates, comparisons, photos.Count, "similarity search on the processor");
        }, cancellation);

    /// <summary>
    /// The search holds no resources, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
