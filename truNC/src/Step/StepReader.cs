/*
 * Reads a STEP file into a CadModel. CADability's importer loads the geometry, and Convert turns
 * its blocks and solids into assembly nodes while counting objects it cannot use. The file's text
 * is then read again for hidden occurrences, the length unit, materials and descriptions. Nodes
 * are rebuilt, not changed, when a part is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CADability;
using CADability.GeoObject;
using truNC.Model;

namespace truNC.Step;

/// <summary>The file is a readable STEP, but holds nothing the app can use.</summary>
public sealed class StepReadException : Exception {
    public StepReadException(string message) : base(message) { }
}

/// <summary>Reads STEP files through CADability's importer.</summary>
public sealed class StepModelReader : IModelReader {
    public string FileTypeName => "STEP files";
    public IReadOnlyList<string> Extensions { get; } = new[] { ".stp", ".step" };
    public CadModel Read(string path) => StepReader.Read(path);
}

/// <summary>
/// Reads a STEP file into a model. CADability carries the geometry and the topology;
/// what it keeps that the model does not — hidden occurrences, the length unit,
/// materials, descriptions — is read from the same file here.
/// </summary>
public static class StepReader {

    public static CadModel Read(string path) {
        var importer = new ImportStep { HierarchyToBlocks = true };
        GeoObjectList loaded = importer.Read(path);
        // Only a problem under key 0 that begins with "SyntaxError" stops reading; other recorded
        // problems do not.
        if (importer.Problems.TryGetValue(0, out string? syntax) && syntax.StartsWith("SyntaxError", StringComparison.Ordinal))
            throw new StepReadException("Not a readable STEP file (" + syntax + ").");

        // Counts objects that are neither solids nor blocks, at any depth, through every recursive
        // Convert call.
        int skipped = 0;
        var roots = new List<AssemblyNode>();
        foreach (var o in loaded) {
            var node = Convert(o, ref skipped);
            if (node is not null) roots.Add(node);
        }
        if (roots.Count == 0) throw new StepReadException("The file holds no solids.");

        var text = StepText.Read(path);
        // Each route is tried against every root; a root it does not match comes back unchanged.
        foreach (var route in text.HiddenOccurrencePaths())
            for (int i = 0; i < roots.Count; i++)
                roots[i] = MarkHidden(roots[i], route);
        return new CadModel(path, roots, skipped, text.LengthUnit(),
            text.MaterialsByProductName(), text.DescriptionsByProductName());
    }

    /// <summary>Marks the node reached by <paramref name="path"/> as hidden in the file, and every node above it.</summary>
    internal static AssemblyNode MarkHidden(AssemblyNode root, IReadOnlyList<(string name, int index)> path) {
        if (path.Count == 0) return root.With(true, root.Children);
        var (name, index) = path[0];
        // The index counts only among siblings of that exact name: under bolt, nut, bolt, the step
        // ("bolt", 1) picks the third child.
        var same = root.Children.Where(c => string.Equals(c.Name, name, StringComparison.Ordinal)).ToList();
        if (index >= same.Count) return root;                // a path the file does not keep
        var target = same[index];
        var marked = MarkHidden(target, path.Skip(1).ToList());
        // The same reference back means nothing below matched, so untouched subtrees are kept
        // without copying.
        if (ReferenceEquals(marked, target)) return root;
        // Ancestors keep their own hidden flag; only the matched child is swapped for its marked
        // copy.
        return root.With(root.HiddenInFile, root.Children.Select(c => ReferenceEquals(c, target) ? marked : c).ToList());
    }

    private static AssemblyNode Part(string name, Solid solid) =>
        AssemblyNode.Part(name, CadabilityGeometry.From(solid));

    private static AssemblyNode? Convert(IGeoObject o, ref int skipped) {
        switch (o) {
            case Solid solid:
                return Part(solid.Name, solid);        // a standalone solid
            case Block block:
                // An assembly. A lone part underneath it would only add a level.
                var parts = new List<Solid>();
                var sub = new List<AssemblyNode>();
                // Solids are gathered apart from nested results, so all solids come before
                // sub-assemblies in the children list.
                for (int i = 0; i < block.Count; i++) {
                    var child = block.Item(i);
                    if (child is Solid s) parts.Add(s);
                    else if (Convert(child, ref skipped) is { } node) sub.Add(node);
                }
                // A block with exactly one solid and nothing else usable becomes a part named
                // after the block.
                if (parts.Count == 1 && sub.Count == 0) return Part(block.Name, parts[0]);
                var children = parts.Select(s => Part(s.Name, s)).Concat(sub).ToList();
                // An empty block yields null without adding to skipped.
                return children.Count == 0 ? null : AssemblyNode.Assembly(block.Name, children);
            default:
                skipped++;   // a curve or a plane — not part of a machinable model
                return null;
        }
    }
}
