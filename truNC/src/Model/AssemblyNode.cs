/*
 * Defines the immutable model tree and the removal of the parts the source file marked hidden.
 * Nodes are built through the Part and Assembly factories and never change afterwards.
 * HiddenInFile.Topmost reports each hidden subtree by its path. Without and Keep rebuild the tree
 * with those subtrees cut out: every unchanged node is reused, and only the ancestors of a removed
 * node are copied, through With.
 */
namespace truNC.Model;

/// <summary>
/// One solid in the model tree. An assembly is a solid too — a part with parts
/// of its own — so every kind of thing has a geometry and a transform.
/// </summary>
public sealed class AssemblyNode
{
    public const string NoNameText = "(no name in file)";

    public string Name { get; }
    public NodeKind Kind { get; }
    public IReadOnlyList<AssemblyNode> Children { get; }

    /// <summary>Already moved into assembly space, so an assembly is a simple union of its children.</summary>
    public PartGeometry? Geometry { get; }
    /// <summary>This part was marked not-shown in the source file; it counts as excluded from the machine.</summary>
    public bool HiddenInFile { get; }

    private AssemblyNode(string name, NodeKind kind,
        IReadOnlyList<AssemblyNode> children, PartGeometry? geometry, bool hiddenInFile = false)
    {
        // A blank name becomes NoNameText, so Name is never empty.
        Name = string.IsNullOrWhiteSpace(name) ? NoNameText : name;
        Kind = kind;
        Children = children;
        Geometry = geometry;
        HiddenInFile = hiddenInFile;
    }

    public static AssemblyNode Part(string name, PartGeometry? geometry = null, bool hiddenInFile = false) =>
        new(name, NodeKind.Part, [], geometry, hiddenInFile);

    public static AssemblyNode Assembly(string name, IReadOnlyList<AssemblyNode> children, bool hiddenInFile = false) =>
        new(name, NodeKind.Assembly, children, null, hiddenInFile);

    /// <summary>
    /// Passing null! for the placeholder name lets the constructor put NoNameText back, so the copy
    /// keeps the same Name while taking the new children and flag.
    /// </summary>
    internal AssemblyNode With(bool hiddenInFile, IReadOnlyList<AssemblyNode> children) =>
        new(Name == NoNameText ? null! : Name, Kind, children, Geometry, hiddenInFile);

    public IEnumerable<AssemblyNode> SelfAndDescendants()
    {
        yield return this;
        foreach (var c in Children)
            foreach (var d in c.SelfAndDescendants())
                yield return d;
    }
}

/// <summary>
/// What the designer has switched off in the source, read from the flag the
/// importer stamps on each node.
///
/// They stay in the model but are not selectable and export nothing.
/// </summary>
public static class HiddenInFile
{
    /// <summary>Each topmost hidden node with its path, in document order, for the report.</summary>
    public static IReadOnlyList<(AssemblyNode Node, string Path)> Topmost(CadModel model)
    {
        var list = new List<(AssemblyNode, string)>();
        void Walk(AssemblyNode node, string above)
        {
            var path = above.Length == 0 ? node.Name : above + " > " + node.Name;
            // Returning at a hidden node means only the topmost one is reported; the hidden nodes
            // inside it are not listed again.
            if (node.HiddenInFile) { list.Add((node, path)); return; }
            // With a single root, the root's name is left out of every path: if root Top has a
            // hidden child Frame, the path is Frame, not Top > Frame. With two roots, the root
            // names stay in.
            foreach (var child in node.Children)
                Walk(child, model.Roots.Count == 1 && ReferenceEquals(node, model.Roots[0]) ? "" : path);
        }
        foreach (var r in model.Roots) Walk(r, "");
        return list;
    }

    /// <summary>
    /// Everything the designer switched off, removed — so the rest keep the
    /// numbers they have whether or not these are exported. Null when nothing
    /// is left.
    /// </summary>
    public static CadModel? Without(CadModel model)
    {
        var roots = model.Roots.Select(Keep).OfType<AssemblyNode>().ToList();
        // The new model carries every other field over from the original unchanged.
        return roots.Count == 0 ? null : new CadModel(model.Path, roots, model.SkippedNonSolids, model.LengthUnit,
            model.Materials, model.Descriptions, model.Notes);
    }

    // The node as it would be if these were not there: alone, nothing — an empty
    // folder has no solids to export and no part to ask about; with parts of its
    // own, those, in the same order.
    internal static AssemblyNode? Keep(AssemblyNode node)
    {
        if (node.HiddenInFile) return null;
        if (node.Kind == NodeKind.Part) return node;   // a part never has children
        var kept = node.Children.Select(Keep).OfType<AssemblyNode>().ToList();
        if (kept.Count == 0) return null;
        // When nothing below was removed, the same node object is returned, so unchanged subtrees
        // are shared with the original model; otherwise it returns a copy that holds only the kept
        // children.
        return kept.Count == node.Children.Count && kept.SequenceEqual(node.Children) ? node : node.With(false, kept);
    }
}
