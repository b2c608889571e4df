/*
 * Drives a photo-browsing panel over the session's asset list. Three cascading combo boxes (make,
 * model, lens), a file-name box and a list of user-added metadata rules narrow what PhotoGrid
 * shows, and the first match is selected so the detail area fills in. RefreshLibrary rebuilds the
 * combo choices whenever the session reports a change, then filters. The ready flag is cleared
 * while the code changes selections itself, so the resulting SelectionChanged events neither
 * refilter nor update details halfway; each path that clears it sets it back and then filters
 * once. Editing opens a modal window over the selected assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public partial class MetadataView : UserControl
{
    private readonly LibrarySession session;
    private readonly ObservableCollection<MetadataFilter> filters = [];
    /// <summary>
    /// Gate for event handlers; false while the view is rebuilding or resetting its own controls.
    /// </summary>
    private bool ready;

    public MetadataView(LibrarySession session)
    {
        this.session = session;
        InitializeComponent();
        FilterChips.ItemsSource = filters;
        session.Changed += (_, _) => RefreshLibrary();
        // Edit stays disabled while the session is busy, even when photos are selected.
        session.StateChanged += (_, _) => EditButton.IsEnabled = !session.IsBusy && PhotoGrid.SelectedItems.Count > 0;
        ready = true;
        RefreshLibrary();
    }

    private void RefreshLibrary()
    {
        ready = false;
        Fill(MakeFilter, session.Assets.Select(p => p.Make));
        Fill(ModelFilter, session.Assets.Select(p => p.Model));
        Fill(LensFilter, session.Assets.Select(p => p.Lens));
        // Three pseudo-fields come first, then every metadata key found in any asset, deduplicated
        // and sorted.
        FilterField.ItemsSource = new[] { "$filename", "$camera", "$lens" }
            .Concat(session.Assets.SelectMany(p => p.Values.Keys).Distinct().OrderBy(k => k)).ToList();
        // Falls back to the first entry only when nothing is selected.
        if (FilterField.SelectedIndex < 0) FilterField.SelectedIndex = 0;
        ready = true;
        ApplyFilters();
    }

    private static void Fill(ComboBox box, IEnumerable<string> values)
    {
        var selected = box.SelectedItem as string;
        // Blank values are dropped and "All" is always index 0, which ApplyFilters treats as no
        // restriction.
        var items = new[] { "All" }.Concat(values.Where(s => s.Length > 0).Distinct().OrderBy(s => s)).ToList();
        box.ItemsSource = items;
        // A previous choice is kept only while it is still offered; for example, a selected lens
        // that no longer appears in the values falls back to "All".
        box.SelectedItem = selected != null && items.Contains(selected) ? selected : "All";
    }

    private void ApplyFilters()
    {
        if (!ready) return;
        // A photo must pass each active quick filter, contain the name text anywhere (an empty box
        // matches every name) and satisfy all custom rules.
        var filtered = session.Assets.Where(p => (MakeFilter.SelectedIndex <= 0 || p.Make == (string)MakeFilter.SelectedItem)
            && (ModelFilter.SelectedIndex <= 0 || p.Model == (string)ModelFilter.SelectedItem)
            && (LensFilter.SelectedIndex <= 0 || p.Lens == (string)LensFilter.SelectedItem)
            && p.FileName.Contains(NameFilter.Text, StringComparison.OrdinalIgnoreCase)
            && filters.All(f => f.Matches(p))).ToList();
        PhotoGrid.SelectedItems.Clear();
        PhotoGrid.ItemsSource = filtered;
        MatchCount.Text = $"{filtered.Count:N0} matching photos";
        EmptyPanel.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tells an empty library apart from filters that exclude everything.
        EmptyText.Text = session.Assets.Count == 0 ? "Open a folder to browse photos and their details."
            : "No photos match these filters. Try removing a rule.";
        // Selecting index 0 raises PhotoSelectionChanged, which updates the details; with no
        // matches no selection change fires, so UpdateSelection is called directly.
        if (filtered.Count > 0) PhotoGrid.SelectedIndex = 0; else UpdateSelection();
    }

    private void QuickChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        ready = false;
        var maker = MakeFilter.SelectedItem as string;
        // Models are refilled only when the make changes, and lenses when the make or model
        // changes, each limited to photos matching the choices above them; picking make X limits
        // the model list to X's models and the lens list to X's lenses.
        var makerSample = session.Assets.Where(p => maker is null or "All" || p.Make == maker).ToList();
        if (sender == MakeFilter) Fill(ModelFilter, makerSample.Select(p => p.Model));
        var model = ModelFilter.SelectedItem as string;
        if (sender == MakeFilter || sender == ModelFilter)
            Fill(LensFilter, makerSample.Where(p => model is null or "All" || p.Model == model).Select(p => p.Lens));
        ready = true;
        ApplyFilters();
    }

    private void NameChanged(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void AddFilterClick(object sender, RoutedEventArgs e)
    {
        var field = FilterField.Text.Trim();
        if (field.Length == 0) return;
        // The operator is the selected index of FilterOperation cast to FilterOperator, so the
        // combo order has to match the enum order.
        filters.Add(new MetadataFilter(field, (FilterOperator)FilterOperation.SelectedIndex, FilterValue.Text));
        ApplyFilters();
    }

    private void RemoveFilterClick(object sender, RoutedEventArgs e)
    {
        // Each chip's button has the rule it shows as its DataContext.
        if (((Button)sender).DataContext is MetadataFilter filter) { filters.Remove(filter); ApplyFilters(); }
    }
    private void ResetFiltersClick(object sender, RoutedEventArgs e)
    {
        ready = false;
        // With ready off, these three selection changes don't each refilter; one ApplyFilters runs
        // at the end.
        MakeFilter.SelectedIndex = ModelFilter.SelectedIndex = LensFilter.SelectedIndex = 0;
        NameFilter.Clear();
        filters.Clear();
        ready = true;
        ApplyFilters();
    }
    private void SelectAllClick(object sender, RoutedEventArgs e) => PhotoGrid.SelectAll();
    private void PhotoSelectionChanged(object sender, SelectionChangedEventArgs e) { if (ready) UpdateSelection(); }

    private void UpdateSelection()
    {
        var photo = PhotoGrid.SelectedItem as PhotoAsset;
        int selected = PhotoGrid.SelectedItems.Count;
        Preview.Photo = photo;
        SelectedName.Text = photo?.FileName ?? "Select a photo";
        // With several photos selected the note says only one is previewed; otherwise a non-empty
        // warning replaces the default text.
        SelectionNote.Text = selected > 1 ? $"Showing one of {selected:N0} selected images." : photo?.Warning is { Length: > 0 } warning ? warning : "Your photo and its saved details.";
        CameraDetail.Text = photo?.CameraId ?? "—";
        LensDetail.Text = photo?.Lens ?? "—";
        TimeDetail.Text = photo?.CaptureText ?? "—";
        // Reads three EXIF values by group:tag key into one line; blank when no photo is selected.
        ExposureDetail.Text = photo is null ? "" : $"ISO {photo.Get("ExifIFD:ISO")}  ·  f/{photo.Get("ExifIFD:FNumber")}  ·  {photo.Get("ExifIFD:FocalLength")} mm";
        SelectedCount.Text = $"{selected:N0} photos selected";
        EditButton.Content = selected == 1 ? "Edit this photo  →" : $"Edit {selected:N0} selected photos  →";
        EditButton.IsEnabled = selected > 0 && !session.IsBusy;
        InspectButton.IsEnabled = photo != null;
    }

    private void InspectClick(object sender, RoutedEventArgs e)
    {
        // Opens a non-modal details window for the focused photo only, not the whole selection.
        if (PhotoGrid.SelectedItem is PhotoAsset photo)
            new MetadataWindow(photo.ToPhoto()) { Owner = Window.GetWindow(this) }.Show();
    }

    private void EditClick(object sender, RoutedEventArgs e)
    {
        // Repeats the button's busy check, since the session can become busy between selection
        // updates.
        if (session.IsBusy) return;
        var targets = PhotoGrid.SelectedItems.Cast<PhotoAsset>().ToList();
        if (targets.Count == 0) return;
        // Opens modally over every selected photo, blocking this view until the editor closes.
        new MetadataEditWindow(session, targets) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
