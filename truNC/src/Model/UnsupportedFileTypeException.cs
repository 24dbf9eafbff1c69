/*
 * Holds a single exception type, which ModelReaders.Read throws when no reader matches a file's
 * extension.
 */
namespace truNC.Model;

/// <summary>
/// Raised when a file cannot be opened because of its type. The message is
/// what the user sees.
/// </summary>
public sealed class UnsupportedFileTypeException : Exception
{
	public UnsupportedFileTypeException(string message) : base(message) { }
}
