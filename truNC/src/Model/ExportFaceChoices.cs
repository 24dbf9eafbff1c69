/*
 * Remembers one chosen face index per part name, matched by exact case-sensitive name, so every
 * instance of a part shares a choice.
 */
namespace truNC.Model;

/// <summary>
/// Which flat face of a part to hang it from, remembered as the face's
/// index. Keyed by part, not by instance.
/// </summary>
public sealed class ExportFaceChoices
{
	readonly Dictionary<string, int> _chosen = new(StringComparer.Ordinal);

	public int? Chosen(string partName)
		=> _chosen.TryGetValue(partName, out var i) ? i : null;
	public int Count => _chosen.Count;
	/// <summary>
	/// Setting a name again replaces its earlier choice.
	/// </summary>
	internal void Set(string partName, int faceIndex) => _chosen[partName] = faceIndex;

	public bool DefaultNearer { get; set; }
}
