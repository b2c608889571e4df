/*
 * Builds the picture files the tests run on. Draw renders a SkiaSharp canvas to a JPEG and, when
 * tags are given, Tag writes them through an ExifTool process. Folder hands out a fresh temporary
 * directory on each call, and Asset builds a PhotoAsset in memory with no file behind it.
 */
using System.Diagnostics;
using System.Text.Json;
using RenameAndReorder.Core;
using SkiaSharp;

namespace RenameAndReorder.Core.Tests;

/// <summary>Photos made by the tests: small JPEGs drawn with SkiaSharp, tagged with the real ExifTool.</summary>
static class TestPhotos
{
    public static ExifToolClient Tool { get; } = new("/usr/bin/exiftool");

    public static string Folder()
    {
        // A new GUID per call keeps every shoot, session and cache in its own empty folder.
        var folder = Path.Combine(Path.GetTempPath(), "ptf-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Jpeg(string path, SKColor color, params string[] tags) => Draw(path, 16, 12, canvas => canvas.Clear(color), tags);

    /// <summary>A picture of one scene: blocks of colour laid out by the scene number; a shade washes it lighter, as another camera would.</summary>
    public static string Scene(string path, int scene, byte shade, params string[] tags) => Draw(path, 320, 240, canvas =>
    {
        // Seeding with the scene number makes every camera draw the same background and five
        // blocks for a scene.
        var random = new Random(scene);
        SKColor Colour() => new((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        canvas.Clear(Colour());
        for (var block = 0; block < 5; block++)
            canvas.DrawRect(random.Next(240), random.Next(160), 40 + random.Next(120), 40 + random.Next(80), new SKPaint { Color = Colour() });
        // A white overlay with alpha equal to the shade: 0 leaves the picture unchanged, and 60
        // lightens it by about a quarter.
        canvas.DrawColor(new SKColor(255, 255, 255, shade), SKBlendMode.SrcOver);
    }, tags);

    static string Draw(string path, int width, int height, Action<SKCanvas> draw, string[] tags)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap)) draw(canvas);
        using (var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 85))
            File.WriteAllBytes(path, data.ToArray());
        if (tags.Length > 0) Tag(path, tags);
        return path;
    }

    public static string VisionModel
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "vision", "clip-vision.onnx"))) directory = directory.Parent!;
            return Path.Combine(directory.FullName, "stubs", "vision", "clip-vision.onnx");
        }
    }

    public static void Tag(string path, params string[] tags)
    {
        var info = new ProcessStartInfo(Tool.Executable) { RedirectStandardOutput = true, RedirectStandardError = true };
        // The arguments are -overwrite_original and -n, then each tag with a leading dash, then
        // the path. With -n, ExifTool writes values as given, without print conversion.
        foreach (var argument in new[] { "-overwrite_original", "-n" }.Concat(tags.Select(t => "-" + t)).Append(path))
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Standard error is read to the end before waiting, and it becomes the assertion message
        // if ExifTool exits non-zero.
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errors);
    }

    /// <summary>
    /// Null values are dropped and the rest are stored as JsonElements under case-insensitive keys.
    /// </summary>
    public static PhotoAsset Asset(string path, string model, string? time, string? serial = null, string? lens = null) => new()
    {
        Path = path,
        Values = new Dictionary<string, object?> { ["IFD0:Model"] = model, ["Composite:SubSecDateTimeOriginal"] = time, ["ExifIFD:SerialNumber"] = serial, ["ExifIFD:LensModel"] = lens }
            .Where(v => v.Value is not null).ToDictionary(v => v.Key, v => JsonSerializer.SerializeToElement(v.Value), StringComparer.OrdinalIgnoreCase)
    };
}
