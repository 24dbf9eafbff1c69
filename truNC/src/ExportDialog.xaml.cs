/*
 * Lets the user tick which parts to export, set every row to one format, and pick one output
 * folder per format. The rows are bound directly to the model. The folder boxes are copies that
 * reach the model only in Export_Click. The tri-state "All parts" box mirrors Model.AllIncluded
 * and is refreshed after every row change.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using truNC.Export;
using truNC.Services;

namespace truNC;

/// <summary>Gathers the <see cref="ExportDialogModel"/> choices: a format per row, and a folder per
/// format. The folders are filled from the model and written back to it on Export.</summary>
public partial class ExportDialog : Window
{
  /// <summary>
  /// True only while UpdateAll is writing AllBox, so All_Changed can tell a refresh from a click.
  /// </summary>
  bool _updatingAll;

  public ExportDialogModel Model { get; }

  public ExportDialog(ExportDialogModel model)
  {
    InitializeComponent();
    Model = model;
    RowsList.ItemsSource = model.Rows;

    DxfFolderBox.Text = model.DxfFolder;
    Nc1FolderBox.Text = model.Nc1Folder;
    BtlFolderBox.Text = model.BtlFolder;

    // A change in any part row moves the master box too.
    foreach (ExportRow row in model.Rows)
      row.PropertyChanged += (_, _) => UpdateAll();
    UpdateAll();

    // Dark title bar once the window handle exists.
    SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
  }

  // Sets the master box from the model; the flag keeps All_Changed from treating that as a user pick.
  void UpdateAll()
  {
    _updatingAll = true;
    try
    {
      AllBox.IsChecked = Model.AllIncluded;
    }
    finally
    {
      _updatingAll = false;
    }
  }

  void All_Changed(object sender, RoutedEventArgs e)
  {
    // The change made by UpdateAll itself is not a user pick.
    if (_updatingAll)
      return;
    // UpdateAll then reads the model again, so the box shows whatever AllIncluded holds after the
    // set.
    Model.AllIncluded = AllBox.IsChecked ?? false;
    UpdateAll();
  }

  void Row_Click(object sender, RoutedEventArgs e) => UpdateAll();

  void SetAll_Click(object sender, RoutedEventArgs e)
  {
    // A missing tag, or one that names no ExportFormat member, does nothing.
    if ((sender as FrameworkElement)?.Tag is string tag && Enum.TryParse(tag, out ExportFormat format))
      Model.SetAll(format);
  }

  void Browse_Click(object sender, RoutedEventArgs e)
  {
    // Any tag other than Dxf or Nc1, including null, selects the BTL box.
    TextBox box = ((sender as FrameworkElement)?.Tag as string) switch
    {
      "Dxf" => DxfFolderBox,
      "Nc1" => Nc1FolderBox,
      _ => BtlFolderBox,
    };

    OpenFolderDialog dlg = new()
    {
      Title = $"Choose the {(box == DxfFolderBox ? "DXF" : box == Nc1FolderBox ? ".nc1" : "BTL")} folder",
      Multiselect = false,
    };
    // The picker starts in the typed folder only if that folder exists; a cancelled pick leaves
    // the text unchanged.
    if (System.IO.Directory.Exists(box.Text))
      dlg.InitialDirectory = box.Text;
    if (dlg.ShowDialog(this) == true)
      box.Text = dlg.FolderName;
  }

  void Export_Click(object sender, RoutedEventArgs e)
  {
    // The folders reach the model only here, trimmed; closing the window any other way leaves the
    // model's folders as they were.
    Model.DxfFolder = DxfFolderBox.Text.Trim();
    Model.Nc1Folder = Nc1FolderBox.Text.Trim();
    Model.BtlFolder = BtlFolderBox.Text.Trim();
    DialogResult = true;
  }
}
