/*
 * Copies a UserSettings into the controls through Show, keeps the enabled boxes and the three
 * file-name examples current as the user edits, and builds a new copy through Edited when OK or
 * Apply is pressed. Edited starts from a clone of the settings given to the constructor, so any
 * value the window does not show passes through unchanged. It returns null after switching to the
 * failing tab and showing a message. The highlight colour is held in _colour, not read back from
 * the combo box, and _choosing keeps the selection handler quiet while code sets the selection
 * itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using truNC.Services;

namespace truNC;

/// <summary>
/// All defaults settings are checked and changed in one place.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shown at construction when the passed settings report CouldNotRead; a successful Apply hides
    /// it again.
    /// </summary>
    public const string CouldNotReadText = "settings.json could not be read, so the defaults are shown. OK or Apply replaces it.";
    /// <summary>
    /// Called with each accepted copy from both OK and Apply, so it can run several times for one
    /// window.
    /// </summary>
    private readonly Action<UserSettings> _applied;
    /// <summary>
    /// Never changed here; every Edited call clones it afresh, even after Apply.
    /// </summary>
    private readonly UserSettings _current;

    public SettingsWindow(UserSettings current, Action<UserSettings> applied)
    {
        InitializeComponent();
        _applied = applied;
        _current = current;
        // The title bar can only be darkened once the window has a handle.
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);

        // Must be built before Show, because ShowColour searches this list; _custom already
        // exists, since field initialisers run before the constructor body.
        _colours = UserSettings.HighlightPresets.Select(p => new ColourChoice(p.Name, p.Colour)).Append(_custom).ToList();
        ColourBox.ItemsSource = _colours;
        // Set before Show so the saved version can be matched at selection; a version not in the
        // list leaves nothing selected, and Edited then falls back to its default.
        BtlxVersionBox.ItemsSource = truNC.Export.Btl.BtlxWriter.Versions;
        Show(current);
        if (current.CouldNotRead)
        {
            ShowProblem(CouldNotReadText);
        }
    }

    /// <summary>A solid brush of a valid hex colour, or null whilst it isn't one - the same rule
    /// the settings use, so the swatch shows what will be saved.</summary>
    private static SolidColorBrush? Brush(string hex) => UserSettings.IsColour(hex) ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!) : null;
    private readonly List<ColourChoice> _colours;
    /// <summary>
    /// True while code sets ColourBox.SelectedItem, so Colour_SelectionChanged ignores that change.
    /// </summary>
    private bool _choosing;

    /// <summary>The colour after the presets - clicking it opens the colour picker.</summary>
    private readonly ColourChoice _custom = new("Custom", null);
    /// <summary>
    /// The hex that Edited saves; Show replaces this starting value before the window appears.
    /// </summary>
    private string _colour = UserSettings.DefaultHighlightColour;

    /// <summary>Select one of the swatches.</summary>
    private void ShowColour(string hex)
    {
        // Stored upper-case, but matched case-insensitively, so "#4f7bc4" selects a preset written
        // as "#4F7BC4".
        _colour = hex.ToUpperInvariant();
        var preset = _colours.FirstOrDefault(c => c != _custom && string.Equals(c.Hex, hex, StringComparison.OrdinalIgnoreCase));
        // A colour that is not a preset goes on the Custom entry, whose Hex setter redraws its
        // swatch; a preset match leaves Custom's last value alone.
        if (preset == null)
            _custom.Hex = _colour;
        // The finally resets the flag even if setting the selection throws.
        _choosing = true;
        try { ColourBox.SelectedItem = preset ?? _custom; }
        finally { _choosing = false; }
    }

    // The custom colour is reached either by picking it from the list or by
    // clicking it again once it is the one selected.
    private void Colour_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A preset picked from the list sets _colour directly; Custom instead keeps _colour as it
        // was until the picker returns.
        if (_choosing || ColourBox.SelectedItem is not ColourChoice choice)
            return;
        if (choice != _custom)
        {
            _colour = choice.Hex;
            return;
        }

        // The entry that was selected before Custom, kept so that cancelling the picker can put it
        // back.
        var previous = e.RemovedItems.OfType<ColourChoice>().FirstOrDefault();
        // Showing the picker here would block this thread only once the dropped-down
        // list had closed - so the click was swallowed and the drop-down opened again
        // with a second click. Let this handler return first.
        Dispatcher.BeginInvoke(() => PickCustom(previous));
    }

    /// <summary>
    /// Picking Custom only *selects* it - clicking the entry that is already selected
    /// does not raise SelectionChanged - so the picker is opened from the click itself.
    /// Whilst the drop-down is open and Custom is the chosen entry, that click has no
    /// effect, and nothing would ever call the picker (stranding the list open as well).
    /// </summary>
    private void ColourItem_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a click on Custom while it is already selected; any other click changes the
        // selection and goes through Colour_SelectionChanged. Passing _custom as previous makes a
        // cancel re-show _colour.
        if ((sender as FrameworkElement)?.DataContext == _custom && ColourBox.SelectedItem == _custom)
            Dispatcher.BeginInvoke(() => PickCustom(_custom));
    }

    private void PickCustom(ColourChoice? previous)
    {
        // Closes the drop-down before the modal picker opens, so the list is not left open behind
        // it.
        ColourBox.IsDropDownOpen = false;
        // The picker starts from the colour that is current now, which on a cancel is still the
        // one before Custom was picked.
        var picker = new ColourPicker((Color)ColorConverter.ConvertFromString(_colour)!) { Owner = this };
        if (picker.ShowDialog() == true)
        {
            // ShowColour selects a preset when the picked colour equals one exactly, so Custom is
            // kept only for other colours.
            ShowColour(ColourPicker.Hex(picker.Chosen));
            return;
        }
        // On a cancel, a preset that was selected before is restored under _choosing; _colour
        // still holds its hex, because choosing Custom never changed it.
        if (previous != null && previous != _custom)
        {
            _choosing = true;
            ColourBox.SelectedItem = previous;
            _choosing = false;
        }
        else
            ShowColour(_colour);
    }

    /// <summary>
    /// Each choice checks one button by an exact string match, and any other value, null included,
    /// checks the other one; for example, ResetViewFits "Selection" gives ResetSelectionRadio and
    /// anything else gives ResetShownRadio. Checked events fire only on a change, so UpdateEnabled
    /// and UpdateExamples are called again at the end.
    /// </summary>
    private void Show(UserSettings s)
    {
        ShowTipBox.IsChecked = s.ShowSelectPartTip;
        ShowDuplicatesBox.IsChecked = s.ShowDuplicatesMessage;
        (s.HideDuplicates ? DuplicatesHideRadio : DuplicatesShowAllRadio).IsChecked = true;
        SlowDoubleClickBox.IsChecked = s.RenameBySlowDoubleClick;
        ShowColour(s.HighlightColour);
        FitOnOpenBox.IsChecked = s.FitOnOpen;
        (s.ResetViewFits == UserSettings.ResetViewSelection ? ResetSelectionRadio : ResetShownRadio).IsChecked = true;
        ExportFacesAtStartBox.IsChecked = s.ShowExportFacesAtStart;
        ConfirmReplaceBox.IsChecked = s.ConfirmReplace;
        ExportHiddenBox.IsChecked = s.ExportHiddenItems;

        (s.BtlVersion == UserSettings.Btlx ? BtlxRadio : Btl106Radio).IsChecked = true;
        BtlxVersionBox.SelectedItem = s.BtlxVersion;
        BtlPrependBox.Text = s.BtlPrepend;
        BtlAppendBox.Text = s.BtlAppend;
        (s.BtlDesignation == UserSettings.DesignationText ? DesignationTextRadio : DesignationTreeNameRadio).IsChecked = true;
        BtlNoDescriptionBox.Text = s.BtlNoDescription;
        BtlNoMaterialBox.Text = s.BtlNoMaterial;
        (s.BtlGrain == UserSettings.GrainLongest ? GrainLongestRadio : GrainMatchRadio).IsChecked = true;
        (s.BtlOrient == UserSettings.OrientViewOnly ? OrientViewOnlyRadio : s.BtlOrient == UserSettings.OrientMovesBtl ? OrientMovesBtlRadio : OrientAskRadio).IsChecked = true;

        Nc1PrependBox.Text = s.Nc1Prepend;
        Nc1AppendBox.Text = s.Nc1Append;
        (s.Nc1ProfileOrder == UserSettings.CodeThenName ? CodeThenNameRadio : NameThenCodeRadio).IsChecked = true;
        (s.Nc1WeightPerMetre == UserSettings.WeightSteel ? WeightSteelRadio : WeightZeroRadio).IsChecked = true;

        DxfPrependBox.Text = s.DxfPrepend;
        DxfAppendBox.Text = s.DxfAppend;
        (s.DxfDefaultFace == UserSettings.FaceNearer ? FaceNearerRadio : FaceFurtherRadio).IsChecked = true;
        (s.DxfMirror == UserSettings.MirrorFlipX ? MirrorFlipXRadio : MirrorFlipYRadio).IsChecked = true;

        UpdateEnabled();
        UpdateExamples();
    }

    /// <summary>One box's prepend and append, the tab to put the box on screen, and
    /// whether they can name a file - nothing is saved when one of them fails.</summary>
    private (string prepend, string append)? NameParts(TextBox prepend, TextBox append, TabItem tab)
    {
        // Both parts must pass; either failing gives the same message.
        if (UserSettings.IsFileNamePart(prepend.Text) && UserSettings.IsFileNamePart(append.Text))
            return (prepend.Text, append.Text);
        // Brings the failing tab forward so its boxes are on screen next to the message.
        SettingsTabs.SelectedItem = tab;
        ShowProblem(BadNameText);
        return null;
    }

    private void UpdateExamples()
    {
        // Returns early while an example block is still null, as it can be when a handler runs
        // during InitializeComponent.
        if (DxfExample == null || BtlExample == null || Nc1Example == null)
            return;
        var name = "Example";
        // The extension follows the chosen BTL format: ".btlx" with BTLx checked, ".btl"
        // otherwise.
        BtlExample.Text = $"For a file opened as \"{name}.stp\": " + JoinedName(BtlPrependBox, BtlAppendBox, name, BtlxRadio.IsChecked == true ? ".btlx" : ".btl");
        Nc1Example.Text = $"For a part named \"{name}\" in the tree: " + JoinedName(Nc1PrependBox, Nc1AppendBox, name, ".nc1") + " (a repeated name then gets \" (2)\", ...)";
        DxfExample.Text = $"For a part named \"{name}\" in the tree: " + JoinedName(DxfPrependBox, DxfAppendBox, name, ".dxf") + " (a repeated name then gets \" (2)\", ...)";
    }

    /// <summary>How an export's name is put together from its prepend, the name it is built on
    /// and its append.</summary>
    internal static string JoinedName(TextBox prepend, TextBox append, string name, string extension)
        => !UserSettings.IsFileNamePart(prepend.Text) || !UserSettings.IsFileNamePart(append.Text)
            ? "(not a valid file name)"
            : truNC.Export.ExportOptions.Stem(prepend.Text, name, append.Text) + extension;

    /// <summary>
    /// Any name box changing rebuilds all three examples.
    /// </summary>
    private void Name_TextChanged(object sender, TextChangedEventArgs e) => UpdateExamples();

    /// <summary>What the window holds right now - null whilst a value can't be saved as it is.</summary>
    private UserSettings? Edited()
    {
        // Checks run in tab order: BTL, NC-1, DXF names, then the BTL values. The first failure
        // returns, so one message is shown and one tab is selected.
        var edited = _current.Clone();
        edited.ShowSelectPartTip = ShowTipBox.IsChecked == true;
        edited.ShowDuplicatesMessage = ShowDuplicatesBox.IsChecked == true;
        edited.HideDuplicates = DuplicatesHideRadio.IsChecked == true;
        edited.RenameBySlowDoubleClick = SlowDoubleClickBox.IsChecked == true;
        edited.HighlightColour = _colour.ToUpperInvariant();
        edited.FitOnOpen = FitOnOpenBox.IsChecked == true;
        edited.ResetViewFits = ResetSelectionRadio.IsChecked == true ? UserSettings.ResetViewSelection : UserSettings.ResetViewShown;
        edited.ShowExportFacesAtStart = ExportFacesAtStartBox.IsChecked == true;
        edited.ConfirmReplace = ConfirmReplaceBox.IsChecked == true;
        edited.ExportHiddenItems = ExportHiddenBox.IsChecked == true;

        // Each name part is checked on its own - the one that can't be saved takes the
        // tab with it, wherever its prepend or its append is.
        var btlParts = NameParts(BtlPrependBox, BtlAppendBox, BtlTab);
        if (btlParts is null) return null;
        var nc1Parts = NameParts(Nc1PrependBox, Nc1AppendBox, Nc1Tab);
        if (nc1Parts is null) return null;
        var dxfParts = NameParts(DxfPrependBox, DxfAppendBox, DxfTab);
        if (dxfParts is null) return null;

        var text = DesignationTextRadio.IsChecked == true;
        // Material is always required, description only with the Text designation; with TreeName,
        // a blank description passes and a blank material fails.
        if ((text && string.IsNullOrWhiteSpace(BtlNoDescriptionBox.Text)) || string.IsNullOrWhiteSpace(BtlNoMaterialBox.Text))
        {
            SettingsTabs.SelectedItem = BtlTab;
            ShowProblem(EmptyValueText);
            return null;
        }

        edited.BtlVersion = BtlxRadio.IsChecked == true ? UserSettings.Btlx : UserSettings.Btl106;
        // Used when no BTLx version is selected.
        edited.BtlxVersion = BtlxVersionBox.SelectedItem as string ?? truNC.Export.Btl.BtlxWriter.DefaultVersion;
        edited.BtlPrepend = btlParts.Value.prepend;
        edited.BtlAppend = btlParts.Value.append;
        edited.BtlDesignation = text ? UserSettings.DesignationText : UserSettings.DesignationTreeName;
        // A blank description, allowed only with TreeName, keeps the value from the cloned
        // settings rather than saving a blank.
        if (!string.IsNullOrWhiteSpace(BtlNoDescriptionBox.Text)) edited.BtlNoDescription = BtlNoDescriptionBox.Text;
        edited.BtlNoMaterial = BtlNoMaterialBox.Text;
        edited.BtlGrain = GrainLongestRadio.IsChecked == true ? UserSettings.GrainLongest : UserSettings.GrainMatchSection;
        edited.BtlOrient = OrientViewOnlyRadio.IsChecked == true ? UserSettings.OrientViewOnly : OrientMovesBtlRadio.IsChecked == true ? UserSettings.OrientMovesBtl : UserSettings.OrientAsk;

        edited.Nc1Prepend = nc1Parts.Value.prepend;
        edited.Nc1Append = nc1Parts.Value.append;
        edited.Nc1ProfileOrder = CodeThenNameRadio.IsChecked == true ? UserSettings.CodeThenName : UserSettings.NameThenCode;
        edited.Nc1WeightPerMetre = WeightSteelRadio.IsChecked == true ? UserSettings.WeightSteel : UserSettings.WeightZero;

        edited.DxfPrepend = dxfParts.Value.prepend;
        edited.DxfAppend = dxfParts.Value.append;
        edited.DxfDefaultFace = FaceNearerRadio.IsChecked == true ? UserSettings.FaceNearer : UserSettings.FaceFurther;
        edited.DxfMirror = MirrorFlipXRadio.IsChecked == true ? UserSettings.MirrorFlipX : UserSettings.MirrorFlipY;
        return edited;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var edited = Edited();
        // On failure the window stays open with the message showing.
        if (edited is null) return;
        _applied(edited);
        DialogResult = true;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var edited = Edited();
        if (edited is null) return;
        _applied(edited);
        // Also hides the could-not-read message, since the settings have now been applied.
        ProblemText.Visibility = Visibility.Collapsed;
    }

    private void ShowProblem(string text)
    {
        // Replaces any earlier message; only a successful Apply hides it.
        ProblemText.Text = text;
        ProblemText.Visibility = Visibility.Visible;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while the panels are still null, as they can be if selection fires during
        // loading.
        if (GeneralPanel == null)
            return;
        GeneralPanel.Visibility = SettingsTabs.SelectedItem == GeneralTab ? Visibility.Visible : Visibility.Hidden;
        BtlPanel.Visibility = SettingsTabs.SelectedItem == BtlTab ? Visibility.Visible : Visibility.Hidden;
        Nc1Panel.Visibility = SettingsTabs.SelectedItem == Nc1Tab ? Visibility.Visible : Visibility.Hidden;
        DxfPanel.Visibility = SettingsTabs.SelectedItem == DxfTab ? Visibility.Visible : Visibility.Hidden;
    }

    private void Duplicates_Changed(object sender, RoutedEventArgs e) => UpdateEnabled();

    private void BtlVersion_Changed(object sender, RoutedEventArgs e)
    {
        UpdateEnabled();
        UpdateExamples();
    }

    private void Designation_Changed(object sender, RoutedEventArgs e) => UpdateEnabled();

    private void UpdateEnabled()
    {
        if (DuplicatesChoice == null)
            return;
        // The duplicates choice can be changed only while the ask box is unchecked.
        DuplicatesChoice.IsEnabled = ShowDuplicatesBox.IsChecked != true;
        if (BtlxVersionBox != null)
            BtlxVersionBox.IsEnabled = BtlxRadio.IsChecked == true;
        if (BtlNoDescriptionBox != null)
            BtlNoDescriptionBox.IsEnabled = DesignationTextRadio.IsChecked == true;
    }

    /// <summary>
    /// Shown by NameParts when either box of a pair fails IsFileNamePart; the verbatim string
    /// doubles the quote character.
    /// </summary>
    public const string BadNameText = @"A name can't contain any of these characters: \ / : * ? "" < > |";
    public const string EmptyValueText = "The BTL DESIGNATION and MATERIAL for a part with no value can't be empty.";

    /// <summary>What one swatch offers - the name for the tip, the value it uses, and the
    /// brush drawn in the box (a missing value is transparent, which the custom choice has).</summary>
    public sealed class ColourChoice : INotifyPropertyChanged
    {
        /// <summary>
        /// Null for Custom until a colour not among the presets is shown.
        /// </summary>
        private string? _hex;
        public ColourChoice(string name, string? hex)
        {
            Name = name;
            _hex = hex;
        }
        public string Name { get; }
        public string? Hex
        {
            get => _hex;
            // Raises the change for Swatch, the property the item template binds, and does so even
            // when the value is unchanged.
            set { _hex = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Swatch))); }
        }
        /// <summary>
        /// Transparent both when there is no value and when the value is not a valid colour.
        /// </summary>
        public Brush Swatch => _hex == null ? Brushes.Transparent : SettingsWindow.Brush(_hex) ?? Brushes.Transparent;
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
