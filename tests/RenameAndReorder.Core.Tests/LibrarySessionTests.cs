/*
 * Covers how LibrarySession gathers photos from files and folders. Each path is added once, work
 * copies, non-photos and unreadable files are skipped, and a status line and one Changed event
 * follow each add. It also checks that manual camera groups survive reloads and renames, and how
 * MetadataFilter matches pseudo-fields and tags.
 */
using SkiaSharp;

namespace RenameAndReorder.Core.Tests;

public class LibrarySessionTests
{
    [Fact]
    public async Task Loads_folders_with_subfolders_once_each_and_skips_what_is_not_an_original_photo()
    {
        var root = TestPhotos.Folder();
        var a = TestPhotos.Jpeg(Path.Combine(root, "a.jpg"), SKColors.Red, "IFD0:Make=Nikon");
        var b = TestPhotos.Jpeg(Path.Combine(root, "day 2", "b.JPG"), SKColors.Green);
        var c = TestPhotos.Jpeg(Path.Combine(root, "day 2", "late", "c.jpeg"), SKColors.Blue);
        // A file inside the work folder is a copy, so IsOriginalPhotoPath rejects it and loading
        // skips it.
        var copy = TestPhotos.Jpeg(Path.Combine(root, PhotoImportPaths.WorkFolderName, "a.preview.jpg"), SKColors.Red);
        // A non-photo extension is ignored without being counted as a failure.
        File.WriteAllText(Path.Combine(root, "notes.txt"), "not a photo");
        // An empty .jpg is a photo path that cannot be read; it is the "1 could not be read" in
        // the status.
        File.WriteAllBytes(Path.Combine(root, "empty.jpg"), []);
        // The session's own storage folder is separate from the photo root.
        var session = new LibrarySession(TestPhotos.Tool, TestPhotos.Folder());
        var changes = 0;
        session.Changed += (_, _) => changes++;

        await session.AddPathsAsync([root]);
        // Repeating a and root adds nothing new, so the status reports 0 added while the
        // unreadable file is counted again.
        await session.AddPathsAsync([a, root]);

        Assert.Equal([a, b, c], session.Assets.Select(p => p.Path));
        Assert.Equal("Nikon", session.Assets[0].Make);
        Assert.Equal("Added 0 photos. 1 could not be read.", session.Status);
        Assert.False(session.IsBusy);
        // One Changed event per AddPathsAsync call, even when it added no photos.
        Assert.Equal(2, changes);
        Assert.False(PhotoImportPaths.IsOriginalPhotoPath(copy));
        Assert.True(PhotoImportPaths.IsOriginalPhotoPath(a));

        session.Remove([b]);
        Assert.Equal([a, c], session.Assets.Select(p => p.Path));
        session.Clear();
        Assert.Empty(session.Assets);
        // Without subfolders, only a.jpg in the root is loaded.
        await session.AddPathsAsync([root], includeSubfolders: false);
        Assert.Equal([a], session.Assets.Select(p => p.Path));
    }

    [Fact]
    public async Task Reload_keeps_manual_camera_groups_and_carries_them_to_renamed_paths()
    {
        var folder = TestPhotos.Folder();
        var a = TestPhotos.Jpeg(Path.Combine(folder, "a.jpg"), SKColors.Red, "IFD0:Model=X100");
        var b = TestPhotos.Jpeg(Path.Combine(folder, "b.jpg"), SKColors.Green, "IFD0:Model=X100");
        var session = new LibrarySession(TestPhotos.Tool, TestPhotos.Folder());
        await session.AddPathsAsync([a, b]);

        // The group name is trimmed before use, as the reload shows "Second body".
        session.AssignCameraGroup([a], " Second body ");
        await session.ReloadAsync(null, null);
        // The manual group replaces the model-based id for a, while b keeps "X100".
        Assert.Equal(["Second body", "X100"], session.Assets.Select(p => p.CameraId));

        var renamed = Path.Combine(folder, "001.jpg");
        File.Move(a, renamed);
        // The dictionary maps new paths to groups so a renamed file keeps its manual group.
        await session.ReloadAsync([renamed, b], new Dictionary<string, string> { [renamed] = "Second body" });
        Assert.Equal([(renamed, "Second body"), (b, "X100")], session.Assets.Select(p => (p.Path, p.CameraId)));

        // Null clears the manual group, so the id falls back to the model.
        session.AssignCameraGroup([renamed], null);
        Assert.Equal("X100", session.Assets[0].CameraId);
    }

    [Fact]
    public void Filters_match_file_name_camera_lens_and_tags_ignoring_case()
    {
        // Fixture: path, model, capture time, serial and lens.
        var photo = TestPhotos.Asset("/p/IMG_0042.jpg", "Canon EOS R6", "2024:05:01 10:00:00", "77", "RF 50mm F1.8");

        // $filename Contains matches case-insensitively, while Equals needs the whole name, so
        // "img_00" fails.
        Assert.True(new MetadataFilter("$filename", FilterOperator.Contains, "img_00").Matches(photo));
        Assert.False(new MetadataFilter("$filename", FilterOperator.Equals, "img_00").Matches(photo));
        // $camera compares against CameraId, model plus " #" and serial.
        Assert.True(new MetadataFilter("$camera", FilterOperator.Equals, "canon eos r6 #77").Matches(photo));
        Assert.True(new MetadataFilter("$lens", FilterOperator.Contains, "50MM").Matches(photo));
        Assert.False(new MetadataFilter("$lens", FilterOperator.Contains, "85mm").Matches(photo));
        Assert.True(new MetadataFilter("ExifIFD:SerialNumber", FilterOperator.Equals, "77").Matches(photo));
        // A tag the photo lacks matches nothing, even a one-letter Contains.
        Assert.False(new MetadataFilter("IFD0:Artist", FilterOperator.Contains, "a").Matches(photo));
        // ToString quotes the value after the field and operator.
        Assert.Equal("$camera contains \"EOS\"", new MetadataFilter("$camera", FilterOperator.Contains, "EOS").ToString());
    }
}
