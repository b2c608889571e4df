/*
 * Hosts the app's main shell around the shared LibrarySession taken from the running App. Three
 * page views are built once over that session, and the navigation buttons swap which one fills the
 * page area. Photos enter the session from the file dialog, the folder dialog or a drag-and-drop.
 * Every session Changed or StateChanged event refreshes the counts, status text and busy state,
 * which also locks input while work runs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public partial class MainWindow : Window
{
    readonly LibrarySession session;
    readonly RenameView rename;
    readonly MetadataView metadata;
    readonly SyncView sync;

    public MainWindow()
    {
        InitializeComponent();
        session = ((App)Application.Current).Session;
        rename = new RenameView(session);
        metadata = new MetadataView(session);
        sync = new SyncView(session);
        // Both events run the same refresh, so library edits and busy/idle switches update the
        // counts, status text and enabled buttons alike.
        session.Changed += (_, _) => UpdateStatus();
        session.StateChanged += (_, _) => UpdateStatus();
        ShowPage(rename, RenameNav, "Rename & Reorder", "Different cameras. One perfectly ordered story.");
        UpdateStatus();
        // Runs after UpdateStatus so the recovery notice overwrites the session status; the next
        // refresh replaces it again.
        if (session.Transactions.NeedsRecovery)
            GlobalStatus.Text = "An interrupted photo details edit needs recovery. Open History & restore.";
    }

    public Task AddPathsAsync(IEnumerable<string> paths) => session.AddPathsAsync(paths);

    void ShowPage(UserControl view, Button selected, string title, string subtitle)
    {
        PageContent.Content = view; PageTitle.Text = title; PageSubtitle.Text = subtitle;
        // Recolors all three navigation buttons on every switch so only the selected one stays
        // highlighted.
        foreach (var button in new[] { RenameNav, MetadataNav, SyncNav })
        {
            // ConvertFromString returns object, so the result is cast to Color? and falls back to
            // a fixed color if it is not a Color.
            button.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.ColorConverter.ConvertFromString(button == selected ? "#345C4C" : "#172E28")
                as System.Windows.Media.Color? ?? System.Windows.Media.Colors.Transparent);
            button.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.ColorConverter.ConvertFromString(button == selected ? "#FFFFFF" : "#C4D4CB")
                as System.Windows.Media.Color? ?? System.Windows.Media.Colors.White);
        }
    }
    void RenameNavClick(object sender, RoutedEventArgs e) => ShowPage(rename, RenameNav, "Rename & Reorder", "Different cameras. One perfectly ordered story.");
    void MetadataNavClick(object sender, RoutedEventArgs e) => ShowPage(metadata, MetadataNav, "Photo Details", "Find the right photos. Make precise changes. Keep the originals.");
    void SyncNavClick(object sender, RoutedEventArgs e) => ShowPage(sync, SyncNav, "Sync Camera Times", "One shared moment. Every camera on the same timeline.");

    async void AddImagesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Add photos",
            Filter = "Images|" + string.Join(';', MetadataReader.Extensions.Select(x => "*" + x)) + "|All files|*.*" };
        // Only a confirmed dialog adds files; a cancel or close gives false through
        // GetValueOrDefault.
        if (dialog.ShowDialog(this).GetValueOrDefault()) await session.AddPathsAsync(dialog.FileNames);
    }
    async void OpenFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Open a photo folder (including subfolders)", Multiselect = true };
        // Unlike the file paths, the chosen folders go to the session with an added true argument.
        if (dialog.ShowDialog(this).GetValueOrDefault()) await session.AddPathsAsync(dialog.FolderNames, true);
    }
    async void FilesDropped(object sender, DragEventArgs e)
    {
        // Drops are ignored while the session is busy, and the drop is marked handled only when it
        // carries a file list.
        if (!session.IsBusy && e.Data.GetData(DataFormats.FileDrop) is string[] files) { e.Handled = true; await session.AddPathsAsync(files); }
    }
    void IntegrationClick(object sender, RoutedEventArgs e) => new IntegrationWindow { Owner = this }.ShowDialog();
    void HistoryClick(object sender, RoutedEventArgs e)
    {
        if (!session.IsBusy) new HistoryWindow(session) { Owner = this }.ShowDialog();
    }
    void UpdateStatus()
    {
        LibraryCount.Text = $"{session.Assets.Count:N0} photos";
        // Counts distinct CameraId values, so photos from cameras A, A and B report 2 groups.
        CameraCount.Text = $"{session.Assets.Select(p => p.CameraId).Distinct().Count()} detected camera groups";
        GlobalStatus.Text = session.Status;
        Progress.Visibility = session.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        // Adding, opening and navigation stay disabled until the session is no longer busy.
        AddImages.IsEnabled = OpenFolder.IsEnabled = Navigation.IsEnabled = !session.IsBusy;
    }
    void WindowClosing(object sender, CancelEventArgs e)
    {
        // Refuses to close during an operation and reports why; rename state is saved only when
        // the close goes ahead.
        if (session.IsBusy) { e.Cancel = true; session.Report("Please wait for the active operation to finish."); return; }
        rename.SaveState();
    }
}
