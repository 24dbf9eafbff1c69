/*
 * Part of the small replacement for the CADability library, written for truNC.
 * The surfaces a face can lie on. A PlaneSurface's Normal points out of the solid; a
 * CylindricalSurface's Location lies on its axis. Each surface also gives the 2D coordinates a
 * face on it is triangulated in, and which way is out of the solid at a point. The other kinds
 * (cone, sphere, torus, spline and any other) are kept by name only: their faces are triangulated
 * flat, in the plane their outline lies nearest to.
 */
namespace CADability.GeoObject
{
    /// <summary>A surface a face lies on.</summary>
    public interface ISurface
    {
    }

    /// <summary>What the solid needs of every surface besides ISurface.</summary>
    public abstract class SurfaceBase : ISurface
    {
        internal SurfaceBase() { }
        internal abstract SurfaceBase Modified(ModOp m);
    }

    public sealed class PlaneSurface : SurfaceBase
    {
        internal PlaneSurface(GeoPoint location, GeoVector normal, GeoVector directionX)
        {
            Location = location;
            Normal = normal;
            DirectionX = directionX;
        }
        public GeoPoint Location { get; }
        /// <summary>Unit length, pointing out of the solid.</summary>
        public GeoVector Normal { get; }
        internal GeoVector DirectionX { get; }
        internal override SurfaceBase Modified(ModOp m) => new PlaneSurface(m.Apply(Location), m.Apply(Normal), m.Apply(DirectionX));
    }

    public sealed class CylindricalSurface : SurfaceBase
    {
        internal CylindricalSurface(GeoPoint location, GeoVector axis, GeoVector directionX, double radius)
        {
            Location = location;
            Axis = axis;
            DirectionX = directionX;
            RadiusX = radius;
        }
        /// <summary>A point on the axis.</summary>
        public GeoPoint Location { get; }
        /// <summary>The axis direction, unit length.</summary>
        public GeoVector Axis { get; }
        internal GeoVector DirectionX { get; }
        public double RadiusX { get; }
        internal override SurfaceBase Modified(ModOp m) =>
            new CylindricalSurface(m.Apply(Location), m.Apply(Axis), m.Apply(DirectionX), RadiusX);

        /// <summary>The angle about the axis from DirectionX, and the height along it.</summary>
        internal (double Angle, double Height) Unrolled(GeoPoint p)
        {
            var d = p - Location;
            var y = Axis ^ DirectionX;
            return (Math.Atan2(d * y, d * DirectionX), d * Axis);
        }

        /// <summary>The direction from the axis to the point.</summary>
        internal GeoVector Radial(GeoPoint p)
        {
            var d = p - Location;
            return d + (-(d * Axis)) * Axis;
        }
    }

    /// <summary>A surface that is kept by its kind only.</summary>
    public abstract class OtherSurface : SurfaceBase
    {
        internal OtherSurface() { }
        internal override SurfaceBase Modified(ModOp m) => this;
    }

    public sealed class ConicalSurface : OtherSurface { }
    public sealed class SphericalSurface : OtherSurface { }
    public sealed class ToroidalSurface : OtherSurface { }
    public sealed class BSplineSurface : OtherSurface { }
    public sealed class UnknownSurface : OtherSurface { }
}
