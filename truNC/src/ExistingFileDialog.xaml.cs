/*
 * Asks what to do with one file an export would write over: replace it, write under another name,
 * or cancel the export. When more such files follow, a box applies the answer to all of them.
 * Closing the window any other way is Cancel.
 */
using System.Windows;
using truNC.Export;
using truNC.Services;

namespace truNC
{
    /// <summary>The question about one existing file.</summary>
    public partial class ExistingFileDialog : Window
    {
        /// <summary>The answer; Cancel until a button is pressed.</summary>
        public ExistingAnswer Answer { get; private set; } = new(ExistingAction.Cancel, false);

        public ExistingFileDialog(ExportTarget file, int left)
        {
            InitializeComponent();
            FileText.Text = $"{file.FileName} already exists in {Path.GetFullPath(file.Folder)}.";
            ForAllBox.Content = $"Do the same for the {left} other existing file{(left == 1 ? "" : "s")}";
            ForAllBox.Visibility = left > 0 ? Visibility.Visible : Visibility.Collapsed;
            SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        }

        private void Choose(ExistingAction action)
        {
            Answer = new ExistingAnswer(action, ForAllBox.IsChecked == true);
            DialogResult = action != ExistingAction.Cancel;
        }

        private void Replace_Click(object sender, RoutedEventArgs e) => Choose(ExistingAction.Replace);

        private void Rename_Click(object sender, RoutedEventArgs e) => Choose(ExistingAction.Rename);

        private void Cancel_Click(object sender, RoutedEventArgs e) => Choose(ExistingAction.Cancel);
    }
}
