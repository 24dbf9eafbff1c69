/*
 * Asks whether to hide a file's duplicate parts. Hide Duplicates closes with DialogResult true,
 * Show All (or closing the window) with false; the caller then reads DontShowAgainChecked.
 */
using System.Windows;
using truNC.Services;
using truNC.ViewModels;

namespace truNC
{
    /// <summary>The question asked after opening a file with duplicate parts.</summary>
    public partial class DuplicatesDialog : Window
    {
        /// <summary>Whether Do not ask again is checked.</summary>
        public bool DontShowAgainChecked => DontShowAgain.IsChecked == true;

        public DuplicatesDialog(string message)
        {
            InitializeComponent();
            Title = Duplicates.Title;
            MessageText.Text = message;
            ExplanationText.Text = Duplicates.HideExplanation;
            SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        }

        private void Hide_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void ShowAll_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
