/*
 * Builds, previews and applies a numbered rename of the photos held by a shared LibrarySession,
 * and offers undo and recovery for those batches. Each session change copies the assets into a
 * local photo list and rebuilds the preview with RenamePlanner.Build, using options read from the
 * form controls. Option edits are debounced by a timer before the preview is rebuilt. Rename, undo
 * and recover all pass through RunOperation, which marks this view and the session busy, does the
 * file work on a background thread, then reloads the session from the returned paths. Options
 * persist to a JSON file in the app data directory and are restored during construction.
 */
using RenameAndReorder.Core;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenameAndReorder;

public partial class RenameView : UserControl
{
    readonly LibrarySession session;
    readonly List<Photo> photos = [];
    readonly RenameService renamer = new(App.DataDirectory);
    /// <summary>
    /// Each option change restarts this timer, so the preview is rebuilt only after 160 ms with no
    /// further edits.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
    readonly SemaphoreSlim importGate = new(1, 1);
    /// <summary>
    /// Null whenever the options fail to parse; RenameClick applies only a plan that reports
    /// CanApply.
    /// </summary>
    RenamePlan? plan;
    /// <summary>
    /// ready stays false until the constructor has wired everything, so control events raised by
    /// InitializeComponent or LoadPreferences cannot rebuild the preview; busy is true for the
    /// length of a RunOperation.
    /// </summary>
    bool ready, busy;
    /// <summary>
    /// Appended to the preview note when positive and reset to zero by ClearClick.
    /// </summary>
    int skippedImports;
    string PreferencePath => Path.Combine(App.DataDirectory, "preferences.json");
    public bool IsBusy => busy;

    public RenameView(LibrarySession session)
    {
        this.session = session;
        InitializeComponent();
        SortBox.ItemsSource = SortField.Standard;
        SortBox.SelectedIndex = 0;
        // SortBox must already hold the standard fields here, so that a saved sort key can be
        // selected.
        LoadPreferences();
        previewTimer.Tick += (_, _) => { previewTimer.Stop(); RefreshPreview(); };
        session.Changed += (_, _) => LoadSession();
        session.StateChanged += (_, _) => { if (ready) UpdateActions(); };
        ready = true;
        LoadSession();
        RefreshPreview();
        // A journal left by an earlier interrupted batch is reported at startup; UpdateActions
        // also keeps Rename disabled while it exists.
        if (renamer.HasPending)
        {
            StatusText.Text = "An interrupted rename needs recovery.";
            StatusSubtext.Text = "Use Recover to safely finish recovery before starting another batch.";
        }
    }

    /// <summary>
    /// UpdateSortFields runs before the refresh so that the sort list includes tag fields from the
    /// newly loaded photos.
    /// </summary>
    void LoadSession()
    {
        photos.Clear();
        photos.AddRange(session.Assets.Select(p => p.ToPhoto()));
        UpdateSortFields();
        RefreshPreview();
    }

    public Task AddPathsAsync(IEnumerable<string> paths) => session.AddPathsAsync(paths);

