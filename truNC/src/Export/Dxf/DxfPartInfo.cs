/*
 * Holds the four header values that DxfExporter.Write gathers for one part and DxfWriter prints:
 * name, material, quantity and source file name. Init-only properties let a copy change one value
 * through a with-expression. Deconstruct returns the values in constructor order.
 */
namespace truNC.Export.Dxf;

/// <summary>
/// The part details written into a DXF file's header comments.
/// </summary>
public sealed record DxfPartInfo
{
    public DxfPartInfo(string PartName, string Material, int Quantity, string SourceFile)
    {
        this.PartName = PartName;
        this.Material = Material;
        this.Quantity = Quantity;
        this.SourceFile = SourceFile;
    }

    public string PartName { get; init; }

    public string Material { get; init; }

    public int Quantity { get; init; }

    public string SourceFile { get; init; }

    /// <summary>
    /// Deconstructs the object into its constituent parts.
    /// </summary>
    public void Deconstruct(out string PartName, out string Material, out int Quantity, out string SourceFile)
    {
        PartName = this.PartName;
        Material = this.Material;
        Quantity = this.Quantity;
        SourceFile = this.SourceFile;
    }
}
