/*
 * Part of the small replacement for the CADability library, written for truNC.
 * The DXF group codes of extended entity data, as the DXF reference numbers them: 1000 for a
 * string, 1010 for a point's X, 1070 for a 16-bit integer and so on.
 */
namespace CADability.DXF
{
    /// <summary>The group code of one value of extended entity data.</summary>
    public enum XDataCode
    {
        String = 1000,
        ControlString = 1002,
        LayerName = 1003,
        BinaryData = 1004,
        DatabaseHandle = 1005,
        RealX = 1010,
        WorldSpacePositionX = 1011,
        WorldSpaceDisplacementX = 1012,
        WorldDirectionX = 1013,
        Real = 1040,
        Int16 = 1070,
        Int32 = 1071,
    }
}
