/*
 * Builds the text of the box shown after opening from a model's Notes. It returns null when Notes
 * is null or empty.
 */
namespace truNC.Model;

/// <summary>
/// What a freshly opened model should say for itself in the "Opened"
/// box - the file's Notes, or nothing at all when there are none.
/// </summary>
public static class OpenNotes
{
	public const string Title = "truNC - Opened";

	public static string? Message(CadModel model)
	{
		var notes = model.Notes;
		if (notes is not { Count: > 0 })
			return null;
		// A single note uses the singular "Note", and each note goes on its own indented line.
		return Path.GetFileName(model.Path) + " opened.\n\n" +
			(notes.Count == 1 ? "Note" : "Notes") + ":\n  " +
			string.Join("\n  ", notes);
	}
}
