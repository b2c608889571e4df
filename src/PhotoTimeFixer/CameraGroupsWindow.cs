/*
 * Shows every loaded photo in a grid sorted by camera group, and lets the user override the
 * grouping by hand. All three action buttons end in Apply, which passes a list of paths and a
 * group name to the session's AssignCameraGroup. That call raises the session's Changed event,
 * which runs Refresh to rebuild the grid and the group list while keeping the selection. Buttons
 * do nothing while the session is busy, and the window stops listening to Changed when it closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>The photos with their camera groups: split identical bodies into named groups, rename a group, or return photos to their detected body.</summary>
public sealed class CameraGroupsWindow : Window
{
    private readonly LibrarySession session;
    private readonly DataGrid grid;
    /// <summary>
    /// Holds the target name for both assigning and renaming; it is read and trimmed at click time,
    /// not when the buttons are built.
    /// </summary>
    private readonly TextBox name;
    private readonly ComboBox groups;
    private readonly TextBlock status;

    public CameraGroupsWindow(LibrarySession session)
    {
        this.session = session;
        Title = "Camera groups · Photo Time Fixer"; Width = 1000; Height = 680; MinWidth = 720; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new TextBlock { Text = "Split or rename detected camera groups", FontSize = 27, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "For identical bodies without serial numbers, assign photos manually to separate groups here. Select photos in the list, then choose what to do with them.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Style = (Style)FindResource("Caption") });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var actions = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        var assignRow = new WrapPanel();
        assignRow.Children.Add(new TextBlock { Text = "Group name", Width = 110, VerticalAlignment = VerticalAlignment.Center });
        name = new TextBox { Width = 260, Margin = new Thickness(0, 0, 10, 8) };
        assignRow.Children.Add(name);
        // An empty trimmed name makes Apply show the prompt instead; otherwise the selected photos
        // get that name as their manual group.
        assignRow.Children.Add(Action("Put selected photos in this group", "PrimaryButton", () =>
            Apply(Selected(), name.Text.Trim(), "Select photos and enter a group name.", count => $"{count:N0} photos are now in {name.Text.Trim()}.")));
        // Passing null as the group clears the manual group, so these photos fall back to the body
        // found in their metadata.
        assignRow.Children.Add(Action("Return selected photos to their detected body", "SecondaryButton", () =>
            Apply(Selected(), null, "Select photos in the list first.", count => $"{count:N0} photos returned to their detected body.")));
        actions.Children.Add(assignRow);
        var renameRow = new WrapPanel();
        renameRow.Children.Add(new TextBlock { Text = "Group", Width = 110, VerticalAlignment = VerticalAlignment.Center });
        groups = new ComboBox { Width = 260, Margin = new Thickness(0, 0, 10, 8) };
        renameRow.Children.Add(groups);
        // Renaming assigns the new name to every loaded photo whose current CameraId equals the
        // chosen group. For example, a group of 12 photos renamed to "Body B" moves all 12 to
        // "Body B". With no group chosen, the empty list makes Apply show the prompt.
        renameRow.Children.Add(Action("Rename this group to the group name above", "SecondaryButton", () =>
            Apply(groups.SelectedItem is string group ? session.Assets.Where(p => p.CameraId == group).Select(p => p.Path).ToList() : [],
                name.Text.Trim(), "Choose a group and enter its new name.", count => $"Renamed the group of {count:N0} photos to {name.Text.Trim()}.")));
        actions.Children.Add(renameRow);
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var done = new Button { Content = "Done", Style = (Style)FindResource("PrimaryButton"), IsCancel = true };
        DockPanel.SetDock(done, Dock.Right);
        footer.Children.Add(done);
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        footer.Children.Add(status);
        actions.Children.Add(footer);
        root.Children.Add(actions);

        grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Background = Brushes.White, BorderThickness = new Thickness(0), SelectionMode = DataGridSelectionMode.Extended };
        grid.Columns.Add(new DataGridTextColumn { Header = "PHOTO", Binding = new Binding(nameof(PhotoAsset.FileName)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "TAKEN", Binding = new Binding(nameof(PhotoAsset.CaptureText)), Width = 190 });
        grid.Columns.Add(new DataGridTextColumn { Header = "BODY", Binding = new Binding(nameof(PhotoAsset.Model)), Width = 150 });
        grid.Columns.Add(new DataGridTextColumn { Header = "SERIAL", Binding = new Binding(nameof(PhotoAsset.Serial)), Width = 110 });
        grid.Columns.Add(new DataGridTextColumn { Header = "CAMERA GROUP", Binding = new Binding(nameof(PhotoAsset.CameraId)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        root.Children.Add(grid);
        Content = root;

        // Refresh runs on every session change, including changes made from other windows; the
        // Closed handler detaches it so the session stops updating a closed window.
        session.Changed += Refresh;
        Closed += (_, _) => session.Changed -= Refresh;
        Refresh(null, EventArgs.Empty);
        // Must follow Refresh, because Refresh fills the group list that this count reads.
        status.Text = $"{session.Assets.Count:N0} photos in {groups.Items.Count:N0} camera groups.";
    }

    private Button Action(string text, string style, Action click)
    {
        var button = new Button { Content = text, Style = (Style)FindResource(style), Margin = new Thickness(0, 0, 10, 8) };
        // Clicks are dropped while the session is busy, so no grouping change lands in the middle
        // of a reload or an edit.
        button.Click += (_, _) => { if (!session.IsBusy) click(); };
        return button;
    }

    /// <summary>
    /// Returns paths rather than PhotoAsset objects, because a reload replaces those objects while
    /// the paths stay the same.
    /// </summary>
    private List<string> Selected() => grid.SelectedItems.Cast<PhotoAsset>().Select(p => p.Path).ToList();

    private void Apply(List<string> paths, string? group, string missing, Func<int, string> done)
    {
        // A null group is allowed and means returning to the detected body; only an empty name or
        // no paths is refused. The status is set after AssignCameraGroup, whose Changed event has
        // already refreshed the grid.
        if (paths.Count == 0 || group is { Length: 0 }) { status.Text = missing; return; }
        session.AssignCameraGroup(paths, group);
        status.Text = done(paths.Count);
    }

    private void Refresh(object? sender, EventArgs e)
    {
        // Selected paths are captured before ItemsSource is replaced, because the new list loses
        // the selection; matching rows are then selected again by path.
        var selected = Selected();
        grid.ItemsSource = session.Assets.OrderBy(p => p.CameraId).ThenBy(p => p.Capture?.Local).ToList();
        foreach (var photo in grid.Items.Cast<PhotoAsset>().Where(p => selected.Contains(p.Path))) grid.SelectedItems.Add(photo);
        // Lists each distinct CameraId once, sorted, so renaming only offers groups that exist
        // right now.
        groups.ItemsSource = session.Assets.Select(p => p.CameraId).Distinct().Order().ToList();
    }
}
