/*
 * Pairs a face profile with a reason; IsDrawable is true exactly when a profile is present.
 */
namespace truNC.Export.Dxf;

using truNC.Model;

/// <summary>
/// The result of profiling one face of a part: the profile to draw, or none,
/// with the reason it cannot be drawn.
/// </summary>
public sealed record FaceProfileResult(PlateProfile? Profile, string Reason)
{
    public bool IsDrawable => Profile != null;
}
