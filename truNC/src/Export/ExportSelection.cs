/*
 * Turns the tree's ticked non-assembly nodes into export parts, one per group of duplicates. The
 * first node of each group supplies the name, node and parent name. The group's size becomes the
 * quantity, and all of its nodes become the copies.
 */
using truNC.ViewModels;

namespace truNC.Export;

/// <summary>The ticked unique parts of the tree, as exportable parts: one row stands for every copy of a part.</summary>
public static class ExportSelection
{
    public const string NothingCheckedText = "Nothing checked to export";

    /// <summary>Ticked, non-assembly nodes, grouped as duplicates.</summary>
    public static IReadOnlyList<ExportPart> CheckedParts(MainViewModel vm)
        => Duplicates.Group(vm.AllNodes.Where(n => !n.IsAssembly && n.IsChecked == true))
            .Select(g => new ExportPart(g[0].Name, g[0].Node, g.Count, g.Select(n => n.Node).ToList(), g[0].Parent?.Name))
            .ToList();

    /// <summary>
    /// Uses the same filter as CheckedParts but skips the grouping, and stops at the first ticked
    /// part.
    /// </summary>
    public static bool AnythingChecked(MainViewModel vm)
        => vm.AllNodes.Any(n => !n.IsAssembly && n.IsChecked == true);
}
