/*
 * MainWindow's properties panel: the selected node's name as the tree shows it and, for a part,
 * what the file says about it (PartProperties), as label and value rows in PropertiesGrid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using truNC.Model;
using truNC.ViewModels;

namespace truNC;

public partial class MainWindow
{
    /// <summary>Fills PropertiesGrid for the selected node; it stays empty when nothing is selected, so the hint shows.</summary>
    private void ShowProperties()
    {
        PropertiesGrid.Children.Clear();
        PropertiesGrid.RowDefinitions.Clear();
        var node = _vm.Selected;
        if (node == null || _vm.Model is not { } model)
        {
            return;
        }
        // Bound rather than copied, so a rename shows here at once.
        AddProperty("Name", new Binding(nameof(TreeNodeViewModel.Name)) { Source = node });
        if (node.IsAssembly)
        {
            return;
        }
        // The file lists materials and descriptions under the part's own name, not a rename.
        AddProperty("Material", PartProperties.MaterialOf(node.FileName, model));
        if (PartProperties.DescriptionOf(node.FileName, model) is { } description)
        {
            AddProperty("Description", description);
        }
    }

    /// <summary>One row: the label, then the value as text or bound text.</summary>
    private void AddProperty(string label, object value)
    {
        var row = PropertiesGrid.RowDefinitions.Count;
        PropertiesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = new TextBlock { Text = label + ":", Margin = new Thickness(0, 0, 8, 2) };
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) };
        if (value is Binding binding)
        {
            text.SetBinding(TextBlock.TextProperty, binding);
        }
        else
        {
            text.Text = (string)value;
        }
        Grid.SetRow(name, row);
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        PropertiesGrid.Children.Add(name);
        PropertiesGrid.Children.Add(text);
    }
}
