/*
 * Shows a fixed request to select a part and closes with true from OK. After ShowDialog returns,
 * the caller reads DontShowAgainChecked to decide whether to ask again.
 */
using System.Windows;
using truNC.Services;

namespace truNC
{
    /// <summary>
    /// Asks for a part to be picked, with the option Do not ask again.
    /// </summary>
    public partial class SelectPartDialog : Window
    {
        public SelectPartDialog()
        {
            InitializeComponent();
            SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        }

        /// <summary>Whether Do not ask again is checked.</summary>
        public bool DontShowAgainChecked => DontShowAgain.IsChecked == true;

        private void Ok_Click(object sender, RoutedEventArgs e)
            => DialogResult = true;
    }
}
