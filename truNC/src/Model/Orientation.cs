/*
 * A rigid turn plus shift of the whole model, used to set a part down on one of its faces: a point
 * p maps to (Row0·p + Shift.X, Row1·p + Shift.Y, Row2·p + Shift.Z). ToGround turns the clicked
 * face's outward normal straight down (0, 0, -1) by the smallest rotation, and shifts the model
 * so the clicked point lies on the ground plane z = 0. For example, a face whose outward normal is
 * (1, 0, 0) is turned a quarter about the Y axis.
 */
namespace truNC.Model;

/// <summary>An orientation of the model: a rotation, given by its rows, then a shift.</summary>
public sealed class Orientation
{
	Orientation(Vec3 row0, Vec3 row1, Vec3 row2, Vec3 shift)
	{
		Row0 = row0;
		Row1 = row1;
		Row2 = row2;
		Shift = shift;
	}

	public Vec3 Row0 { get; }
	public Vec3 Row1 { get; }
	public Vec3 Row2 { get; }
	public Vec3 Shift { get; }

	/// <summary>A point, turned and shifted.</summary>
	public Vec3 Apply(Vec3 point) => Turn(point) + Shift;

	/// <summary>A direction, turned only.</summary>
	public Vec3 Turn(Vec3 direction) =>
		new(Vec3.Dot(Row0, direction), Vec3.Dot(Row1, direction), Vec3.Dot(Row2, direction));

	/// <summary>
	/// The orientation that turns <paramref name="up"/> (the outward normal of the clicked face)
	/// straight down and puts <paramref name="point"/> (on that face) on the ground plane z = 0.
	/// </summary>
	public static Orientation ToGround(Vec3 up, Vec3 point)
	{
		var a = 1.0 / up.Length * up;
		var down = new Vec3(0, 0, -1);
		var axis = a ^ down;
		double cos = Vec3.Dot(a, down), sin = axis.Length;
		Vec3 r0, r1, r2;
		if (sin < 1e-12)
		{
			// Already facing down, or facing straight up: then half a turn about X.
			(r0, r1, r2) = cos > 0
				? (new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1))
				: (new Vec3(1, 0, 0), new Vec3(0, -1, 0), new Vec3(0, 0, -1));
		}
		else
		{
			// Rodrigues' rotation about the unit axis k by the angle between a and down.
			var k = 1.0 / sin * axis;
			double c = 1 - cos;
			r0 = new Vec3(cos + k.X * k.X * c, k.X * k.Y * c - k.Z * sin, k.X * k.Z * c + k.Y * sin);
			r1 = new Vec3(k.Y * k.X * c + k.Z * sin, cos + k.Y * k.Y * c, k.Y * k.Z * c - k.X * sin);
			r2 = new Vec3(k.Z * k.X * c - k.Y * sin, k.Z * k.Y * c + k.X * sin, cos + k.Z * k.Z * c);
		}
		var turned = new Orientation(r0, r1, r2, new Vec3(0, 0, 0));
		return new Orientation(r0, r1, r2, new Vec3(0, 0, -turned.Apply(point).Z));
	}
}
