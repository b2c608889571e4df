/*
 * Builds a read-only, scrollable list of cards, one per evidence moment, each showing both photos
 * with their camera label, file name and recorded time. Under each pair it states how far apart
 * the two clocks recorded the moment. When a matching check exists, it also shows the AI's verdict
 * with its confidence and reason. Nothing is edited; the session is only used to find the loaded
 * photo for each preview.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>Each matching moment's two photos side by side, with their cameras, recorded times and the AI's answer.</summary>
public sealed class SmartSyncEvidenceWindow : Window
{
    public SmartSyncEvidenceWindow(LibrarySession session, IReadOnlyList<SmartSyncEvidence> evidence, IReadOnlyList<SmartSyncCamera> cameras, IReadOnlyList<SmartSyncCheck>? checks)
    {
        Title = "Matching moments · Photo Time Fixer"; Width = 900; Height = 720; MinWidth = 640; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new TextBlock { Text = "Inspect the matching moments", FontSize = 27, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Compare each pair before you accept an offset. Some of the difference can be the time between the two photos.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Style = (Style)FindResource("Caption") });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var close = new Button { Content = "Close", Style = (Style)FindResource("SecondaryButton"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        // Camera ids come from the evidence; a camera with no entry in the list is shown by its
        // raw id.
        string Label(string id) => cameras.FirstOrDefault(c => c.Id == id) is { } camera ? $"{camera.Photographer} · {camera.Name}" : id;
        var list = new StackPanel();
        foreach (var moment in evidence)
        {
            var pair = new Grid();
            pair.ColumnDefinitions.Add(new ColumnDefinition());
            pair.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (var (column, cameraId, path, recorded) in new[] { (0, moment.FirstCameraId, moment.FirstPath, moment.FirstRecordedTime), (1, moment.SecondCameraId, moment.SecondPath, moment.SecondRecordedTime) })
            {
                var side = new StackPanel { Margin = new Thickness(column == 0 ? 0 : 14, 0, 0, 0) };
                side.Children.Add(new TextBlock { Text = Label(cameraId), FontWeight = FontWeights.SemiBold });
                // Paths are compared case-insensitively; a photo that isn't loaded in the session
                // gives a null Photo, so that preview stays empty.
                side.Children.Add(new ImagePreview { Photo = session.Assets.FirstOrDefault(p => p.Path.Equals(path, StringComparison.OrdinalIgnoreCase)), Height = 220, Margin = new Thickness(0, 6, 0, 6) });
                side.Children.Add(new TextBlock { Text = $"{System.IO.Path.GetFileName(path)} · recorded {recorded.ToString("MMM d, yyyy h:mm:ss tt", CultureInfo.CurrentCulture)}", Style = (Style)FindResource("Caption") });
                Grid.SetColumn(side, column);
                pair.Children.Add(side);
            }
            var card = new StackPanel();
            card.Children.Add(pair);
            // The gap is first minus second. With the first photo recorded at 10:00:30 and the
            // second at 10:00:00, the gap is 30 seconds and the second camera is said to record
            // the moment earlier; a negative gap reads as later.
            var gap = (moment.FirstRecordedTime - moment.SecondRecordedTime).TotalSeconds;
            card.Children.Add(new TextBlock { Text = gap == 0 ? "Both clocks recorded the same time." : $"{Label(moment.SecondCameraId)} recorded this moment {SmartSyncLanguage.FormatDuration(gap)} {(gap > 0 ? "earlier" : "later")}.", Margin = new Thickness(0, 10, 0, 0) });
            // Only checks marked as the same moment count, and both paths must match in the same
            // order by exact string comparison. Otherwise, or when no checks were passed, the
            // fallback text is shown.
            var check = checks?.FirstOrDefault(c => c.SameMoment && c.FirstPath == moment.FirstPath && c.SecondPath == moment.SecondPath);
            // P0 formats the confidence as a whole percentage in the current culture, for example
            // 0.87 as 87% in an English culture.
            card.Children.Add(new TextBlock
            {
                Text = check is null ? "The AI's answer is not available for this moment."
                    : $"AI answer: same moment · confidence {check.Confidence.ToString("P0", CultureInfo.CurrentCulture)}{(check.Cached ? " · cached decision" : "")}. {check.Reason}",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Style = (Style)FindResource("Caption")
            });
            list.Children.Add(new Border { Child = card, Style = (Style)FindResource("Card"), Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 14) });
        }
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}