    /// <summary>
    /// Adds one sort field for each distinct "tag:" time key across all photos, labelled without
    /// the four-character prefix, so "tag:X" appears as "X". The previous key is kept if it still
    /// exists; otherwise the first field is selected.
    /// </summary>
    void UpdateSortFields()
    {
        var selectedKey = (SortBox.SelectedItem as SortField)?.Key ?? "capture";
        var tagSorts = photos.SelectMany(p => p.Times.Keys).Where(k => k.StartsWith("tag:", StringComparison.Ordinal)).Distinct().OrderBy(k => k)
            .Select(k => new SortField(k, k[4..])).ToList();
        var fields = SortField.Standard.Concat(tagSorts).ToList();
        SortBox.ItemsSource = fields;
        SortBox.SelectedItem = fields.FirstOrDefault(f => f.Key == selectedKey) ?? fields[0];
    }
    /// <summary>
    /// Throws ArgumentException on unusable input. RefreshPreview catches it and shows the message
    /// in place of a preview.
    /// </summary>
    RenameOptions ReadOptions()
    {
        if (!long.TryParse(StartBox.Text, out var start) || !long.TryParse(StepBox.Text, out var step) || !int.TryParse(DigitsBox.Text, out var digits))
            throw new ArgumentException("Start, step, and digits must be whole numbers.");
        var assumed = TimeSpan.Zero;
        if (NormalizeBox.IsChecked == true)
        {
            var text = OffsetBox.Text.Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"^[+-]\d{2}:\d{2}$") || !TimeSpan.TryParseExact(text[1..], @"hh\:mm", CultureInfo.InvariantCulture, out assumed) || assumed > TimeSpan.FromHours(14))
                throw new ArgumentException("Use a UTC offset between -14:00 and +14:00, for example -07:00.");
            if (text[0] == '-') assumed = -assumed;
        }
        return new() {
            BaseName = BaseNameBox.Text.Trim(), Style = (NumberStyle)Math.Max(0, StyleBox.SelectedIndex), Start = start, Step = step, Digits = digits,
            Separator = new[] { "_", "-", " ", "" }[Math.Max(0, SeparatorBox.SelectedIndex)], Template = TemplateBox.Text,
            SortKey = (SortBox.SelectedItem as SortField)?.Key ?? "capture", Descending = DirectionBox.SelectedIndex == 1,
            GroupByCamera = GroupCameraBox.IsChecked == true, MissingTime = (MissingTimePolicy)Math.Max(0, MissingBox.SelectedIndex),
            NormalizeOffsets = NormalizeBox.IsChecked == true, AssumedOffset = assumed };
    }

    /// <summary>
    /// Rename is disabled at once so that a plan built from older options cannot be applied during
    /// the debounce.
    /// </summary>
    void OptionsChanged(object sender, RoutedEventArgs e) { if (!ready || busy) return; RenameButton.IsEnabled = false; previewTimer.Stop(); previewTimer.Start(); }
    void RefreshPreview()
    {
        if (!ready || busy) return;
        TemplatePanel.Visibility = StyleBox.SelectedIndex == (int)NumberStyle.CustomTemplate ? Visibility.Visible : Visibility.Collapsed;
        // The separator applies only to styles up to ResumeNumberedStrip in enum order.
        SeparatorBox.IsEnabled = StyleBox.SelectedIndex <= (int)NumberStyle.ResumeNumberedStrip;
        var selected = (PreviewGrid.SelectedItem as RenameRow)?.Photo.Path;
        try
        {
            var options = ReadOptions();
            plan = RenamePlanner.Build(photos, options);
            PreviewGrid.ItemsSource = plan.Rows;
            EmptyPanel.Visibility = photos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CountText.Text = $"{Plural(photos.Count, "image")} · {Plural(photos.Select(p => p.CameraIdentity).Distinct().Count(), "camera")} · {Plural(photos.Select(p => p.Folder).Distinct().Count(), "folder")}";
            if (selected != null) PreviewGrid.SelectedItem = plan.Rows.FirstOrDefault(r => r.Photo.Path == selected);
            var included = plan.Rows.FirstOrDefault(r => !r.Excluded);
            // Shows the first included row's new name. If there is none, it plans a single
            // synthetic photo with a fixed capture time, so the example still reflects the current
            // settings.
            ExampleText.Text = included?.NewName ?? RenamePlanner.Build([new Photo { Path = Path.Combine(App.DataDirectory, "example.jpg"), Times = { ["capture"] = new(new DateTime(2026, 1, 1, 12, 0, 0)) } }], options).Rows.FirstOrDefault()?.NewName ?? "Check your settings";
            var missing = plan.Rows.Count(r => r.Missing);
            var changed = plan.Rows.Count(r => r.Changes);
            if (plan.Errors.Count > 0)
            {
                // Only the first planner error is displayed.
                StatusText.Text = plan.Errors[0]; StatusText.Foreground = Brushes.Firebrick; StatusSubtext.Text = "Resolve the highlighted issue before renaming.";
            }
            else
            {
                StatusText.Foreground = (Brush)FindResource("Ink");
                StatusText.Text = photos.Count == 0 ? "Ready when you are." : $"{changed:N0} images ready to rename";
                StatusSubtext.Text = missing > 0 ? $"{missing:N0} images lack the selected timestamp. Review their status in the preview." : "Your photos and their saved details are preserved.";
            }
            PreviewNote.Text = options.NormalizeOffsets ? $"UTC sorting enabled. Times shown as recorded; missing offsets use {OffsetBox.Text}. Ties use the original filename." : "Camera times compare as recorded, including subseconds. Ties use the original filename.";
            if (skippedImports > 0) PreviewNote.Text += $" {skippedImports} files could not be added.";
        }
        catch (Exception error) { plan = null; StatusText.Text = error.Message; StatusText.Foreground = Brushes.Firebrick; StatusSubtext.Text = "Check your settings to update the preview."; }
        UpdateActions();
    }
    void UpdateActions()
    {
        // Rename requires an idle view and session, no pending journal, and a plan that can be
        // applied.
        RenameButton.IsEnabled = !busy && !session.IsBusy && !renamer.HasPending && plan?.CanApply == true;
        RenameButton.Content = plan?.CanApply == true ? $"Rename {plan.Rows.Count(r => r.Changes):N0} images  →" : "Rename images  →";
        // Any exception raised while reading CanUndo simply disables Undo.
        try { UndoButton.IsEnabled = !busy && !session.IsBusy && renamer.CanUndo; } catch { UndoButton.IsEnabled = false; }
        RecoverButton.Visibility = renamer.HasPending ? Visibility.Visible : Visibility.Collapsed;
        RecoverButton.IsEnabled = !busy && !session.IsBusy;
        RemoveButton.IsEnabled = !busy && !session.IsBusy && PreviewGrid.SelectedItems.Count > 0;
        ClearButton.IsEnabled = !busy && !session.IsBusy && photos.Count > 0;
    }
    /// <summary>
    /// Formats with culture-specific grouping and adds "s" unless n is 1, so 1 gives "1 image" and
    /// 0 gives "0 images".
    /// </summary>
    internal static string Plural(int n, string word) => $"{n:N0} {word}{(n==1?"":"s")}";

    void SetBusy(bool value, string? message = null)
    {
        // The busy flag is mirrored to the session so that session-wide checks elsewhere see this
        // operation.
        busy = value; session.SetBusy(value); OptionsPanel.IsEnabled = AddButton.IsEnabled = FolderButton.IsEnabled = !value;
        BusyBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed; if (message != null) StatusText.Text = message; UpdateActions();
    }
    async void AddClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Choose images to rename",
            Filter = "Images|" + string.Join(';', MetadataReader.Extensions.Select(ext => "*" + ext)) + "|All files|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) await AddPathsAsync(dialog.FileNames);
    }
    async void FolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Add images from a folder (including subfolders)", Multiselect = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) await AddPathsAsync(dialog.FolderNames);
    }
    async void FilesDropped(object sender, DragEventArgs e)
    {
        if (busy || session.IsBusy) return;
        // Drops that carry no file list are left unhandled.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true; await AddPathsAsync(paths);
    }
    void RemoveClick(object sender, RoutedEventArgs e)
    {
        if (session.IsBusy) return;
        // Paths are collected into a case-insensitive set before being handed to the session.
        var paths = PreviewGrid.SelectedItems.Cast<RenameRow>().Select(r => r.Photo.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        session.Remove(paths);
    }
    void ClearClick(object sender, RoutedEventArgs e) { if (!session.IsBusy) { session.Clear(); skippedImports = 0; } }

    async void RenameClick(object sender, RoutedEventArgs e)
    {
        if (session.IsBusy) return;
        // Flushes any pending debounced edit so that the applied plan matches the controls as they
        // are now.
        previewTimer.Stop(); RefreshPreview();
        if (plan?.CanApply != true || renamer.HasPending) return;
        SavePreferences();
        // Captured locally so that later refreshes, which reassign plan, cannot change what the
        // background task applies.
        var currentPlan = plan;
        // Excluded rows keep their current path, so the reload list covers every row, renamed or
        // not.
        var allTargets = currentPlan.Rows.Select(r => r.Excluded ? r.Photo.Path : r.TargetPath).ToArray();
        // Manual camera IDs are keyed by the path each file will have once the batch finishes, so
        // ReloadAsync can reattach them.
        var renamedGroups = currentPlan.Rows.Where(r => r.Photo.ManualCameraId != null).ToDictionary(r => r.Excluded ? r.Photo.Path : r.TargetPath, r => r.Photo.ManualCameraId!, StringComparer.OrdinalIgnoreCase);
        await RunOperation(() => { renamer.Apply(currentPlan, Progress()); return allTargets; }, "Renaming images…", "Rename complete. You can undo this batch.", renamedGroups);
    }
    async void UndoClick(object sender, RoutedEventArgs e) => await RunOperation(() => renamer.Undo(Progress()), "Restoring original names…", "Original names restored.");
    async void RecoverClick(object sender, RoutedEventArgs e) => await RunOperation(() => renamer.Recover(Progress()), "Recovering the interrupted rename…", "Recovery complete. Review the files before continuing.");
    /// <summary>
    /// A new reporter is created for each operation. Report posts to the UI dispatcher because the
    /// operation runs on a thread-pool thread.
    /// </summary>
    IProgress<string> Progress() => new DispatcherProgress(Dispatcher, message => StatusText.Text = message);
    sealed class DispatcherProgress(System.Windows.Threading.Dispatcher dispatcher, Action<string> action) : IProgress<string>
    { public void Report(string value) => dispatcher.BeginInvoke(() => action(value)); }
    async Task RunOperation(Func<IReadOnlyList<string>> operation, string working, string success, IReadOnlyDictionary<string, string>? renamedGroups = null)
    {
        if (session.IsBusy) return;
        // File names are not changed while the session's transaction log still needs recovery.
        if (session.Transactions.NeedsRecovery) { MessageBox.Show(Window.GetWindow(this), "Recover the interrupted photo details edit in History & restore before changing filenames.", "Recovery needed"); return; }
        SetBusy(true, working);
        try
        {
            // The operation returns the paths the session should reload afterwards.
            var targets = await Task.Run(operation);
            await session.ReloadAsync(targets, renamedGroups);
            photos.Clear(); photos.AddRange(session.Assets.Select(p => p.ToPhoto()));
            // Busy must be cleared before RefreshPreview, which returns early while busy.
            SetBusy(false);
            UpdateSortFields();
            RefreshPreview();
            // Set after the refresh, because RefreshPreview overwrites StatusText.
            StatusText.Text = success;
        }
        catch (Exception error)
        {
            SetBusy(false);
            RefreshPreview();
            // The message depends on whether the failed operation left a pending journal behind.
            StatusText.Text = renamer.HasPending ? "Recovery is needed. Your journal has been saved." : "No rename completed. Review the error.";
            MessageBox.Show(Window.GetWindow(this), error.Message, "Photo Time Fixer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }
    void PreviewSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        var row = PreviewGrid.SelectedItem as RenameRow;
        // Looks up the matching session asset by exact path, giving null when no row is selected.
        RenamePhotoPreview.Photo = session.Assets.FirstOrDefault(p => p.Path == row?.Photo.Path);
        MetadataButton.IsEnabled = row != null;
        DetailTitle.Text = row?.Camera ?? "The details make the difference.";
        // TrimEnd drops the trailing separator when Warning is empty, so "3 embedded timestamps ·
        // " becomes "3 embedded timestamps".
        DetailText.Text = row == null ? "Select a row to inspect its camera and embedded timestamps." : $"{row.Photo.Times.Count - 2} embedded timestamps · {row.Photo.Warning}".TrimEnd(' ', '·');
        UpdateActions();
    }
    void MetadataClick(object sender, RoutedEventArgs e) { if (PreviewGrid.SelectedItem is RenameRow row) new MetadataWindow(row.Photo) { Owner = Window.GetWindow(this) }.Show(); }
    public void SaveState() => SavePreferences();
    /// <summary>
    /// Closing is cancelled while an operation runs; otherwise preferences are saved first.
    /// </summary>
    void WindowClosing(object sender, CancelEventArgs e) { if (busy) { e.Cancel = true; StatusSubtext.Text = "Please wait for this operation to finish before closing."; } else SavePreferences(); }
    /// <summary>
    /// When the options are invalid, ReadOptions throws, the empty catch absorbs it, and the
    /// previous file is left as it was.
    /// </summary>
    void SavePreferences() { try { Directory.CreateDirectory(App.DataDirectory); File.WriteAllText(PreferencePath, JsonSerializer.Serialize(ReadOptions())); } catch { } }
    void LoadPreferences()
    {
        // Preferences are convenience only; a damaged local file must not keep the app from opening.
        try
        {
            if (!File.Exists(PreferencePath)) return;
            var saved = JsonSerializer.Deserialize<RenameOptions>(File.ReadAllText(PreferencePath));
            if (saved == null) return;
            BaseNameBox.Text = saved.BaseName; TemplateBox.Text = saved.Template; StartBox.Text = saved.Start.ToString();
            StepBox.Text = saved.Step.ToString(); DigitsBox.Text = saved.Digits.ToString(); StyleBox.SelectedIndex = (int)saved.Style;
            SeparatorBox.SelectedIndex = Math.Max(0, Array.IndexOf(["_", "-", " ", ""], saved.Separator));
            // Only standard fields can match here, because tag fields are added later when the
            // session loads.
            SortBox.SelectedItem = SortField.Standard.FirstOrDefault(s => s.Key == saved.SortKey) ?? SortField.Standard[0];
            DirectionBox.SelectedIndex = saved.Descending ? 1 : 0; MissingBox.SelectedIndex = (int)saved.MissingTime;
            GroupCameraBox.IsChecked = saved.GroupByCamera; NormalizeBox.IsChecked = saved.NormalizeOffsets;
            // Writes the sign and the hh:mm of the magnitude, so -7 h becomes "-07:00" and zero
            // becomes "+00:00", a form ReadOptions accepts.
            OffsetBox.Text = $"{(saved.AssumedOffset < TimeSpan.Zero ? "-" : "+")}{saved.AssumedOffset.Duration():hh\\:mm}";
        }
        catch { }
    }
}
