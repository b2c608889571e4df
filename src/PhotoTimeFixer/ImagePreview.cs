/*
 * Displays a scaled-down picture of one photo, loading it asynchronously when Photo is set. The
 * file is decoded directly first; if that fails, previews embedded in the file are fetched through
 * ExifTool. Results, including failures stored as null, go into a static per-path cache that all
 * instances share until ClearCache.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>A photo's picture, decoded by WPF, or for RAW and other files it can't decode, the preview embedded in them.</summary>
public sealed class ImagePreview : UserControl
{
    static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    readonly Image image = new() { Stretch = Stretch.Uniform };
    PhotoAsset? photo;

    public ImagePreview() => Content = image;

    public PhotoAsset? Photo
    {
        get => photo;
        set
        {
            photo = value;
            image.Source = null;
            if (value is not null) _ = ShowAsync(value);
        }
    }

    public static void ClearCache() => Cache.Clear();

    async Task ShowAsync(PhotoAsset target)
    {
        if (!Cache.TryGetValue(target.Path, out var source))
        {
            source = await Task.Run(() => File.Exists(target.Path) ? Decode(File.ReadAllBytes(target.Path)) : null) ?? await EmbeddedAsync(target.Path);
            Cache[target.Path] = source;
        }
        // Skips the result if Photo changed while this load ran, so a slow load can't overwrite a
        // newer picture.
        if (photo == target) image.Source = source;
    }

    static async Task<ImageSource?> EmbeddedAsync(string path)
    {
        var tool = ((App)Application.Current).Session.Tool;
        // Tags are tried in this order; an empty or undecodable preview moves on to the next tag,
        // and an IOException ends the search.
        foreach (var tag in new[] { "PreviewImage", "JpgFromRaw", "ThumbnailImage" })
        {
            try
            {
                if (await tool.ExtractPreviewAsync(path, tag) is { Length: > 0 } bytes && Decode(bytes) is { } source) return source;
            }
            catch (IOException) { return null; }
        }
        return null;
    }

    static ImageSource? Decode(byte[] bytes)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 480;
            bitmap.StreamSource = new MemoryStream(bytes);
            bitmap.EndInit();
            // Decoded at 480 pixels wide, and frozen so that a bitmap built on a worker thread can
            // be shown on the UI thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception error) when (error is NotSupportedException or FileFormatException or InvalidOperationException or ArgumentException) { return null; }
    }
}
