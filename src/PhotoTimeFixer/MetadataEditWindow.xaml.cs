/*
 * Lets the user build a list of metadata edits for a set of selected photos, then prepares and
 * reviews them as one batch. A field is picked from a popular list or a catalog search, a mode is
 * chosen, and the value box is pre-filled and checked against what that field allows. Each field
 * key has at most one edit in the list. The preview copies the edits into one plan per photo and
 * prepares a batch on a background task through the session's transactions. A review dialog
 * follows, and accepting it closes this window with a true result. Closing during a preview
 * cancels it and defers the close until it ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public partial class MetadataEditWindow : Window
{
    readonly LibrarySession session;
    readonly IReadOnlyList<PhotoAsset> targets;
    /// <summary>
    /// Holds the edits bound to the recipe list, at most one per field key.
    /// </summary>
    readonly ObservableCollection<MetadataEdit> edits = new();
    CancellationTokenSource? cancellation;
    /// <summary>
    /// Stays false during construction so that selection and text handlers raised while the
    /// controls load do nothing until the lists are in place.
    /// </summary>
    bool ready;
    bool working;
    /// <summary>
    /// Set when the user tries to close during a preview, so PreviewClick closes the window after
    /// its await completes.
    /// </summary>
    bool closeRequested;

    /// <summary>
    /// Field keys offered when the search is empty; OfType drops any key the catalog lookup does
    /// not return as a MetadataField.
    /// </summary>
    static readonly string[] Popular =
    [
        "Composite:SubSecDateTimeOriginal", "Composite:SubSecCreateDate", "Composite:SubSecModifyDate",
        "IFD0:Make", "IFD0:Model", "ExifIFD:LensModel", "ExifIFD:SerialNumber",
        "IFD0:Artist", "IFD0:Copyright", "IFD0:ImageDescription",
        "XMP-dc:Title", "XMP-dc:Description", "XMP-dc:Subject", "XMP-xmp:Rating",
        "ExifIFD:ISO", "ExifIFD:FNumber", "ExifIFD:FocalLength", "ExifIFD:ExposureTime",
        "GPS:GPSLatitude", "GPS:GPSLongitude"
    ];

    public MetadataEditWindow(LibrarySession session, IReadOnlyList<PhotoAsset> targets)
    {
        this.session = session; this.targets = targets;
        InitializeComponent();
        TargetText.Text = $"{targets.Count:N0} selected photos · values can be set, shifted, or removed";
        // Reads targets[0], so at least one photo must be passed in.
        Preview.Photo = targets[0];
        PhotoName.Text = targets[0].FileName; PhotoInfo.Text = targets[0].CameraId + "\n" + targets[0].Lens;
        RecipeList.ItemsSource = edits;
        FieldBox.ItemsSource = Popular.Select(FieldCatalog.Find).OfType<MetadataField>().ToList();
        // Setting ready before choosing index 0 lets FieldChanged run for the first field and fill
        // in the info, modes and value.
        ready = true; FieldBox.SelectedIndex = 0;
    }
    void SearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!ready) return;
        var search = FieldSearch.Text.Trim();
        // An empty search restores the popular list; otherwise it matches key, label and category
        // case-insensitively and keeps at most 300 results.
        FieldBox.ItemsSource = search.Length == 0
            ? Popular.Select(FieldCatalog.Find).OfType<MetadataField>().ToList()
            : FieldCatalog.All.Where(f => $"{f.Key} {f.Label} {f.Category}".Contains(search, StringComparison.OrdinalIgnoreCase))
                  .Take(300).ToList();
        FieldBox.SelectedIndex = 0;
    }
    void FieldChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || FieldBox.SelectedItem is not MetadataField field) return;
        FieldInfo.Text = $"{field.Category} · {field.Type}{(field.IsList ? " · list" : "")}\n{field.Key}";
        ((ComboBoxItem)ModeBox.Items[(int)EditMode.ShiftTime]).IsEnabled = field.IsTime;
        ((ComboBoxItem)ModeBox.Items[(int)EditMode.ShiftNumber]).IsEnabled = field.IsNumeric;
        // If the current shift mode does not fit the new field, the mode falls back to Set.
        if (((EditMode)ModeBox.SelectedIndex == EditMode.ShiftTime && !field.IsTime) || ((EditMode)ModeBox.SelectedIndex == EditMode.ShiftNumber && !field.IsNumeric)) ModeBox.SelectedIndex = (int)EditMode.Set;
        var current = targets.Select(p => p.Get(field.Key)).Distinct().ToList();
        // A shift starts at 0; otherwise the box shows a value only when every photo shares it, so
        // values "X", "X" pre-fill "X" while "X", "Y" leave it blank.
        ValueBox.Text = (EditMode)ModeBox.SelectedIndex is EditMode.ShiftTime or EditMode.ShiftNumber ? "0" : (current.Count == 1 ? current[0] : "");
        UpdateMode();
    }
    void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        // Switching to a shift mode resets the value to 0 rather than keeping a text value.
        if ((EditMode)ModeBox.SelectedIndex is EditMode.ShiftTime or EditMode.ShiftNumber) ValueBox.Text = "0";
        UpdateMode();
    }
    void UpdateMode()
    {
        if (FieldBox.SelectedItem is not MetadataField field) return;
        UnitBox.Visibility = (EditMode)ModeBox.SelectedIndex == EditMode.ShiftTime ? Visibility.Visible : Visibility.Collapsed;
        ValueBox.IsEnabled = (EditMode)ModeBox.SelectedIndex != EditMode.Remove;
        ValueHint.Text = (EditMode)ModeBox.SelectedIndex switch
        {
            EditMode.ShiftTime => "Positive moves later; negative moves earlier. For five minutes ahead, enter 5 and choose minutes. Missing timestamps are skipped.",
            EditMode.ShiftNumber => "Enter a signed number to add to each photo's existing raw value. Missing values are skipped.",
            EditMode.Remove => "Remove this field from the selected images. Exact changes will be shown in the preview.",
            _ => field.IsList ? "Separate list entries with semicolons. This replaces the current list."
               : field.IsTime ? "Use YYYY:MM:DD HH:mm:ss, optionally with .subseconds and a UTC offset such as -07:00."
               : field.Options.Count > 0 ? "Raw values: " + string.Join("; ", field.Options.Take(20).Select(p => p.Key + " = " + p.Value))
               : "Enter the new value. Numeric fields use raw values, as shown in the photo details."
        };
    }
    void AddEditClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (FieldBox.SelectedItem is not MetadataField field) throw new ArgumentException("Choose a writable field.");
            var mode = (EditMode)ModeBox.SelectedIndex;
            var value = ValueBox.Text;
            if (mode == EditMode.ShiftTime)
            {
                if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
                    throw new ArgumentException("Enter a signed number for the adjustment.");
                // Converts the amount to seconds by the chosen unit, so 5 with the second unit
                // becomes 300; it is parsed with the invariant culture, so the decimal separator
                // is always a dot.
                decimal[] units = [1, 60, 3600, 86400];
                value = (amount * units[UnitBox.SelectedIndex]).ToString(CultureInfo.InvariantCulture);
            }
            var edit = new MetadataEdit(field.Key, mode, value);
            // Any error thrown here or above lands in the catch below and shows as status text,
            // and no edit is added.
            edit.Validate();
            var existing = edits.FirstOrDefault(x => x.Key == field.Key);
            // A new edit for a key already in the list replaces the old one and moves to the end.
            if (existing != null) edits.Remove(existing);
            edits.Add(edit);
            PreviewButton.IsEnabled = edits.Count > 0;
            Status.Text = $"{edits.Count} changes prepared for {targets.Count:N0} selected photos.";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    void RemoveEditClick(object sender, RoutedEventArgs e)
    {
        // The remove button sits in the row template, so its DataContext is that row's edit.
        if (((Button)sender).DataContext is MetadataEdit edit) edits.Remove(edit);
        PreviewButton.IsEnabled = edits.Count > 0;
    }
    async void PreviewClick(object sender, RoutedEventArgs e)
    {
        if (edits.Count == 0) return;
        working = true;
        Composer.IsEnabled = PreviewButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        cancellation = new CancellationTokenSource();
        session.SetBusy(true, "Preparing a preview of your changes…");
        MetadataBatch? batch = null;
        try
        {
            // ToArray snapshots the edits, so each photo's plan keeps the same changes even if the
            // list changes later.
            var plans = targets.Select(p => new FileEditPlan(p.Path, edits.ToArray())).ToArray();
            // Progress is created on the UI thread, so its updates from the background task run
            // there.
            var progress = new Progress<string>(text => { Status.Text = text; session.Report(text); });
            batch = await Task.Run(() => session.Transactions.PrepareAsync(plans, $"Photo details · {targets.Count} photos", progress, cancellation.Token));
        }
        catch (OperationCanceledException) { Status.Text = "Preview cancelled. Original photos were not changed."; }
        catch (Exception ex)
        {
            Status.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Could not prepare preview", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success, cancellation or failure, so the session busy flag and controls are
            // always restored.
            working = false; session.SetBusy(false);
            Composer.IsEnabled = true; PreviewButton.IsEnabled = edits.Count > 0;
            // The source is set to null after disposal so that a later WindowClosing finds nothing
            // to cancel.
            Progress.Visibility = Visibility.Collapsed; cancellation.Dispose(); cancellation = null;
        }
        // If a close was asked for during the preview, any prepared batch is discarded and not
        // reviewed.
        if (closeRequested) { if (batch != null) session.Transactions.Discard(batch); Close(); return; }
        if (batch != null)
        {
            // Accepting the review sets DialogResult, which closes this window with a true result
            // for its caller.
            if (new ReviewWindow(session, batch) { Owner = this }.ShowDialog() == true) DialogResult = true;
            else Status.Text = session.Status;
        }
    }
    void WindowClosing(object sender, CancelEventArgs e)
    {
        if (!working) return;
        // Cancels the running preview and blocks this close; PreviewClick then closes the window
        // once its task ends.
        closeRequested = true; cancellation?.Cancel(); e.Cancel = true; Status.Text = "Cancelling preview…";
    }
}
