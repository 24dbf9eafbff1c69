/*
 * Contract for reading one CAD file type, plus tree node kinds and hidden-part choices.
 */
namespace truNC.Model;

public interface IModelReader
{
    string FileTypeName { get; }
    IReadOnlyList<string> Extensions { get; }
    CadModel Read(string path);
}

public enum NodeKind { Assembly, Part }
public enum HiddenChoice { Ignore, Hide, Include }
