/*
 * Turns photos into unit-length embedding vectors with an ONNX image model, caches each vector on
 * disk, and also makes reduced JPEG previews. IndexAsync walks the photos in order. It reuses a
 * cached vector when the model file and the photo's path, size and modified time all match.
 * Otherwise it decodes the picture through DecodeAsync, runs Embed and saves the result.
 * DecodeAsync falls back to previews pulled out by the ExifTool client. The indexer owns its
 * inference session and releases it in Dispose.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using SkiaSharp;

namespace RenameAndReorder.Core;

/// <summary>
/// Completed counts photos handled so far, cached or freshly indexed, out of Total photos in the
/// run.
/// </summary>
public sealed record LocalVisualProgress(string Message, int Completed, int Total);

/// <summary>
/// Embeddings are keyed by each photo's full path, compared ignoring case. Failures hold the paths
/// as they were passed in.
/// </summary>
public sealed record LocalVisualIndex(IReadOnlyDictionary<string, float[]> Embeddings, IReadOnlyList<string> Failures, string DeviceLabel);

/// <summary>
/// Describes each photo with the local CLIP vision model (ONNX), for finding pictures of the same moment.
/// Pictures SkiaSharp can't decode (RAW, HEIC) are read through the preview embedded in them.
/// </summary>
public sealed class LocalVisualIndexer : IDisposable
{
    /// <summary>
    /// Per-channel values in red, green, blue order. Embed subtracts the mean and divides by the
    /// deviation after scaling each byte to the range 0–1.
    /// </summary>
    static readonly float[] Mean = [0.48145466f, 0.4578275f, 0.40821073f];
    static readonly float[] Deviation = [0.26862954f, 0.26130258f, 0.27577711f];
    /// <summary>
    /// Embedded preview tags tried in this order when the file itself won't decode. The first one
    /// that decodes is used.
    /// </summary>
    static readonly string[] PreviewTags = ["PreviewImage", "JpgFromRaw", "ThumbnailImage"];

    readonly ExifToolClient tool;
    readonly string cacheDirectory;
    readonly InferenceSession session;
    readonly string inputName, outputName, modelStamp;
    readonly int width, height;

    public LocalVisualIndexer(ExifToolClient tool, string modelPath, string cacheDirectory)
    {
        (this.tool, this.cacheDirectory) = (tool, cacheDirectory);
        // Created once and reused by every Embed call until Dispose.
        session = new InferenceSession(modelPath);
        var input = session.InputMetadata.First();
        inputName = input.Key;
        var dimensions = input.Value.Dimensions;
        (height, width) = (dimensions[2] > 0 ? dimensions[2] : 224, dimensions[3] > 0 ? dimensions[3] : 224);
        // Prefers an output named image_embeds and otherwise takes the model's first output.
        outputName = session.OutputMetadata.ContainsKey("image_embeds") ? "image_embeds" : session.OutputMetadata.Keys.First();
        var model = new FileInfo(modelPath);
        // This stamp is part of every cache key, so replacing, editing or moving the model file
        // makes all earlier cached vectors miss instead of mixing with new ones.
        modelStamp = $"{model.FullName}|{model.Length}|{model.LastWriteTimeUtc.Ticks}";
    }

    public async Task<LocalVisualIndex> IndexAsync(IReadOnlyList<PhotoAsset> photos, IProgress<LocalVisualProgress>? progress, CancellationToken cancellation)
    {
        var embeddings = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        var failures = new List<string>();
        Directory.CreateDirectory(cacheDirectory);
        for (var index = 0; index < photos.Count; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var file = new FileInfo(photos[index].Path);
            // The cache name is the hex SHA-256 of the model stamp plus the photo's full path,
            // size and modified ticks, so touching a photo gives it a new name. A missing photo
            // gets an empty name, which File.Exists reports as absent, so it falls through to the
            // failure branch.
            var cache = file.Exists ? Path.Combine(cacheDirectory, Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes($"{modelStamp}|{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}"))) + ".embedding") : "";
            if (File.Exists(cache))
            {
                // The cached bytes are the raw floats in this machine's byte order, exactly as the
                // write below stores them.
                embeddings[file.FullName] = MemoryMarshal.Cast<byte, float>(await File.ReadAllBytesAsync(cache, cancellation)).ToArray();
                progress?.Report(new("Reusing saved image features", index + 1, photos.Count));
                continue;
            }
            using var bitmap = file.Exists ? await DecodeAsync(file.FullName, cancellation) : null;
            // Nothing is cached for a photo that fails to decode, so it is tried again on the next
            // run.
            if (bitmap is null) { failures.Add(photos[index].Path); continue; }
            var embedding = Embed(bitmap);
            // Writing a .part file and then moving it over the cache name means an interrupted
            // write never leaves a truncated file under a name a later run would trust.
            await File.WriteAllBytesAsync(cache + ".part", MemoryMarshal.AsBytes(embedding.AsSpan()).ToArray(), cancellation);
            File.Move(cache + ".part", cache, true);
            embeddings[file.FullName] = embedding;
            progress?.Report(new("Indexing photos locally", index + 1, photos.Count));
        }
        return new LocalVisualIndex(embeddings, failures, "Local vision ran on this computer's processor");
    }

    /// <summary>A reduced JPEG with no metadata: what is sent for an AI decision.</summary>
    public async Task<byte[]> CreateJpegPreviewAsync(PhotoAsset photo, int maxSize, CancellationToken cancellation)
    {
        using var bitmap = await DecodeAsync(photo.Path, cancellation)
            ?? throw new IOException($"No preview could be made for {photo.FileName}.");
        // Scale is capped at 1, so previews are only shrunk and never enlarged. For example,
        // 6000×4000 with maxSize 1024 gives a scale of about 0.1707 and a 1024×682 result.
        // Math.Max keeps each side at least 1 pixel.
        var scale = Math.Min(1f, (float)maxSize / Math.Max(bitmap.Width, bitmap.Height));
        using var reduced = bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))), SKSamplingOptions.Default);
        using var image = SKImage.FromBitmap(reduced);
        // The JPEG is encoded from decoded pixels at quality 85, so no tags from the source file
        // are carried over.
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
        return data.ToArray();
    }

    async Task<SKBitmap?> DecodeAsync(string path, CancellationToken cancellation)
    {
        // Tries the file itself first. The embedded previews are read only when this returns null.
        var bitmap = SKBitmap.Decode(path);
        foreach (var tag in PreviewTags)
        {
            if (bitmap is not null) break;
            // A null or empty extraction is skipped, and so is one SkiaSharp can't decode; the
            // loop moves on to the next tag.
            if (await tool.ExtractPreviewAsync(path, tag, cancellation) is { Length: > 0 } preview) bitmap = SKBitmap.Decode(preview);
        }
        return bitmap;
    }

    // CLIP's preparation: fill the model's input size, crop the centre, normalise each channel.
    float[] Embed(SKBitmap bitmap)
    {
        // Scales so the image covers the model input on both sides. For example, 4000×3000 into
        // 224×224 gives a scale of max(0.056, 0.0747) = 0.0747, producing 299×224. Math.Max guards
        // against rounding landing below the target size.
        var scale = Math.Max((float)width / bitmap.Width, (float)height / bitmap.Height);
        using var resized = bitmap.Resize(new SKImageInfo(Math.Max(width, (int)Math.Ceiling(bitmap.Width * scale)), Math.Max(height, (int)Math.Ceiling(bitmap.Height * scale))),
            new SKSamplingOptions(SKCubicResampler.CatmullRom));
        // Centres the crop. In the example above, left = (299 − 224) / 2 = 37 and top = 0.
        var (left, top) = ((resized.Width - width) / 2, (resized.Height - height) / 2);
        var pixels = new float[3 * width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var color = resized.GetPixel(left + x, top + y);
                byte[] channels = [color.Red, color.Green, color.Blue];
                for (var c = 0; c < 3; c++)
                    pixels[(c * height + y) * width + x] = (channels[c] / 255f - Mean[c]) / Deviation[c];
            }
        using var input = OrtValue.CreateTensorValueFromMemory(pixels, [1, 3, height, width]);
        using var options = new RunOptions();
        using var outputs = session.Run(options, [inputName], [input], [outputName]);
        var vector = outputs[0].GetTensorDataAsSpan<float>().ToArray();
        // Scales the vector to unit length so that a plain dot product between two vectors gives
        // their cosine similarity. An all-zero output is returned unchanged to avoid dividing by
        // zero.
        var length = MathF.Sqrt(vector.Sum(v => v * v));
        return length > 0 ? [.. vector.Select(v => v / length)] : vector;
    }

    public void Dispose() => session.Dispose();
}
