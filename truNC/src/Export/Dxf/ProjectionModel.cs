/*
 * Plain records carry a flat plate's 2D profile: an outline and any number of holes, each a list
 * of line, circle, arc or polyline entities, plus thickness, width and height. PlateResult wraps
 * either such a profile or a text reason, optionally with two BrepFace values.
 */
using System.Collections.Generic;
using truNC.Model;

namespace truNC.Export.Dxf
{
    /// <summary>
    /// Immutable description of a flat plate's 2D profile, captured after
    /// outer-profile extraction and hole filtering. Pure data, no CADability
    /// dependency.
    /// </summary>
    public abstract record ProfileEntity;

    /// <summary>
    /// Straight segment from (X1, Y1) to (X2, Y2).
    /// </summary>
    public sealed record ProfileLine(double X1, double Y1, double X2, double Y2) : ProfileEntity;
    public sealed record ProfileCircle(double CX, double CY, double R) : ProfileEntity;

    /// <summary>
    /// Arc, counter-clockwise from <see cref="StartDeg"/> to <see cref="EndDeg"/>
    /// relative to the center.
    /// </summary>
    public sealed record ProfileArc(double CX, double CY, double R, double StartDeg, double EndDeg) : ProfileEntity;

    /// <summary>
    /// Edges that are neither lines, circles nor arcs, as a line-segment polyline in the plane.
    /// </summary>
    public sealed record ProfilePolyline(IReadOnlyList<(double X, double Y)> Points) : ProfileEntity;

    /// <summary>
    /// Each inner list in Holes is one separate closed loop, kept apart from Outline.
    /// </summary>
    public sealed record PlateProfile(double Thickness, IReadOnlyList<ProfileEntity> Outline, IReadOnlyList<IReadOnlyList<ProfileEntity>> Holes, double Width, double Height);

    /// <summary>Detected plate profile, or the reason why the part is not a plate (profile stays null).</summary>
    public sealed record PlateResult(PlateProfile Profile, string NotAPlateReason, BrepFace Face = null, BrepFace OppositeFace = null)
    {
        /// <summary>
        /// Only Profile decides this; NotAPlateReason is not consulted.
        /// </summary>
        public bool IsPlate => Profile != null;
    }
}
