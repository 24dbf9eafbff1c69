using truNC.Model;

namespace truNC.Export;

/// <summary>
/// One exportable part: the unique part an individual row stands for.
/// Every format starts from one of these.
/// </summary>
/// <param name="Name">Usually the block name, the part's identity.</param>
/// <param name="Node">The tree node the specifications resolve through.</param>
/// <param name="Quantity">Finished units this row stands for: the instance count.</param>
/// <param name="Copies">Every tree node that stands for this part; null means only <paramref name="Node"/>.</param>
/// <param name="Group">The name of the part's parent, if any.</param>
public sealed record ExportPart(
    string Name, AssemblyNode Node, int Quantity,
    IReadOnlyList<AssemblyNode>? Copies = null, string? Group = null)
{
    /// <summary>Every tree node that stands for this part.</summary>
    public IReadOnlyList<AssemblyNode> AllCopies => Copies ?? new[] { Node };
}
