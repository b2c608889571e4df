/*
 * Builds, entirely in code, a resizable window that lists one photo's timestamps and metadata in a
 * read-only three-column grid with a live text search. A header shows the name, camera and path. A
 * preview beside it reuses the matching asset from the application's session, looked up by path.
 * Timestamp rows come first under one fixed group name, followed by the photo's own metadata
 * entries.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class MetadataWindow : Window
{
    public MetadataWindow(Photo photo)
    {
        Title = "Photo details · " + photo.FileName;
        Width = 900;
        Height = 620;
        MinWidth = 600;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var content = new DockPanel { Margin = new Thickness(24) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new TextBlock { Text = photo.FileName, FontSize = 23, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = photo.CameraIdentity + "\n" + photo.Path, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        var search = new TextBox { Margin = new Thickness(0, 12, 0, 0), ToolTip = "Filter tags, groups, and values" };
        AutomationProperties.SetName(search, "Filter photo details");
        header.Children.Add(new TextBlock { Text = "Search photo details", Margin = new Thickness(0, 14, 0, 0) });
        header.Children.Add(search);
        var top = new DockPanel();
        // If no session asset has this path, the preview's Photo is null.
        var preview = new ImagePreview { Photo = ((App)Application.Current).Session.Assets.FirstOrDefault(p => p.Path == photo.Path), Width = 220, Height = 150, Margin = new Thickness(18, 0, 0, 14) };
        DockPanel.SetDock(preview, Dock.Right);
        top.Children.Add(preview);
        top.Children.Add(header);
        DockPanel.SetDock(top, Dock.Top);
        content.Children.Add(top);

        // Timestamp keys starting with "tag:" lose that four-character prefix; other keys show the
        // label of the matching standard sort field, or the raw key when none matches.
        var data = photo.Times.Select(t => new MetadataValue("Sortable timestamps", t.Key.StartsWith("tag:") ? t.Key[4..] : SortField.Standard.FirstOrDefault(s => s.Key == t.Key)?.Label ?? t.Key, t.Value.ToString()))
            .Concat(photo.Metadata).ToList();
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, RowHeight = 36, ItemsSource = data };
        grid.Columns.Add(new DataGridTextColumn { Header = "GROUP", Binding = new Binding(nameof(MetadataValue.Group)), Width = 160 });
        grid.Columns.Add(new DataGridTextColumn { Header = "TAG", Binding = new Binding(nameof(MetadataValue.Tag)), Width = 250 });
        grid.Columns.Add(new DataGridTextColumn { Header = "VALUE", Binding = new Binding(nameof(MetadataValue.Value)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Each keystroke rebuilds the list from the full data, matching the text
        // case-insensitively against group, tag and value joined by spaces; an empty box shows
        // every row.
        search.TextChanged += (_, _) => grid.ItemsSource = data.Where(v => $"{v.Group} {v.Tag} {v.Value}".Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToList();
        content.Children.Add(grid);
        Content = content;
    }
}
