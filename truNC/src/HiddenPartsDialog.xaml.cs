/*
 * Lists the hidden items in a project file and records how the user wants them loaded. The caller
 * passes the file name and the item names, shows the dialog modally, and reads Choice after it
 * closes. The Ignore, Hide and Include buttons each set Choice. Cancel closes the dialog with
 * Choice still null.
 */
using System.Windows;
using truNC.Model;
using truNC.Services;

namespace truNC;

/// <summary>
/// Asks what to do with a project that holds parts or groups hidden on save.
/// </summary>
public partial class HiddenPartsDialog : Window
{
  /// <summary>The chosen way out of the dialog, null when none was chosen.</summary>
  public HiddenChoice? Choice { get; private set; }

  /// <summary>Names the hidden items, <paramref name="fileName"/> is the file being opened.</summary>
  public HiddenPartsDialog(string fileName, IReadOnlyList<string> names)
  {
    InitializeComponent();
    HeadingText.Text = Heading(fileName, names.Count);
    // One name per line; an empty list leaves this block blank.
    ListText.Text = string.Join("\n", names);
    ChoicesHint.Text = ChoicesText;

    // Dark title bar once the window handle exists.
    SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
  }

  /// <summary>The heading above the names, with "item" or "items" matching the count.</summary>
  public static string Heading(string fileName, int count) =>
    $"{fileName} has {count} hidden item{(count == 1 ? "" : "s")}:";

  /// <summary>What the buttons mean, shown in full.</summary>
  public const string ChoicesText =
    "Ignore: they are left out of the project. " +
    "Hide: they are loaded hidden (greyed in the tree, unticked, not drawn, not exported). " +
    "Include: they are loaded as any other part. " +
    "Cancel: the file is not opened.";

  void Choose(HiddenChoice choice)
  {
    // Choice is set first, because setting DialogResult closes the dialog and hands control back
    // to the caller that reads it.
    Choice = choice;
    DialogResult = true;
  }

  void Ignore_Click(object sender, RoutedEventArgs e)  => Choose(HiddenChoice.Ignore);
  void Hide_Click(object sender, RoutedEventArgs e)    => Choose(HiddenChoice.Hide);
  void Include_Click(object sender, RoutedEventArgs e) => Choose(HiddenChoice.Include);
}
