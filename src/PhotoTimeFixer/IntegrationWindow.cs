/*
 * Adds or removes Explorer context-menu verbs by writing keys under the current user's
 * Software\Classes, which needs no administrator rights. Both keys get the same menu text, icon
 * and command, and the command starts this executable with the clicked item's path as its
 * argument. The status line only reflects whether the first key exists.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RenameAndReorder;

/// <summary>Adds or removes "Open in Photo Time Fixer" in Explorer's menu for folders and pictures, for the current user only.</summary>
public sealed class IntegrationWindow : Window
{
    /// <summary>
    /// The first key adds the verb to folders, the second to files that Windows classifies as
    /// images.
    /// </summary>
    private static readonly string[] Keys =
        [@"Software\Classes\Directory\shell\PhotoTimeFixer", @"Software\Classes\SystemFileAssociations\image\shell\PhotoTimeFixer"];
    private readonly TextBlock status;

    public IntegrationWindow()
    {
        Title = "Integration · Photo Time Fixer"; Width = 620; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Thickness(26) };
        root.Children.Add(new TextBlock { Text = "Open photos from Explorer.", FontSize = 27, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = "Adds “Open in Photo Time Fixer” to the right-click menu of folders and pictures, for your Windows account only. The photos open here, ready to rename, inspect, or sync.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Style = (Style)FindResource("Caption") });
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0), FontWeight = FontWeights.SemiBold };
        root.Children.Add(status);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        var add = new Button { Content = "Add to Explorer", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 10, 0) };
        add.Click += (_, _) => Change(true);
        var remove = new Button { Content = "Remove from Explorer", Style = (Style)FindResource("SecondaryButton") };
        remove.Click += (_, _) => Change(false);
        buttons.Children.Add(add);
        buttons.Children.Add(remove);
        root.Children.Add(buttons);
        Content = root;
        ShowState();
    }

    private void ShowState()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Keys[0]);
        status.Text = key is null ? "Explorer does not show Photo Time Fixer yet." : "Explorer shows “Open in Photo Time Fixer” for folders and pictures.";
    }

    private void Change(bool add)
    {
        try
        {
            foreach (var path in Keys)
            {
                // Removal deletes each whole key together with its command subkey, and does not
                // fail when the key is already absent.
                if (!add) { Registry.CurrentUser.DeleteSubKeyTree(path, false); continue; }
                using var verb = Registry.CurrentUser.CreateSubKey(path);
                verb.SetValue("", "Open in Photo Time Fixer");
                // The running executable also serves as the menu icon.
                verb.SetValue("Icon", Environment.ProcessPath!);
                using var command = verb.CreateSubKey("command");
                // Explorer replaces %1 with the clicked path. Both parts are quoted so a path
                // containing spaces stays one argument, which reaches App.OnStartup in its
                // argument list.
                command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
            }
            ShowState();
        }
        catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            // Only registry access and I/O failures are shown here; any key written before the
            // failure stays in place.
            status.Text = "Explorer could not be changed: " + error.Message;
        }
    }
}
