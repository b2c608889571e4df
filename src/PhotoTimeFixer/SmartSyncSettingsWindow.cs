/*
 * Lets the user save, test or remove the OpenRouter key held by the vault, and reports whether the
 * local vision model file exists. Every button goes through Action, which disables the whole
 * window during the click and turns any exception into status text. When the window loads, the
 * status line reports whether a saved key can be read.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>The OpenRouter key for the AI analysis, and where the local vision model stands.</summary>
public sealed class SmartSyncSettingsWindow : Window
{
    private readonly OpenRouterKeyVault vault = new();
    /// <summary>
    /// A PasswordBox keeps the key masked; its text is cleared after a successful save.
    /// </summary>
    private readonly PasswordBox key = new() { Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(6, 4, 6, 4) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), FontWeight = FontWeights.SemiBold };

    public SmartSyncSettingsWindow()
    {
        Title = "AI connection · Photo Time Fixer"; Width = 640; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Thickness(26) };
        root.Children.Add(new TextBlock { Text = "AI connection", FontSize = 27, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = "Shared moments are checked by LIQUID D1 ULTRA through OpenRouter. Your key is protected for your Windows account and stays on this computer. OpenRouter credits are required.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 18), Style = (Style)FindResource("Caption") });
        root.Children.Add(new TextBlock { Text = "OpenRouter key", FontWeight = FontWeights.SemiBold });
        root.Children.Add(key);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(Action("Save key", "PrimaryButton", async () =>
        {
            // Blank or whitespace input is refused; the vault trims the key before encrypting it.
            if (key.Password.Trim().Length == 0) { status.Text = "Paste your OpenRouter key first."; return; }
            await vault.SaveAsync(key.Password);
            key.Clear();
            status.Text = "Your key is saved for this Windows account.";
        }));
        buttons.Children.Add(Action("Check connection", "SecondaryButton", async () =>
        {
            // A key that is typed but not saved is tested first, so a key can be checked before it
            // is stored; otherwise the saved key is used.
            var saved = key.Password.Trim().Length > 0 ? key.Password.Trim() : await vault.LoadAsync();
            if (string.IsNullOrWhiteSpace(saved)) { status.Text = "Save a key before checking the connection."; return; }
            status.Text = "Checking the connection…";
            // The client lives only for this check and gives up after 30 seconds. A failed check
            // throws, and Action shows its message instead of the success text.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            await new OpenRouterDecisionsClient(client, saved, new OpenRouterDecisionOptions()).CheckConnectionAsync(CancellationToken.None);
            status.Text = "Connected. The Liquid-only route with zero data retention is available.";
        }));
        buttons.Children.Add(Action("Remove key", "LinkButton", () =>
        {
            vault.Remove();
            status.Text = "The key was removed from this computer.";
            // Removal is synchronous, so a completed task is returned to fit the Func<Task> that
            // Action expects.
            return Task.CompletedTask;
        }));
        root.Children.Add(buttons);
        root.Children.Add(status);

        // Only the file's existence is checked here; when it is missing, the text names the
        // expected file and its folder.
        var model = SyncView.ResolveVisionModel();
        root.Children.Add(new TextBlock { Text = "Local vision model", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 24, 0, 0) });
        root.Children.Add(new TextBlock
        {
            Text = File.Exists(model)
                ? $"Ready: {model}. Photos are compared on this computer first; only reduced previews of likely matches are sent."
                : $"The local vision model is missing. Place the CLIP vision model as clip-vision.onnx in {Path.GetDirectoryName(model)}. Manual adjustment works without it.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Style = (Style)FindResource("Caption")
        });
        var close = new Button { Content = "Close", Style = (Style)FindResource("SecondaryButton"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
        root.Children.Add(close);
        Content = root;
        // LoadAsync also returns null for a key it can't decrypt, which shows here as no key
        // saved.
        Loaded += async (_, _) => status.Text = await vault.LoadAsync() is null ? "No key is saved yet." : "A key is saved for this Windows account.";
    }

    private Button Action(string text, string style, Func<Task> click)
    {
        var button = new Button { Content = text, Style = (Style)FindResource(style), Margin = new Thickness(0, 0, 10, 0) };
        button.Click += async (_, _) =>
        {
            // Disabling the window blocks every button, so two actions, such as a save and a
            // check, never overlap.
            IsEnabled = false;
            try { await click(); }
            catch (Exception error) { status.Text = error.Message; }
            finally { IsEnabled = true; }
        };
        return button;
    }
}
