/*
 * A part's geometry as the readers hand it over: four functions, each run once, on the first read
 * of its value. Opening a file therefore costs nothing until a part is drawn, compared or
 * exported, and a placed Inventor part is moved only when it is read.
 */
namespace truNC.Model;

/// <summary>The brep, display mesh, volume and own size of one part, each worked out when first read.</summary>
public sealed class PartGeometry
{
	readonly Lazy<Brep> _brep;
	readonly Lazy<DisplayMesh> _mesh;
	readonly Lazy<double> _volume;
	readonly Lazy<Vec3> _ownSize;

	public PartGeometry(Func<Brep> brep, Func<DisplayMesh> mesh, Func<double> volume, Func<Vec3> ownSize)
	{
		_brep = new(brep);
		_mesh = new(mesh);
		_volume = new(volume);
		_ownSize = new(ownSize);
	}

	public Brep Brep => _brep.Value;
	public DisplayMesh Mesh => _mesh.Value;
	/// <summary>mm³.</summary>
	public double Volume => _volume.Value;
	/// <summary>The extent of the part's own shape, before its placement.</summary>
	public Vec3 OwnSize => _ownSize.Value;
}

/// <summary>
/// Triangles and edge lines to draw: Positions holds x, y, z per vertex, Triangles three vertex
/// indices per triangle, and EdgePoints two points (six numbers) per line segment.
/// </summary>
public sealed class DisplayMesh(double[] positions, int[] triangles, double[] edgePoints)
{
	public double[] Positions { get; } = positions;
	public int[] Triangles { get; } = triangles;
	public double[] EdgePoints { get; } = edgePoints;
}
