/*
 * Decides what the 3D view draws and packs the answer into an immutable SceneContent record. For
 * builds the content through Content and then adds the isolated part's name. Describe turns any
 * content into one status line. The order of checks in Content matters: having no file wins over
 * everything else, and an active face selection with a picked part wins over the checked parts.
 */
using System.Collections.Generic;
using System.Linq;
using truNC.ViewModels;

namespace truNC.Viewport;

/// <summary>
/// What is drawn in the 3D view right now.
/// </summary>
/// <param name="Parts">the parts to draw</param>
/// <param name="Message">why nothing is drawn (no file open / nothing checked to show); null otherwise</param>
/// <param name="Highlighted">drawn parts inside the selected node's subtree, including its hidden copies</param>
/// <param name="Isolated">name of the isolated part, null otherwise</param>
public sealed record SceneContent(
    IReadOnlyList<TreeNodeViewModel> Parts, string? Message,
    IReadOnlyList<TreeNodeViewModel> Highlighted, string? Isolated = null)
{
    /// <summary>
    /// Shorthand used by every branch of Content that highlights nothing; Isolated stays null until
    /// For adds it.
    /// </summary>
    public SceneContent(IReadOnlyList<TreeNodeViewModel> parts, string? message)
        : this(parts, message, System.Array.Empty<TreeNodeViewModel>())
    {
    }
}

/// <summary>
/// Pure decision of what the 3D view draws right now (SceneContent.For): the face-selection part alone, or every checked and unhidden part with the selected subtree highlighted.
/// </summary>
public static class SceneSelection
{
    public const string NoFileMessage = "No file open";
    public const string NothingCheckedMessage = "Nothing checked to show";

    /// <summary>
    /// The content, with the isolated part's name added when a part is isolated.
    /// </summary>
    public static SceneContent For(MainViewModel vm, FaceSelection? faces = null)
    {
        SceneContent content = Content(vm, faces);
        TreeNodeViewModel? isolated = vm.IsolatedNode;
        // The with expression makes a copy, so the content from Content is left as it was and only
        // Isolated differs.
        return isolated == null ? content : content with { Isolated = isolated.Name };
    }
    /// <remarks>
    /// Active face selection with a picked part: that part alone. Otherwise every checked part that is not an assembly and not hidden; outside face selection the parts in the selected node's subtree (and their hidden copies) are highlighted.
    /// </remarks>
    static SceneContent Content(MainViewModel vm, FaceSelection? faces)
    {
        TreeNodeViewModel[] empty = System.Array.Empty<TreeNodeViewModel>();
        if (!vm.HasFile)
        {
            return new(empty, NoFileMessage);
        }
        // An active selection with no part picked yet falls through, so every checked part stays
        // drawn to pick from.
        if (faces is { IsActive: true, Part: { } chosen })
        {
            return new([chosen], null);
        }
        // IsChecked is compared with true, so a null value counts as unchecked; assemblies and
        // hidden nodes are never drawn.
        List<TreeNodeViewModel> checkedParts = [.. vm.AllNodes
                                                     .Where(n => !n.IsAssembly && n.IsChecked == true && !n.IsHidden)];
        if (checkedParts.Count == 0)
        {
            return new(checkedParts, NothingCheckedMessage);
        }
        if ((faces is not { IsActive: true }) &&
            vm.Selected is { } selected)
        {
            // The highlight is the set of checked parts that also appear in this set, kept in
            // drawing order.
            HashSet<TreeNodeViewModel> inSubtree = [];
            foreach (TreeNodeViewModel node in selected.SelfAndDescendants())
            {
                inSubtree.Add(node);
                foreach (TreeNodeViewModel copy in node.HiddenCopies)
                {
                    inSubtree.Add(copy);
                }
            }
            return new(checkedParts, null, [.. checkedParts.Where(inSubtree.Contains)]);
        }
        return new(checkedParts, null);
    }

    /// <summary>
    /// What is drawn, as one line of text.
    /// </summary>
    public static string Describe(SceneContent content)
    {
        // Example: parts A and B with A highlighted and nothing isolated give "2 parts shown: A; B
        // | 1 highlighted: A"; no parts give "0 parts shown" with no colon.
        string line = content.Parts.Count == 1
            ? "1 part shown: " + content.Parts[0].Name
            : $"{content.Parts.Count} parts shown"
                + (content.Parts.Count > 0 ? ": " + string.Join("; ", content.Parts.Select(p => p.Name)) : "");
        int highlighted = content.Highlighted.Count;
        if (highlighted > 0)
        {
            line += $" | {highlighted} highlighted: " + string.Join("; ", content.Highlighted.Select(p => p.Name));
        }
        return content.Isolated == null ? line : line + " | isolated: " + content.Isolated;
    }
}
