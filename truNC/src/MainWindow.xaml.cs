/*
 * Keeps one view model per open CAD file, each wrapped in a FileTab, and puts exactly one of them
 * (or the empty _noFile model) in _vm and the DataContext. Switching always runs LeaveCurrent,
 * which ends the 3D modes, stores the camera and unhooks the handlers, then Show, which hooks them
 * to the new view model and redraws. Every change to checks, selection, isolation or orientation
 * ends in RefreshScene or SelectionChanged, and both finish in ShowFaceSelection, which writes the
 * caption and the mode list. The quick exports each plan, ask for a folder, resolve existing
 * files, write and report in a message box; the Export dialog hands the same steps to ExportRun.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using truNC.Export;
using truNC.Export.Btl;
using truNC.Export.Dxf;
using truNC.Export.Nc1;
using truNC.Model;
using truNC.Services;
using truNC.ViewModels;
using truNC.Viewport;
using Orientation = truNC.Model.Orientation;
using Point = System.Windows.Point;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace truNC;

/// <summary>
/// Main window: the menu, a tab per open file, the assembly tree, the 3D
/// view and the export buttons. Drawing and the camera are SceneBuilder's.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Zoom in passes 0.8 and zoom out passes 1 / 0.8 = 1.25, so one step in followed by one step
    /// out gives 0.8 × 1.25 = 1 and leaves the view where it was.
    /// </summary>
    private const double ZoomStep = 0.8;
    /// <summary>
    /// The caption ShowFaceSelection falls back to when face selection, orienting, isolation and
    /// Show Export Faces are all off.
    /// </summary>
    private const string DefaultCaption = "Unchecked parts are hidden from the 3D view";
    // With Ignore chosen and every part in it hidden there is nothing left to open.
    public const string IgnoredEverythingText =
        "Every part in it is hidden: with Ignore, nothing is left to open.";
    /// <summary>
    /// Written straight into FileStatus.Text, which overrides its binding; that is why
    /// ShowLoading(false) has to set the binding again.
    /// </summary>
    public const string LoadingText = "Loading...";
    /// <summary>
    /// NodeMenu_Opened labels the node menu's Hide item with this or UnhideHeader, by whether the
    /// selected part is hidden.
    /// </summary>
    public const string HideHeader = "Hide";
    public const string UnhideHeader = "Unhide";
    /// <summary>
    /// Compared with the straight-line distance between press and release: a press at (10,10)
    /// released at (13,13) has moved about 4.24 pixels, which is more than 4, so it counts as a
    /// drag and picks nothing.
    /// </summary>
    private const double ClickSlop = 4; // pixels of movement that turns a press-drag-release into a drag

    /// <summary>The tab on screen, or null when no file is open.</summary>
    private FileTab? _current;
    /// <summary>
    /// The shown tab's view model, or _noFile with no tab; Vm_PropertyChanged and
    /// Node_PropertyChanged are attached to it, so it is only replaced in Show, after LeaveCurrent
    /// has taken them off.
    /// </summary>
    private MainViewModel _vm;
    /// <summary>
    /// One scene for every tab: each tab keeps its own camera and orientation and Show hands them
    /// back to this scene.
    /// </summary>
    private readonly SceneBuilder _scene;
    /// <summary>
    /// Rebuilt in Show for each view model, so a new tab always starts with face selection off.
    /// </summary>
    private FaceSelection _faces;
    /// <summary>
    /// Only set while face selection or orienting is active, so the release handler ignores presses
    /// made for ordinary rotating and zooming.
    /// </summary>
    private Point? _pressedAt; // where the primary button went down, to tell a click from a drag
    /// <summary>
    /// Read by AssemblyTree_SelectedItemChanged, which would otherwise pick the reselected part
    /// again for a mode that is ending.
    /// </summary>
    private bool _endingFaceSelection; // set while face selection ends, so its reselect is not taken as a new pick

    /// <summary>
    /// The tab bar's ItemsSource; its order is the order of the tabs on screen and the order
    /// FileTab.AfterClosing chooses from.
    /// </summary>
    private readonly ObservableCollection<FileTab> _tabs = new();
    /// <summary>
    /// Shown when no file is open; it still gets every Show Hidden change so the bound toggle keeps
    /// its state when the last tab closes.
    /// </summary>
    private readonly MainViewModel _noFile = new();
    /// <summary>
    /// One set of export-face highlights for the whole window, emptied whenever any tab is closed.
    /// </summary>
    private readonly ExportFaceHighlights _highlights = new();
    /// <summary>
    /// The parts last handed to the scene; SelectionChanged compares the new content with this list
    /// to choose between a full redraw and a recolour.
    /// </summary>
    private IReadOnlyList<TreeNodeViewModel> _drawn = Array.Empty<TreeNodeViewModel>();

    // Renaming a part: a slow second click on the selected part's name (when
    // the setting allows it), F2, or the node menu's Rename.
    private readonly UserSettings _settings;
    /// <summary>
    /// Set on a press over the selected part's name and always cleared by the next release,
    /// whatever happens.
    /// </summary>
    private TreeNodeViewModel? _renameCandidate; // pressed on the selected part and not yet released
    /// <summary>
    /// Measured relative to the tree, as the release position is, so the two can be subtracted.
    /// </summary>
    private Point _renameClickAt; // where that press went down, to ignore a drag
    /// <summary>
    /// At most one pending wait: a new press, F2, the menu or the tick itself stops it and sets it
    /// back to null.
    /// </summary>
    private DispatcherTimer? _renameTimer; // waiting out the double-click time before renaming
    /// <summary>
    /// At most one name is edited at a time; BeginRename ends the one before, keeping its text, and
    /// EndRename clears this before anything else.
    /// </summary>
    private TreeNodeViewModel? _renaming; // the part whose name is being edited

    /// <summary>
    /// NodeMenu_Opened shows this or UnisolateHeader by whether the view model is isolated, and
    /// MenuIsolate_Click decides the same way.
    /// </summary>
    public const string IsolateHeader = "Isolate";
    public const string UnisolateHeader = "Unisolate";

    // Orient to Face: the user clicks a flat face of a part and the view is
    // turned so that face rests on the ground grid.
    public const string OrientCaption =
        "Orient to Face: click a flat face of a part to rest it on the ground grid · Esc to stop";
    /// <summary>
    /// One of the entries ShowFaceSelection joins into the status bar's mode list.
    /// </summary>
    public const string OrientActiveStatus = "Orient to Face active";
    public const string OrientNotFlatText = "Only a flat face can rest on the ground";
    /// <summary>
    /// Listed while the shown tab has a stored orientation that leaves the BTL positions alone.
    /// </summary>
    public const string OrientedStatus = "Oriented to a face";
    /// <summary>
    /// Listed instead of OrientedStatus when the orientation was chosen to move the BTL positions
    /// too.
    /// </summary>
    public const string OrientedBtlStatus = "Oriented to a face (BTL positions too)";
    /// <summary>
    /// True from OrientFace_Checked until OrientFace_Unchecked; the viewport mouse handlers and
    /// Escape read it.
    /// </summary>
    private bool _orienting;
    /// <summary>
    /// Set when a click is refused, put in front of OrientCaption, and cleared both when orienting
    /// starts and when it stops.
    /// </summary>
    private string? _orientNotice; // why the last click was not taken, e.g. the face was not flat

    public MainWindow()
    {
        InitializeComponent();
        // The empty view model comes first so bindings such as HasFile, Selected and ShowHidden
        // have a source before any file is open.
        _vm = _noFile;
        DataContext = _vm;
        TabBar.ItemsSource = _tabs;
        AutomationProperties.SetName(TabBar, "No tabs");
        VersionText.Text = AppInfo.VersionText;
        // The window handle exists from SourceInitialized on, so the title bar can only be changed
        // from then.
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        _scene = new SceneBuilder(Viewport, ViewportGrid);
        // Built for _noFile; Show builds a new one for each tab.
        _faces = new FaceSelection(_vm);
        // _settingsFolder is declared further down, but as a field initializer it already has its
        // value when the constructor body runs.
        _settings = UserSettings.Load(_settingsFolder);
        // The Show Hidden Items toggle is bound one way to this, so it starts in the saved state.
        _noFile.ShowHidden = _settings.ShowHiddenItems;
        // Paired with the removal in LeaveCurrent, so only the shown view model ever calls
        // Vm_PropertyChanged.
        _vm.PropertyChanged += Vm_PropertyChanged;
        Viewport.PreviewMouseLeftButtonDown += Viewport_PreviewMouseLeftButtonDown;
        Viewport.PreviewMouseLeftButtonUp += Viewport_PreviewMouseLeftButtonUp;
        PreviewKeyDown += Window_PreviewKeyDown;
        // Needs _scene and _settings, hence after both; it sets the highlight colour before
        // anything is drawn.
        UseSettings();
        // Checking the button raises ShowExportFaces_Changed, which uses _scene, _faces and
        // _highlights, so this has to come after they exist.
        ShowExportFacesButton.IsChecked = _settings.ShowExportFacesAtStart;
        // Draws the empty scene once so the buttons and readouts start disabled and consistent;
        // there is nothing to fit.
        RefreshScene(fit: false);
    }

    /// <summary>Where the settings are read and written.</summary>
    private readonly string _settingsFolder = UserSettings.DefaultFolder;

    /// <summary>
    /// Opens the settings window; accepted settings are applied through
    /// ApplySettings.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The settings window calls ApplySettings itself when its settings are accepted; closing
        // it any other way changes nothing.
        var window = new SettingsWindow(_settings, ApplySettings) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Copies into the same UserSettings instance instead of replacing it, so every reader of
    /// _settings sees the new values at once.
    /// </summary>
    private void ApplySettings(UserSettings edited)
    {
        _settings.CopyFrom(edited);
        _settings.Save(_settingsFolder);
        foreach (var tab in _tabs)
        {
            tab.Vm.AllowHiddenExport = _settings.ExportHiddenItems;
        }
        // With no file open _vm is _noFile, which is not in _tabs; for a shown tab this repeats
        // the loop's assignment.
        _vm.AllowHiddenExport = _settings.ExportHiddenItems;
        UseSettings();
    }

    /// <summary>
    /// Everything the settings change about what is already on screen.
    /// </summary>
    private void UseSettings()
    {
        // The stored colour is a WPF colour string, such as "#FF0000" or a named colour like
        // "Red".
        var colour = (Color)ColorConverter.ConvertFromString(_settings.HighlightColour);
        _scene.SetSelectedColour(colour);
        AutomationProperties.SetItemType(Viewport, "Selection colour " + _scene.SelectedColourText);
        foreach (var tab in _tabs)
        {
            // Only tabs with a loaded model; DefaultNearer is true only for the exact text
            // "Nearer", so any other value means false.
            if (tab.Vm.Model is { } model)
            {
                model.ExportFaces.DefaultNearer = _settings.DxfDefaultFace == UserSettings.FaceNearer;
            }
        }
        // Repaints the highlights and the caption so the new colour and defaults show at once.
        ShowFaceSelection();
    }

    // Open loads one file per selected file, as a tab each. A file that is
    // already open switches to its tab instead of loading twice.
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        // Several files can be chosen; each one that is not already open becomes its own tab.
        var dialog = new OpenFileDialog
        {
            Title = "Open CAD file",
            Filter = ModelReaders.FileDialogFilter,
            CheckFileExists = true,
            Multiselect = true,
        };
        // ShowDialog returns a nullable bool; anything but true, including a closed dialog, opens
        // nothing.
        if (dialog.ShowDialog(this) != true) return;

        // The whole window is disabled while files load, so no other click can switch or close
        // tabs between the awaits; the finally block turns it back on even if a load throws.
        Cursor = Cursors.Wait;
        IsEnabled = false;
        try
        {
            // Files open one after another, each awaited to the end, so the hidden-parts and
            // duplicates questions of two files never overlap.
            foreach (var path in FileTab.OpenOrder(dialog.FileNames))
            {
                await OpenOne(path);
            }
        }
        finally
        {
            IsEnabled = true;
            // Null hands the cursor back to the one the window inherits.
            Cursor = null;
        }
    }

    private async Task OpenOne(string path)
    {
        // A second Open of the same path never loads it again; it only brings its tab forward.
        var existing = FileTab.ForFile(_tabs, path);
        if (existing != null)
        {
            // Asking to open the shown file does nothing, so its face selection, orienting and
            // rename are not ended.
            if (!ReferenceEquals(existing, _current))
            {
                LeaveCurrent();
                Show(existing);
            }
            return;
        }

        try
        {
            ShowLoading(true);
            // The reading runs on a thread-pool thread so the window keeps painting; the await
            // resumes on the UI thread, where the dialogs and view model are used.
            var model = await Task.Run(() => ModelReaders.Read(path));

            HiddenChoice? choice = null;
            // Only a file with parts it hides itself gets the question; the dialog lists their
            // labels.
            var topmost = HiddenInFile.Topmost(model);
            if (topmost.Count > 0)
            {
                var ask = new HiddenPartsDialog(Path.GetFileName(path), topmost.Select(m => m.Path).ToList())
                {
                    Owner = this,
                };
                // Cancel, or no choice made, abandons this file: no tab is added and the status
                // binding comes back.
                if (ask.ShowDialog() != true || ask.Choice is not { } decided)
                {
                    ShowLoading(false);
                    return;
                }
                // Show everything leaves the model as it is
                choice = decided;
                if (decided is HiddenChoice.Ignore)
                {
                    // Without returns null when nothing is left; the exception's text reaches the
                    // user through the catch below as "Could not open" with that file's name.
                    model = HiddenInFile.Without(model)
                            ?? throw new InvalidOperationException(IgnoredEverythingText);
                }
            }

            // Set before Load so the view model starts from the chosen default export face.
            model.ExportFaces.DefaultNearer = _settings.DxfDefaultFace == UserSettings.FaceNearer;
            // Each file gets its own view model, seeded from the settings as they are at this
            // moment.
            var vm = new MainViewModel
            {
                SortTree = _settings.SortTree,
                ShowHidden = _settings.ShowHiddenItems,
                AllowHiddenExport = _settings.ExportHiddenItems,
            };
            vm.Load(model);
            // Hide is applied after Load because it works on the loaded tree; Show everything
            // needs no step.
            if (choice is HiddenChoice.Hide)
            {
                vm.HideFromFile();
            }

            var tab = new FileTab(vm, path);
            // Leaves the previous tab before the new one is added, so its camera is saved and its
            // handlers come off first.
            LeaveCurrent();
            _tabs.Add(tab);
            // FitOnOpen decides whether the new file is framed or keeps the camera as it is.
            Show(tab, fit: _settings.FitOnOpen);
            // After Show, so the status binding reads the new view model's FileStatusText.
            ShowLoading(false);

            // The note, when there is one, comes once the tab is on screen.
            var openNote = OpenNotes.Message(model);
            if (openNote != null)
            {
                MessageBox.Show(this, openNote, OpenNotes.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Asked last, against _vm, which Show has just made the new tab's view model.
            ChooseDuplicates(Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            // Any failure while reading, asking or loading ends here; the status binding is
            // restored and the file's name and the exception message are shown.
            ShowLoading(false);
            MessageBox.Show(this, "Could not open " + Path.GetFileName(path) + ":\n" + ex.Message,
                "truNC", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// While loading, the status shows LoadingText; afterwards the binding to
    /// FileStatusText comes back.
    /// </summary>
    private void ShowLoading(bool on)
    {
        if (on)
        {
            // Returning here leaves the binding replaced until ShowLoading(false) is called.
            FileStatus.Text = LoadingText;
            return;
        }
        // Binds by path against the DataContext, which by then is the view model on screen.
        FileStatus.SetBinding(TextBlock.TextProperty, "FileStatusText");
    }

    // Asks whether to hide the file's duplicate parts; Don't Show Again
    // remembers the answer for the files opened later.
    private void ChooseDuplicates(string fileName)
    {
        // No duplicate groups means no question and HideDuplicates is left as it is.
        var groups = Duplicates.Find(_vm);
        if (groups.Count == 0)
        {
            return;
        }
        // After Don't Show Again the stored answer is applied silently to every later file.
        if (!_settings.ShowDuplicatesMessage)
        {
            _vm.HideDuplicates = _settings.HideDuplicates;
            return;
        }
        var ask = new DuplicatesDialog(Duplicates.Message(fileName, groups)) { Owner = this };
        // OK means hide; closing the dialog any other way shows the duplicates.
        var hide = ask.ShowDialog() == true;
        _vm.HideDuplicates = hide;
        // The answer is stored only when the box was ticked; otherwise the question comes again
        // for the next file.
        if (ask.DontShowAgainChecked)
        {
            _settings.ShowDuplicatesMessage = false;
            _settings.HideDuplicates = hide;
            _settings.Save(_settingsFolder);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Only the shown tab; with no tab open the command does nothing.
        if (_current is { } tab)
        {
            CloseTab(tab);
        }
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // The tab button's DataContext is its FileTab from the tab bar template; clicking the tab
        // already shown is ignored so its modes stay on.
        if ((sender as FrameworkElement)?.DataContext is not FileTab tab || ReferenceEquals(tab, _current))
        {
            return;
        }
        LeaveCurrent();
        Show(tab);
    }

    private void TabClose_Click(object sender, RoutedEventArgs e)
    {
        // Any tab's close button works, shown or not.
        if ((sender as FrameworkElement)?.DataContext is FileTab tab)
        {
            CloseTab(tab);
        }
    }

    /// <summary>
    /// Closing never asks for confirmation. When the shown tab closes,
    /// FileTab.AfterClosing picks the tab shown next.
    /// </summary>
    private void CloseTab(FileTab tab)
    {
        // Closing the shown tab needs a replacement; a background tab can simply go.
        if (ReferenceEquals(tab, _current))
        {
            // Asked while the closing tab is still in the list.
            var next = FileTab.AfterClosing(_tabs, tab);
            // Run while _current is still the closing tab, so its handlers come off its own view
            // model.
            LeaveCurrent();
            _tabs.Remove(tab);
            Forget(tab);
            if (next == null)
            {
                // The last tab leaving turns Show Export Faces off
                ShowExportFacesButton.IsChecked = false;
            }
            // Null puts the empty view model on screen; Show also renames the tabs that are left.
            Show(next);
            return;
        }
        // A background tab has nothing to leave: its handlers came off when it was last left.
        _tabs.Remove(tab);
        Forget(tab);
        // Show is not called on this path, so the remaining tabs are renamed here.
        FileTab.Rename(_tabs);
    }

    /// <summary>
    /// Drops what one tab's drawing left behind: its node visuals and the
    /// export-face highlights.
    /// </summary>
    private void Forget(FileTab tab)
    {
        // Drops the scene's visuals for every node of that tab.
        _scene.Forget(tab.Vm.AllNodes);
        // All highlights go, not just this tab's; ShowFaceSelection builds them again for the
        // shown tab.
        _highlights.Clear();
    }

    /// <summary>
    /// Ends face selection, orienting and renaming, keeps the current tab's
    /// camera and stops listening to its view model before another tab is
    /// shown.
    /// </summary>
    private void LeaveCurrent()
    {
        // False, because the tab about to be shown keeps its own selection.
        EndFaceSelection(restoreSelection: false);
        // Unchecking raises OrientFace_Unchecked, which clears _orienting and the notice.
        OrientFaceButton.IsChecked = false;
        // A name still being typed is dropped, not saved.
        EndRename(keep: false);
        if (_current is { } current)
        {
            // Stored in the tab so Show can put this view back later.
            current.Camera = _scene.SaveCamera(); // come back to the same view
        }
        // Must run while _vm is still the old view model; once Show has replaced it, the old nodes
        // can no longer be reached from here.
        Unwatch();
        _vm.PropertyChanged -= Vm_PropertyChanged;
    }

    /// <summary>
    /// Puts a tab on screen, or the empty view model when there is none: its
    /// view model becomes the DataContext, and the view is either fit or put
    /// back where that file was last left.
    /// </summary>
    private void Show(FileTab? tab, bool fit = false)
    {
        // Every caller runs LeaveCurrent first, so the handlers added here are never attached
        // twice.
        _current = tab;
        _vm = tab?.Vm ?? _noFile;
        // A fresh face selection, inactive, for this view model.
        _faces = new FaceSelection(_vm);
        // Swapping the DataContext rebinds the tree, the empty-state texts, the toggles and the
        // status bar to this view model.
        DataContext = _vm;
        ShowProperties();
        _vm.PropertyChanged += Vm_PropertyChanged;
        // After _vm is set, so the nodes watched are this tab's.
        Watch();
        foreach (var t in _tabs)
        {
            // IsCurrent drives the bold tab text through the tab bar's trigger.
            t.IsCurrent = ReferenceEquals(t, tab);
        }
        FileTab.Rename(_tabs);
        // Null clears the orientation for a file that never had one.
        _scene.Orientation = tab?.Orientation; // the axis last chosen for this file, if any
        RefreshScene(fit);
        // Back to the view this file was last left at, once the scene is laid out
        if (!fit && tab?.Camera is { } camera)
        {
            // Queued at Loaded priority so it runs after RefreshScene's drawing is laid out; with
            // fit the queued ResetView frames the file instead.
            Dispatcher.BeginInvoke(
                () => _scene.RestoreCamera(camera),
                DispatcherPriority.Loaded);
        }
        // Read by screen readers, e.g. "3 tabs, showing" and the shown tab's name.
        AutomationProperties.SetName(TabBar, _tabs.Count == 0 ? "No tabs" : $"{_tabs.Count} tabs, showing {tab?.Name}");
    }

    // A checkable item: the tree gets re-sorted, and the choice is kept for
    // the next open.
    private void SortTree_Click(object sender, RoutedEventArgs e)
    {
        // Both the Edit menu's item and the node menu's item come here.
        if (sender is not MenuItem item)
        {
            return;
        }
        // A checkable menu item flips IsChecked before raising Click, so this is the new state.
        var sort = item.IsChecked;
        _settings.SortTree = sort;
        _settings.Save(_settingsFolder);
        // _vm as well as the loop, because with no file open it is _noFile, which is not in _tabs.
        _vm.SortTree = sort;
        // Every open tab's tree comes out the same way
        foreach (var tab in _tabs)
        {
            tab.Vm.SortTree = sort;
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    // The Show Hidden Items button applies to every open tab and is kept for
    // the next start.
    private void ShowHidden_Changed(object sender, RoutedEventArgs e)
    {
        // _settings is only null before the constructor has loaded it, and then there is nothing
        // to apply or save.
        if (_settings == null)
        {
            return;
        }
        // Every tab and the empty view model follow the one button.
        var show = ShowHiddenButton.IsChecked == true;
        foreach (var tab in _tabs)
        {
            tab.Vm.ShowHidden = show;
        }
        _noFile.ShowHidden = show;
        // Only a real change is written to disk.
        if (_settings.ShowHiddenItems == show)
        {
            return;
        }
        _settings.ShowHiddenItems = show;
        _settings.Save(_settingsFolder);
    }

    // Hide or Unhide on the selected part
    private void MenuHide_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the selected part; a right-click has already made the clicked row the selected
        // one.
        var node = _vm.Selected;
        if (node == null)
        {
            return;
        }
        // The same item hides or unhides, by the part's current state, matching the header
        // NodeMenu_Opened gave it.
        if (node.IsHidden)
        {
            _vm.Unhide(node);
        }
        else
        {
            _vm.Hide(node);
        }
        if (_faces.IsActive)
        {
            // While face selection runs, the selected part is picked again, as every change to
            // what is shown does.
            _faces.PickPart(_vm.Selected);
        }
        // No fit: the camera stays where the user left it.
        RefreshScene(fit: false);
    }

    private void MenuHideDuplicates_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item)
        {
            // The item has already flipped, so its IsChecked is the new choice for this tab only.
            _vm.HideDuplicates = item.IsChecked;
        }
    }

    private void ExpandAll_Click(object sender, RoutedEventArgs e)
    {
        _vm.ExpandAll();
    }

    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        _vm.CollapseAll();
    }

    /// <summary>
    /// Select All and Deselect tick and untick the check boxes, not the tree selection.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e) => _vm.CheckAll();
    private void Deselect_Click(object sender, RoutedEventArgs e) => _vm.UncheckAll();

    /// <summary>Shown when no checked part can go to the BTL.</summary>
    public const string NoBtlText =
        "No BTL written: none of the checked parts is a straight rectangular member truNC can write.";

    /// <summary>For when some checked parts went to another format and none is left for the BTL.</summary>
    public const string NoBtlLeftOutText =
        "No BTL written: none of the checked parts goes to the BTL.";

    // ---- renaming a part ----

    /// <summary>
    /// A second, slow click on the name of the part that is already selected
    /// renames it: the press is remembered here, and the release starts the
    /// wait for the double-click time.
    /// </summary>
    private void AssemblyTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Every press stops a pending rename, so the second press of a double-click cancels the
        // wait the first click started.
        CancelPendingRename();
        _renameCandidate = null;
        // Also clears the candidate above, so a press inside the name box starts nothing.
        if (IsInRenameBox(e.OriginalSource))
        {
            return; // positioning the text cursor is not a rename gesture
        }
        // The row under the press, if any, and its node through the row's DataContext.
        var container = Ancestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        var node = container?.DataContext as TreeNodeViewModel;
        if (node == null)
        {
            // A press on the tree's scroll bar keeps the selection; any other press that hits no
            // row clears it.
            if (Ancestor<ScrollBar>(e.OriginalSource as DependencyObject) == null)
            {
                // Below the rows: nothing selected
                Reselect(null);
            }
            return;
        }
        // Only a single click (a double-click's second press has ClickCount 2) on the name of the
        // part that was already selected before this press, so the click that selects a part never
        // renames it.
        if (_settings.RenameBySlowDoubleClick && e.ClickCount == 1 && node == _vm.Selected && IsOnName(e.OriginalSource))
        {
            _renameCandidate = node;
            _renameClickAt = e.GetPosition(AssemblyTree);
        }
    }

    private void AssemblyTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The candidate is used by this release or not at all.
        var node = _renameCandidate;
        _renameCandidate = null;
        // The selection may have moved between press and release.
        if (node == null || node != _vm.Selected)
        {
            return;
        }
        // A press-and-drag (for instance selecting the name text) is not a rename
        var drag = e.GetPosition(AssemblyTree) - _renameClickAt;
        // A move beyond the system drag distance on either axis counts as a drag.
        if (Math.Abs(drag.X) > SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(drag.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        // The rename waits out the double-click time; a press inside it runs CancelPendingRename,
        // so a real double-click never starts one.
        _renameTimer = new DispatcherTimer
        {
            // The same interval Windows uses for double-clicks
            Interval = TimeSpan.FromMilliseconds(GetDoubleClickTime()),
        };
        _renameTimer.Tick += (_, _) =>
        {
            // Stopped at the first tick, so the timer fires once.
            CancelPendingRename();
            // Renames only if the part is still selected after the wait.
            if (node == _vm.Selected)
            {
                BeginRename(node);
            }
        };
        _renameTimer.Start();
    }

    private void CancelPendingRename()
    {
        _renameTimer?.Stop();
        _renameTimer = null;
    }

    /// <summary>
    /// The Windows double-click time, in milliseconds.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetDoubleClickTime();

    /// <summary>F2 renames the selected part, unless a name is already being typed.</summary>
    private void AssemblyTree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Plain F2 only, and not while a name box is open, so F2 typed in the name box starts
        // nothing new.
        if (_renaming == null && e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None && _vm.Selected is { } node)
        {
            e.Handled = true;
            BeginRename(node);
        }
    }

    // Right-clicking a node selects and focuses it, so the node menu acts on it.
    private void AssemblyTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right-clicks inside the name box are left to the box.
        if (IsInRenameBox(e.OriginalSource))
        {
            return;
        }
        var container = Ancestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (container?.DataContext is not TreeNodeViewModel node)
        {
            return;
        }
        // Through the two-way IsSelected binding the row becomes selected, which raises
        // SelectedItemChanged and sets _vm.Selected.
        node.IsSelected = true;
        // Keyboard focus follows too, so keys after the menu act on this row.
        container.Focus(); // focus comes from the right-click too, not just selection
    }

    public static string IsolatedCaption(string name)
        => "Isolated: " + name + " · right-click > Unisolate to return";

    public static string IsolatedStatus(string name) => "Isolated: " + name;

    /// <summary>Sets the node menu's headers and checks to the current state.</summary>
    private void NodeMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The menu is one shared resource used by every row, so its headers and checks are set
        // again each time it opens.
        if (sender is not ContextMenu menu)
        {
            return;
        }
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            // Items are told apart by automation id, since their headers change.
            switch (AutomationProperties.GetAutomationId(item))
            {
                case "MenuIsolate":
                    item.Header = _vm.IsIsolated ? UnisolateHeader : IsolateHeader;
                    break;
                case "MenuHide":
                    item.Header = _vm.Selected is { IsHidden: true } selected ? UnhideHeader : HideHeader;
                    break;
                case "MenuHideDuplicates":
                    item.IsChecked = _vm.HideDuplicates; // always the current state
                    break;
                case "MenuSortTree":
                    item.IsChecked = _vm.SortTree;
                    break;
            }
        }
    }

    private void MenuIsolate_Click(object sender, RoutedEventArgs e)
    {
        // The same item undoes isolation when the view is isolated.
        if (_vm.IsIsolated)
        {
            // False means nothing changed, so nothing is redrawn.
            if (!_vm.Unisolate())
            {
                return;
            }
            if (_faces.IsActive)
            {
                _faces.PickPart(_vm.Selected);
            }
            // Redrawn without fit; the view from before isolating is put back next.
            RefreshScene(fit: false);
            var camera = _current?.CameraBeforeIsolate;
            if (_current != null)
            {
                // Cleared so a later Unisolate never restores an old view.
                _current.CameraBeforeIsolate = null;
            }
            if (camera != null)
            {
                // At Loaded priority, after the redrawn scene is laid out.
                Dispatcher.BeginInvoke(() => _scene.RestoreCamera(camera),
                    DispatcherPriority.Loaded);
            }
            return;
        }
        // To isolate, the node comes from the menu item's DataContext, the row the menu was opened
        // on.
        if ((sender as FrameworkElement)?.DataContext is not TreeNodeViewModel node)
        {
            return;
        }
        // Saved before Isolate changes what is drawn, so Unisolate can return to it.
        var before = _scene.SaveCamera();
        if (!_vm.Isolate(node))
        {
            return; // nothing changed
        }
        if (_current != null)
        {
            _current.CameraBeforeIsolate = before;
        }
        if (_faces.IsActive)
        {
            _faces.PickPart(_vm.Selected);
        }
        // Fit so the isolated part fills the view.
        RefreshScene(fit: true);
    }

    // The node menu's Rename; the menu item's DataContext is the node it was
    // opened on.
    private void MenuRename_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TreeNodeViewModel node })
        {
            return;
        }
        // Selecting first makes it the selected part, like the other rename gestures.
        node.IsSelected = true;
        // Queued so it runs after the click and the menu's closing have been handled.
        Dispatcher.BeginInvoke(() => BeginRename(node), DispatcherPriority.Input);
    }

    private void BeginRename(TreeNodeViewModel node)
    {
        CancelPendingRename();
        // An open rename is ended first and keeps what was typed.
        if (_renaming != null)
        {
            EndRename(keep: true);
        }
        _renaming = node;
        // The row's trigger swaps the name text for the name box.
        node.IsRenaming = true;
        // The name box only exists after the next layout pass
        Dispatcher.BeginInvoke(() =>
        {
            // By the time this runs another rename or EndRename may have come, or the row may have
            // no box; then the flag is put back.
            if (ReferenceEquals(_renaming, node) && FindRenameBox(node) is { } box)
            {
                box.Text = node.Name;
                box.Focus();
                box.SelectAll();
            }
            else
            {
                node.IsRenaming = false;
                if (ReferenceEquals(_renaming, node))
                {
                    // Cleared only if no later rename has taken over.
                    _renaming = null;
                }
            }
        }, DispatcherPriority.Loaded);
    }

    private void EndRename(bool keep, bool refocus = false)
    {
        if (_renaming is not { } node)
        {
            return;
        }
        // The text first, while the name box is still there
        var text = FindRenameBox(node)?.Text;
        // Cleared before the box is hidden: a hidden box loses focus, and
        // RenameBox_LostKeyboardFocus would otherwise end the same rename again.
        _renaming = null;
        node.IsRenaming = false;
        // The text may be null when the box was gone; only a rename the view model reports as made
        // updates the readouts.
        if (keep && _vm.Rename(node, text))
        {
            // The viewport's status is updated so the new name shows there.
            AutomationProperties.SetItemStatus(Viewport, SceneSelection.Describe(SceneSelection.For(_vm, _faces)));
            if (_faces.IsActive)
            {
                // Redrawn while face selection runs, so its caption shows the new name.
                ShowFaceSelection();
            }
        }
        if (refocus)
        {
            // Back to the tree, on the same part, after the name box is gone
            Dispatcher.BeginInvoke(() => Container(node)?.Focus(), DispatcherPriority.Loaded);
        }
    }

    /// <summary>Enter keeps the new name (and stays on the part), Escape puts the old one back; both hand keyboard focus back to the tree.</summary>
    private void RenameBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                // Handled so the key goes no further once the rename has ended.
                e.Handled = true;
                EndRename(keep: false, refocus: true);
                break;
            case Key.Enter:
                e.Handled = true;
                EndRename(keep: true, refocus: true);
                break;
            // Page Up, Page Down, Up and Down do nothing while a name is typed
            case Key.PageUp or Key.PageDown or Key.Up or Key.Down:
                // Handled here so the tree does not move its selection off the part being renamed.
                e.Handled = true;
                break;
        }
    }

    /// <summary>Moving the keyboard focus anywhere else keeps the new name too.</summary>
    private void RenameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only the box of the part being renamed ends it; EndRename clearing _renaming first makes
        // this skip its own focus loss.
        if (_renaming != null && (sender as FrameworkElement)?.DataContext == _renaming)
        {
            EndRename(keep: true);
        }
    }

    /// <summary>True when the press went down on the name text and not on a button, the checkbox or the name box while it is showing.</summary>
    private static bool IsOnName(object source)
    {
        // Walks up from the press, stopping at the nearest row, so only this row's own name text
        // counts.
        for (DependencyObject? d = source as DependencyObject; d != null && d is not TreeViewItem; d = ParentOf(d))
        {
            if (d is TextBlock { Name: "NodeName" })
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsInRenameBox(object source) =>
        Ancestor<TextBox>(source as DependencyObject) is { Name: "RenameBox" };

    /// <summary>
    /// The visual parent for visuals, the logical parent otherwise; a Run inside a TextBlock is not
    /// a Visual, so it reaches the TextBlock through the logical tree.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject d) =>
        d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    /// <summary>The tree item for a node, found by walking down from the root through its ancestors' containers.</summary>
    private TreeViewItem? Container(TreeNodeViewModel node)
    {
        // Pushed child first, so popping gives the root first and each level's container can be
        // asked for the next.
        var chain = new Stack<TreeNodeViewModel>();
        for (TreeNodeViewModel? n = node; n is not null; n = n.Parent)
        {
            chain.Push(n);
        }
        ItemsControl parent = AssemblyTree;
        TreeViewItem? container = null;
        foreach (var item in chain)
        {
            // Each level's generator knows only its direct children, hence the walk down.
            container = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (container is null)
            {
                // A collapsed or virtualized ancestor has no container; BeginRename then gives the
                // rename up.
                return null; // the row has not been generated
            }
            parent = container;
        }
        return container;
    }

    /// <summary>
    /// The DataContext check keeps the box of a child row, which also lies under this container,
    /// from being taken.
    /// </summary>
    private TextBox? FindRenameBox(TreeNodeViewModel node) =>
        Container(node) is { } container
            ? Descendant<TextBox>(container, b => b.Name == "RenameBox" && b.DataContext == node)
            : null;

    // While faces are being selected, picking another part in the tree
    // starts over on that part.
    private void AssemblyTree_SelectedItemChanged(object sender,
        RoutedPropertyChangedEventArgs<object> e)
    {
        // NewValue is null when nothing is selected.
        _vm.Selected = e.NewValue as TreeNodeViewModel;
        if (_faces.IsActive && !_endingFaceSelection)
        {
            _faces.PickPart(_vm.Selected);
            // Called here because Vm_PropertyChanged skips SelectionChanged while face selection
            // is active.
            SelectionChanged();
        }
    }

    // ---- selecting part faces for export ----

    private void SelectFace_Checked(object sender, RoutedEventArgs e)
    {
        // Start after the button has repainted its pressed state
        Dispatcher.BeginInvoke(StartFaceSelection, DispatcherPriority.Input);
    }

    private void StartFaceSelection()
    {
        // Queued, so the button may already be off again, or selection may already have started.
        if (SelectFaceButton.IsChecked != true || _faces.IsActive)
        {
            return;
        }
        if (!_vm.HasFile)
        {
            // With no file there are no faces; the button just springs back.
            SelectFaceButton.IsChecked = false;
            return;
        }
        // One 3D interaction at a time
        if (OrientFaceButton.IsChecked == true)
        {
            // Unchecking raises OrientFace_Unchecked, which ends orienting.
            OrientFaceButton.IsChecked = false;
        }
        if (_settings.ShowSelectPartTip)
        {
            var dialog = new SelectPartDialog { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                // Cancel springs the button back; its Unchecked handler finds face selection
                // inactive and only unchecks.
                SelectFaceButton.IsChecked = false;
                return;
            }
            if (dialog.DontShowAgainChecked)
            {
                _settings.ShowSelectPartTip = false;
                _settings.Save(_settingsFolder);
            }
        }
        // The faces of the selected part become pickable, and the scene is updated for it.
        _faces.Start();
        SelectionChanged();
    }

    private void SelectFace_Unchecked(object sender, RoutedEventArgs e)
    {
        // True: the part whose faces were being chosen is selected again.
        EndFaceSelection(restoreSelection: true);
    }

    private void OrientFace_Checked(object sender, RoutedEventArgs e)
    {
        // With no file there is nothing to orient; the button springs back.
        if (!_vm.HasFile)
        {
            OrientFaceButton.IsChecked = false;
            return;
        }
        // One 3D interaction at a time
        if (SelectFaceButton.IsChecked == true)
        {
            // Unchecking raises SelectFace_Unchecked, which ends face selection and restores its
            // part.
            SelectFaceButton.IsChecked = false;
        }
        _orienting = true;
        _orientNotice = null;
        // Shows the orienting caption and adds it to the mode list.
        ShowFaceSelection();
    }

    private void OrientFace_Unchecked(object sender, RoutedEventArgs e)
    {
        // Both the Escape key and a finished orientation end up here.
        _orienting = false;
        _orientNotice = null;
        ShowFaceSelection();
    }

    /// <summary>The menu's Orient to Face toggles the same button.</summary>
    private void BarOrientToFace_Click(object sender, RoutedEventArgs e) =>
        OrientFaceButton.IsChecked = OrientFaceButton.IsChecked != true;

    /// <summary>Turns the view so the clicked flat face rests on the ground grid; the BtlOrient setting, or the question when it is Ask, decides whether the BTL positions turn too.</summary>
    private void OrientAt(TreeNodeViewModel part, Vec3 point)
    {
        // Needs a shown tab, to store the result in, and a part with geometry.
        if (_current is not { } tab || part.Node.Geometry is not { } geometry)
        {
            return;
        }
        // The face index at the clicked point, or null.
        var face = ExportFaces.FaceAt(geometry.Brep, point);
        Vec3 up;
        // No face there, or a face with no outward normal, is refused with the notice and
        // orienting stays on.
        if (face is { } faceIndex && FaceGeometry.OutwardNormal(geometry, faceIndex) is { } normal)
        {
            up = normal;
        }
        else
        {
            _orientNotice = OrientNotFlatText; // not a flat face
            ShowFaceSelection();
            return;
        }
        // The setting is text: "Ask" asks each time, "MovesBtl" turns the BTL positions too, and
        // any other value leaves them alone.
        var answer = _settings.BtlOrient;
        if (answer == UserSettings.OrientAsk)
        {
            // Face indexes start at 0, so index 0 is shown as "Face #1".
            var ask = new OrientDialog($"Face #{face + 1} of {part.Name} will rest on the ground grid.")
            {
                Owner = this,
            };
            if (ask.ShowDialog() != true || ask.Choice == null)
            {
                return; // Cancel: nothing changes, and the button stays as it was
            }
            answer = ask.Choice;
            if (ask.DontShowAgainChecked)
            {
                // The stored answer skips the question from now on.
                _settings.BtlOrient = answer;
                _settings.Save(_settingsFolder);
            }
        }
        // Kept in the tab, so switching away and back brings it again.
        tab.Orientation = Orientation.ToGround(up, point);
        // Only the exact answer "MovesBtl" makes Options pass the rotation to the BTL export.
        tab.OrientationMovesBtl = answer == UserSettings.OrientMovesBtl;
        _scene.Orientation = tab.Orientation;
        // Unchecking raises OrientFace_Unchecked, which ends the mode.
        OrientFaceButton.IsChecked = false; // done
        // Fit, since the model has turned.
        RefreshScene(fit: true);
    }

    /// <summary>No stored axis left: every part shows as the CAD file left it again.</summary>
    private void ResetOrientation_Click(object sender, RoutedEventArgs e)
    {
        // With no tab there is no orientation to clear.
        if (_current is not { } tab)
        {
            return;
        }
        tab.Orientation = null;
        tab.OrientationMovesBtl = false;
        _scene.Orientation = null;
        // Fit, since the model has turned back.
        RefreshScene(fit: true);
    }

    /// <summary>The export settings, with the shown rotation for the BTL when it was chosen to move the BTL positions too.</summary>
    private ExportOptions Options()
    {
        // A copy of the stored export options; the BTL rotation is the tab's orientation only when
        // one exists and was chosen to move the BTL, otherwise null.
        return _settings.ExportOptions with { BtlOrientation = _current is { OrientationMovesBtl: true, Orientation: { } o } ? o : null };
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The window's preview runs before the name box's, so Escape is left alone while a name is
        // typed and the box's own handler cancels the rename.
        if (e.Key == Key.Escape && _faces.IsActive && _renaming == null)
        {
            SelectFaceButton.IsChecked = false;
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _orienting && _renaming == null)
        {
            OrientFaceButton.IsChecked = false;
            e.Handled = true;
            return;
        }
        // Exactly Ctrl, so Ctrl+Shift+W does nothing.
        if (e.Key == Key.W && Keyboard.Modifiers == ModifierKeys.Control && _current != null)
        {
            // The shown tab closes; with none open there is nothing to close
            CloseTab(_current);
            e.Handled = true;
        }
    }

    /// <summary>
    /// <paramref name="restoreSelection"/> puts back the part whose faces were being chosen (when the
    /// mode was ended from the button); ending it because the selection
    /// changed by itself already has the new selection.
    /// </summary>
    private void EndFaceSelection(bool restoreSelection)
    {
        // Even when inactive the button is unchecked, e.g. after a start was refused.
        if (!_faces.IsActive)
        {
            SelectFaceButton.IsChecked = false;
            return;
        }
        // Ends the mode and returns the part that was being worked on.
        var part = _faces.End();
        // Unchecking the button below raises SelectFace_Unchecked, which calls this again; by then
        // face selection is inactive, so that call only unchecks.
        _endingFaceSelection = true;
        try
        {
            SelectFaceButton.IsChecked = false;
            if (restoreSelection)
            {
                Reselect(part);
            }
        }
        finally
        {
            // Reset even if a handler throws, so later selection changes are seen again.
            _endingFaceSelection = false;
        }
        // Face selection is over, so the scene and readouts are brought up to date.
        SelectionChanged();
    }

    /// <summary>
    /// Puts the selection back on a part, expanding its ancestors so the tree
    /// shows it; null clears the selection.
    /// </summary>
    private void Reselect(TreeNodeViewModel? node)
    {
        if (node == null)
        {
            if (_vm.Selected != null)
            {
                // Clearing the node's own flag deselects its row through the binding.
                _vm.Selected.IsSelected = false;
            }
            _vm.Selected = null;
            return;
        }
        for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
        {
            // Expanded ancestors make the row exist and show in the tree.
            ancestor.IsExpanded = true;
        }
        // Through the binding this raises SelectedItemChanged, which picks the part when face
        // selection is on.
        node.IsSelected = true;
        _vm.Selected = node;
    }

    /// <summary>Where the active click went down, until the button comes back up; everything else is left to Helix's own rotating and zooming.</summary>
    private void Viewport_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Relative to the inner 3D viewport, the same coordinates PartAt is given on release.
        _pressedAt = _faces.IsActive || _orienting ? e.GetPosition(Viewport.Viewport) : null;
    }

    /// <summary>
    /// A click (not a drag): while orienting, it orients to the face clicked;
    /// in face selection, a click on the part being worked on picks that face,
    /// and a click on another part selects that part instead.
    /// </summary>
    private void Viewport_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A mode may have ended between press and release; then nothing is picked.
        if (_pressedAt is not {} press || (!_faces.IsActive && !_orienting))
        {
            return;
        }
        _pressedAt = null;
        var release = e.GetPosition(Viewport.Viewport);
        // More than ClickSlop pixels apart means Helix rotated or zoomed.
        if ((release - press).Length > ClickSlop)
        {
            return; // a rotating or zooming drag, not a face pick
        }
        // The hit holds the part and the point on it.
        if (_scene.PartAt(release) is not {} hit)
        {
            return; // click on empty space: leave the selection alone
        }
        if (_orienting)
        {
            OrientAt(hit.Part, hit.Point);
        }
        else if (_faces.Part == null || hit.Part != _faces.Part)
        {
            // Another part becomes the selection, mapped to the node the tree shows for it when
            // there is one; through SelectedItemChanged face selection moves to it.
            Reselect(_vm.ShownFor(hit.Part) ?? hit.Part);
        }
        else
        {
            // A click on the part being worked on picks the face at that point.
            _faces.PickFaceAt(hit.Point);
            ShowFaceSelection();
        }
    }

    private void ShowExportFaces_Changed(object sender, RoutedEventArgs e)
    {
        // The highlights, caption and status all follow the button.
        ShowFaceSelection();
    }

    private void ShowFaceSelection()
    {
        // Read from FaceSelection itself, since the button changes before the mode starts.
        var faceSelection = _faces.IsActive;
        var showExportFaces = ShowExportFacesButton.IsChecked == true;
        // Highlights are built only for the parts last drawn.
        _scene.SetHighlights(_highlights.For(_vm, _drawn, showExportFaces, _faces));
        // The first of these wins: face selection, then orienting, then isolation, then Show
        // Export Faces, then the default; with orienting on and a refused click, the notice comes
        // first.
        ViewportCaption.Text = faceSelection
            ? _faces.Caption
            : _orienting
                ? (_orientNotice == null ? OrientCaption : _orientNotice + " · " + OrientCaption)
                : _vm.IsolatedNode is { } isolated
                    ? IsolatedCaption(isolated.Name)
                    : showExportFaces
                        ? ExportFaceHighlights.Caption(_scene.HighlightCount)
                        : DefaultCaption;
        // Every active mode is listed
        var modes = new List<string>();
        if (faceSelection)
        {
            modes.Add(FaceSelection.ActiveStatusText);
        }
        if (_orienting)
        {
            modes.Add(OrientActiveStatus);
        }
        if (_current?.Orientation != null)
        {
            modes.Add(_current.OrientationMovesBtl ? OrientedBtlStatus : OrientedStatus);
        }
        if (showExportFaces)
        {
            modes.Add(ExportFaceHighlights.ActiveStatusText);
        }
        if (_vm.IsolatedNode is { } isolatedNode)
        {
            modes.Add(IsolatedStatus(isolatedNode.Name));
        }
        // Joined with " | ", e.g. "Orient to Face active | Show Export Faces active".
        ModeStatus.Text = string.Join(" | ", modes);
        // The panel is hidden when no mode is on, so no empty entry shows.
        ModeStatusPanel.Visibility = modes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetHelpText(Viewport, HighlightText());
    }

    /// <summary>
    /// "1 export face" for one and the plural for any other count, zero included.
    /// </summary>
    private string HighlightText() => _scene.HighlightCount == 1
        ? "1 export face highlighted red"
        : $"{_scene.HighlightCount} export faces highlighted red";

    private void ResetView_Click(object sender, RoutedEventArgs e)
    {
        // "Selection" frames the selection; any other value frames everything shown.
        if (_settings.ResetViewFits == UserSettings.ResetViewSelection)
        {
            _scene.ResetViewToSelection();
        }
        else
        {
            _scene.ResetView();
        }
    }

    /// <summary>
    /// Below 1 zooms in and its inverse zooms out, both by the same step.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => _scene.Zoom(ZoomStep);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => _scene.Zoom(1 / ZoomStep);

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void UpdateExport()
    {
        // All four export commands, on buttons and menu, hang on this one test.
        var any = ExportSelection.AnythingChecked(_vm);
        ExportDxfButton.IsEnabled = BarExportDxf.IsEnabled = any;
        ExportDxfButton.ToolTip = BarExportDxf.ToolTip = any
            ? "Export each checked flat plate to its own DXF file (other checked parts are listed as skipped)"
            : ExportSelection.NothingCheckedText;
        ExportBtlButton.IsEnabled = BarExportBtl.IsEnabled = any;
        ExportBtlButton.ToolTip = BarExportBtl.ToolTip = any
            ? "Export every checked straight rectangular member to one BTL file (other checked parts are listed as skipped)"
            : ExportSelection.NothingCheckedText;
        ExportNc1Button.IsEnabled = BarExportNc1.IsEnabled = any;
        ExportNc1Button.ToolTip = BarExportNc1.ToolTip = any
            ? "Export each checked straight I-shaped member to its own DSTV .nc1 file (other checked parts are listed as skipped)"
            : ExportSelection.NothingCheckedText;
        // The note shows only with a file open; with no file, disabled buttons say enough.
        ExportStatus.Text = _vm.HasFile && !any ? ExportSelection.NothingCheckedText : "";
        ExportDialogButton.IsEnabled = BarExportDialog.IsEnabled = any;
        ExportDialogButton.ToolTip = BarExportDialog.ToolTip = any
            ? "Choose the parts, a format for each (DXF, .nc1 or BTL), and the folders"
            : ExportSelection.NothingCheckedText;
    }

    /// <summary>
    /// The export dialog: every ticked row gets its own format (DXF, .nc1 or
    /// BTL) and folder; files that already exist are resolved before
    /// anything is written.
    /// </summary>
    private void ExportDialog_Click(object sender, RoutedEventArgs e)
    {
        // Taken before the checks, so the dialog and the run use the same options.
        var options = Options();
        if (_vm.Model is not { } model || _current is not { } tab || !ExportSelection.AnythingChecked(_vm))
        {
            return;
        }
        // The folders last used for this file, or defaults from its path the first time.
        var folders = tab.ExportFolders ?? ExportFolders.DefaultFor(model.Path);
        var dialog = new ExportDialog(new ExportDialogModel(_vm, options, folders)) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return; // Cancel: nothing written, and the folders keep what they had
        }
        // Kept only after OK; Cancel returned above without touching them.
        tab.ExportFolders = dialog.Model.Folders; // the folders are kept for this file
        var run = new ExportRun(dialog.Model, dialog.Model.Folders, model, options);
        // Every ticked row may have had no format chosen.
        if (!run.HasWork)
        {
            MessageBox.Show(this, "Nothing exported: no ticked row has a format.",
                "truNC - Export", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Null means a cancel in one of the questions; nothing is written.
        var existing = ResolveExisting(run.Targets());
        if (existing == null)
        {
            return; // Cancel somewhere: nothing written
        }
        // Names chosen for files that already existed are applied before writing.
        run.Rename(existing);
        // The run reports its own results, including failures, as one message.
        var message = run.Write(DateTime.Now);
        // A warning icon when any file failed, otherwise information.
        MessageBox.Show(this, message, "truNC - Export", MessageBoxButton.OK,
            run.Failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// Every checked flat plate is written to its own DXF file, into a folder
    /// chosen here. The plan comes first, so a selection with nothing to
    /// write is answered before the folder dialog.
    /// </summary>
    private void ExportDxf_Click(object sender, RoutedEventArgs e)
    {
        // No model or no checked part gives the same message.
        if (_vm.Model is not { } model || ExportSelection.CheckedParts(_vm) is not { Count: > 0 } parts)
        {
            MessageBox.Show(this, "Nothing checked to export.", "truNC", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Planned before any folder is asked for, so an empty result is answered first.
        var plan = DxfExporter.Plan(parts, model, Options());
        if (!plan.Any(p => p.WillWrite))
        {
            // A skip reason means some part could not be drawn; without any, none of the checked
            // parts was a flat plate.
            var writing = plan.Any(p => p.SkipReason != null)
                ? "No DXF written: none of the checked parts can be drawn."
                : "No DXF written: none of the checked parts is a flat plate.";
            MessageBox.Show(this, writing + "\n\n" + SkippedText(plan),
                "truNC - Export .DXF", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder for the DXF files",
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var folder = dialog.FolderName;
        // Only files that will be written are checked for existing ones.
        var renames = ResolveExisting(plan.Where(p => p.WillWrite)
            .Select(p => new ExportTarget(ExportFormat.Dxf, folder, p.FileName)).ToList());
        // Null is a cancel: nothing is written.
        if (renames == null)
        {
            return;
        }
        // The plan takes the names chosen for files that already existed
        plan = plan.Select(p => p.WillWrite && renames.TryGetValue(new ExportTarget(ExportFormat.Dxf, folder, p.FileName), out var name)
            ? p with { FileName = name }
            : p).ToList();
        DxfExportReport report;
        try
        {
            // Any exception is shown as an error and nothing more is reported.
            report = DxfExporter.Write(plan, folder, model);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The DXF export failed:\n" + ex.Message,
                "truNC - Export .DXF", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The export face each file was drawn from, when known
        string NumberText(string file)
            => report.ExportFaces != null && report.ExportFaces.TryGetValue(file, out var number)
                ? $", export face #{number}"
                : "";
        // "1 DXF file" for one, "3 DXF files" for three, followed by each file name with its
        // quantity.
        var message = $"{report.Written.Count} DXF file{(report.Written.Count == 1 ? "" : "s")} written to {folder}:\n"
                      + string.Join("\n", report.Written.Select(w => $"  {Path.GetFileName(w.File)}   (quantity {w.Part.Quantity}{NumberText(w.File)})"));
        if (report.Skipped.Count > 0)
        {
            message += "\n\nSkipped:\n" + string.Join("\n", report.Skipped.Select(s => "  " + s.Part.Name + ": " + s.Reason));
        }
        message += "\n\nCheck every DXF in your CAM software or with your fabricator before any cut.";
        MessageBox.Show(this, message, "truNC - Export .DXF", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Every checked straight rectangular member goes into one BTL file, in a
    /// folder chosen here; checked parts that go to another format are listed
    /// as skipped.
    /// </summary>
    private void ExportBtl_Click(object sender, RoutedEventArgs e)
    {
        // The checked list is only tested here; QuickBtl below reads the checks itself.
        if (_vm.Model is not { } model || ExportSelection.CheckedParts(_vm) is not { Count: > 0 } parts)
        {
            MessageBox.Show(this, "Nothing checked to export.", "truNC", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Splits the checked parts into those for the BTL and those left out, each left-out part
        // with its own format.
        var (toBtl, leftOut) = ExportDialogModel.QuickBtl(_vm, Options());
        // Each left-out part becomes a line of its name and why it is not in the BTL.
        var left = leftOut.Select(l => l.Part.Name + ": " + ExportDialogModel.LeftOutOfBtlText(l.Format)).ToList();
        // Only the parts for the BTL are planned.
        var plan = BtlExporter.Plan(toBtl, Options());
        if (!plan.Any(p => p.WillWrite))
        {
            // With parts left out for another format the message says so; otherwise no checked
            // part could go to the BTL; both list every reason.
            MessageBox.Show(this, (left.Count > 0 ? NoBtlLeftOutText : NoBtlText) + "\n\n"
                + string.Join("\n", plan.Select(p => p.Part.Name + ": " + p.SkipReason).Concat(left)),
                "truNC - Export .BTL", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder for the BTL file",
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var folder = dialog.FolderName;
        // One file for the whole export, named from the model and the options.
        var file = BtlExporter.FileName(model, Options());
        var target = new ExportTarget(ExportFormat.Btl, folder, file);
        // The single target still goes through the same existing-file questions.
        var renames = ResolveExisting([target]);
        if (renames == null)
        {
            return;
        }
        // No new name chosen means the planned name.
        file = renames.GetValueOrDefault(target, file);
        BtlExportReport report;
        try
        {
            // Each Options() call builds a fresh copy from the stored settings and the shown tab.
            report = BtlExporter.Write(plan, folder, model, DateTime.Now, Options(), file);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The BTL export failed:\n" + ex.Message,
                                     "truNC - Export .BTL", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The pieces: the written parts' quantities added up
        var pieces = report.Written.Sum(p => p.Quantity);
        var message = $"{report.File} written: {report.Written.Count} part{(report.Written.Count == 1 ? "" : "s")}, {pieces} piece{(pieces == 1 ? "" : "s")}:\n"
                      + string.Join("\n", report.Written.Select(p => $"  {p.Name}   (quantity {p.Quantity})"))
                      + $"\n\nFormat: {Options().BtlFormatName}.";
        if (report.Skipped.Count > 0 || left.Count > 0)
        {
            // Parts the plan skipped and parts left out for another format are listed together.
            message += "\n\nSkipped:\n" + string.Join("\n", report.Skipped.Select(s => "  " + s.Part.Name + ": " + s.Reason).Concat(left.Select(l => "  " + l)));
        }
        message += "\n\nCheck every BTL in a BTL reader / with your fabricator before any cut.";
        MessageBox.Show(this, message, "truNC - Export .BTL", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Every checked straight I-shaped member is written to its own DSTV .nc1
    /// file, into a folder chosen here.
    /// </summary>
    private void ExportNc1_Click(object sender, RoutedEventArgs e)
    {
        // No model or no checked part gives the same message.
        if (_vm.Model is not { } model || ExportSelection.CheckedParts(_vm) is not { Count: > 0 } parts)
        {
            MessageBox.Show(this, "Nothing checked to export.", "truNC", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Planned before the folder dialog, so an empty result is answered first.
        var plan = Nc1Exporter.Plan(parts, Options());
        if (!plan.Any(p => p.WillWrite))
        {
            // Each part's line says whether its profile is unsupported or it is not a straight
            // member, followed by the member's own reason.
            MessageBox.Show(this, "No .nc1 written: none of the checked parts is a supported straight member.\n\n"
                                     + string.Join("\n", plan.Select(p => p.Part.Name + ": " + (p.Member.ProfileNotSupported ? Nc1Exporter.UnsupportedPrefix : Nc1Exporter.SkippedPrefix) + ": " + p.Member.Reason)),
                "truNC - Export .nc1", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder for the .nc1 files",
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var folder = dialog.FolderName;
        // Only files that will be written are checked for existing ones.
        var renames = ResolveExisting(plan.Where(p => p.WillWrite)
            .Select(p => new ExportTarget(ExportFormat.Nc1, folder, p.FileName)).ToList());
        // Null is a cancel: nothing is written.
        if (renames == null)
        {
            return;
        }
        // The plan takes the names chosen for files that already existed
        plan = plan.Select(p => p.WillWrite && renames.TryGetValue(new ExportTarget(ExportFormat.Nc1, folder, p.FileName), out var name)
            ? p with { FileName = name }
            : p).ToList();
        Nc1ExportReport report;
        try
        {
            // Any exception is shown as an error and nothing more is reported.
            report = Nc1Exporter.Write(plan, folder, model, Options());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The .nc1 export failed:\n" + ex.Message,
                "truNC - Export .nc1", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // "1 .nc1 file" for one and the plural otherwise, then each file with its quantity.
        var message = $"{report.Written.Count} .nc1 file{(report.Written.Count == 1 ? "" : "s")} written to {folder}:\n"
                      + string.Join("\n", report.Written.Select(w => $"  {Path.GetFileName(w.File)}   (quantity {w.Part.Quantity})"));
        if (report.Skipped.Count > 0)
        {
            message += "\n\nSkipped:\n" + string.Join("\n", report.Skipped.Select(s => "  " + s.Part.Name + ": " + s.Reason));
        }
        // The weight note depends on the export options.
        message += "\n\n" + ExportRun.Nc1WeightNote(Options());
        message += "\n\nCheck every .nc1 in a DSTV viewer or with your fabricator before any cut.";
        MessageBox.Show(this, message, "truNC - Export .nc1", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Asks what to do with the files that already exist. Null means the user
    /// cancelled and nothing is written.
    /// </summary>
    private Dictionary<ExportTarget, string>? ResolveExisting(IReadOnlyList<ExportTarget> targets)
    {
        // With confirmation off the result is an empty dictionary: no name changes, so every file
        // is written under its planned name over whatever is there.
        if (!_settings.ConfirmReplace)
        {
            return []; // every existing file is replaced
        }
        // Asks through the dialogs below; a null result is passed on as a cancel.
        return ExistingFiles.Resolve(targets, new DialogPrompt(this));
    }

    /// <summary>
    /// The dialogs for files that already exist: one question per file, then
    /// the list of new names. Closing the list without OK cancels the export.
    /// </summary>
    private sealed class DialogPrompt(Window owner) : IExistingFilesPrompt
    {
        public ExistingAnswer Ask(ExportTarget file, int left)
        {
            // Owned by the main window so it stays on top of it.
            var dialog = new ExistingFileDialog(file, left) { Owner = owner };
            dialog.ShowDialog();
            // The dialog's answer is returned whatever ShowDialog reported.
            return dialog.Answer;
        }

        public IReadOnlyList<string>? Rename(IReadOnlyList<RenameRow> rows)
        {
            var dialog = new RenameFilesDialog(rows) { Owner = owner };
            // Only OK returns the names; any other close returns null and the export is cancelled.
            return dialog.ShowDialog() == true ? dialog.Names : null;
        }
    }

    private static string SkippedText(IEnumerable<DxfPlanItem> plan)
        => string.Join("\n", plan.Where(p => !p.WillWrite).Select(p => p.Part.Name + ": " + p.SkippedText));

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // While face selection is active, SelectedItemChanged handles selection itself.
        if (e.PropertyName == nameof(MainViewModel.Selected) && !_faces.IsActive)
        {
            SelectionChanged();
        }
        if (e.PropertyName == nameof(MainViewModel.IsIsolated))
        {
            // Isolation changes the viewport's description, caption and mode list.
            AutomationProperties.SetItemStatus(Viewport, SceneSelection.Describe(SceneSelection.For(_vm, _faces)));
            ShowFaceSelection();
        }
    }

    private void SelectionChanged()
    {
        ShowProperties();
        // The same content RefreshScene would draw.
        var content = SceneSelection.For(_vm, _faces);
        if (!content.Parts.SequenceEqual(_drawn))
        {
            // Other parts are shown now: redraw and fit
            RefreshScene(fit: true);
            return;
        }
        // Same parts as before: only the highlighted ones are recoloured, keeping the camera.
        _scene.SetSelected(content.Highlighted);
        AutomationProperties.SetItemStatus(Viewport, SceneSelection.Describe(content));
        ShowFaceSelection();
    }

    // A check or uncheck redraws the scene, except while isolation changes
    // the checks.
    private void Node_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Isolation changes many checks at once; each would redraw, so MenuIsolate_Click redraws
        // once itself instead.
        if (e.PropertyName == nameof(TreeNodeViewModel.IsChecked) && !_vm.ChangingIsolation)
        {
            if (_faces.IsActive)
            {
                // While face selection runs, the part is picked again for the changed checks.
                _faces.PickPart(_vm.Selected);
            }
            RefreshScene(fit: false);
        }
    }

    /// <summary>
    /// Listens to every node of the shown tab, so a check or uncheck redraws
    /// the scene.
    /// </summary>
    private void Watch()
    {
        // Only the shown tab's nodes are watched; Unwatch removes exactly these, so it must run on
        // the same _vm.
        foreach (var node in _vm.AllNodes)
        {
            node.PropertyChanged += Node_PropertyChanged;
        }
    }

    private void Unwatch()
    {
        foreach (var node in _vm.AllNodes)
        {
            node.PropertyChanged -= Node_PropertyChanged;
        }
    }

    /// <summary>Redraws the 3D scene from the view model and updates the buttons and readouts that depend on it.</summary>
    private void RefreshScene(bool fit)
    {
        // What to draw and highlight, from the view model and the face selection.
        var content = SceneSelection.For(_vm, _faces);
        // Stored before drawing, so SelectionChanged and the highlights compare with what is on
        // screen.
        _drawn = content.Parts;
        _scene.Show(content.Parts, content.Highlighted);
        if (fit)
        {
            // Queued at Loaded priority so the fit measures the scene after it is laid out.
            Dispatcher.BeginInvoke(_scene.ResetView, DispatcherPriority.Loaded);
        }
        UpdateExport();
        var showing = content.Parts.Count > 0;
        // Reset View and zoom need at least one part drawn.
        ResetViewButton.IsEnabled = BarResetView.IsEnabled = showing;
        ZoomInButton.IsEnabled = ZoomOutButton.IsEnabled = showing;
        // Reset Orientation is offered only when the shown tab has an orientation.
        BarResetOrientation.IsEnabled = _current?.Orientation != null;
        ViewportMessage.Text = content.Message ?? "";
        // The message shows only when a file is open, so the empty view keeps just its own hint.
        ViewportMessage.Visibility = content.Message != null && _vm.HasFile
            ? Visibility.Visible
            : Visibility.Collapsed;
        AutomationProperties.SetItemStatus(Viewport, SceneSelection.Describe(content));
        // Captions, highlights and the mode list follow every redraw.
        ShowFaceSelection();
    }
}
