/*
 * Empty folders for the files a test writes.
 */
namespace truNC.Tests.Helpers;

/// <summary>A new empty folder under the temporary folder.</summary>
public static class TempFolder
{
	public static string Make()
	{
		var folder = Path.Combine(Path.GetTempPath(), "truNC-out-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}
}
