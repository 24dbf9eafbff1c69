/*
 * Shows the program's name, its version and what it does, with one button that closes the window.
 */
using System.Windows;
using truNC.Services;

namespace truNC
{
    /// <summary>The Help menu's About window.</summary>
    public partial class AboutWindow : Window
    {
        public const string AboutText =
            "Opens STEP and Inventor files and exports the checked parts: flat plates to DXF, straight " +
            "I-section members to DSTV .nc1, and straight rectangular timber members to BTL or BTLx.";

        public AboutWindow()
        {
            InitializeComponent();
            VersionLine.Text = "Version " + AppInfo.VersionText;
            DescriptionText.Text = AboutText;
            SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => Close();
    }
}
