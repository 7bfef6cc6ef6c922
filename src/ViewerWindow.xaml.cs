/*
 * Runs the main photo viewer window: it opens an image from a dialog, a drop or Alt+arrow folder
 * navigation, shows it with fit or manual zoom, and presents its metadata in a pane. Loading goes
 * through LoadPhotoAsync, which decodes on a worker thread and uses the loadRequest counter and
 * the closing flag to drop results that arrive after a newer request or after the window starts to
 * close. The same metadata panel is moved between a docked grid column and an owned floating
 * window. The full tag inspector runs only when its tab is selected and the pane is visible, and
 * it has its own request counter. Layout and font sizes are copied from preferences at
 * construction and written back on close and after preference changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace EasyPhotoViewer;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Opened by LearnAboutEpc after a click on the caption editor link.
    /// </summary>
    private const string CaptionWebsite = "https://caption-editor.example/";
    /// <summary>
    /// Offered only after the user agrees, when no caption editor executable can be found.
    /// </summary>
    private const string CaptionDownloadPage = "https://caption-editor.example/download/";
    /// <summary>
    /// Opened from ShowHeicHelp only after the user confirms the prompt.
    /// </summary>
    private const string HeicHelpPage =
        "https://support.microsoft.com/en-us/windows/apps/photos/photos-app-video-editor-error-can-t-view-this-file-type";

    /// <summary>
    /// The same path is used to load preferences in the constructor and to save them in
    /// SavePreferences.
    /// </summary>
    private readonly string preferencesPath;
    private readonly ViewerPreferences preferences;
    /// <summary>
    /// The single metadata panel, which is reparented between DockedMetadata and the floating
    /// window. It can have only one parent at a time, so it is detached from one host before it is
    /// set as the other's content.
    /// </summary>
    private readonly DockPanel metadataPanel = new();
    private readonly TabControl metadataTabs = new() { Name = "MetadataTabs" };
    private readonly MetadataInspectorPane inspector = new();
    /// <summary>
    /// Compared against the selected tab to decide whether the tag inspector should run.
    /// </summary>
    private TabItem? allMetadataTab;
    /// <summary>
    /// Set once an inspection has started for the displayed image, so tab switches and re-docking
    /// do not read it again.
    /// </summary>
    private bool inspectorStarted;
    /// <summary>
    /// Generation counter for inspector reads. A finished read is applied only if the counter has
    /// not moved since it started.
    /// </summary>
    private long inspectorRequest;
    private readonly RichTextBox metadataText = new()
    {
        IsReadOnly = true,
        IsDocumentEnabled = true,
        BorderThickness = new Thickness(0),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        IsUndoEnabled = false
    };
    private readonly Button detach = new() { Content = "Detach pane" };
    private Window? floatingWindow;
    private NarrativeReader? narrativeReader;
    private TextBlock? narrativePreview;
    private string? narrative;
    private IReadOnlyList<MetadataSection> sections = [];
    private BitmapSource? displayedImage;
    private string? displayedPath;
    /// <summary>
    /// Image files listed from the folder of the last freshly opened photo. Navigation moves
    /// through this list.
    /// </summary>
    private string[] folderImages = [];
    /// <summary>
    /// Position of the displayed photo in folderImages, or -1 when it is not in the list, which
    /// disables navigation.
    /// </summary>
    private int folderIndex = -1;
    /// <summary>
    /// Position from which the next Previous or Next step is counted. It moves onto a file that
    /// failed to load, so repeated steps can get past it.
    /// </summary>
    private int navigationCursor = -1;
    private int displayedFrame;
    private int displayedFrameCount;
    /// <summary>
    /// Raised while UpdateNavigation rewrites the frame picker, so the SelectionChanged events it
    /// causes do not start a frame load.
    /// </summary>
    private bool updatingFramePicker;
    private double titleSize = 16;
    private double bodySize = 15;
    private double zoom = 1;
    private double paneWidth = 340;
    private bool fit = true;
    private bool docked;
    /// <summary>
    /// Set by ToggleDetach so the floating window's Closed handler docks the pane again. A close
    /// from the window's own button leaves the pane hidden.
    /// </summary>
    private bool reattachOnClose;
    /// <summary>
    /// Set in the Closing handler. After that, loads and inspections that finish change no UI, and
    /// save errors are not shown.
    /// </summary>
    private bool closing;
    private bool loadingPhoto;
    /// <summary>
    /// Generation counter for photo loads. Each load takes a new value and applies its result only
    /// if the value is still current.
    /// </summary>
    private long loadRequest;

    // WPF coordinates are device-independent; scale the decoded image explicitly so EXIF resolution
    // metadata cannot make a 72 dpi TIFF show at hundreds of percent at 100 percent zoom.
    private double DpiScale => VisualTreeHelper.GetDpi(PhotoImage).DpiScaleX;

    /// <summary>
    /// Uses ViewerPreferences.DefaultPath for the settings file.
    /// </summary>
    public ViewerWindow() : this(ViewerPreferences.DefaultPath) { }

    public ViewerWindow(string preferencesPath)
    {
        this.preferencesPath = preferencesPath;
        // Preferences are read and the size fields are copied from them before
        // InitializeComponent, so the panes built below use the stored sizes.
        preferences = ViewerPreferences.Load(preferencesPath);
        titleSize = preferences.HeadingSize;
        bodySize = preferences.BodySize;
        paneWidth = preferences.DockedWidth;
        InitializeComponent();

        // The action bar is docked to the top of the metadata panel, and the tab control fills the
        // remaining space as the panel's last child.
        var actions = new WrapPanel { Margin = new Thickness(8, 6, 0, 4) };
        DockPanel.SetDock(actions, Dock.Top);
        metadataPanel.Children.Add(actions);
        metadataPanel.Children.Add(metadataTabs);
        metadataTabs.Items.Add(new TabItem { Header = "Photo Story", Content = metadataText });
        allMetadataTab = new TabItem { Header = "All Metadata", Content = inspector };
        metadataTabs.Items.Add(allMetadataTab);
        metadataTabs.SelectedIndex = 0;
        // SelectionChanged is a bubbling routed event, so selectors nested inside the tabs also
        // raise it here. The OriginalSource check reacts only to real tab switches.
        metadataTabs.SelectionChanged += (_, e) =>
        {
            if (e.OriginalSource == metadataTabs) StartMetadataInspection();
        };
        inspector.FontSize = bodySize;

        AutomationProperties.SetName(metadataTabs, "Photo metadata views");
        detach.Click += (_, _) => ToggleDetach();
        actions.Children.Add(detach);
        AddSizeControl(actions, "A−", "Decrease metadata heading size", () => ChangeFontSize(changeTitle: true, -2));
        AddSizeControl(actions, "A+", "Increase metadata heading size", () => ChangeFontSize(changeTitle: true, 2));
        AddSizeControl(actions, "Text −", "Decrease metadata text size", () => ChangeFontSize(changeTitle: false, -2));
        AddSizeControl(actions, "Text +", "Increase metadata text size", () => ChangeFontSize(changeTitle: false, 2));
        // No image is shown yet, so this puts the "Open a photo" prompt in the Photo Story tab.
        RefreshMetadata();

        DragOver += static (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += async (_, e) =>
        {
            // Only the first dropped file is opened. A drop that has no file list is ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            {
                await OpenAsync(paths[0]);
            }
        };
        // Sizing is queued on the dispatcher rather than run inline because it reads the DPI from
        // PhotoImage.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(UpdateImageSize);
        Loaded += RestoreStartupLayout;
        Closing += (_, _) =>
        {
            // Raising loadRequest makes any load still in progress discard its result, and the
            // current layout is stored before preferences are saved.
            closing = true;
            loadRequest++;
            StoreLayout();
            SavePreferences();
        };
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, (_, _) => ChoosePhoto(this, new RoutedEventArgs())));
        InputBindings.Add(new KeyBinding(ApplicationCommands.Open, Key.O, ModifierKeys.Control));
        PreviewKeyDown += async (_, e) =>
        {
            // Only Alt with no other modifier navigates. With Alt held, WPF reports arrow keys as
            // Key.System, and the real key is in SystemKey.
            if (Keyboard.Modifiers != ModifierKeys.Alt)
                return;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key is Key.Left or Key.Right)
            {
                e.Handled = true;
                await MoveInFolderAsync(key == Key.Left ? -1 : 1);
            }
        };
    }

    private void RestoreStartupLayout(object sender, RoutedEventArgs e)
    {
        // Unsubscribes itself so the startup layout is applied only on the first Loaded event. Any
        // other StartupLayout value leaves the pane hidden.
        Loaded -= RestoreStartupLayout;
        if (preferences.StartupLayout == MetadataLayout.Docked) SetDocked(true);
        if (preferences.StartupLayout == MetadataLayout.Floating) ShowFloating(false);
    }

    private static void AddSizeControl(Panel panel, string label, string description, Action action)
    {
        var button = new Button { Content = label, ToolTip = description };
        AutomationProperties.SetName(button, description);
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }

    /// <summary>
    /// The dialog starts in the folder of the displayed photo, or in the dialog's default folder
    /// when nothing is shown yet.
    /// </summary>
    private async void ChoosePhoto(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open photo",
            Filter = PhotoFolder.FileFilter,
            InitialDirectory = displayedPath is null ? "" : Path.GetDirectoryName(displayedPath)
        };
        if (dialog.ShowDialog(this) == true)
        {
            await OpenAsync(dialog.FileName);
        }
    }

    /// <summary>
    /// A plain open passes no target index, so the photo's folder is listed again and the position
    /// is looked up by path.
    /// </summary>
    public Task OpenAsync(string path) => LoadPhotoAsync(path, null);

    /// <summary>
    /// Loads a file or a frame of it. Decoding and, for fresh opens only, folder listing run on a
    /// worker thread. Folder navigation passes the known index, and frame switches keep the current
    /// list and position. Nothing visible is replaced until the load succeeds and is still the
    /// newest request.
    /// </summary>
    private async Task LoadPhotoAsync(string path, int? targetIndex, int frameIndex = 0, bool switchingFrame = false)
    {
        // A newer explicit selection supersedes earlier ones. The generation check below and careful
        // property commits also keep any existing image visible if a frame/file is invalid.
        var request = ++loadRequest;
        Status.Text = switchingFrame ? $"Opening image {frameIndex + 1}…" : $"Opening {Path.GetFileName(path)}…";
        Status.ToolTip = null;
        loadingPhoto = true;
        // Navigation buttons are disabled while loadingPhoto is set, which prevents stacked
        // navigation requests.
        UpdateNavigation();
        LoadedPhoto photo;
        string[]? folder;
        try
        {
            path = Path.GetFullPath(path);
            (photo, folder) = await Task.Run(() => (
                PhotoLoader.Load(path, frameIndex),
                switchingFrame || targetIndex is not null ? null : PhotoFolder.List(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or COMException or InvalidOperationException or OutOfMemoryException or FileFormatException)
        {
            // A stale or closing failure changes nothing. Otherwise the status shows the error,
            // and the full message is put in the tooltip.
            if (closing || request != loadRequest) return;
            loadingPhoto = false;
            var heic = Path.GetExtension(path).ToLowerInvariant() is ".heic" or ".heif";
            var extra = heic ? " For Windows codecs, see Preferences → HEIC support." : "";
            var name = switchingFrame ? $"image {frameIndex + 1} in {Path.GetFileName(path)}" : Path.GetFileName(path);
            Status.Text = $"Could not open {name}.{extra}";
            Status.ToolTip = $"{Status.Text}\n{ex.Message}";
            // A failed folder step still moves the cursor. For example, with b shown in [a,b,c,d],
            // a failed Next to c sets the cursor to 2, so the next Next tries d.
            if (!switchingFrame && targetIndex is { } target) navigationCursor = target;
            UpdateNavigation();
            return;
        }
        // After the await, a newer request or a closing window makes this result obsolete.
        if (closing || request != loadRequest) return;
        loadingPhoto = false;
        displayedImage = photo.Image;
        displayedPath = path;
        displayedFrame = frameIndex;
        displayedFrameCount = photo.Pages;
        // A new image makes any inspector read that is still running stale, and the All Metadata
        // tab is reset to wait for a new read.
        inspectorRequest++;
        inspectorStarted = false;
        inspector.Reset("Select All Metadata to read the tags in this photo.");
        if (folder is not null) folderImages = folder;
        if (!switchingFrame)
        {
            // Lookup ignores case, as Windows paths do. If the listing does not include the file,
            // the index is -1 and folder navigation stays off.
            folderIndex = targetIndex ?? Array.FindIndex(folderImages, file => string.Equals(file, path, StringComparison.OrdinalIgnoreCase));
            navigationCursor = folderIndex;
        }
        UpdateNavigation();
        ImagePath.Text = path;
        ImagePath.ToolTip = path;
        CopyPathButton.IsEnabled = EditButton.IsEnabled = true;
        // Fit is restored only for a new file. A frame switch keeps the current zoom.
        if (!switchingFrame) fit = true;
        PhotoImage.Source = photo.Image;
        PhotoImage.Visibility = Visibility.Visible;
        EmptyMessage.Visibility = Visibility.Collapsed;
        sections = photo.Sections;
        narrative = sections.FirstOrDefault(section => section.Title == Metadata.NarrativeTitle && !section.IsPlaceholder)?.Value;
        NarrativeButton.IsEnabled = !string.IsNullOrWhiteSpace(narrative);
        // An open narrative reader follows the new photo, or is closed if the photo has no
        // narrative.
        if (NarrativeButton.IsEnabled) narrativeReader?.SetPhoto(Path.GetFileName(path), narrative!);
        else narrativeReader?.Close();
        Title = $"Easy Photo Viewer — {Path.GetFileName(path)}";
        RefreshMetadata();
        // Starts the tag read at once if the All Metadata tab is visible. Otherwise it waits until
        // the tab is selected.
        StartMetadataInspection();
        PhotoScroll.ScrollToHome();
        PhotoScroll.ScrollToLeftEnd();
        UpdateImageSize();
    }

    /// <summary>
    /// Returns the folder index for a step in the given direction, or -1 when there is none. The
    /// displayed photo is skipped. For example, with folderIndex 1 and the cursor moved to 2 after
    /// a failure, Previous gives 1, which is skipped to 0.
    /// </summary>
    private int NavigationIndex(int direction)
    {
        if (folderIndex < 0) return -1;
        var index = navigationCursor + direction;
        if (index == folderIndex) index += direction;
        return index < 0 || index >= folderImages.Length ? -1 : index;
    }

    private void UpdateNavigation()
    {
        // Both buttons are recomputed from NavigationIndex, and MoveInFolderAsync checks these
        // same enabled states.
        PreviousPhotoButton.IsEnabled = !loadingPhoto && NavigationIndex(-1) >= 0;
        NextPhotoButton.IsEnabled = !loadingPhoto && NavigationIndex(1) >= 0;

        updatingFramePicker = true;
        try
        {
            bool multiImage = displayedFrameCount > 1;
            FramePicker.Visibility = multiImage ? Visibility.Visible : Visibility.Collapsed;
            FrameNumber.IsEnabled = multiImage && !loadingPhoto;
            PreviousFrameButton.IsEnabled = FrameNumber.IsEnabled && displayedFrame > 0;
            NextFrameButton.IsEnabled = FrameNumber.IsEnabled && displayedFrame < displayedFrameCount - 1;

            int count = multiImage ? displayedFrameCount : 0;
            // ItemsSource is replaced only when the frame count changes, so SelectedIndex can be
            // set on the existing items. Both changes raise SelectionChanged, which the flag
            // suppresses.
            if (FrameNumber.Items.Count != count)
                FrameNumber.ItemsSource = count == 0 ? null : Enumerable.Range(1, count);
            // While loading, the selection is left as it is.
            if (multiImage && !loadingPhoto) FrameNumber.SelectedIndex = displayedFrame;
            FrameTotal.Text = multiImage ? $"of {displayedFrameCount}" : "";
        }
        finally
        {
            updatingFramePicker = false;
        }
    }

    private Task SelectFrameAsync(int index)
    {
        // Ignores calls made during picker updates or loads, and indexes that are out of range or
        // already shown.
        if (updatingFramePicker || loadingPhoto || displayedPath is not { } path ||
            index < 0 || index >= displayedFrameCount || index == displayedFrame)
            return Task.CompletedTask;
        return LoadPhotoAsync(path, null, index, switchingFrame: true);
    }

    private async void SelectFrame(object sender, SelectionChangedEventArgs e)
    {
        await SelectFrameAsync(FrameNumber.SelectedIndex);
    }

    private async void PreviousFrame(object sender, RoutedEventArgs e)
    {
        await SelectFrameAsync(displayedFrame - 1);
    }

    private async void NextFrame(object sender, RoutedEventArgs e)
    {
        await SelectFrameAsync(displayedFrame + 1);
    }

    private async Task MoveInFolderAsync(int direction)
    {
        // Uses the button states so keyboard and button navigation follow the same rules.
        if (loadingPhoto || (direction < 0 ? !PreviousPhotoButton.IsEnabled : !NextPhotoButton.IsEnabled)) return;
        int index = NavigationIndex(direction);
        if (index < 0) return;
        await LoadPhotoAsync(folderImages[index], index);
    }

    private async void PreviousPhoto(object sender, RoutedEventArgs e) => await MoveInFolderAsync(-1);

    private async void NextPhoto(object sender, RoutedEventArgs e) => await MoveInFolderAsync(1);

    private void ToggleMetadata(object sender, RoutedEventArgs e)
    {
        // While the pane floats, the toggle only brings the floating window forward.
        if (floatingWindow is not null)
        {
            floatingWindow.Activate();
            return;
        }
        SetDocked(!docked);
    }

    /// <summary>
    /// Shows or hides the docked pane. The current width is remembered only if the pane was docked
    /// and wider than 100. The new width is capped at 65% of the window but not below 190; for
    /// example, paneWidth 340 in a 400-wide window gives 260.
    /// </summary>
    private void SetDocked(bool visible)
    {
        if (docked && DetailsColumn.ActualWidth > 100) paneWidth = DetailsColumn.ActualWidth;
        docked = visible;
        DockedMetadata.Content = visible ? metadataPanel : null;
        DockedMetadata.Visibility = Divider.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        DetailsColumn.Width = new GridLength(visible ? Math.Min(paneWidth, Math.Max(190, ActualWidth * 0.65)) : 0);
        DividerColumn.Width = new GridLength(visible ? 5 : 0);
        // Showing the pane may be the moment the selected All Metadata tab becomes visible, so an
        // inspection can start.
        if (visible) StartMetadataInspection();
    }

    /// <summary>
    /// Docks the pane by closing the floating window, with reattachOnClose set, or detaches the
    /// pane into a new floating window.
    /// </summary>
    private void ToggleDetach()
    {
        if (floatingWindow is not null)
        {
            reattachOnClose = true;
            floatingWindow.Close();
            return;
        }
        ShowFloating(activate: true);
    }

    private void ShowFloating(bool activate)
    {
        // Undocking first removes metadataPanel from DockedMetadata, so it can become the floating
        // window's content.
        SetDocked(false);
        detach.Content = "Dock pane";
        var window = new Window
        {
            Title = "Photo metadata — Easy Photo Viewer",
            Icon = Icon,
            Owner = this,
            Width = Math.Max(paneWidth, 440),
            Height = 660,
            MinWidth = 265,
            MinHeight = 240,
            Content = metadataPanel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowActivated = activate
        };
        floatingWindow = window;
        // Position is captured on close and on return to the normal state. If Capture returns
        // null, the previous stored placement is kept. Minimized or maximized bounds are never
        // stored.
        window.Closing += (_, _) =>
            preferences.FloatingPane = FloatingPanePosition.Capture(window) ?? preferences.FloatingPane;
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Normal)
                preferences.FloatingPane = FloatingPanePosition.Capture(window) ?? preferences.FloatingPane;
        };
        window.Closed += (_, _) =>
        {
            // Clearing Content frees metadataPanel for docking. Re-docking is skipped while the
            // main window is closing.
            window.Content = null;
            floatingWindow = null;
            detach.Content = "Detach pane";
            if (reattachOnClose && !closing) SetDocked(true);
            reattachOnClose = false;
        };
        window.Show();
        StartMetadataInspection();
        // A stored placement is applied after Show and then captured again.
        if (preferences.FloatingPane is { } placement)
            FloatingPanePosition.Restore(window, placement);
        preferences.FloatingPane = FloatingPanePosition.Capture(window) ?? preferences.FloatingPane;
    }

    /// <summary>
    /// Copies the current layout, pane width and font sizes into preferences without saving them.
    /// The docked width is refreshed only if the pane is docked and wider than 100.
    /// </summary>
    private void StoreLayout()
    {
        if (floatingWindow is { } floating)
            preferences.FloatingPane = FloatingPanePosition.Capture(floating) ?? preferences.FloatingPane;
        preferences.LastLayout = floatingWindow is not null ? MetadataLayout.Floating :
            docked ? MetadataLayout.Docked : MetadataLayout.Hidden;
        if (docked && DetailsColumn.ActualWidth > 100) paneWidth = DetailsColumn.ActualWidth;
        preferences.DockedWidth = paneWidth;
        preferences.HeadingSize = titleSize;
        preferences.BodySize = bodySize;
    }

    private void SavePreferences()
    {
        // Only I/O and access errors are caught. They are reported in the status bar unless the
        // window is closing.
        try { preferences.Save(preferencesPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (closing) return;
            Status.Text = "Could not save viewer preferences.";
            Status.ToolTip = ex.Message;
        }
    }

    private void ShowPreferences(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click, so the check marks show the current startup choice.
        var menu = new ContextMenu { PlacementTarget = (Button)sender };
        var heading = new MenuItem { Header = "Metadata when the viewer starts", IsEnabled = false };
        menu.Items.Add(heading);
        foreach (var (label, mode) in new[]
        {
            ("Remember the last layout", MetadataStartup.Remember),
            ("Show metadata docked", MetadataStartup.Show),
            ("Start with metadata hidden", MetadataStartup.Hide)
        })
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = preferences.Startup == mode };
            item.Click += (_, _) =>
            {
                // The choice is saved immediately, and StoreLayout runs first so the saved file
                // also holds the current layout.
                preferences.Startup = mode;
                StoreLayout();
                SavePreferences();
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var locateEditor = new MenuItem { Header = "Locate Easy Photo Caption…" };
        locateEditor.Click += (_, _) => LocateCaptionEditor();
        menu.Items.Add(locateEditor);
        var heicHelp = new MenuItem { Header = "HEIC support…" };
        heicHelp.Click += (_, _) => ShowHeicHelp();
        menu.Items.Add(heicHelp);
        var uninstall = new MenuItem { Header = "Uninstall Easy Photo Viewer…" };
        uninstall.Click += (_, _) => UninstallViewer();
        menu.Items.Add(uninstall);
        menu.IsOpen = true;
    }

    // Consent comes before opening a browser. HEIC availability depends on codecs installed separately
    // from this viewer.
    private void ShowHeicHelp()
    {
        // The default button is No, so the browser opens only if the user chooses Yes.
        if (MessageBox.Show(this,
            "HEIC photos use Windows' HEIF Image Extensions and may also need HEVC Video Extensions. " +
            "These are provided separately through the Microsoft Store.\n\n" +
            "Open Microsoft's instructions in your browser?",
            "HEIC support", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes)
            OpenWebsite(HeicHelpPage);
    }

    /// <summary>
    /// Starts the registered uninstaller and then closes the window. The Closing handler still
    /// stores and saves preferences. If no uninstaller is registered, the user is pointed to
    /// Windows Settings instead.
    /// </summary>
    private void UninstallViewer()
    {
        var uninstaller = InstalledViewer.FindUninstaller();
        if (uninstaller is null)
        {
            MessageBox.Show(this,
                "This copy of Easy Photo Viewer wasn’t installed by Setup, or its uninstall registration is missing. " +
                "If you installed another copy, remove it from Windows Settings → Apps → Installed apps.",
                "Uninstall Easy Photo Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this,
            "This will close the viewer and open its uninstaller. Your photos and viewer preferences will not be removed. Continue?",
            "Uninstall Easy Photo Viewer", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            // Close runs only if Process.Start did not throw. A start failure leaves the viewer
            // open and shows the error.
            using var process = Process.Start(new ProcessStartInfo(uninstaller) { UseShellExecute = false })!;
            Close();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this,
                "Couldn’t start the uninstaller. Try Windows Settings → Apps → Installed apps.\n\n" + ex.Message,
                "Uninstall Easy Photo Viewer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rebuilds the whole Photo Story document from sections. Each heading paragraph gets
    /// KeepWithNext, which ChangeFontSize relies on to tell headings from body blocks, so no other
    /// block may set it.
    /// </summary>
    private void RefreshMetadata()
    {
        narrativePreview = null;
        var document = new FlowDocument { PagePadding = new Thickness(12), FontSize = bodySize };
        if (displayedImage is null)
        {
            document.Blocks.Add(new Paragraph(new Run("Open a photo to read its metadata.")));
            metadataText.Document = document;
            metadataText.ScrollToHome();
            return;
        }
        foreach (var section in sections)
        {
            document.Blocks.Add(new Paragraph(new Bold(new Run(section.Title)))
            { FontSize = titleSize, Margin = new Thickness(0, 6, 0, 2), KeepWithNext = true });
            // A real narrative is shown as a shortened preview with a reader button, instead of
            // full text.
            if (section.Title == Metadata.NarrativeTitle && !section.IsPlaceholder)
            {
                document.Blocks.Add(CreateNarrativePreview(section.Value));
                continue;
            }
            var paragraph = new Paragraph { FontSize = bodySize, Margin = new Thickness(0, 0, 0, 12) };
            if (section.IsPlaceholder)
            {
                // Placeholder sections use the system gray text brush in high contrast mode.
                // Otherwise they use a fixed color and italics.
                paragraph.Foreground = SystemParameters.HighContrast
                    ? SystemColors.GrayTextBrush
                    : new SolidColorBrush(Color.FromRgb(158, 75, 84));
                paragraph.FontStyle = FontStyles.Italic;
            }
            // Line endings are normalized and each line becomes a Run, with LineBreaks between
            // them, inside a single paragraph.
            foreach (string part in section.Value.ReplaceLineEndings("\n").Split('\n'))
            {
                if (paragraph.Inlines.Count > 0) paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(new Run(part));
            }
            document.Blocks.Add(paragraph);
        }
        metadataText.Document = document;
        metadataText.ScrollToHome();
    }

    /// <summary>
    /// Reads all embedded tags for the displayed frame in the background. It returns early unless a
    /// photo is shown, the All Metadata tab is selected, the pane is docked or floating, and no
    /// read has started for this image. A failed read is not retried until the next load clears
    /// inspectorStarted.
    /// </summary>
    private async void StartMetadataInspection()
    {
        if (inspectorStarted || displayedPath is not { } path ||
            allMetadataTab is null || metadataTabs.SelectedItem != allMetadataTab ||
            (!docked && floatingWindow is null))
            return;
        long request = inspectorRequest;
        int frameIndex = displayedFrame;
        inspectorStarted = true;
        inspector.Reset("Reading embedded metadata…");
        try
        {
            var report = await Task.Run(() => MetadataInspector.Read(path, frameIndex));
            // The request and frame are captured before the await. If another load happened
            // meanwhile, the report is dropped.
            if (!closing && request == inspectorRequest) inspector.SetReport(report);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
            COMException or InvalidOperationException or NotSupportedException or OutOfMemoryException)
        {
            if (!closing && request == inspectorRequest)
            {
                inspector.Reset("Could not read metadata for this photo.");
            }
        }
    }

    private BlockUIContainer CreateNarrativePreview(string text)
    {
        // This cap is only for rendering the preview. The full narrative remains in a reader window.
        const int PreviewCharacters = 2048;
        if (text.Length > PreviewCharacters)
        {
            // The cut does not split a surrogate pair. If the 2048th character is a high
            // surrogate, the text is cut at 2047.
            int cut = char.IsHighSurrogate(text[PreviewCharacters - 1]) ? PreviewCharacters - 1 : PreviewCharacters;
            text = text[..cut].TrimEnd() + "…";
        }
        narrativePreview = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            ClipToBounds = true,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineStackingStrategy = LineStackingStrategy.MaxHeight
        };
        ResizeNarrativePreview();
        var openButton = new Button
        {
            Content = "Read full narrative…",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 0)
        };
        openButton.Click += OpenNarrative;
        var panel = new StackPanel();
        panel.Children.Add(narrativePreview);
        panel.Children.Add(openButton);
        return new BlockUIContainer(panel) { Margin = new Thickness(0, 0, 0, 12), FontSize = bodySize };
    }

    /// <summary>
    /// Limits the preview to six lines at the current body size. For example, size 15 gives a line
    /// height of ceil(19.5) = 20 and a maximum height of 120.
    /// </summary>
    private void ResizeNarrativePreview()
    {
        if (narrativePreview is null) return;
        narrativePreview.FontSize = bodySize;
        narrativePreview.LineHeight = Math.Ceiling(bodySize * 1.3);
        narrativePreview.MaxHeight = 6 * narrativePreview.LineHeight;
    }

    private void OpenNarrative(object sender, RoutedEventArgs e)
    {
        if (displayedPath is null || string.IsNullOrWhiteSpace(narrative)) return;
        // Only one reader exists at a time. A second request restores a minimized reader and
        // activates it.
        if (narrativeReader is { } existingReader)
        {
            if (existingReader.WindowState == WindowState.Minimized)
                existingReader.WindowState = WindowState.Normal;
            existingReader.Activate();
            return;
        }
        // The reader opens with at least a 17-point font.
        var reader = new NarrativeReader(Math.Max(17, bodySize)) { Owner = this, Icon = Icon };
        reader.SetPhoto(Path.GetFileName(displayedPath), narrative!);
        reader.Closed += (_, _) => narrativeReader = null;
        narrativeReader = reader;
        reader.Show();
    }

    /// <summary>
    /// Changes the heading or body size within 10 to 48. At 46, +2 gives 48, and a further +2 stays
    /// at 48. The new size is applied to the existing blocks in place, so the document is not
    /// rebuilt.
    /// </summary>
    private void ChangeFontSize(bool changeTitle, double amount)
    {
        if (changeTitle) titleSize = Math.Clamp(titleSize + amount, 10, 48);
        else bodySize = Math.Clamp(bodySize + amount, 10, 48);
        foreach (Block block in metadataText.Document.Blocks)
        {
            // Headings are the paragraphs with KeepWithNext. Body paragraphs and the narrative
            // container count as body blocks.
            bool isTitle = block is Paragraph { KeepWithNext: true };
            if (isTitle == changeTitle) block.FontSize = isTitle ? titleSize : bodySize;
        }
        if (!changeTitle)
        {
            ResizeNarrativePreview();
            inspector.FontSize = bodySize;
        }
    }

    /// <summary>
    /// Sets the image size in device-independent units from its pixel size, the zoom and the DPI
    /// scale, so zoom 1 shows one image pixel per device pixel. Fit never enlarges the image. For
    /// example, a 4000×3000 image in a 1004×754 viewport at scale 1.5 gets zoom 0.375 and a width
    /// of 1000.
    /// </summary>
    private void UpdateImageSize()
    {
        if (displayedImage is null) return;
        var dpi = DpiScale;
        if (fit)
        {
            double availableWidth = PhotoScroll.ActualWidth - 4;
            double availableHeight = PhotoScroll.ActualHeight - 4;
            // Returns before the viewport has a size, and the later size change runs the fit
            // again.
            if (availableWidth <= 0 || availableHeight <= 0) return;
            zoom = Math.Min(1, Math.Min(availableWidth * dpi / displayedImage.PixelWidth,
                                        availableHeight * dpi / displayedImage.PixelHeight));
        }
        PhotoImage.Width = displayedImage.PixelWidth * zoom / dpi;
        PhotoImage.Height = displayedImage.PixelHeight * zoom / dpi;
        // During a load, the status keeps its "Opening…" text.
        if (loadingPhoto) return;
        string frame = displayedFrameCount > 1 ? $"  •  Image {displayedFrame + 1} of {displayedFrameCount}" : "";
        Status.Text =
            $"{Path.GetFileName(displayedPath!)}  •  {displayedImage.PixelWidth} × {displayedImage.PixelHeight}  •  {zoom:P0}{(fit ? " (Fit)" : "")}{frame}";
    }

    private void ChangeZoom(double factor)
    {
        if (displayedImage is null) return;
        fit = false;
        // Any manual zoom turns off fit and stays between 0.5% and 1600%.
        zoom = Math.Clamp(zoom * factor, .005, 16);
        UpdateImageSize();
    }

    private void ZoomIn(object sender, RoutedEventArgs e) => ChangeZoom(1.25);

    private void ZoomOut(object sender, RoutedEventArgs e) => ChangeZoom(.8);

    private void Fit(object sender, RoutedEventArgs e)
    {
        fit = true;
        UpdateImageSize();
    }

    private void ActualSize(object sender, RoutedEventArgs e)
    {
        fit = false;
        zoom = 1;
        UpdateImageSize();
    }

    /// <summary>
    /// The viewport size matters only in fit mode.
    /// </summary>
    private void PhotoViewportChanged(object sender, SizeChangedEventArgs e)
    {
        if (fit) UpdateImageSize();
    }

    private void PhotoMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl with the wheel zooms. Otherwise the event stays unhandled so the scroll viewer
        // can scroll.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        ChangeZoom(e.Delta > 0 ? 1.25 : .8);
        e.Handled = true;
    }

    private void CopyPhotoPath(object sender, RoutedEventArgs e)
    {
        if (displayedPath is null) return;
        try
        {
            Clipboard.SetText(displayedPath);
            Status.Text = "Image path copied.";
            Status.ToolTip = displayedPath;
        }
        catch (ExternalException)
        {
            // Another process holding the clipboard causes an ExternalException, which is shown as
            // a retry hint.
            Status.Text = "Clipboard is busy. Try Copy path again.";
        }
    }

    private void OpenInCaptionEditor(object sender, RoutedEventArgs e)
    {
        if (displayedPath is null) return;
        // The path saved by LocateCaptionEditor is passed in. A null result triggers an offer to
        // open the download page.
        var editor = CaptionEditor.FindInstalled(preferences.CaptionEditorPath);
        if (editor is null)
        {
            if (MessageBox.Show(this,
                "Easy Photo Viewer couldn’t find Easy Photo Caption on this PC. " +
                "Install it to add captions or edit photo metadata.\n\n" +
                "Would you like to open the download page in your browser?",
                "Easy Photo Caption not found", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes)
                OpenWebsite(CaptionDownloadPage);
            return;
        }
        try
        {
            using var process = Process.Start(CaptionEditor.StartInfo(editor, displayedPath));
            // The editor gets the file path only, so for multi-image files the status tells the
            // user which image to pick there.
            Status.Text = displayedFrameCount > 1
                ? $"Opened the file in Easy Photo Caption. Select image {displayedFrame + 1} there."
                : "Opened the photo in Easy Photo Caption.";
            Status.ToolTip = displayedPath;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Status.Text = "Could not open Easy Photo Caption.";
            Status.ToolTip = ex.Message;
        }
    }

    /// <summary>
    /// The dialog filter allows only the expected executable name, and CaptionEditor.IsEditor
    /// checks the chosen file before the path is stored and saved.
    /// </summary>
    private void LocateCaptionEditor()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Locate Easy Photo Caption (EPC_proto.exe)",
            Filter = "Easy Photo Caption|EPC_proto.exe",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        if (!CaptionEditor.IsEditor(dialog.FileName))
        {
            Status.Text = "Choose the Easy Photo Caption executable (EPC_proto.exe).";
            return;
        }
        preferences.CaptionEditorPath = dialog.FileName;
        StoreLayout();
        Status.Text = "Easy Photo Caption location saved.";
        Status.ToolTip = dialog.FileName;
        SavePreferences();
    }

    private void LearnAboutEpc(object sender, RoutedEventArgs e) => OpenWebsite(CaptionWebsite);

    /// <summary>
    /// Shell execute hands the address to the default browser. If that fails, the address is shown
    /// so the user can open it by hand.
    /// </summary>
    private void OpenWebsite(string url)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this,
                "Couldn’t open the browser. You can open this address manually:\n\n" + url,
                "Easy Photo Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
