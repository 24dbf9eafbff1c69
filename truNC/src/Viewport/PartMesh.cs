/*
 * Converts a part's display mesh, which is held as flat coordinate arrays, into frozen WPF
 * geometry. Every three numbers become one point, triangle indices are copied as they are, and the
 * bounds come from the built faces.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using truNC.Model;

namespace truNC.Viewport;

/// <summary>
/// What the viewport pulls from a part: its triangles as faces, its edge points, and its bounds.
/// </summary>
/// <param name="Edges">the edge points of the part's display mesh</param>
/// <param name="Bounds">the bounds of Faces</param>
public sealed record PartMesh(MeshGeometry3D Faces, Point3DCollection Edges, Rect3D Bounds);

/// <summary>
/// Turns a part's display mesh into view geometry.
/// </summary>
public static class Tessellator
{
    /// <summary>
    /// Frozen WPF geometry from Model.PartGeometry.Mesh.
    /// </summary>
    public static PartMesh Tessellate(PartGeometry geometry)
    {
        DisplayMesh mesh = geometry.Mesh;
        MeshGeometry3D faces = new();
        // Trailing numbers that do not fill a whole point are dropped; for example, seven values
        // give two positions.
        for (int i = 0; i + 2 < mesh.Positions.Length; i += 3)
        {
            faces.Positions.Add(new(mesh.Positions[i], mesh.Positions[i + 1], mesh.Positions[i + 2]));
        }
        foreach (int triangle in mesh.Triangles)
        {
            faces.TriangleIndices.Add(triangle);
        }
        Point3DCollection edges = new();
        for (int i = 0; i + 2 < mesh.EdgePoints.Length; i += 3)
        {
            edges.Add(new(mesh.EdgePoints[i], mesh.EdgePoints[i + 1], mesh.EdgePoints[i + 2]));
        }
        // Freezing makes the geometry read-only, which lets WPF use it from threads other than the
        // one that built it.
        faces.Freeze();
        edges.Freeze();
        return new(faces, edges, faces.Bounds);
    }
}
