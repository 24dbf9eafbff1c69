/*
 * Shows the caller's text followed by the View Only hint, with the Move BTL hint beneath it.
 * Either button records Choice as "ViewOnly" or "MovesBtl" and closes with DialogResult true.
 * After ShowDialog returns true, the caller reads Choice and DontShowAgainChecked. Closing through
 * the title bar sets no Choice, so it stays null.
 */
using truNC.Services;
using System.Windows;

namespace truNC
{
    /// <summary>
    /// The question about a part moved in the 3D view: export the file as it is, or also write its new positions
    /// into the BTL / BTLx file.
    /// </summary>
    public partial class OrientDialog : Window
    {
        /// <summary>
        /// This hint follows the caller's text in the first TextBlock, so it is written as a
        /// sentence of its own.
        /// </summary>
        public const string ViewOnlyText =
            "View Only turns the 3D view only: every export is written as the file has it.";

        /// <summary>What the Move BTL / BTLx option does, for the hint beside it.</summary>
        public const string MoveBtlText =
            "Also Move BTL Positions writes each part's position in the BTL / BTLx file (its origin and " +
            "directions) as the project is now shown. The parts' sizes and processings, and every DXF and " +
            ".nc1, do not change.";

        /// <summary>
        /// The chosen relation to the 3D view: <c>ViewOnly</c>, or <c>MovesBtl</c> when the BTL positions are moved too.
        /// </summary>
        public string Choice { get; private set; }

        /// <summary>Whether Do not ask again is checked.</summary>
        public bool DontShowAgainChecked => DontShowAgain.IsChecked == true;

        public OrientDialog(string faceText)
        {
            InitializeComponent();
            // The two parts are joined with one space. A faceText of "Face 3 is on top." becomes
            // "Face 3 is on top. View Only turns the 3D view only: …".
            QuestionText.Text = faceText + " " + ViewOnlyText;
            MoveBtlHint.Text = MoveBtlText;
            // This runs on SourceInitialized, the first point at which the window has a native
            // handle, and it runs before the window is shown.
            SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        }

        private void ViewOnly_Click(object sender, RoutedEventArgs e)
        {
            Choice = UserSettings.OrientViewOnly;
            // Setting DialogResult closes the window and makes ShowDialog return true. The caller
            // tells the two buttons apart only by the text in Choice.
            DialogResult = true;
        }

        private void MoveBtl_Click(object sender, RoutedEventArgs e)
        {
            Choice = UserSettings.OrientMovesBtl;
            DialogResult = true;
        }
    }
}
