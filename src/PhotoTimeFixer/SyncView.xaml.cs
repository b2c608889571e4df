/*
 * Runs a four-step WPF wizard that lines up the clocks of several cameras against one main
 * reference camera. The steps are: name the photographers and their camera counts, bind each
 * camera slot to a folder or a detected camera body, optionally estimate offsets with local visual
 * indexing plus remote AI comparisons, then set and review time shifts. The step field picks which
 * Render* method rebuilds PageBody, and each Render clears all controls and the per-camera
 * ClockControls list. Photographers, camera slots, the path-to-camera assignment map, the
 * reference id and the last analysis outlive renders. ValidateAssignments fills the assignment map
 * that Analyze, RenderClock and ReviewEdits read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RenameAndReorder.Core;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Linq;

namespace RenameAndReorder;

/// <summary>Assign camera roles, then choose local reference moments to offer primary-only starting adjustments.</summary>
public partial class SyncView
{
    /// <summary>
    /// One person on the team. CameraCount starts at 2, and the team step's number picker keeps it
    /// between 1 and 8, so BuildCameras always makes at least one slot per photographer.
    /// </summary>
    private sealed class Photographer
    {
        public string Name { get; set; } = "";
        public int CameraCount { get; set; } = 2;
    }

    /// <summary>
    /// One camera slot, identified by a positional id of the form p{photographer}c{camera}. Photos
    /// are bound to it either by Folder (a full path prefix) or by DetectedGroup (a session
    /// CameraId). PhotosFor prefers Folder when both are set. The UI keeps the two exclusive:
    /// picking a folder clears DetectedGroup, and the group picker is disabled while a folder is
    /// set.
    /// </summary>
    private sealed class CameraSlot
    {
        public required string Id { get; init; }
        public required Photographer Photographer { get; init; }
        /// <summary>
        /// Label is computed on every read and raises no change notification, so controls that show
        /// it must be refreshed by hand after a rename.
        /// </summary>
        public string Label => Photographer.Name + " · " + Name;
        public string Name { get; set; } = "";
        public string Folder { get; set; } = "";
        public string DetectedGroup { get; set; } = "";
        /// <summary>
        /// The reference-camera ComboBox has no item template, so it shows slots through this
        /// ToString.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Holds the live adjustment controls for one non-reference camera, so ReviewEdits can read the
    /// user's final choices after RenderClock has returned. Photo is the sample photo used for the
    /// before/after example text.
    /// </summary>
    private sealed class ClockControls
    {
        public required CameraSlot Camera { get; init; }
        public required CheckBox Include { get; init; }
        public required ComboBox Direction { get; init; }
        public required ComboBox Hours { get; init; }
        public required ComboBox Minutes { get; init; }
        public required ComboBox Seconds { get; init; }
        public required TextBlock Action { get; init; }
        public required TextBlock Example { get; init; }
        public PhotoAsset? Photo { get; init; }
        /// <summary>
        /// Reads the controls afresh on each access. Index 0 of Direction is "Move timestamps
        /// earlier", and UpdatePreview treats a negative result as earlier. int.Parse throws on
        /// typed hours text that is not an integer, and unboxing a null SelectedItem throws, so
        /// every caller wraps this in a try/catch.
        /// </summary>
        public double Correction => SmartSyncLanguage.ManualCorrection(
            Direction.SelectedIndex == 0,
            int.Parse(Hours.Text, CultureInfo.InvariantCulture),
            (int)Minutes.SelectedItem!,
            (int)Seconds.SelectedItem!);
    }
    private readonly LibrarySession session;
    private readonly List<Photographer> photographers = [];
    private readonly List<CameraSlot> cameras = [];
    /// <summary>
    /// Maps each assigned photo path to its camera slot id, ignoring case. ValidateAssignments
    /// clears and rebuilds it, and it rejects a path that would land in two cameras.
    /// </summary>
    private readonly Dictionary<string, string> assignment = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// JPEG preview bytes sent to the AI reviewer, keyed by path. Preview caps the cache at 192
    /// entries, and Analyze empties it when a run ends.
    /// </summary>
    private readonly Dictionary<string, byte[]> previews = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rebuilt on every Render. RenderClock adds an entry only for non-reference cameras, so the
    /// reference camera can never become a correction target.
    /// </summary>
    private readonly List<ClockControls> clocks = [];
    private SmartSyncAnalysis? analysis;
    private SmartSyncRunResult? lastRun;
    /// <summary>
    /// Matches the id BuildCameras gives the first camera of the first photographer. BuildCameras
    /// falls back to the first slot if this id no longer exists.
    /// </summary>
    private string referenceId = "p0c0";
    private SmartSyncAlignmentMode alignmentMode = SmartSyncAlignmentMode.UntilAllCamerasConnect;
    /// <summary>
    /// Wizard position: 0 team, 1 cameras, 2 find shared moments, 3 review and adjust.
    /// </summary>
    private int step;
    /// <summary>
    /// working is set by SetWorking during analysis and preview preparation, and importing is set
    /// during ChooseFolder. Both suppress the session Changed reset.
    /// </summary>
    private bool working;
    private bool importing;
    private CancellationTokenSource? cancellation;
    private ComboBox? requestLimit;
    private CheckBox? cloudConsent;
    private CheckBox? captureField;
    private CheckBox? digitizedField;
    private CheckBox? modifiedField;
    /// <summary>
    /// Shown on the find step. Analyze replaces it with the indexer's and pair search's device and
    /// comparison summary.
    /// </summary>
    private string deviceLabel = "Local vision uses your graphics hardware when available.";

    public SyncView(LibrarySession session)
    {
        this.session = session;
        InitializeComponent();
        photographers.Add(new Photographer { Name = "Photographer A" });
        photographers.Add(new Photographer { Name = "Photographer B" });
        // Any change to the session's photos makes the analysis, the cached previews and possibly
        // the camera assignments stale. The handler therefore drops them and sends steps 2 and 3
        // back to camera assignment, where ValidateAssignments must pass again. It is skipped
        // while this view's own import or analysis is running, so those changes do not reset the
        // wizard mid-operation.
        session.Changed += (_, _) =>
        {
            if (working || importing) return;
            analysis = null;
            previews.Clear();
            if (step >= 2) step = 1;
            Render();
        };
        Render();
    }

    /// <summary>
    /// Rebuilds the whole page for the current step. It highlights the matching step label, sets
    /// the Next button text and disables navigation while working. Controls from the previous
    /// render are discarded, so every handler created by the Render* methods belongs only to the
    /// current page.
    /// </summary>
    private void Render()
    {
        PageBody.Children.Clear();
        clocks.Clear();

        foreach (var (label, index) in new[] { (StepTeam, 0), (StepCameras, 1), (StepFind, 2), (StepReview, 3) })
        {
            label.Foreground = (Brush)FindResource(index == step ? "Accent" : "Muted");
            label.FontWeight = index == step ? FontWeights.Bold : FontWeights.Normal;
        }
        BackButton.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Content = step switch
        {
            0 => "Set up cameras  →",
            1 => "Find shared moments  →",
            2 => "Analyze camera clocks  →",
            _ => "Review exact changes  →"
        };
        NextButton.IsEnabled = BackButton.IsEnabled = !working;

        switch (step)
        {
            case 0: RenderTeam(); break;
            case 1: RenderCameras(); break;
            case 2: RenderFind(); break;
            default: RenderResults(); break;
        }
        PageScroll.ScrollToTop();
    }

    /// <summary>
    /// Team step. The photographer count picker grows or shrinks the photographers list in place,
    /// and each photographer card edits its Photographer object directly. Camera slots are only
    /// built from these values when Next calls BuildCameras.
    /// </summary>
    private void RenderTeam()
    {
        var stack = new StackPanel();
        stack.Children.Add(Heading("Who photographed this day?", 26));
        stack.Children.Add(Caption("Start with the photographers, then the cameras each person used. Camera folders are optional; serial numbers can help separate bodies."));

        var countRow = Row();
        countRow.Margin = new Thickness(0, 22, 0, 0);
        countRow.Children.Add(Label("Number of photographers", 215));
        var count = Numbers(1, 8, photographers.Count, "Number of photographers");
        count.Width = 105;
        count.SelectionChanged += (_, _) =>
        {
            // New photographers get letter names from their position. For example, going from 2 to
            // 4 adds "Photographer C" and "Photographer D". Shrinking removes from the end, so the
            // earliest entries keep their names and camera counts.
            var target = (int)count.SelectedItem!;
            while (photographers.Count < target) photographers.Add(new Photographer { Name = "Photographer " + (char)('A' + photographers.Count) });
            if (photographers.Count > target) photographers.RemoveRange(target, photographers.Count - target);
            analysis = null;
            Render();
        };
        countRow.Children.Add(count);
        stack.Children.Add(countRow);
        PageBody.Children.Add(Card(stack));

        foreach (var person in photographers)
        {
            var grid = Columns(new GridLength(1, GridUnitType.Star), new GridLength(210));
            var names = new StackPanel();
            names.Children.Add(Eyebrow("PHOTOGRAPHER"));
            var name = new TextBox { Text = person.Name, Margin = new Thickness(0, 5, 28, 0), FontSize = 17 };
            Named(name, "Photographer name");
            // Names are trimmed as typed. NextClick later rejects an empty result.
            name.TextChanged += (_, _) => { person.Name = name.Text.Trim(); analysis = null; };
            names.Children.Add(name);
            grid.Children.Add(names);

            var cameraCount = new StackPanel();
            cameraCount.Children.Add(Eyebrow("CAMERAS USED"));
            var countBox = Numbers(1, 8, person.CameraCount, "Number of cameras for " + person.Name);
            countBox.Margin = new Thickness(0, 5, 0, 0);
            countBox.SelectionChanged += (_, _) => { person.CameraCount = (int)countBox.SelectedItem!; analysis = null; };
            cameraCount.Children.Add(countBox);
            Grid.SetColumn(cameraCount, 1);
            grid.Children.Add(cameraCount);
            PageBody.Children.Add(Card(grid));
        }
        SyncStatus.Text = "You will choose the main reference camera on the next step.";
    }

    /// <summary>
    /// Rebuilds the camera slots from the current photographer list, keeping an old slot only when
    /// its id matches and it still belongs to the same Photographer object. A removed and re-added
    /// photographer is a new object. For example, dropping to 1 photographer and back to 2 gives
    /// p1c0 a fresh slot with default name and no folder.
    /// </summary>
    private void BuildCameras()
    {
        var previous = cameras.ToDictionary(c => c.Id);
        cameras.Clear();
        for (var p = 0; p < photographers.Count; p++)
            for (var c = 0; c < photographers[p].CameraCount; c++)
        {
            var id = $"p{p}c{c}";
            cameras.Add(previous.TryGetValue(id, out var old) && old.Photographer == photographers[p]
                ? old
                : new CameraSlot { Id = id, Photographer = photographers[p], Name = "Camera " + (c + 1) });
        }
        // The reference slot may have vanished, for example when its photographer's camera count
        // was lowered. cameras is never empty here, because every photographer has at least one
        // camera.
        if (!cameras.Any(c => c.Id == referenceId)) referenceId = cameras[0].Id;
        var detectedCameras = session.Assets.Select(p => p.CameraId).Distinct().OrderBy(x => x).ToArray();
        // Auto-assignment happens only when the number of distinct detected bodies equals the
        // number of slots and no slot is bound yet. Sorted bodies are then paired with slots in
        // order. With 2 photographers × 2 cameras and 4 detected bodies, p0c0 gets the first body
        // and p1c1 the last. The caption asks the user to check this guess.
        if (detectedCameras.Length == cameras.Count && cameras.All(c => c.Folder.Length == 0 && c.DetectedGroup.Length == 0))
        {
            for (var index = 0; index < cameras.Count; index++)
                cameras[index].DetectedGroup = detectedCameras[index];
        }
    }

    /// <summary>
    /// Camera step. It offers a reference-clock picker, a dialog for splitting detected groups, and
    /// one card per slot with a name, a detected-body picker, folder buttons, a photo count and a
    /// first-photo preview.
    /// </summary>
    private void RenderCameras()
    {
        var stack = new StackPanel();
        stack.Children.Add(Heading("Give every camera a place.", 26));
        stack.Children.Add(Caption("Choose each camera's folder, or assign a detected camera body. Check suggested assignments: saved camera details identify a camera body, but cannot tell us who held it."));
        var referenceRow = Row();
        referenceRow.Margin = new Thickness(0, 17, 0, 0);
        referenceRow.Children.Add(Label("Main reference clock", 165));
        // First cannot fail here, because BuildCameras guarantees referenceId names an existing
        // slot.
        var reference = new ComboBox { ItemsSource = cameras, SelectedItem = cameras.First(c => c.Id == referenceId), MinWidth = 320 };
        Named(reference, "Main reference camera");
        reference.SelectionChanged += (_, _) => { if (reference.SelectedItem is CameraSlot c) { referenceId = c.Id; analysis = null; } };
        referenceRow.Children.Add(reference);
        stack.Children.Add(referenceRow);
        stack.Children.Add(Caption("Every other camera will follow this clock. Its timestamps stay as they are."));
        var groupsButton = Button("Split or rename detected camera groups", (_, _) =>
        {
            new CameraGroupsWindow(session) { Owner = Window.GetWindow(this) }.ShowDialog();
        });
        groupsButton.HorizontalAlignment = HorizontalAlignment.Left;
        groupsButton.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(groupsButton);
        stack.Children.Add(Caption("For identical bodies without serial numbers, assign photos manually to separate groups here."));
        PageBody.Children.Add(Card(stack));

        foreach (var camera in cameras)
        {
            var row = Columns(new GridLength(1, GridUnitType.Star), new GridLength(150));
            var left = new StackPanel();
            left.Children.Add(Eyebrow(camera.Photographer.Name.ToUpperInvariant()));
            var name = new TextBox { Text = camera.Name, FontSize = 16, Margin = new Thickness(0, 7, 0, 9) };
            Named(name, camera.Label + " name");
            name.TextChanged += (_, _) => { camera.Name = name.Text.Trim(); analysis = null; };
            // Renaming changes the computed Label, so the reference picker is refreshed once focus
            // leaves the box rather than on each keystroke.
            name.LostKeyboardFocus += (_, _) => reference.Items.Refresh();
            left.Children.Add(name);
            var choices = new WrapPanel();
            // Slot 0 is a placeholder. A selected index above 0 therefore means a real detected
            // CameraId, and index 0 clears the group.
            var options = new[] { "Choose a detected camera…" }
                .Concat(session.Assets.Select(p => p.CameraId).Distinct().OrderBy(x => x)).ToArray();
            // A saved DetectedGroup is reselected only if that body still exists in the session.
            // Otherwise the placeholder shows, while the slot's stored group stays unchanged until
            // the user picks again.
            var group = new ComboBox { ItemsSource = options, MinWidth = 265, MaxWidth = 440, IsEnabled = camera.Folder.Length == 0,
                SelectedItem = options.Contains(camera.DetectedGroup) ? camera.DetectedGroup : options[0], Margin = new Thickness(0, 0, 8, 7) };
            Named(group, "Detected body for " + camera.Label);
            choices.Children.Add(group);
            // The async lambda lets the folder import finish before ChooseFolder re-renders the
            // page.
            var browse = Button(camera.Folder.Length == 0 ? "Choose camera folder" : "Change folder", async (_, _) => await ChooseFolder(camera));
            browse.Margin = new Thickness(0, 0, 8, 7);
            choices.Children.Add(browse);
            if (camera.Folder.Length > 0)
                choices.Children.Add(Button("Choose detected camera instead", (_, _) => { camera.Folder = ""; analysis = null; Render(); }));
            left.Children.Add(choices);
            var photos = PhotosFor(camera);
            left.Children.Add(Caption(camera.Folder.Length > 0 ? camera.Folder : "Choose the camera model and serial number, or its folder."));
            var photoCount = Caption($"{photos.Count:N0} photos · {photos.Count(p => p.Capture is not null):N0} with capture time");
            left.Children.Add(photoCount);
            row.Children.Add(left);

            var preview = new ImagePreview { Photo = photos.FirstOrDefault(), Height = 135, Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(preview, 1);
            row.Children.Add(preview);
            PageBody.Children.Add(Card(row));
            // The handler is attached after the picker's initial SelectedItem is set, so building
            // the page does not count as a user change. Picking a body updates only this card's
            // count and preview and the status line, without a full re-render.
            group.SelectionChanged += (_, _) =>
            {
                camera.DetectedGroup = group.SelectedIndex > 0 ? (string)group.SelectedItem! : "";
                analysis = null;
                var newPhotos = PhotosFor(camera);
                photoCount.Text = $"{newPhotos.Count:N0} photos · {newPhotos.Count(p => p.Capture is not null):N0} with capture time";
                preview.Photo = newPhotos.FirstOrDefault();
                UpdateAssignmentStatus();
            };
        }
        if (session.Assets.Count == 0)
            PageBody.Children.Add(Note("Use Open folder above, or choose each camera's folder here. RAW photos and JPEGs can be mixed."));
        UpdateAssignmentStatus();
    }

    /// <summary>
    /// Imports a whole folder for one camera and binds the slot to it. The importing flag stops the
    /// session Changed handler from resetting the wizard while the paths are added. The finally
    /// block re-renders, so the new folder and counts appear even after an error.
    /// </summary>
    private async Task ChooseFolder(CameraSlot camera)
    {
        if (working || session.IsBusy) return;
        var picker = new OpenFolderDialog { Title = "Folder for " + camera.Label };
        if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
        importing = true;
        try
        {
            // Folder enumeration runs on a worker thread so the UI stays responsive on large
            // folders.
            var paths = await Task.Run(() => PhotoImportPaths.EnumerateFolder(picker.FolderName).ToArray());
            await session.AddPathsAsync(paths, false);
            // The folder is stored as a full path because PhotosFor matches assets by path prefix.
            // Clearing DetectedGroup keeps the slot bound by the folder alone.
            camera.Folder = Path.GetFullPath(picker.FolderName);
            camera.DetectedGroup = "";
            analysis = null;
        }
        catch (Exception exception)
        {
            MessageBox.Show(Window.GetWindow(this), exception.Message, "Camera folder unavailable");
        }
        finally
        {
            importing = false;
            Render();
        }
    }

    /// <summary>
    /// Selects the original photos belonging to a slot, ordered by capture time and then path.
    /// Folder matching appends a separator before the prefix test, so a folder "D:\Cam1" does not
    /// claim "D:\Cam10\a.jpg". A slot with neither folder nor group gets an empty list.
    /// </summary>
    private List<PhotoAsset> PhotosFor(CameraSlot camera) =>
        session.Assets.Where(p => PhotoImportPaths.IsOriginalPhotoPath(p.Path) &&
            (camera.Folder.Length > 0 ? p.Path.StartsWith(camera.Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                : camera.DetectedGroup.Length > 0 && p.CameraId == camera.DetectedGroup))
            .OrderBy(p => p.Capture?.Local).ThenBy(p => p.Path).ToList();

    /// <summary>
    /// Counts distinct paths, so a photo claimed by two slots is counted once. The count can
    /// therefore be lower than the sum of the per-camera counts.
    /// </summary>
    private void UpdateAssignmentStatus()
    {
        var assigned = cameras.SelectMany(PhotosFor).Select(p => p.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        SyncStatus.Text = $"{assigned:N0} of {session.Assets.Count:N0} photos assigned to {cameras.Count} cameras. Check who used each camera.";
    }

    /// <summary>
    /// Checks that the camera setup can be analyzed or corrected, and fills the assignment map as
    /// it goes. It needs at least two cameras, non-empty names, at least one photo per camera, and
    /// a single detected body per folder-bound camera. No photo may belong to two cameras. It stops
    /// at the first failure, which is reported in the status line.
    /// </summary>
    private bool ValidateAssignments()
    {
        assignment.Clear();
        if (cameras.Count < 2)
        {
            SyncStatus.Text = "Set up at least two cameras to compare their clocks.";
            return false;
        }
        foreach (var camera in cameras)
        {
            if (camera.Name.Length == 0 || camera.Photographer.Name.Length == 0)
            {
                SyncStatus.Text = "Give each photographer and camera a name.";
                return false;
            }
            var photos = PhotosFor(camera);
            if (photos.Count == 0)
            {
                SyncStatus.Text = "Assign photos to " + camera.Label + " before continuing.";
                return false;
            }
            // A folder holding several detected bodies would mix clocks under one offset, so the
            // user is sent back to per-body assignment.
            if (camera.Folder.Length > 0 && photos.Select(p => p.CameraId).Distinct().Count() > 1)
            {
                SyncStatus.Text = "The folder for " + camera.Label + " contains more than one detected camera body. Switch to detected cameras and assign the bodies separately.";
                return false;
            }
            foreach (var photo in photos)
                if (!assignment.TryAdd(photo.Path, camera.Id))
                {
                    SyncStatus.Text = photo.FileName + " belongs to more than one camera. Choose distinct folders or bodies.";
                    return false;
                }
        }
        return true;
    }
    /// <summary>
    /// Find step. It offers the alignment goal, the comparison limit, the cloud-consent box
    /// required by Analyze, and a manual skip, plus a progress caption that Report updates while
    /// the step is shown. The options are saved to fields that Analyze reads when Next is pressed.
    /// </summary>
    private void RenderFind()
    {
        var stack = new StackPanel();
        stack.Children.Add(Eyebrow("LOCAL VISION + LIQUID D1 ULTRA"));
        stack.Children.Add(Heading("Find the moments your cameras shared.", 26));
        stack.Children.Add(Caption("Find out how far your camera clocks are mismatched, then put photos in order by correcting their saved capture times. One likely shared moment gives each camera a starting offset from your main clock."));
        stack.Children.Add(Note("Suggested offsets are estimates. Photos taken at different instants or from different angles can be harder to match precisely. Even shots taken at the same instant from the same angle do not guarantee a perfect estimate. Review the photos, then fine-tune each camera's hours, minutes, and seconds."));
        PageBody.Children.Add(Card(stack));

        var options = new StackPanel();
        options.Children.Add(Heading("Start close. Fine-tune from there.", 19));
        var modeRow = Row();
        modeRow.Margin = new Thickness(0, 14, 0, 8);
        modeRow.Children.Add(Label("Alignment goal", 180));
        var mode = new ComboBox
        {
            ItemsSource = new[] { "Get close · one shared moment", "Seek more corroboration · multiple moments" },
            SelectedIndex = alignmentMode == SmartSyncAlignmentMode.UntilAllCamerasConnect ? 0 : 1,
            MinWidth = 350
        };
        Named(mode, "Alignment goal");
        modeRow.Children.Add(mode);
        options.Children.Add(modeRow);
        var modeDescription = Caption("");
        options.Children.Add(modeDescription);
        // Local function so the caption can be set once at build time and again from the mode
        // picker's handler.
        void UpdateModeDescription()
        {
            modeDescription.Text = alignmentMode == SmartSyncAlignmentMode.UntilAllCamerasConnect
                ? "One likely match can suggest a starting adjustment. Each check shows the AI one photo from each camera and allows roughly two minutes between them. Camera links can connect through other cameras; the possible timing gap grows along the route. Analysis stops once every camera has a starting point."
                : "Look for several independent moments using short photo sequences and a tighter 30-second matching assumption. This can take longer and may leave cameras unresolved.";
        }
        mode.SelectionChanged += (_, _) =>
        {
            alignmentMode = mode.SelectedIndex == 0 ? SmartSyncAlignmentMode.UntilAllCamerasConnect : SmartSyncAlignmentMode.MultiplePrimaryWindows;
            UpdateModeDescription();
        };
        UpdateModeDescription();
        var limitRow = Row();
        limitRow.Margin = new Thickness(0, 14, 0, 8);
        limitRow.Children.Add(Label("Maximum comparisons", 180));
        var limitOptions = new[] { 40, 120, 240, 480 };
        // The default limit is the smallest option covering max(120, 2 × (cameras − 1)). Three
        // cameras give 120. The largest team, 8 × 8 = 64 cameras, gives 126 and so 240. That case
        // never exceeds 480, so First always finds a match.
        requestLimit = new ComboBox { ItemsSource = limitOptions, SelectedItem = limitOptions.First(n => n >= Math.Max(120, 2 * (cameras.Count - 1))), Width = 110 };
        Named(requestLimit, "Maximum AI comparisons");
        limitRow.Children.Add(requestLimit);
        options.Children.Add(limitRow);
        options.Children.Add(Caption("The search follows promising moments and checks alternatives where needed. The same venue or people alone are not enough. Completed decisions are cached separately for each alignment goal."));
        options.Children.Add(Caption("Each run has a US $0.50 application spending limit. If a limit or connection error stops the checks, the evidence collected so far is still reviewed."));
        // Starts unchecked on every render. Analyze refuses to run until it is checked.
        cloudConsent = new CheckBox { Content = "Send selected, reduced image previews to OpenRouter and Liquid AI for this analysis", IsChecked = false, Margin = new Thickness(0, 18, 0, 6) };
        options.Children.Add(cloudConsent);
        options.Children.Add(Caption("Only reduced images are sent. RAW originals, full EXIF, GPS, serial numbers, filenames, and local paths stay here. Use images you are authorized to process. OpenRouter credits are required."));
        options.Children.Add(Caption("The connection requests a Liquid-only route with zero data retention and no training/data collection. It stops if that route is unavailable."));
        // Skipping goes straight to the review step with no analysis, so every camera gets manual
        // controls starting at zero. The assignment map is already filled, because this step is
        // only reached after ValidateAssignments passed.
        var manual = Button("Skip AI and adjust the clocks manually", (_, _) =>
        {
            analysis = null;
            step = 3;
            Render();
        });
        manual.HorizontalAlignment = HorizontalAlignment.Left;
        manual.Margin = new Thickness(0, 18, 0, 0);
        options.Children.Add(manual);
        PageBody.Children.Add(Card(options));

        var progress = new StackPanel();
        progress.Children.Add(Eyebrow("ANALYSIS STATUS"));
        // Kept in a field so Report can stream progress here while step 2 is shown.
        analysisProgress = Caption("Ready. Your saved AI connection will be used when analysis starts.");
        analysisProgress.FontSize = 14;
        progress.Children.Add(analysisProgress);
        progress.Children.Add(Caption(deviceLabel));
        PageBody.Children.Add(Card(progress));
        SyncStatus.Text = "Main clock: " + cameras.First(c => c.Id == referenceId).Label + ". Changes always require a separate review.";
    }
    /// <summary>
    /// Still points at the last find-step caption after the page moves on. Report writes to it only
    /// while step is 2.
    /// </summary>
    private TextBlock? analysisProgress;

    /// <summary>
    /// Runs the full estimate. It re-validates the assignments and requires consent, a reference
    /// camera with a readable time, and at least two timed cameras. It obtains an API key (showing
    /// the settings dialog once if none is stored) and finds the local vision model. Next come
    /// connection check, local embedding, candidate pair search and the AI decision run, and then a
    /// JSON report is saved. Only a completed run moves to step 3. Cancellation or errors leave the
    /// wizard on step 2 with a message.
    /// </summary>
    private async Task Analyze()
    {
        if (!ValidateAssignments()) return;
        if (cloudConsent?.IsChecked != true)
        {
            SyncStatus.Text = "Allow the selected previews to be sent, or choose manual adjustments.";
            return;
        }

        // Only assigned photos with a capture time can be placed on a timeline. Photos without one
        // are left out of the analysis entirely.
        var photos = session.Assets.Where(p => assignment.ContainsKey(p.Path) && p.Capture is not null).ToList();
        if (!photos.Any(p => assignment[p.Path] == referenceId))
        {
            SyncStatus.Text = "The main reference camera needs a readable capture time. Set its times in Photo Details, or choose another reference.";
            return;
        }
        // Fewer than two distinct timed cameras leaves nothing to compare against the reference.
        if (photos.Select(p => assignment[p.Path]).Distinct().Count() < 2)
        {
            SyncStatus.Text = "At least two assigned cameras need readable capture times for AI analysis. You can still adjust timestamps manually.";
            return;
        }

        var vault = new OpenRouterKeyVault();
        var key = await vault.LoadAsync();
        // If no key is stored, the settings dialog is shown once and the key is reloaded. A
        // still-empty key ends the attempt with a hint toward manual adjustment.
        if (string.IsNullOrWhiteSpace(key))
        {
            new SmartSyncSettingsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            key = await vault.LoadAsync();
        }
        if (string.IsNullOrWhiteSpace(key))
        {
            SyncStatus.Text = "Connect OpenRouter to use D1 Ultra. Manual adjustment is available now.";
            return;
        }
        var model = ResolveVisionModel();
        if (!File.Exists(model))
        {
            SyncStatus.Text = "The local vision model is missing. Open AI connection for setup information.";
            return;
        }
        // Falls back to 120 if the find step's picker was never built.
        var requestMaximum = (int)(requestLimit?.SelectedItem ?? 120);
        SetWorking(true, "Finding shared moments…");
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        try
        {
            // The 90-second timeout applies to each request. The client is disposed when the try
            // block exits, after the runner finishes.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            var reviewer = new OpenRouterDecisionsClient(client, key, new OpenRouterDecisionOptions
            {
                MaximumCalls = requestMaximum,
                MaximumCostUsd = 0.5m,
                AlignmentMode = alignmentMode
            });
            // Checking the connection first avoids spending time on local indexing when the remote
            // service cannot be reached.
            await reviewer.CheckConnectionAsync(token);
            using var indexer = new LocalVisualIndexer(session.Tool, model,
                Path.Combine(App.DataDirectory, "vision-cache"));
            var progress = new Progress<LocalVisualProgress>(p =>
                Report($"{p.Message} · {p.Completed:N0} / {p.Total:N0} photos"));
            // Indexing runs off the UI thread. The Progress callback marshals reports back to the
            // UI, where Report updates the status text.
            var index = await Task.Run(() => indexer.IndexAsync(photos, progress, token), token);
            deviceLabel = index.DeviceLabel;
            // Photos the indexer could not embed are dropped. The image ids are numbered after
            // that filtering, so they stay contiguous (image0, image1, …) over only the embedded
            // photos.
            var embedded = photos.Where(p => index.Embeddings.ContainsKey(p.Path)).Select((p, i) => new SmartSyncPhoto(
                "image" + i, p.Path, assignment[p.Path], p.Capture!.Local, index.Embeddings[p.Path])).ToArray();
            Report("Finding candidate pairs across all camera clocks…");
            using var search = new LocalVisualPairSearch();
            var pairs = await search.SearchAsync(embedded, new Progress<string>(Report), token);
            deviceLabel = $"{index.DeviceLabel} · {pairs.Comparisons:N0} comparisons across all {pairs.ImagesCompared:N0} photos · {pairs.DeviceLabel}";
            var cameraNames = cameras.Select(c => new SmartSyncCamera(c.Id, c.Photographer.Name, c.Name)).ToArray();
            // Thrown as an IOException so the general catch below reports it as "Analysis
            // stopped." with this message.
            if (pairs.Candidates.Count == 0)
                throw new IOException("No visual candidates were found between these cameras. Try more photos or adjust manually.");
            var assetMap = photos.ToDictionary(p => p.Path, StringComparer.OrdinalIgnoreCase);
            // The runner asks for previews through this callback, which goes through the bounded
            // preview cache. Its decision cache lives in a fixed folder under the app data
            // directory.
            var runner = new SmartSyncAnalysisRunner(reviewer,
                Path.Combine(App.DataDirectory, "sequence-decision-cache"),
                async (photo, ct) => await Preview(indexer, assetMap[photo.Path], ct));
            lastRun = await runner.RunAsync(cameraNames, embedded, pairs.Candidates, referenceId,
                new SmartSyncRunOptions { MaximumComparisons = requestMaximum, AlignmentMode = alignmentMode }, new Progress<string>(Report), token);
            analysis = lastRun.Analysis;
            try
            {
                var reportFolder = Path.Combine(App.DataDirectory, "analysis-runs");
                Directory.CreateDirectory(reportFolder);
                // The file name combines a UTC timestamp with a GUID, so two runs in the same
                // second still get separate files.
                var report = Path.Combine(reportFolder, $"sync-{DateTime.UtcNow:yyyyMMddTHHmmss}-{Guid.NewGuid():N}.json");
                var json = JsonSerializer.Serialize(lastRun, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(report, json);
            }
            catch (Exception savingException) when (savingException is IOException or UnauthorizedAccessException)
            {
                // Losing only the local audit file must not turn a completed, user-accounted analysis into a failure.
                analysis = analysis with { Warnings = [.. analysis.Warnings, "The local analysis report could not be saved; the results are available in this window."] };
            }
            // Unavailable previews add the indexer's failures to the runner's preview failures.
            // The status reports a cancelled run the same way as a complete one, and both move to
            // the review step.
            session.Report($"Analysis {(lastRun.Cancelled ? "cancelled" : "complete")} · {lastRun.Checks.Count:N0} comparisons · {lastRun.CachedChecks:N0} cached · {index.Failures.Count + lastRun.PreviewFailures:N0} unavailable previews");
            step = 3;
        }
        catch (OperationCanceledException)
        {
            Report("Analysis cancelled. Originals are unchanged. Completed decisions remain cached.");
        }
        catch (Exception exception)
        {
            Report("Analysis stopped. " + exception.Message);
        }
        finally
        {
            // The cleanup runs on success, cancellation and error alike: the token source is
            // released, controls are unlocked, and the preview bytes are dropped.
            cancellation.Dispose();
            cancellation = null;
            SetWorking(false);
            previews.Clear();
        }
        // Only a completed run re-renders into the review step. After a failure the find page
        // stays, showing the message Report wrote.
        if (step == 3) Render();
    }

    /// <summary>
    /// Returns cached JPEG bytes for a photo, or creates a 768-pixel preview and caches it. When
    /// the cache already holds 192 entries it is emptied completely before the new entry is added,
    /// so memory stays bounded at the cost of re-creating earlier previews.
    /// </summary>
    private async Task<byte[]> Preview(LocalVisualIndexer indexer, PhotoAsset photo, CancellationToken token)
    {
        if (!previews.TryGetValue(photo.Path, out var preview))
        {
            preview = await indexer.CreateJpegPreviewAsync(photo, 768, token);
            if (previews.Count >= 192) previews.Clear();
            previews[photo.Path] = preview;
        }
        return preview;
    }
    /// <summary>
    /// Review step. It shows a summary of the last analysis, one clock card per camera and the
    /// timestamp-field choices. The field checkboxes are stored in fields because ReviewEdits reads
    /// them later.
    /// </summary>
    private void RenderResults()
    {
        var reference = cameras.First(c => c.Id == referenceId);
        var stack = new StackPanel();
        stack.Children.Add(Heading("Fine-tune each camera's time.", 26));
        stack.Children.Add(Caption($"Your main clock is {reference.Label}. Adjust each of the other {cameras.Count - 1} cameras independently below. Choose earlier or later, then set the hours, minutes, and seconds. The main camera stays unchanged."));
        stack.Children.Add(Caption("This feature helps identify mismatched camera clocks and put your photos in order by correcting their saved capture times. Your chosen offset shifts the selected existing timestamps by the same amount on every assigned photo from that camera."));
        if (analysis is null)
            stack.Children.Add(Note("Manual mode. No AI estimate has been made. Choose earlier or later and an amount for each camera you want to change."));
        else
        {
            var primary = analysis.Estimates.Count(e => e.Status == SmartSyncStatus.ProvisionalConsensus);
            var needMore = analysis.Estimates.Count(e => e.Status is SmartSyncStatus.NeedsMoreEvidence or SmartSyncStatus.Conflicting);
            // The summary follows the mode the last run actually used, not the mode currently
            // chosen on the find step.
            var summary = lastRun?.AlignmentMode == SmartSyncAlignmentMode.UntilAllCamerasConnect
                ? $"{primary} starting alignments found · {needMore} cameras need a closer look"
                : $"{analysis.Estimates.Count(e => e.Status == SmartSyncStatus.Estimated)} supported estimates · {primary} starting alignments · {needMore} cameras need a closer look";
            stack.Children.Add(Caption(summary + " · " + deviceLabel));
            if (lastRun is not null)
            {
                stack.Children.Add(Caption($"{lastRun.Checks.Count:N0} comparisons · {lastRun.CachedChecks:N0} cached · {lastRun.NewCalls:N0} new AI requests · Run cost accounting: US ${lastRun.AccountedCostUsd:0.0000} (may include estimates)."));
            }
            stack.Children.Add(Note("These initial times are estimates and may need adjustment. Unless the cameras captured the same instant, some of the apparent mismatch is the time between the photos. Different angles also make precise matching harder; even simultaneous, same-angle shots do not guarantee a perfect result. Compare the chosen photos and fine-tune each offset before applying it."));
            if (analysis.Warnings.Count > 0)
                stack.Children.Add(Note(string.Join("\n", analysis.Warnings)));
        }
        PageBody.Children.Add(Card(stack));

        foreach (var camera in cameras)
            RenderClock(camera);

        var fields = new StackPanel();
        fields.Children.Add(Heading("Which timestamps should move?", 19));
        var fieldRow = Row();
        captureField = new CheckBox { Content = "Capture time", IsChecked = true, Margin = new Thickness(0, 14, 25, 0) };
        digitizedField = new CheckBox { Content = "Digitized time", IsChecked = true, Margin = new Thickness(0, 14, 25, 0) };
        modifiedField = new CheckBox { Content = "Image modified time", Margin = new Thickness(0, 14, 0, 0) };
        fieldRow.Children.Add(captureField);
        fieldRow.Children.Add(digitizedField);
        fieldRow.Children.Add(modifiedField);
        fields.Children.Add(fieldRow);
        fields.Children.Add(Caption("Only existing selected timestamps move. Subseconds and recorded UTC offsets are preserved. Unassigned photos are excluded."));
        PageBody.Children.Add(Card(fields));
        SyncStatus.Text = "Changing these controls only updates the preview. Review the time changes before applying them.";
    }

    /// <summary>
    /// Builds one camera's card. The reference camera gets only a description. Every other camera
    /// gets direction, hours, minutes and seconds controls, one-second nudges, a reset button and a
    /// live before/after example, all registered in clocks for ReviewEdits.
    /// </summary>
    private void RenderClock(CameraSlot camera)
    {
        var estimate = analysis?.ForCamera(camera.Id);
        var isReference = camera.Id == referenceId;
        IReadOnlyList<SmartSyncEvidence> evidence = estimate?.Evidence ?? [];
        // Prefers a photo from this camera that appears in the estimate's evidence, so the preview
        // shows a matched moment. Otherwise it uses the camera's first photo with a capture time.
        var path = evidence.SelectMany(e => new[] { e.FirstPath, e.SecondPath }).FirstOrDefault(p => assignment.GetValueOrDefault(p) == camera.Id);
        var photo = session.Assets.FirstOrDefault(p => p.Path == path) ?? PhotosFor(camera).FirstOrDefault(p => p.Capture != null);
        var grid = Columns(new GridLength(158), new GridLength(1, GridUnitType.Star));

        var image = new StackPanel();
        image.Children.Add(new ImagePreview { Photo = photo, Height = 120 });
        image.Children.Add(Caption(photo?.FileName ?? "No preview"));
        grid.Children.Add(image);

        var body = new StackPanel { Margin = new Thickness(22, 0, 0, 0) };
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        // Statuses without their own wording show the estimate's confidence level. When there is
        // no estimate, the eyebrow below uses "MANUAL ADJUSTMENT" instead and this label is not
        // shown.
        var label = estimate?.Status switch
        {
            SmartSyncStatus.ProvisionalConsensus => "PROVISIONAL STARTING POINT",
            SmartSyncStatus.NeedsMoreEvidence => "MORE EVIDENCE NEEDED",
            SmartSyncStatus.Conflicting => "CONFLICTING EVIDENCE",
            _ => $"{estimate?.Confidence} evidence".ToUpperInvariant()
        };
        body.Children.Add(Eyebrow(isReference ? "MAIN REFERENCE CLOCK" : estimate is null ? "MANUAL ADJUSTMENT" : $"{label} · {evidence.Count} IMAGE PAIRS"));
        body.Children.Add(Heading(camera.Label, 20));
        body.Children.Add(Caption(isReference ? "Every other camera follows this clock. No adjustment is applied here." : estimate?.Description ?? "Choose how much earlier or later to move this camera's recorded times."));
        // For a provisional consensus, the single preview column is collapsed and the first
        // evidence pair involving this camera is shown side by side, with each photo's recorded
        // time.
        if (!isReference && estimate is { Status: SmartSyncStatus.ProvisionalConsensus })
        {
            var representative = evidence.FirstOrDefault(e => e.FirstCameraId == camera.Id || e.SecondCameraId == camera.Id);
            if (representative is not null)
            {
                image.Visibility = Visibility.Collapsed;
                grid.ColumnDefinitions[0].Width = new GridLength(0);
                body.Margin = new Thickness(0);
                var momentCaption = Caption("A shared moment for this starting alignment");
                momentCaption.Margin = new Thickness(0, 12, 0, 5);
                body.Children.Add(momentCaption);
                var set = new WrapPanel();
                foreach (var (cameraId, photoPath, recorded) in new[] {
                    (representative.FirstCameraId, representative.FirstPath, representative.FirstRecordedTime),
                    (representative.SecondCameraId, representative.SecondPath, representative.SecondRecordedTime) })
                {
                    var card = new StackPanel { Width = 220, Margin = new Thickness(0, 0, 14, 0) };
                    card.Children.Add(Caption(cameras.First(c => c.Id == cameraId).Label));
                    card.Children.Add(new ImagePreview { Photo = session.Assets.FirstOrDefault(p => p.Path.Equals(photoPath, StringComparison.OrdinalIgnoreCase)), Height = 120, Margin = new Thickness(0, 5, 0, 5) });
                    card.Children.Add(Caption(recorded.ToString("MMM d, yyyy h:mm:ss tt", CultureInfo.CurrentCulture)));
                    set.Children.Add(card);
                }
                body.Children.Add(set);
            }
        }
        if (evidence.Count > 0)
        {
            // The evidence window receives the run's checks when a run exists, or null in manual
            // mode.
            var compare = Button("Inspect the matching moments", (_, _) => new SmartSyncEvidenceWindow(session, evidence,
                cameras.Select(c => new SmartSyncCamera(c.Id, c.Photographer.Name, c.Name)).ToArray(), lastRun?.Checks)
            { Owner = Window.GetWindow(this) }.ShowDialog());
            compare.HorizontalAlignment = HorizontalAlignment.Left;
            compare.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(compare);
        }

        if (!isReference)
        {
            // The starting offset prefers the confirmed correction over the suggestion, then zero.
            // Outside the "until all cameras connect" mode, including when there is no run, an
            // estimate no larger than its own uncertainty is treated as no change. For example, 12
            // s with 30 s uncertainty starts at 0.
            double start = estimate?.CorrectionSeconds ?? estimate?.SuggestedCorrectionSeconds ?? 0;
            if (lastRun?.AlignmentMode != SmartSyncAlignmentMode.UntilAllCamerasConnect &&
                estimate is not null && Math.Abs(start) <= estimate.UncertaintySeconds)
                start = 0;
            // Rounded whole seconds without sign; the sign goes to the direction picker. For
            // example, −3725.4 s becomes 3725, shown as earlier, 1 h 2 min 5 s.
            var startAmount = (long)Math.Round(Math.Abs(start));
            var include = new CheckBox
            {
                Content = "Include this camera in the correction",
                IsChecked = estimate?.HasSupportedEstimate == true && start != 0,
                Margin = new Thickness(0, 16, 0, 9)
            };
            body.Children.Add(include);
            body.Children.Add(Heading("Adjust this camera's photo times", 16));
            body.Children.Add(Caption(estimate?.Status == SmartSyncStatus.ProvisionalConsensus
                ? "Start with the estimated amount below. Use the controls or one-second steps to fine-tune this camera."
                : "Set this camera's offset using the controls below. The other cameras keep their own adjustments."));
            var amountRow = new WrapPanel();
            var direction = new ComboBox
            {
                ItemsSource = new[] { "Move timestamps earlier", "Move timestamps later" },
                SelectedIndex = start > 0 ? 1 : 0,
                Width = 210,
                Margin = new Thickness(0, 0, 15, 8)
            };
            Named(direction, $"Adjustment direction for {camera.Label}");
            amountRow.Children.Add(direction);
            amountRow.Margin = new Thickness(0, 12, 0, 0);

            // Hours is editable and later read from its Text. Setting Text explicitly shows values
            // above the list's 168 maximum, which would not match any item.
            var hours = Numbers(0, 168, (int)(startAmount / 3600), $"Adjustment hours for {camera.Label}");
            hours.IsEditable = true;
            hours.Text = (startAmount / 3600).ToString(CultureInfo.InvariantCulture);
            var minutes = Numbers(0, 59, (int)(startAmount / 60 % 60), $"Adjustment minutes for {camera.Label}");
            var seconds = Numbers(0, 59, (int)(startAmount % 60), $"Adjustment seconds for {camera.Label}");
            foreach (var (control, unit) in new[] { (hours, "hours"), (minutes, "minutes"), (seconds, "seconds") })
            {
                control.Width = 76;
                amountRow.Children.Add(control);
                var unitLabel = Caption(unit);
                unitLabel.Margin = new Thickness(7, 0, 13, 8);
                amountRow.Children.Add(unitLabel);
            }
            body.Children.Add(amountRow);

            var quickRow = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            body.Children.Add(quickRow);

            var action = Caption("");
            action.FontWeight = FontWeights.SemiBold;
            action.Foreground = (Brush)FindResource("Accent");
            body.Children.Add(action);
            var example = Caption("");
            body.Children.Add(example);

            var controls = new ClockControls
            {
                Camera = camera,
                Include = include,
                Direction = direction,
                Hours = hours,
                Minutes = minutes,
                Seconds = seconds,
                Action = action,
                Example = example,
                Photo = photo
            };
            clocks.Add(controls);
            // Set while SetAmount writes all four controls. Their change events would otherwise
            // each build a preview from a mix of old and new values, and unparsable intermediate
            // states would show a spurious error.
            var settingAmount = false;

            // Recomputes the action and example text from the controls. When user is true, any
            // non-zero amount ticks Include and zero unticks it. The first call passes false so
            // the estimate-based checkbox state survives. Parse failures from Correction end in
            // the catch and show a prompt instead.
            void UpdatePreview(bool user = true)
            {
                if (settingAmount) return;
                try
                {
                    var correction = controls.Correction;
                    action.Text = correction == 0
                        ? "No time change."
                        : $"Move {SmartSyncLanguage.FormatDuration(correction)} {(correction < 0 ? "earlier" : "later")}.";
                    // The example shifts the sample photo's local capture time by the correction
                    // in seconds. For example, 10:00:00 with −90 shows 09:58:30.
                    example.Text = photo?.Capture is { } capture
                        ? $"Recorded: {capture.Local:MMM d, yyyy HH:mm:ss} → Adjusted: {capture.Local.AddSeconds(correction):MMM d, yyyy HH:mm:ss}"
                        : "No capture timestamp is available.";
                    if (user) include.IsChecked = correction != 0;
                }
                catch
                {
                    action.Text = "Enter valid hours, minutes, and seconds.";
                    example.Text = "";
                }
            }

            // Writes a signed offset in seconds into the controls and then refreshes the preview
            // once. 8784 hours is 366 × 24. A larger whole-hour count is rejected and the controls
            // are left as they were.
            void SetAmount(double amount)
            {
                var total = (long)Math.Round(Math.Abs(amount));
                if (total / 3600 > 8784)
                {
                    action.Text = "The adjustment is too large. Choose an amount within 366 days.";
                    return;
                }
                settingAmount = true;
                try
                {
                    // A negative amount selects earlier. Zero or positive selects later, so reset
                    // to zero shows "later" with zero amounts.
                    direction.SelectedIndex = amount < 0 ? 0 : 1;
                    hours.Text = (total / 3600).ToString(CultureInfo.InvariantCulture);
                    minutes.SelectedItem = (int)(total / 60 % 60);
                    seconds.SelectedItem = (int)(total % 60);
                }
                finally { settingAmount = false; }
                UpdatePreview();
            }

            // Nudges the current signed offset and writes it back, which can flip the direction.
            // For example, −1 with "1 second later" becomes 0, and 0 with "1 second earlier"
            // becomes −1, shown as earlier, 1 second. Unparsable hours text stops the nudge with a
            // message.
            void AdjustByFineSteps(int secondsToAdd)
            {
                try { SetAmount(controls.Correction + secondsToAdd); }
                catch { action.Text = "Enter valid hours, minutes, and seconds before fine-tuning."; }
            }

            var quickOptions = new[]
            {
                ("1 second earlier", -1),
                ("1 second later", 1)
            };
            foreach (var (text, delta) in quickOptions)
            {
                var quickButton = Button(text, (_, _) => AdjustByFineSteps(delta));
                quickButton.Margin = new Thickness(0, 0, 8, 6);
                quickButton.Padding = new Thickness(12, 7, 12, 7);
                Named(quickButton, $"{text} for {camera.Label}");
                quickRow.Children.Add(quickButton);
            }

            // Reset returns to start, which may already have been zeroed by the uncertainty rule
            // even when an estimate exists.
            var reset = Button(estimate?.CorrectionSeconds is not null || estimate?.SuggestedCorrectionSeconds is not null ? "Reset to starting estimate" : "Reset to no change", (_, _) => SetAmount(start));
            reset.Margin = new Thickness(0, 0, 0, 6);
            reset.Padding = new Thickness(12, 7, 12, 7);
            Named(reset, $"Reset adjustment for {camera.Label}");
            quickRow.Children.Add(reset);

            direction.SelectionChanged += (_, _) => UpdatePreview();
            // Typing into the editable hours box raises TextChanged on its inner TextBox, which
            // bubbles up to here. Dropdown picks raise SelectionChanged, so both routes are
            // handled.
            hours.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => UpdatePreview()));
            hours.SelectionChanged += (_, _) => UpdatePreview();
            minutes.SelectionChanged += (_, _) => UpdatePreview();
            seconds.SelectionChanged += (_, _) => UpdatePreview();
            UpdatePreview(false);
        }
        PageBody.Children.Add(Card(grid));
    }

    /// <summary>
    /// async void click handler, so every exception is caught here and shown, both in the status
    /// line and in a message box. Steps 0 and 1 advance only when their checks pass, step 2 runs
    /// Analyze, and step 3 prepares the edits.
    /// </summary>
    private async void NextClick(object sender, RoutedEventArgs e)
    {
        if (working || session.IsBusy) return;
        try
        {
            if (step == 0)
            {
                if (photographers.Any(p => p.Name.Length == 0))
                {
                    SyncStatus.Text = "Enter a name for each photographer.";
                    return;
                }
                // Camera slots are built only when leaving the team step, so counts and names
                // entered there take effect here.
                BuildCameras();
                step = 1;
                Render();
            }
            else if (step == 1)
            {
                if (ValidateAssignments())
                {
                    step = 2;
                    Render();
                }
            }
            else if (step == 2)
                await Analyze();
            else
                await ReviewEdits();
        }
        catch (Exception exception)
        {
            SyncStatus.Text = exception.Message;
            MessageBox.Show(Window.GetWindow(this), exception.Message, "Camera sync needs attention", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Collects the included cameras' signed corrections and the chosen timestamp fields, builds an
    /// edit plan, and prepares a metadata batch on a worker thread. The batch is then shown in the
    /// review window. Reading Correction can throw on bad hours text, which the outer catch
    /// reports.
    /// </summary>
    private async Task ReviewEdits()
    {
        try
        {
            // Keys are camera ids, each at most once, because clocks is rebuilt per render and
            // holds one entry per non-reference camera. An included camera with zero correction is
            // kept but changes nothing.
            var targets = clocks.Where(c => c.Include.IsChecked == true).ToDictionary(c => c.Camera.Id, c => c.Correction);
            if (!targets.Values.Any(c => c != 0))
            {
                SyncStatus.Text = "Choose at least one camera and a nonzero earlier/later adjustment.";
                return;
            }
            var fields = new List<string>();
            // The three checkboxes map by position to TimeFields 0, 1 and 2 in capture, digitized,
            // modified order.
            if (captureField?.IsChecked == true) fields.Add(CameraSyncPlanner.TimeFields[0]);
            if (digitizedField?.IsChecked == true) fields.Add(CameraSyncPlanner.TimeFields[1]);
            if (modifiedField?.IsChecked == true) fields.Add(CameraSyncPlanner.TimeFields[2]);
            var plan = SmartSyncEditPlanner.Build(session.Assets, assignment, targets, referenceId, fields);
            if (plan.Files.Count == 0)
            {
                SyncStatus.Text = "No existing selected timestamps need changing.";
                return;
            }

            cancellation = new CancellationTokenSource();
            CancelButton.Content = "Cancel preview";
            SetWorking(true, "Preparing camera corrections on copies…");
            MetadataBatch? batch = null;
            var progress = new Progress<string>(Report);
            // Preparation runs on a worker thread with its own token, so the Cancel button can
            // stop it. The finally block restores the button's analysis wording for later runs.
            try { batch = await Task.Run(() => session.Transactions.PrepareAsync(plan.Files,
                "Camera sync · " + cameras.Count + " cameras", progress, cancellation.Token)); }
            finally { cancellation.Dispose(); cancellation = null; SetWorking(false); CancelButton.Content = "Cancel analysis"; }
            // Cancellation ends in the catch below, so the review window appears only for a
            // prepared batch.
            if (batch is not null)
            {
                new ReviewWindow(session, batch) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            SyncStatus.Text = session.Status;
        }
        catch (OperationCanceledException)
        {
            Report("Preview cancelled. Original photos were not changed.");
        }
        catch (Exception exception)
        {
            SyncStatus.Text = exception.Message;
            MessageBox.Show(Window.GetWindow(this), exception.Message, "Could not prepare corrections", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Ignored while working. Math.Max keeps step from going below 0.
    /// </summary>
    private void BackClick(object sender, RoutedEventArgs e) { if (!working) { step = Math.Max(0, step - 1); Render(); } }
    /// <summary>
    /// Cancels whichever operation currently owns the token source, analysis or preview. When idle
    /// the field is null and nothing happens.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e) => cancellation?.Cancel();
    private void ConnectionClick(object sender, RoutedEventArgs e)
    {
        if (!working)
        {
            new SmartSyncSettingsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }

    /// <summary>
    /// Sends progress text to the status line, to the find-step progress caption while step 2 is
    /// shown, and to the session.
    /// </summary>
    private void Report(string text)
    {
        SyncStatus.Text = text;
        if (analysisProgress is not null && step == 2) analysisProgress.Text = text;
        session.Report(text);
    }

    /// <summary>
    /// Locks the page, navigation and connection button while an operation runs, shows Cancel, and
    /// mirrors the busy state into the session, reporting the optional message.
    /// </summary>
    private void SetWorking(bool value, string? message = null)
    {
        working = value;
        CancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        PageBody.IsEnabled = NextButton.IsEnabled = BackButton.IsEnabled = ConnectionButton.IsEnabled = !value;
        session.SetBusy(value, message);
        if (message is not null) Report(message);
    }

    /// <summary>
    /// Looks for the vision model bundled under the app's Tools folder first. It then walks from
    /// the base directory up to the root looking for vendor/vision. For example, from bin/Debug/app
    /// it tries bin/Debug/app/vendor, then bin/Debug/vendor, and so on. If nothing is found it
    /// returns the bundled path anyway, so Analyze's File.Exists check reports the model as
    /// missing.
    /// </summary>
    public static string ResolveVisionModel()
    {
        var current = Path.Combine(AppContext.BaseDirectory, "Tools", "vision", "clip-vision.onnx");
        if (File.Exists(current)) return current;
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "vendor", "vision", "clip-vision.onnx");
            if (File.Exists(candidate)) return candidate;
        }
        return current;
    }

    private static Grid Columns(params GridLength[] widths)
    {
        var grid = new Grid();
        foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        return grid;
    }
    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private Border Card(UIElement child) => new() { Child = child, Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 15), Padding = new Thickness(22) };
    private static TextBlock Heading(string text, double size = 26) => new() { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
    private TextBlock Eyebrow(string text) => new() { Text = text, FontSize = 10, Foreground = (Brush)FindResource("Accent"), FontWeight = FontWeights.Bold };
    private TextBlock Caption(string text) => new() { Text = text, Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 8, 0, 0) };
    private static TextBlock Label(string text, double width) => new() { Text = text, Width = width, FontWeight = FontWeights.SemiBold };
    private Border Note(string text)
    {
        return new Border { Background = new SolidColorBrush(Color.FromRgb(236, 243, 233)), CornerRadius = new CornerRadius(8), Padding = new Thickness(15), Margin = new Thickness(0, 14, 0, 0), Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Muted"), FontSize = 12 } };
    }
    private static Button Button(string text, RoutedEventHandler click) { var b = new Button { Content = text }; b.Click += click; return b; }
    /// <summary>
    /// Builds a picker of every integer from min to max inclusive. For example, 0 to 59 gives 60
    /// items. The boxed value selects its matching item, and a value outside the range leaves
    /// nothing selected.
    /// </summary>
    private static ComboBox Numbers(int min, int max, int value, string name)
    {
        var box = new ComboBox { ItemsSource = Enumerable.Range(min, max - min + 1), SelectedItem = value };
        Named(box, name);
        return box;
    }
    /// <summary>
    /// Sets the UI Automation name, so screen readers can tell apart controls that look the same,
    /// such as each camera's hours picker.
    /// </summary>
    private static void Named(DependencyObject element, string text) => System.Windows.Automation.AutomationProperties.SetName(element, text);
}
