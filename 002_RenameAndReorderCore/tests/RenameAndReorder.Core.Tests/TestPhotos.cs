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
        var folder = Path.Combine(Path.GetTempPath(), "ptf-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Jpeg(string path, SKColor color, params string[] tags)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new SKBitmap(16, 12);
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(color);
        using (var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 80))
            File.WriteAllBytes(path, data.ToArray());
        if (tags.Length > 0) Tag(path, tags);
        return path;
    }

    public static void Tag(string path, params string[] tags)
    {
        var info = new ProcessStartInfo(Tool.Executable) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-overwrite_original", "-n" }.Concat(tags.Select(t => "-" + t)).Append(path))
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errors);
    }

    public static PhotoAsset Asset(string path, string model, string? time, string? serial = null, string? lens = null) => new()
    {
        Path = path,
        Values = new Dictionary<string, object?> { ["IFD0:Model"] = model, ["Composite:SubSecDateTimeOriginal"] = time, ["ExifIFD:SerialNumber"] = serial, ["ExifIFD:LensModel"] = lens }
            .Where(v => v.Value is not null).ToDictionary(v => v.Key, v => JsonSerializer.SerializeToElement(v.Value), StringComparer.OrdinalIgnoreCase)
    };
}
