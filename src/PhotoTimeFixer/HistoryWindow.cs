/*
 * Lists the edit history kept by the session's transaction store and runs its two file operations:
 * restoring one entry's originals, and recovering an interrupted edit. Both go through RunAsync.
 * It marks the shared session busy, does the file work on a worker thread, drops cached previews
 * and rereads every loaded photo. It then refreshes the grid, the recovery banner and the status.
 * The restore button is enabled only for an entry not yet restored, while nothing is busy and no
 * recovery is pending.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>Applied photo details edits, newest first, each restorable; and the recovery of an interrupted edit.</summary>
public sealed class HistoryWindow : Window
{
    /// <summary>
    /// Read-only view of a history entry for the grid columns; Applied uses the current culture's
    /// short date and time pattern.
    /// </summary>
    sealed record Row(EditHistoryEntry Entry)
    {
        public string Applied => Entry.Applied.ToString("g");
        public string Title => Entry.Title;
        public int Photos => Entry.Files.Count;
        public string State => Entry.Restored ? "Originals restored" : "Applied";
    }

    private readonly LibrarySession session;
    private readonly DataGrid grid;
    private readonly Button restore;
    /// <summary>
    /// Banner that is visible only while the transaction store reports that recovery is needed.
    /// </summary>
    private readonly Border recovery;
    private readonly TextBlock status;

    public HistoryWindow(LibrarySession session)
    {
        this.session = session;
        Title = "History & restore · Photo Time Fixer"; Width = 900; Height = 600; MinWidth = 640; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new TextBlock { Text = "History & restore", FontSize = 27, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Every applied photo details edit keeps its verified originals in a hidden folder beside your photos. Restore puts them back in place.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Style = (Style)FindResource("Caption") });
        var recover = new Button { Content = "Recover now", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(16, 0, 0, 0) };
        // Recovery takes the same RunAsync path as a restore, so previews and the photo list are
        // refreshed afterward too.
        recover.Click += async (_, _) => await RunAsync("Recovering the interrupted edit…", () => { session.Transactions.Recover(); return "Recovery complete. The original photos are back in place."; });
        var recoveryRow = new DockPanel();
        DockPanel.SetDock(recover, Dock.Right);
        recoveryRow.Children.Add(recover);
        recoveryRow.Children.Add(new TextBlock { Text = "An interrupted photo details edit needs recovery. Recovery puts every original back and removes the unused copies.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        recovery = new Border { Child = recoveryRow, Background = new SolidColorBrush(Color.FromRgb(251, 240, 220)), CornerRadius = new CornerRadius(8), Padding = new Thickness(15), Margin = new Thickness(0, 14, 0, 0) };
        header.Children.Add(recovery);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        restore = new Button { Content = "Restore originals", Style = (Style)FindResource("PrimaryButton"), IsEnabled = false };
        restore.Click += RestoreClick;
        DockPanel.SetDock(restore, Dock.Right);
        footer.Children.Add(restore);
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center };
        footer.Children.Add(status);
        root.Children.Add(footer);

        grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Background = Brushes.White, BorderThickness = new Thickness(0), SelectionMode = DataGridSelectionMode.Single };
        grid.Columns.Add(new DataGridTextColumn { Header = "APPLIED", Binding = new Binding(nameof(Row.Applied)), Width = 150 });
        grid.Columns.Add(new DataGridTextColumn { Header = "EDIT", Binding = new Binding(nameof(Row.Title)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "PHOTOS", Binding = new Binding(nameof(Row.Photos)), Width = 80 });
        grid.Columns.Add(new DataGridTextColumn { Header = "STATE", Binding = new Binding(nameof(Row.State)), Width = 150 });
        // Checked again on every selection change: a restored entry, a busy session or a pending
        // recovery each keep the button disabled.
        grid.SelectionChanged += (_, _) => restore.IsEnabled = grid.SelectedItem is Row { Entry.Restored: false } && !session.IsBusy && !session.Transactions.NeedsRecovery;
        root.Children.Add(grid);
        Content = root;
        Refresh();
    }

    private void Refresh()
    {
        // Rebuilt from the store on each call, so the State column shows restores done since the
        // last refresh.
        grid.ItemsSource = session.Transactions.History.Select(e => new Row(e)).ToList();
        recovery.Visibility = session.Transactions.NeedsRecovery ? Visibility.Visible : Visibility.Collapsed;
        status.Text = grid.Items.Count == 0 ? "No photo details edits have been applied yet." : "Select an edit to restore its original photos.";
    }

    private async void RestoreClick(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not Row row) return;
        // Nothing happens unless the user confirms, because a restore replaces the files' current
        // contents.
        if (MessageBox.Show(this, $"Put the {row.Photos:N0} original photos of “{row.Title}” back in place? Changes made to these files since then are replaced.", "Restore originals", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Created on the UI thread, so reports raised during the worker-thread restore reach the
        // status line on the UI thread.
        var progress = new Progress<string>(s => { status.Text = s; session.Report(s); });
        await RunAsync("Restoring original photos…", () => { session.Transactions.Restore(row.Entry, progress); return $"Restored {row.Photos:N0} original photos."; });
    }

    private async Task RunAsync(string working, Func<string> operation)
    {
        // Ignored while another operation has the session busy; this also covers a second click
        // that arrives before the first one finishes.
        if (session.IsBusy) return;
        restore.IsEnabled = false;
        session.SetBusy(true, working);
        try
        {
            // The operation runs off the UI thread and returns the message to report on success.
            // An exception from it or from the reload is shown in a message box. The finally block
            // clears the busy flag and refreshes in every case.
            var done = await Task.Run(operation);
            // The files on disk have changed, so previews decoded from the old bytes are dropped
            // before the photos are read again.
            ImagePreview.ClearCache();
            // With no paths and no groups, the reload rereads the current photos and keeps each
            // photo's manual camera group.
            await session.ReloadAsync(null, null);
            // Reported after the reload, so this message replaces any status the reload set.
            session.Report(done);
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Photo Time Fixer", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { session.SetBusy(false); Refresh(); status.Text = session.Status; }
    }
}
