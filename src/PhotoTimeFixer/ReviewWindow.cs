/*
 * Shows a prepared metadata batch for review before it is written. A header gives photo and change
 * counts plus any engine notes, a read-only grid lists each change, and a side pane shows the
 * selected row's photo and its before and after values. Apply runs the session's transaction apply
 * off the UI thread, clears the preview cache, reloads the session and closes the window with a
 * true dialog result. While applying, closing is refused. Closing a batch that is still in the
 * preview-ready state discards it through the session's transactions.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class ReviewWindow : Window
{
    private readonly LibrarySession session;
    private readonly MetadataBatch batch;
    private readonly Button apply;
    private readonly TextBlock status;
    /// <summary>
    /// True from the start of an apply until it ends. OnClosing cancels any close while it is set.
    /// </summary>
    private bool applying;

    public ReviewWindow(LibrarySession session, MetadataBatch batch)
    {
        this.session = session; this.batch = batch;
        Title = "Review changes · Photo Time Fixer"; Width = 1120; Height = 740; MinWidth = 820; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new TextBlock { Text = "A final look before you apply.", FontSize = 27, FontWeight = FontWeights.SemiBold });
        // N0 formats counts with group separators, so 1234 shows as "1,234" in an English culture.
        header.Children.Add(new TextBlock { Text = $"{batch.Count:N0} photos · {batch.Changes.Count:N0} changes · {batch.Unchanged:N0} unchanged photos skipped", Margin = new Thickness(0, 9, 0, 0) });
        header.Children.Add(new TextBlock { Text = "This preview was read from edited copies. Original files have not been changed. Verified originals are retained for restore.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Style = (Style)FindResource("Caption") });
        // Engine notes appear only when the batch has any. MaxHeight caps a long note at 70 units
        // so it cannot push the grid down.
        if (batch.Warnings.Length > 0) header.Children.Add(new TextBlock { Text = "Engine notes: " + batch.Warnings, TextWrapping = TextWrapping.Wrap, MaxHeight = 70, Margin = new Thickness(0, 10, 0, 0), Foreground = Brushes.DarkGoldenrod });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        // An empty batch leaves the button disabled, so nothing can be applied.
        apply = new Button { Content = $"Apply to {batch.Count:N0} photos  →", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(22, 11, 22, 11), IsEnabled = batch.Count > 0 };
        DockPanel.SetDock(apply, Dock.Right);
        apply.Click += ApplyClick;
        footer.Children.Add(apply);
        status = new TextBlock { Text = "Original backups stay in a hidden folder beside your photos.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,20,0) };
        footer.Children.Add(status);
        root.Children.Add(footer);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The detail pane keeps a fixed 220-unit width, and the star column gives the grid all
        // remaining space.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        var changes = new DataGrid { ItemsSource = batch.Changes, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Background = Brushes.White, BorderThickness = new Thickness(0), SelectionMode = DataGridSelectionMode.Single };
        changes.Columns.Add(new DataGridTextColumn { Header = "PHOTO", Binding = new Binding("FileName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        changes.Columns.Add(new DataGridTextColumn { Header = "FIELD", Binding = new Binding("Key"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        changes.Columns.Add(new DataGridTextColumn { Header = "BEFORE", Binding = new Binding("Before"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        changes.Columns.Add(new DataGridTextColumn { Header = "AFTER", Binding = new Binding("After"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Children.Add(changes);
        var detail = new StackPanel { Margin = new Thickness(16,0,0,0) };
        var preview = new ImagePreview { Height = 190 }; detail.Children.Add(preview);
        var name = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,0) }; detail.Children.Add(name);
        var details = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,0), Style = (Style)FindResource("Caption") }; detail.Children.Add(details);
        Grid.SetColumn(detail, 1); grid.Children.Add(detail);
        // Finds the asset whose path matches the change. FirstOrDefault yields null when none
        // matches, and that null goes to the preview. When the selection is cleared, SelectedItem
        // is not a change, so the pane keeps its last contents.
        changes.SelectionChanged += (_, _) => { if (changes.SelectedItem is MetadataChange change) { preview.Photo = session.Assets.FirstOrDefault(p => p.Path == change.Path); name.Text = change.FileName; details.Text = $"{change.Key}\n\nBefore\n{change.Before}\n\nAfter\n{change.After}"; } };
        // Selecting the first row fires the handler above, so the pane is filled as soon as the
        // window opens.
        if (batch.Changes.Count > 0) changes.SelectedIndex = 0;
        root.Children.Add(grid);
        Content = root;
        Closing += OnClosing;
    }

    /// <summary>
    /// An async void event handler, so every exception is caught inside; one that escapes would not
    /// reach any caller.
    /// </summary>
    private async void ApplyClick(object sender, RoutedEventArgs e)
    {
        // The flag is set and the button disabled before the first await, so a second click or a
        // close cannot interrupt the apply.
        applying = true; apply.IsEnabled = false;
        session.SetBusy(true, "Saving photo details…");
        // Progress is created on the UI thread and posts its callbacks back there, so reports from
        // the worker can safely update the status text.
        var progress = new Progress<string>(s => { status.Text = s; session.Report(s); });
        try
        {
            // Task.Run unwraps the returned task, so this await lasts until the apply itself
            // completes.
            await Task.Run(() => session.Transactions.ApplyAsync(batch, progress));
            ImagePreview.ClearCache();
            // A failed reload is handled on its own because the edits are already saved; the
            // window still closes with a true result.
            try { await session.ReloadAsync(null, null); }
            catch (Exception refreshError) { MessageBox.Show(this, "The edits were saved successfully, but the photo list could not refresh. Reopen the folder to refresh it.\n\n" + refreshError.Message, "Changes saved", MessageBoxButton.OK, MessageBoxImage.Information); }
            session.Report($"Updated {batch.Count:N0} photos. Originals are available in History & restore.");
            // The flag must be cleared before setting DialogResult, because that closes the window
            // and OnClosing would otherwise cancel the close.
            applying = false; DialogResult = true;
        }
        catch (Exception error) { status.Text = error.Message; MessageBox.Show(this, error.Message, "Photo Time Fixer", MessageBoxButton.OK, MessageBoxImage.Warning); apply.IsEnabled = batch.State == MetadataBatch.PreviewReady; }
        finally { applying = false; session.SetBusy(false, null); }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Refuses to close while an apply is running.
        if (applying) { e.Cancel = true; return; }
        // Only a batch still ready for preview is discarded; a batch in any other state is left as
        // it is.
        if (batch.State == MetadataBatch.PreviewReady)
        {
            // If the discard fails, the error is shown, but the window still closes.
            try { session.Transactions.Discard(batch); session.Report("Preview closed. Original photos were not changed."); }
            catch (Exception error) { MessageBox.Show(this, "The unused preview could not be cleaned up: " + error.Message); }
        }
    }
}
