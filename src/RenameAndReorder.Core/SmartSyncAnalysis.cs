/*
 * Turns AI answers about whether photos from two cameras show the same instant into clock
 * corrections for each camera relative to a main camera. RunAsync creates a Run that collects the
 * checks, evidence and warnings of one analysis, and lets it query the reviewer in one of two
 * modes. It then turns whatever evidence was gathered into estimates, even after cancellation or a
 * stopping error. In connect mode, camera groups merge until all of them share the main clock, and
 * Connected sums the time differences along each chain. In corroborate mode, up to three separate
 * moments are gathered per camera, and Corroborated looks for a majority of agreeing offsets.
 * Every question goes through CheckAsync, which reuses or writes a cache file for each set of
 * photos and enforces the comparison limit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenameAndReorder.Core;

public enum SmartSyncAlignmentMode { UntilAllCamerasConnect, MultiplePrimaryWindows }

public enum SmartSyncStatus { Estimated, ProvisionalConsensus, NeedsMoreEvidence, Conflicting }

public enum SmartSyncConfidence { None, Low, Moderate, Strong }

public sealed record SmartSyncCamera(string Id, string Photographer, string Name);

public sealed class SmartSyncRunOptions
{
    /// <summary>
    /// The limit counts every check, cached ones included. Reaching it ends the run with a warning
    /// instead of a failure.
    /// </summary>
    public int MaximumComparisons { get; init; } = 120;
    public SmartSyncAlignmentMode AlignmentMode { get; init; }
}

/// <summary>One AI check: the photos shown from each camera, and the answer.</summary>
public sealed record SmartSyncCheck(string FirstCameraId, IReadOnlyList<string> FirstPaths, string SecondCameraId, IReadOnlyList<string> SecondPaths,
    bool SameMoment, string? FirstPath, string? SecondPath, double Confidence, string Reason, bool Cached = false);

/// <summary>A matching moment: a photo of each camera that the AI found to show the same instant.</summary>
public sealed record SmartSyncEvidence(string FirstCameraId, string FirstPath, DateTime FirstRecordedTime,
    string SecondCameraId, string SecondPath, DateTime SecondRecordedTime, double Confidence, string Reason);

/// <summary>A camera's correction: the seconds that move its recorded times onto the main clock.</summary>
public sealed record SmartSyncEstimate(string CameraId, SmartSyncStatus Status, SmartSyncConfidence Confidence, IReadOnlyList<SmartSyncEvidence> Evidence,
    string Description, double? CorrectionSeconds, double? SuggestedCorrectionSeconds, double UncertaintySeconds)
{
    /// <summary>
    /// A Conflicting estimate carries only a suggested correction, so this is false for it as well
    /// as for cameras without evidence.
    /// </summary>
    public bool HasSupportedEstimate => CorrectionSeconds is not null;
}

public sealed record SmartSyncAnalysis(IReadOnlyList<SmartSyncEstimate> Estimates, IReadOnlyList<string> Warnings)
{
    public SmartSyncEstimate? ForCamera(string id) => Estimates.FirstOrDefault(e => e.CameraId == id);
}

public sealed record SmartSyncRunResult(SmartSyncAnalysis Analysis, SmartSyncAlignmentMode AlignmentMode, IReadOnlyList<SmartSyncCheck> Checks,
    int CachedChecks, int NewCalls, decimal AccountedCostUsd, bool Cancelled, int PreviewFailures);

/// <summary>
/// Shows the AI candidate moments and turns its answers into clock corrections. "Get close" checks one photo of
/// each of two cameras (about two minutes apart at most) until every camera links to the main clock, directly
/// or through others. "More corroboration" checks short sequences against the main camera under a 30-second
/// assumption and looks for several independent moments that agree. Decisions are cached on disk per goal.
/// </summary>
public sealed class SmartSyncAnalysisRunner(OpenRouterDecisionsClient reviewer, string cacheDirectory, Func<SmartSyncPhoto, CancellationToken, Task<byte[]>> preview)
{
    /// <summary>
    /// LinkSeconds is the error allowed per link in connect mode. MomentSeconds is the window of
    /// one moment and is doubled when moments are compared with each other.
    /// </summary>
    const double LinkSeconds = 120, MomentSeconds = 30;
    const int MomentsPerCamera = 3;

    public async Task<SmartSyncRunResult> RunAsync(IReadOnlyList<SmartSyncCamera> cameras, IReadOnlyList<SmartSyncPhoto> photos, IReadOnlyList<LocalVisualCandidate> candidates,
        string referenceId, SmartSyncRunOptions options, IProgress<string>? progress, CancellationToken cancellation)
    {
        // Each alignment mode keeps its own cache subfolder.
        var run = new Run(reviewer, Path.Combine(cacheDirectory, options.AlignmentMode.ToString()), preview, options, photos, progress, cancellation);
        // The reviewer's counters are cumulative. Snapshotting them here lets the result report
        // only this run's new calls and cost.
        var (calls, cost) = (reviewer.Calls, reviewer.CostUsd);
        var connect = options.AlignmentMode == SmartSyncAlignmentMode.UntilAllCamerasConnect;
        // Cameras without any photo are left out entirely and receive no estimate.
        var others = cameras.Where(c => c.Id != referenceId && photos.Any(p => p.CameraId == c.Id)).ToList();
        var cancelled = false;
        try
        {
            // The main camera is added to the list so that it takes part in the grouping as one of
            // the cameras to be joined.
            if (connect) await run.ConnectAsync(candidates, [.. others.Select(c => c.Id).Append(referenceId)], referenceId);
            else
                foreach (var camera in others)
                    await run.CorroborateAsync(candidates, camera.Id, referenceId);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A cancellation from the caller is not rethrown. The evidence found so far still
            // becomes estimates below.
            cancelled = true;
            run.Warnings.Add("The analysis was cancelled. The moments found so far are shown.");
        }
        catch (Exception error) when (error is HttpRequestException or OpenRouterLimitException or TaskCanceledException or IOException)
        {
            // Network, limit, timeout and file errors also end the checks early but keep the
            // evidence.
            run.Warnings.Add($"Checks stopped early: {error.Message} The evidence collected so far was still reviewed.");
        }

        var names = cameras.ToDictionary(c => c.Id, c => $"{c.Photographer} · {c.Name}");
        var estimates = connect ? Connected(run.Evidence, others, referenceId, names) : [.. others.Select(c => Corroborated(run.Evidence, c.Id))];
        return new SmartSyncRunResult(new SmartSyncAnalysis(estimates, run.Warnings), options.AlignmentMode, run.Checks,
            run.Checks.Count(c => c.Cached), reviewer.Calls - calls, reviewer.CostUsd - cost, cancelled, run.PreviewFailures);
    }

    // Corrections along the links from the main clock: each link adds the difference between its two photos.
    static List<SmartSyncEstimate> Connected(List<SmartSyncEvidence> links, List<SmartSyncCamera> cameras, string referenceId, Dictionary<string, string> names)
    {
        // The main clock has correction 0. Each camera that is reached stores its correction and
        // the chain of links that reached it.
        var route = new Dictionary<string, (double Correction, List<SmartSyncEvidence> Path)> { [referenceId] = (0, []) };
        // Passes over all links repeat until one adds no camera, so the order of the links doesn't
        // block a route. The first route found to a camera is the one kept.
        for (var grown = true; grown;)
        {
            grown = false;
            foreach (var link in links)
                foreach (var (from, to, shift) in new[] { (link.FirstCameraId, link.SecondCameraId, (link.FirstRecordedTime - link.SecondRecordedTime).TotalSeconds),
                                                          (link.SecondCameraId, link.FirstCameraId, (link.SecondRecordedTime - link.FirstRecordedTime).TotalSeconds) })
                    if (route.TryGetValue(from, out var known) && !route.ContainsKey(to))
                    {
                        // Example: a main-camera photo recorded 90 s after the matching photo of
                        // camera B gives B a correction of +90. If a B photo is then recorded 60 s
                        // before its match on C, C gets 90 − 60 = 30.
                        route[to] = (known.Correction + shift, [.. known.Path, link]);
                        grown = true;
                    }
        }
        return [.. cameras.Select(camera =>
        {
            if (!route.TryGetValue(camera.Id, out var found))
                return new SmartSyncEstimate(camera.Id, SmartSyncStatus.NeedsMoreEvidence, SmartSyncConfidence.None, [],
                    "No shared moment linked this camera to the main clock. Adjust it manually, or try again with more photos.", null, null, 0);
            // The allowance grows with the chain: a camera reached through two links gets ±240
            // seconds.
            var uncertainty = LinkSeconds * found.Path.Count;
            // Names the cameras in between, so the description shows which cameras the estimate
            // depends on.
            var through = found.Path.SelectMany(l => new[] { l.FirstCameraId, l.SecondCameraId })
                .Where(id => id != referenceId && id != camera.Id).Distinct().Select(id => names.GetValueOrDefault(id, id)).ToList();
            var description = $"A likely shared moment suggests moving this camera {SmartSyncLanguage.FormatDuration(found.Correction)} {(found.Correction < 0 ? "earlier" : "later")}"
                + (through.Count == 0 ? "." : $", linked through {string.Join(", ", through)}.")
                + $" Allow about ±{SmartSyncLanguage.FormatDuration(uncertainty)}.";
            // A direct link rates Moderate and a chain rates Low. Both the correction and the
            // suggestion are set to the summed value.
            return new SmartSyncEstimate(camera.Id, SmartSyncStatus.ProvisionalConsensus, found.Path.Count == 1 ? SmartSyncConfidence.Moderate : SmartSyncConfidence.Low,
                found.Path, description, found.Correction, found.Correction, uncertainty);
        })];
    }

    // Moments agree when their corrections lie within twice the 30-second assumption of each other.
    static SmartSyncEstimate Corroborated(List<SmartSyncEvidence> evidence, string cameraId)
    {
        // In corroborate mode the main camera is always on the first side of a check, so this
        // camera's moments are those with it on the second side.
        var moments = evidence.Where(e => e.SecondCameraId == cameraId).ToList();
        if (moments.Count == 0)
            return new SmartSyncEstimate(cameraId, SmartSyncStatus.NeedsMoreEvidence, SmartSyncConfidence.None, [],
                "No moment matching the main clock was found within the 30-second assumption. Adjust this camera manually.", null, null, 0);
        var offsets = moments.Select(m => (m.FirstRecordedTime - m.SecondRecordedTime).TotalSeconds).Order().ToList();
        // Sorted offsets are split wherever the gap between neighbours exceeds 60 s. For example,
        // [−300, 10, 40, 55] forms the groups [−300] and [10, 40, 55].
        var groups = new List<List<double>> { new() { offsets[0] } };
        foreach (var offset in offsets.Skip(1))
            if (offset - groups[^1][^1] <= 2 * MomentSeconds) groups[^1].Add(offset); else groups.Add([offset]);
        // On ties MaxBy keeps the first group found, which is the one with the lower offsets.
        var largest = groups.MaxBy(g => g.Count)!;
        // The middle element, or the upper of the two middle ones for an even count: in the
        // example above, 40.
        var median = largest[largest.Count / 2];
        var amount = $"{SmartSyncLanguage.FormatDuration(median)} {(median < 0 ? "earlier" : "later")}";
        if (moments.Count == 1)
            return new SmartSyncEstimate(cameraId, SmartSyncStatus.ProvisionalConsensus, SmartSyncConfidence.Low, moments,
                $"One matching moment suggests moving this camera {amount}. More moments would confirm it.", median, median, MomentSeconds);
        // A majority has to agree. Strong also needs at least three agreeing moments and no
        // outlier group. In the example, 3 of 4 agree with two groups, so the result is Moderate
        // with an uncertainty of max(30, 22.5) = 30.
        if (largest.Count * 2 > offsets.Count)
            return new SmartSyncEstimate(cameraId, SmartSyncStatus.Estimated, largest.Count >= 3 && groups.Count == 1 ? SmartSyncConfidence.Strong : SmartSyncConfidence.Moderate, moments,
                $"{largest.Count} of {moments.Count} independent moments agree: move this camera {amount}.", median, median, Math.Max(MomentSeconds, (largest[^1] - largest[0]) / 2));
        // Without a majority no correction is set, and the median is offered only as a suggestion.
        return new SmartSyncEstimate(cameraId, SmartSyncStatus.Conflicting, SmartSyncConfidence.Low, moments,
            $"{moments.Count} moments disagree by up to {SmartSyncLanguage.FormatDuration(offsets[^1] - offsets[0])}. Inspect the matching moments before choosing an offset.",
            null, median, MomentSeconds);
    }

    sealed class Run(OpenRouterDecisionsClient reviewer, string cacheFolder, Func<SmartSyncPhoto, CancellationToken, Task<byte[]>> preview,
        SmartSyncRunOptions options, IReadOnlyList<SmartSyncPhoto> photos, IProgress<string>? progress, CancellationToken cancellation)
    {
        /// <summary>
        /// Maps the photo paths named in decisions back to their photos, ignoring case.
        /// </summary>
        readonly Dictionary<string, SmartSyncPhoto> byPath = photos.ToDictionary(p => p.Path, StringComparer.OrdinalIgnoreCase);
        public List<SmartSyncCheck> Checks { get; } = [];
        public List<SmartSyncEvidence> Evidence { get; } = [];
        public List<string> Warnings { get; } = [];
        public int PreviewFailures { get; private set; }

        // The best candidate that reaches a camera not yet linked to the main clock goes first; others only when none is left.
        public async Task ConnectAsync(IReadOnlyList<LocalVisualCandidate> candidates, IReadOnlyList<string> cameras, string referenceId)
        {
            // Each camera starts as its own group. The dictionary maps a camera to its parent, and
            // Root follows parents up to the group's representative.
            var group = cameras.ToDictionary(c => c, c => c);
            string Root(string camera) => group[camera] == camera ? camera : Root(group[camera]);
            // Candidates that involve a camera outside the list are dropped.
            var pending = candidates.Where(c => group.ContainsKey(c.First.CameraId) && group.ContainsKey(c.Second.CameraId)).ToList();
            // The loop runs until every camera shares one root or the candidates run out. Cameras
            // still apart then get no route in Connected.
            while (cameras.Select(Root).Distinct().Count() > 1)
            {
                // A candidate inside one group can't join anything new, so it is dropped before
                // each pick.
                pending.RemoveAll(c => Root(c.First.CameraId) == Root(c.Second.CameraId));
                if (pending.Count == 0) return;
                // The first remaining candidate that touches the main clock's group is preferred.
                // Otherwise the input order decides.
                var next = pending.FirstOrDefault(c => Root(c.First.CameraId) == Root(referenceId) || Root(c.Second.CameraId) == Root(referenceId)) ?? pending[0];
                pending.Remove(next);
                // On a match, the second camera's group is hung under the first camera's root, so
                // both groups then share that root.
                if (await CheckAsync([next.First], [next.Second]))
                    group[Root(next.Second.CameraId)] = Root(next.First.CameraId);
            }
        }

        // Independent moments: a candidate is skipped when its photos are within the window of a moment already found.
        public async Task CorroborateAsync(IReadOnlyList<LocalVisualCandidate> candidates, string cameraId, string referenceId)
        {
            // This is a deferred query that is evaluated again on each use, so it sees the
            // evidence the checks below add.
            var moments = Evidence.Where(e => e.SecondCameraId == cameraId);
            bool Used(SmartSyncPhoto photo) => moments.Any(m => m.FirstPath == photo.Path || m.SecondPath == photo.Path);

            // The photo with the one before and the one after it from the same camera, leaving out moments already found.
            List<SmartSyncPhoto> Sequence(SmartSyncPhoto photo)
            {
                // Example: with five photos of that camera, the first yields itself and the next
                // one, and the third yields the second to fourth photos.
                var own = photos.Where(p => p.CameraId == photo.CameraId && (p == photo || !Used(p))).OrderBy(p => p.RecordedTime).ToList();
                var at = own.IndexOf(photo);
                return own.GetRange(Math.Max(0, at - 1), Math.Min(own.Count, at + 2) - Math.Max(0, at - 1));
            }

            foreach (var candidate in candidates)
            {
                // The candidate is oriented so that main is the photo from the main camera.
                var (main, other) = candidate.First.CameraId == referenceId ? (candidate.First, candidate.Second) : (candidate.Second, candidate.First);
                // Pairs that don't link the main camera with this camera are skipped. The retry
                // loop stops at three moments, when the main photo has joined a moment, when the
                // other photo lies within 60 s of a found moment, or when a check adds nothing.
                if (main.CameraId != referenceId || other.CameraId != cameraId) continue;
                // A sequence can show a neighbouring moment; the candidate is then checked again without it.
                while (moments.Count() < MomentsPerCamera && !Used(main)
                    && !moments.Any(m => Math.Abs((m.SecondRecordedTime - other.RecordedTime).TotalSeconds) <= 2 * MomentSeconds)
                    && await CheckAsync(Sequence(main), Sequence(other))) { }
                if (moments.Count() >= MomentsPerCamera) return;
            }
        }

        async Task<bool> CheckAsync(IReadOnlyList<SmartSyncPhoto> first, IReadOnlyList<SmartSyncPhoto> second)
        {
            cancellation.ThrowIfCancellationRequested();
            // Cached checks count as well, so the limit caps checks and not only paid calls.
            if (Checks.Count >= options.MaximumComparisons)
                throw new OpenRouterLimitException($"The maximum of {options.MaximumComparisons:N0} comparisons was reached.");
            progress?.Report($"Checking a possible shared moment · {Checks.Count + 1:N0} of up to {options.MaximumComparisons:N0} comparisons…");
            // The key lists each side's paths in order. It is upper-cased to match the
            // case-insensitive comparisons used elsewhere, then hashed into a fixed-length file
            // name.
            var key = string.Join("|", first.Select(p => p.Path)) + ">" + string.Join("|", second.Select(p => p.Path));
            var cache = Path.Combine(cacheFolder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToUpperInvariant()))) + ".json");
            SmartSyncCheck? check = null;
            // A cache file that isn't valid JSON is ignored, and the question is asked again.
            if (File.Exists(cache))
                try { check = JsonSerializer.Deserialize<SmartSyncCheck>(await File.ReadAllTextAsync(cache, cancellation))! with { Cached = true }; }
                catch (JsonException) { }
            if (check is null)
            {
                var (firstImages, secondImages) = (await PreviewsAsync(first), await PreviewsAsync(second));
                // If either side has no usable preview, nothing is asked or recorded, so the
                // attempt does not count toward the limit.
                if (firstImages.Count == 0 || secondImages.Count == 0) return false;
                var decision = await reviewer.DecideAsync(firstImages, secondImages, cancellation);
                string? PathOf(string? id, IReadOnlyList<SmartSyncPhoto> side) => side.FirstOrDefault(p => p.Id == id)?.Path;
                // The reviewer answers with photo ids, which are looked up within their own side.
                // An unknown id gives null and makes SameMoment false.
                var (firstPath, secondPath) = (PathOf(decision.FirstId, first), PathOf(decision.SecondId, second));
                check = new SmartSyncCheck(first[0].CameraId, [.. first.Select(p => p.Path)], second[0].CameraId, [.. second.Select(p => p.Path)],
                    decision.SameMoment && firstPath is not null && secondPath is not null, firstPath, secondPath, decision.Confidence, decision.Reason);
                // The result is cached only when every preview loaded, so a check made on fewer
                // photos is asked again next time.
                if (firstImages.Count == first.Count && secondImages.Count == second.Count)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                    await File.WriteAllTextAsync(cache, JsonSerializer.Serialize(check), cancellation);
                }
            }
            Checks.Add(check);
            // Only a match between known photos that isn't already recorded becomes evidence. A
            // repeated match returns false, which ends the retry loops.
            if (!check.SameMoment || !byPath.TryGetValue(check.FirstPath!, out var a) || !byPath.TryGetValue(check.SecondPath!, out var b)
                || Evidence.Any(e => e.FirstPath == a.Path && e.SecondPath == b.Path)) return false;
            Evidence.Add(new SmartSyncEvidence(a.CameraId, a.Path, a.RecordedTime, b.CameraId, b.Path, b.RecordedTime, check.Confidence, check.Reason));
            return true;
        }

        /// <summary>
        /// A failed preview is counted and skipped, but cancellation still propagates.
        /// </summary>
        async Task<List<(string Id, byte[] Jpeg)>> PreviewsAsync(IReadOnlyList<SmartSyncPhoto> side)
        {
            var images = new List<(string Id, byte[] Jpeg)>();
            foreach (var photo in side)
                try { images.Add((photo.Id, await preview(photo, cancellation))); }
                catch (Exception error) when (error is not OperationCanceledException) { PreviewFailures++; }
            return images;
        }
    }
}
