/*
 * Builds one drilling record per hole for a timber member, picking a spindle variant from the
 * hole's axis and whether it counts as through, and measuring across from that variant's side.
 */
namespace truNC.Export.Btl;

using truNC.Model;

/// <summary>
/// Turns the tool's drillings into the processing the controller
/// understands.
/// </summary>
public static class BtlDrillings
{
    /// <summary>
    /// One drilling process per hole, ordered along the member, then across
    /// it, then by axis.
    /// </summary>
    public static IReadOnlyList<BtlProcess> For(TimberMember m, IReadOnlyList<BtlHole> holes)
    {
        var list = new List<BtlProcess>();
        foreach (var h in holes.OrderBy(h => h.X).ThenBy(h => h.Across).ThenBy(h => h.Axis))
        {
            double alongLen = h.Axis == 1 ? m.Height : m.Width;
            // A hole starting within 0.01 counts as through for spindle choice, but its depth is
            // still To minus From unless Through is set.
            bool through = h.Through || h.From <= 0.01;
            int spindle = h.Axis == 2
                ? (through ? 2 : 4)
                : (through ? 1 : 3);
            // Example: member 100 wide, hole 30 across, spindle 3 gives 70.
            double across = spindle switch
            {
                2 => m.Height - h.Across,
                4 => h.Across,
                1 => h.Across,
                _ => m.Width - h.Across,        // 3: measured from the opposite side
            };
            double depth = h.Through ? alongLen : (h.To - h.From);
            list.Add(new BtlProcess($"4-040-{spindle} Drilling", new[]
            {
                ("P01", h.X),
                ("P02", across),
                ("P03", 0),
                ("P06", 90),
                ("P07", 90),
                ("P11", depth),
                ("P12", h.Diameter),
            }, "Drilling")
            { Through = h.Through });
        }
        return list;
    }
}
