/*
 * Writes each notch as one record for the long face it is cut from, with its position along the
 * member, its span across that face, its depth and a set of open-side bits. A notch that reaches
 * no single face of an opposite pair stops the whole list with a reason.
 */
namespace truNC.Export.Btl;

/// <summary>
/// Turns the notches found in a member into notch processes.
/// </summary>
public static class BtlNotches
{
    public const string ThroughText = "a notch goes right through the member with no bottom " +
                                      "(a through slot is not supported yet)";

    private const double Tol = 0.01;

    /// <summary>
    /// The notch processes of <paramref name="m"/>, laid out at the origin, or why one
    /// cannot be written: each notch must reach a long face without reaching the one opposite.
    /// </summary>
    public static (IReadOnlyList<BtlProcess> Processes, string? Unsupported) For(
        TimberMember m, IReadOnlyList<BtlNotch> notches)
    {
        double length = m.Length, height = m.Height, width = m.Width;
        List<BtlProcess> processes = new();

        foreach (BtlNotch n in notches)
        {
            // The long faces it opens onto, and the one it is cut from.
            bool up = n.Y0 <= Tol, down = n.Y1 >= height - Tol, left = n.Z0 <= Tol, right = n.Z1 >= width - Tol;
            // Face codes: 1 is Y = 0, 3 is Y = height, 2 is Z = 0 and 4 is Z = width; a notch that
            // reaches both faces of a pair opens onto neither of them.
            List<int> open = new();
            if (left && !right)  open.Add(2);
            if (right && !left)  open.Add(4);
            if (up && !down)    open.Add(1);
            if (down && !up)  open.Add(3);
            if (open.Count == 0)
                return (null, ThroughText);
            // When two adjacent faces are reached, the first code added wins, so a corner notch at
            // Y = 0 and Z = 0 goes on face 2. b and c are measured across that face, reversed
            // against Y or Z on faces 2 and 3; y is the depth and z the face's width. On a
            // 200-high member, face 2 with Y from 150 to 200 gives b = 0 and c = 50. Bits 1 and 2
            // mark the member's two ends, and bits 4 and 8 the face's two edges.
            int axis = open[0];


            // Its start and end across the face it is cut from, its depth into the member,
            // and the width of that face.
            var (b, c, y, z) = axis switch
            {
                1 => (n.Z0, n.Z1, n.Y1, width),
                2 => (height - n.Y1, height - n.Y0, n.Z1, height),
                3 => (width - n.Z1, width - n.Z0, height - n.Y0, width),
                _ => (n.Y0, n.Y1, width - n.Z0, height)
            };

            // Which of its sides are open: at either end of the member, or at either edge of the face.
            int openSides =
                (n.X0  <= Tol ? 1 : 0) |
                (n.X1 >= length - Tol ? 2 : 0) |
                (b  <= Tol ? 4 : 0) |
                (c >= z - Tol ? 8 : 0);

            // Position, open sides, depth, length and width of the notch.
            processes.Add(new BtlProcess($"4-032-{axis} Notch", new (string, double)[]
            {
                ("P01", n.X0), ("P02", b),
                ("P04", openSides),
                ("P11", y), ("P12", n.X1 - n.X0), ("P13", c - b)
            }, "Notch"));
        }
        return (processes, null);
    }
}
