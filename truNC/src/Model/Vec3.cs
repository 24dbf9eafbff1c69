/*
 * A point or direction in model space, in millimetres. Besides + and -, a scalar times a vector
 * scales it and ^ is the cross product: (1,0,0) ^ (0,1,0) = (0,0,1).
 */
namespace truNC.Model;

/// <summary>A 3D point or vector.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
	public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

	public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

	public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vec3 operator *(double s, Vec3 v) => new(s * v.X, s * v.Y, s * v.Z);

	/// <summary>The cross product.</summary>
	public static Vec3 operator ^(Vec3 a, Vec3 b) =>
		new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
