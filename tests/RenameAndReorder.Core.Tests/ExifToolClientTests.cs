/*
 * Runs real JPEGs built by TestPhotos through TestPhotos.Tool. The tests read camera identity and
 * capture time, write each edit mode and read the result back, and extract embedded previews.
 * Fixture tags are passed as Group:Tag=value, and "<=" takes a value from a file.
 */
using SkiaSharp;

namespace RenameAndReorder.Core.Tests;

public class ExifToolClientTests
{
    [Fact]
    public async Task Reads_camera_body_and_capture_time_with_subseconds_and_offset()
    {
        // Two Subject entries make a list tag.
        var path = TestPhotos.Jpeg(Path.Combine(TestPhotos.Folder(), "a.jpg"), SKColors.Teal,
            "IFD0:Make=Canon", "IFD0:Model=Canon EOS R5", "ExifIFD:SerialNumber=0123", "ExifIFD:LensModel=RF 24-70mm",
            "Composite:SubSecDateTimeOriginal=2024:05:01 10:00:00.25+02:00", "XMP-dc:Subject=a", "XMP-dc:Subject=b");

        var photo = Assert.Single(await TestPhotos.Tool.ReadAsync([path]));

        Assert.Equal(("Canon", "Canon EOS R5", "0123", "RF 24-70mm"), (photo.Make, photo.Model, photo.Serial, photo.Lens));
        // CameraId joins model and serial with " #".
        Assert.Equal("Canon EOS R5 #0123", photo.CameraId);
        // Subseconds .25 become 250 ms, and +02:00 becomes the offset.
        Assert.Equal(new PhotoTime(new DateTime(2024, 5, 1, 10, 0, 0).AddMilliseconds(250), TimeSpan.FromHours(2)), photo.Capture);
        // CaptureText uses dashes and a space before the offset, unlike the EXIF colon form it was
        // read from.
        Assert.Equal("2024-05-01 10:00:00.25 +02:00", photo.CaptureText);
        // List values read back joined with "; ".
        Assert.Equal("a; b", photo.Get("XMP-dc:Subject"));
        Assert.Equal("", photo.Warning);
        var details = photo.ToPhoto();
        // Time keys are "tag:" followed by group and tag.
        Assert.Contains("tag:ExifIFD:DateTimeOriginal", details.Times.Keys);
        Assert.Contains(details.Metadata, v => v is { Group: "IFD0", Tag: "Model", Value: "Canon EOS R5" });
    }

    [Fact]
    public async Task Writes_set_shift_add_remove_and_lists_and_refuses_unknown_fields()
    {
        var folder = TestPhotos.Folder();
        var path = TestPhotos.Jpeg(Path.Combine(folder, "b.jpg"), SKColors.Orange,
            "Composite:SubSecDateTimeOriginal=2024:05:01 10:00:00.5-07:00", "ExifIFD:ISO=200", "IFD0:Copyright=Old");
        MetadataEdit[] edits =
        [
            new("IFD0:Artist", EditMode.Set, "Ana Lima"),
            new("Composite:SubSecDateTimeOriginal", EditMode.ShiftTime, "-3630"),
            new("ExifIFD:ISO", EditMode.ShiftNumber, "100"),
            new("IFD0:Copyright", EditMode.Remove, ""),
            new("XMP-dc:Subject", EditMode.Set, "river; bridge"),
        ];

        await TestPhotos.Tool.WriteAsync([(path, edits)], Path.Combine(folder, "values"));

        var photo = Assert.Single(await TestPhotos.Tool.ReadAsync([path]));
        Assert.Equal("Ana Lima", photo.Get("IFD0:Artist"));
        Assert.Equal("2024-05-01 08:59:30.5 -07:00", photo.CaptureText);
        Assert.Equal("300", photo.Get("ExifIFD:ISO"));
        Assert.Equal("", photo.Get("IFD0:Copyright"));
        Assert.Equal("river; bridge", photo.Get("XMP-dc:Subject"));
        // An unknown tag fails the whole write with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            TestPhotos.Tool.WriteAsync([(path, [new MetadataEdit("IFD0:NoSuchTag", EditMode.Set, "x")])], Path.Combine(folder, "values")));
        // Validate checks the value against the mode and field: a time shift on a number tag, a
        // non-numeric number shift, and a date in dash form without seconds are each refused.
        Assert.Throws<ArgumentException>(() => new MetadataEdit("ExifIFD:ISO", EditMode.ShiftTime, "5").Validate());
        Assert.Throws<ArgumentException>(() => new MetadataEdit("ExifIFD:ISO", EditMode.ShiftNumber, "five").Validate());
        Assert.Throws<ArgumentException>(() => new MetadataEdit("ExifIFD:DateTimeOriginal", EditMode.Set, "2024-05-01 10:00").Validate());
    }

    [Fact]
    public async Task Extracts_the_embedded_preview_that_previews_show()
    {
        var folder = TestPhotos.Folder();
        var thumbnail = TestPhotos.Jpeg(Path.Combine(folder, "thumb.jpg"), SKColors.Red);
        // "<=" embeds the red JPEG's bytes as the thumbnail.
        var path = TestPhotos.Jpeg(Path.Combine(folder, "c.jpg"), SKColors.Blue, $"ThumbnailImage<={thumbnail}");

        // The extracted bytes must equal the embedded file exactly.
        Assert.Equal(await File.ReadAllBytesAsync(thumbnail), await TestPhotos.Tool.ExtractPreviewAsync(path, "ThumbnailImage"));
        // A preview type the file lacks yields an empty result rather than an error.
        Assert.Empty((await TestPhotos.Tool.ExtractPreviewAsync(path, "PreviewImage"))!);
        // A tag that is not a preview image is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => TestPhotos.Tool.ExtractPreviewAsync(path, "FileName"));
    }
}
