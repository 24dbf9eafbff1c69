/*
 * Reads a part's material and description from the sets the reader collected by part name. Two
 * materials are joined in sorted order, "S235, S355"; a part with none gives NotInFile.
 */
namespace truNC.Model;

/// <summary>What the file says about a part, looked up by the part's name.</summary>
public static class PartProperties
{
	/// <summary>The material text of a part the file names no material for.</summary>
	public const string NotInFile = "Not in file";

	/// <summary>The part's materials, or exactly <see cref="NotInFile"/>.</summary>
	public static string MaterialOf(string partName, CadModel model) =>
		Joined(model.Materials, partName) ?? NotInFile;

	/// <summary>The part's descriptions, or null when the file gives none.</summary>
	public static string? DescriptionOf(string partName, CadModel model) =>
		Joined(model.Descriptions, partName);

	static string? Joined(IReadOnlyDictionary<string, SortedSet<string>>? byName, string partName) =>
		byName != null && byName.TryGetValue(partName, out var set) && set.Count > 0 ? string.Join(", ", set) : null;
}
