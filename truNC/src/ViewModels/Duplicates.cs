/*
 * Finds parts that repeat in a file. Find takes the non-assembly, unhidden nodes of the view
 * model, and Group buckets them by name and shape. Only buckets of two or more become
 * DuplicateGroup records. Count and Message then summarize those groups for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using truNC.Model;

namespace truNC.ViewModels;

/// <summary>
/// One duplicate group: parts with the same name and the same shape by truNC.Model.Congruence.
/// </summary>
public sealed record DuplicateGroup(string Name, IReadOnlyList<TreeNodeViewModel> Copies);

public static class Duplicates
{
    public const string Title = "Duplicate parts";
    public const string HideExplanation = "Hide Duplicates shows one copy of each in the tree. Every copy stays checked, drawn in the 3D view and exported.";

    /// <summary>
    /// Groups parts by exact name and same shape; the cheap name test runs before the shape test. Groups keep first-seen order.
    /// </summary>
    public static List<List<TreeNodeViewModel>> Group(IEnumerable<TreeNodeViewModel> parts)
    {
        List<List<TreeNodeViewModel>> groups = [];
        foreach (TreeNodeViewModel part in parts)
        {
            // Each part is compared only with the first member of each group, so each existing
            // group costs one test. The ordinal name check short-circuits, so the shape test runs
            // only when the names match.
            List<TreeNodeViewModel>? match = groups.Find(g =>
                string.Equals(g[0].Name, part.Name, StringComparison.Ordinal) &&
                Congruence.SameShape(g[0].Node.Geometry, part.Node.Geometry));
            if (match != null) { match.Add(part); }
            else { groups.Add([part]); }
        }
        return groups;
    }

    /// <summary>
    /// The groups of two or more among the parts that are neither assemblies nor hidden.
    /// </summary>
    public static IReadOnlyList<DuplicateGroup> Find(MainViewModel vm) =>
        Group(vm.AllNodes.Where(n => !n.IsAssembly && !n.IsHidden))
            .Where(g => g.Count > 1)
            .Select(g => new DuplicateGroup(g[0].Name, g))
            .ToList();

    /// <summary>
    /// Counts extra copies, not parts: groups of 3 and 2 give 2 + 1 = 3.
    /// </summary>
    public static int Count(IReadOnlyList<DuplicateGroup> groups) => groups.Sum(g => g.Copies.Count - 1);

    public static string Message(string fileName, IReadOnlyList<DuplicateGroup> groups)
    {
        int copies = Count(groups);
        int count = groups.Count;
        return $"{fileName} has {copies} duplicate part{(copies == 1 ? "" : "s")} (same name and same shape) in {count} group{(count == 1 ? "" : "s")}.";
    }
}
