/*
 * Carries one opened file's part tree, skipped non-solid count, unit, per-part material and
 * description sets and notes, plus a store of chosen export faces.
 */
namespace truNC.Model;

/// <summary>
/// What the reader hands the UI: the tree plus any warnings.
/// </summary>
public sealed record CadModel(
    string Path,
    IReadOnlyList<AssemblyNode> Roots,
    int SkippedNonSolids,
    string? LengthUnit = null,
    // part → each distinct material in it
    IReadOnlyDictionary<string, SortedSet<string>>? Materials = null,
    // part → each distinct description in it
    IReadOnlyDictionary<string, SortedSet<string>>? Descriptions = null,
    // what the open found worth saying. The viewer still
    // opens; this is the "Opened" box.
    IReadOnlyList<string>? Notes = null)
{
	/// <summary>
	/// Created empty with each instance and never passed in through the constructor.
	/// </summary>
	public ExportFaceChoices ExportFaces { get; } = new();
}
