/*
 * Immutable records carry one feature's BTL output: holes with axis, position, diameter and depth
 * range, and notches as box bounds, grouped in a result that may instead carry a reason.
 */
using System;
using System.Collections.Generic;

namespace truNC.Export.Btl
{
    /// <summary>
    /// One BTL hole.
    /// </summary>
    public sealed record BtlHole(
        int Axis,
        double X,
        double Across,
        double Diameter,
        double From,
        double To,
        bool Through);

    /// <summary>
    /// One BTL notch.
    /// </summary>
    public sealed record BtlNotch(
        double X0, double X1, double Y0, double Y1, double Z0, double Z1);

    /// <summary>
    /// The BTL elements contributed by one feature, or the reason there are none.
    /// </summary>
    public sealed record BtlFeatureResult(
        IReadOnlyList<BtlHole> Holes,
        IReadOnlyList<BtlNotch> Notches,
        string? Reason)
    {
        /// <summary>
        /// Pairs the reason with empty hole and notch lists, so the lists stay non-null when
        /// nothing is produced.
        /// </summary>
        public static BtlFeatureResult No(string reason) =>
            new(Array.Empty<BtlHole>(),
                Array.Empty<BtlNotch>(),
                reason);
    }
}
