/*
 * Each RenameRow is wrapped in an editable Row whose NewName starts as the suggested name. The
 * items control is bound to these rows, and every keystroke in a TextBox writes back into its
 * row's NewName. Rename copies all NewName values into Names, in the input order, and closes with
 * true. If the window is closed any other way, Names stays null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using truNC.Export;
using truNC.Services;

namespace truNC
{
    /// <summary>
    /// Gives new names to the files of a project before an export, in one place: the name of each file that is
    /// exported under, beside its current name and its folder.
    /// </summary>
    public partial class RenameFilesDialog : Window
    {
        public const string FirstText = "Give each file a new name (its extension is kept).";
        public const string AgainText = "These names cannot be used yet. Give each a new name.";

        /// <summary>
        /// This is kept as a field so that Rename_Click reads the same Row objects that the
        /// bindings edited.
        /// </summary>
        private readonly List<Row> _rows;

        /// <summary>The names to export under, in the list's order; null when the dialog is not confirmed.</summary>
        public IReadOnlyList<string> Names { get; private set; }

        public RenameFilesDialog(IReadOnlyList<RenameRow> rows)
        {
            InitializeComponent();
            // The rows are wrapped once, so index i of Names always belongs to index i of the rows
            // passed in.
            _rows = rows.Select(r => new Row(r)).ToList();
            Rows.ItemsSource = _rows;
            // A problem on any single row is enough to show AgainText above the whole list.
            IntroText.Text = rows.Any(r => r.Problem != null) ? AgainText : FirstText;
            SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            // The names are copied as typed, empty ones included. ToList fixes them as they stand
            // when Rename is clicked.
            Names = _rows.Select(r => r.NewName).ToList();
            DialogResult = true;
        }

        /// <summary>
        /// One file to rename: its current name and its folder are shown, the name to export under is edited.
        /// </summary>
        public sealed class Row
        {
            public Row(RenameRow row)
            {
                OldName = row.File.FileName;
                // GetFullPath resolves a relative folder against the current directory, so the
                // folder line always shows an absolute path.
                Folder = Path.GetFullPath(row.File.Folder);
                NewName = row.Suggested;
                // A name that cannot be used is shown together with its problem.
                Problem = row.Problem == null ? null : row.Suggested + ": " + row.Problem;
            }

            public string OldName { get; }
            /// <summary>The file's own folder.</summary>
            public string Folder { get; }
            /// <summary>The name to export under: what is edited.</summary>
            public string NewName { get; set; }
            /// <summary>
            /// This is null when the suggestion is usable. The template then collapses the row's
            /// orange line.
            /// </summary>
            public string Problem { get; }
        }
    }
}
