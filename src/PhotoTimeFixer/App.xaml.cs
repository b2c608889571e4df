using System.IO;
using System.Windows;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public partial class App : Application
{
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoTimeFixer");

    /// <summary>
    /// One session for the whole app; ImagePreview and MetadataWindow reach it through
    /// Application.Current.
    /// </summary>
    public LibrarySession Session { get; } =
        new(new ExifToolClient(Path.Combine(AppContext.BaseDirectory, "Tools", "exiftool.exe")), DataDirectory);

    // Paths on the command line come from Explorer's "Open in Photo Time Fixer" or a drop on the exe.
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        window.Show();
        // Runs after Show, so the window is already open while the command-line paths are added.
        if (e.Args.Length > 0) await window.AddPathsAsync(e.Args);
    }
}
