/*
 * Keeps the list of readers and picks one by lower-cased file extension. When none matches, Read
 * throws UnsupportedFileTypeException with every supported extension listed. The dialog filter is
 * built from the same list.
 */
namespace truNC.Model;

/// <summary>
/// The file's type is decided by its extension.
/// </summary>
public static class ModelReaders
{
	/// <summary>
	/// The first reader listing an extension wins, so order decides conflicts.
	/// </summary>
	public static IReadOnlyList<IModelReader> All { get; } =
	[
		new Step.StepModelReader(),
		new Inventor.InventorReader(),
	];

	/// <summary>The reader that opens this file, by extension; null when there
	/// is none.</summary>
	public static IModelReader? For(string path)
	{
		// Path.GetExtension keeps the dot, and lower-casing makes ".STP" find the same entry as
		// ".stp". A path with no extension matches no reader.
		var ext = Path.GetExtension(path).ToLowerInvariant();
		return All.FirstOrDefault(r => r.Extensions.Contains(ext));
	}

	public static CadModel Read(string path)
	{
		var reader = For(path)
			?? throw new UnsupportedFileTypeException(
				$"truNC cannot open '{Path.GetExtension(path)}' files. It opens: " +
				$"{string.Join(", ", All.SelectMany(r => r.Extensions))}.");
		return reader.Read(path);
	}

	/// <summary>
	/// For example, extensions .a and .b give "*.a;*.b".
	/// </summary>
	internal static string AllExtensions(IEnumerable<string> extensions)
		=> string.Join(";", extensions.Select(e => "*" + e));

	/// <summary>A file dialog filter derived from the readers, so adding a
	/// format needs no change here.</summary>
	public static string FileDialogFilter
	{
		get
		{
			var all = AllExtensions(All.SelectMany(r => r.Extensions));
			// The combined entry comes first and is selected by default, followed by one entry per
			// reader and then all files.
			return $"All CAD files truNC opens ({all})|{all}|" +
				string.Join("|", All.Select(r => $"{r.FileTypeName} ({AllExtensions(r.Extensions)})|{AllExtensions(r.Extensions)}")) +
				"|All files (*.*)|*.*";
		}
	}
}
