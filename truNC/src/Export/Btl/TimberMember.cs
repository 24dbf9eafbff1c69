/*
 * Records one timber member's size, axes and end faces, and the result of describing an element,
 * which holds either a member or a reason.
 */
using truNC.Model;

namespace truNC.Export.Btl;

public sealed record TimberMember(double Length, double Height, double Width,
    Vec3 Axis, Vec3 HeightDir, Vec3 WidthDir,
    IReadOnlyList<BrepFace> StartFaces, IReadOnlyList<BrepFace> EndFaces)
{
    public bool HasFeatures { get; init; }
}

/// The outcome of describing one element: either BTLx's words for it, or the reason
/// there are none.
public sealed record TimberResult(TimberMember? Member, string? Reason,
    bool ProcessingNotSupported = false)
{
    /// <summary>
    /// True exactly when Member is not null.
    /// </summary>
    public bool IsMember => Member is { };

    public IReadOnlyList<TimberMember> Orientations { get; init; } = [];
}
