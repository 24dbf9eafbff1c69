/*
 * Expresses world points and directions in a beam's local axes by projecting them onto X, Y and Z.
 */
namespace truNC.Export.Btl;

using truNC.Model;

/// <summary>
/// The beam's own axes: an origin and the X and Y directions, with Z as
/// their cross product. Local maps a point into these axes and
/// LocalDirection maps a direction.
/// </summary>
public sealed record BtlFrame(Vec3 Origin, Vec3 X, Vec3 Y)
{
    public Vec3 Z => X ^ Y;

    public Vec3 Local(Vec3 p)
    {
        var d = p - Origin;
        return new Vec3(Vec3.Dot(d, X), Vec3.Dot(d, Y), Vec3.Dot(d, Z));
    }

    /// <summary>
    /// Without subtracting the origin, a direction keeps its value wherever the beam sits.
    /// </summary>
    public Vec3 LocalDirection(Vec3 v) => new(Vec3.Dot(v, X), Vec3.Dot(v, Y), Vec3.Dot(v, Z));
}
