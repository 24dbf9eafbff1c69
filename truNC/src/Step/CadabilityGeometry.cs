/*
 * Converts a CADability solid into the model's part geometry: faces with their surfaces, edge
 * curves and vertices, a triangle-and-line display mesh, a volume, and the size of the part's
 * unplaced shape. From hands each of these to PartGeometry as a delegate, so nothing is computed
 * here. Face areas are a further delegate that triangulates the face at a fixed tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CADability;
using CADability.GeoObject;
using truNC.Model;

namespace truNC.Step;

/// <summary>Bridges CADability's solids to the model's own geometry and display types.</summary>
internal static class CadabilityGeometry {

    /// <summary>
    /// Lines get one segment; every other edge curve is cut into this many equal parameter steps,
    /// whatever its length.
    /// </summary>
    private const int CurveSegments = 24; // per curved edge, for the picture

    public static PartGeometry From(Solid solid) =>
        new(() => BrepOf(solid), () => MeshOf(solid), () => solid.Volume(0.01), () => OwnSizeOf(solid));

    private static Vec3 V(GeoPoint p) => new(p.x, p.y, p.z);
    private static Vec3 V(GeoVector v) => new(v.x, v.y, v.z);

    private static Brep BrepOf(Solid solid) {
        var faces = solid.Shells.SelectMany(s => s.Faces).Select(FaceOf).ToList();
        var vertices = solid.Shells.SelectMany(s => s.Vertices).Select(v => V(v.Position)).ToList();
        return new Brep(faces, vertices);
    }

    private static BrepFace FaceOf(Face f) {
        BrepSurface surface = f.Surface switch {
            PlaneSurface p => new BrepPlane(V(p.Location), V(p.Normal)),
            CylindricalSurface c => new BrepCylinder(V(c.Location), V(c.Axis), c.RadiusX),
            var s => new BrepOtherSurface(s.GetType().Name.Replace("Surface", "").ToLowerInvariant()),
        };
        var outline = f.OutlineEdges.Select(CurveOf).ToList();
        var holes = Enumerable.Range(0, f.HoleCount).Select(i => f.HoleEdges(i).Select(CurveOf).ToList()).ToList();
        var vertices = f.Vertices.Select(v => V(v.Position)).ToList();
        return new BrepFace(surface, outline, holes, vertices, () => AreaOf(f));
    }

    private static BrepCurve CurveOf(Edge edge) {
        var curve = edge.Curve3D;
        return curve switch {
            Line line => new BrepLine(V(line.StartPoint), V(line.EndPoint), curve.Length,
                t => V(curve.PointAt(t))),
            Ellipse e when e.IsCircle => new BrepCircle(V(e.Center), e.Radius, V(e.Normal), e.IsArc,
                e.SweepParameter, V(e.StartPoint), V(e.EndPoint), curve.Length, t => V(curve.PointAt(t))),
            _ => new BrepOtherCurve(curve.Length, t => V(curve.PointAt(t))),
        };
    }

    private static double AreaOf(Face f) {
        // The tolerance here is fixed at 0.1, apart from the mesh's deflection, so the area of a
        // curved face is an approximation.
        f.GetTriangulation(0.1, out GeoPoint[] vertices, out _, out int[] tris, out _);
        double area = 0.0;
        // Each triangle adds half the length of the cross product of two edge vectors: for
        // (0,0,0), (2,0,0), (0,3,0) that is |(0,0,6)| / 2 = 3.
        for (int i = 0; i + 2 < tris.Length; i += 3)
            area += ((vertices[tris[i + 1]] - vertices[tris[i]]) ^ (vertices[tris[i + 2]] - vertices[tris[i]]))
                .Length / 2.0;
        return area;
    }

    private static DisplayMesh MeshOf(Solid solid) {
        var ext = solid.GetExtent(0.0);
        double diag = Math.Sqrt(Sq(ext.Xmax - ext.Xmin) + Sq(ext.Ymax - ext.Ymin) + Sq(ext.Zmax - ext.Zmin));
        // The tolerance scales with the bounding-box diagonal and is at least 0.05: a 100-unit
        // cube (diagonal about 173.2) gets about 0.087, and any diagonal under 100 gets 0.05.
        double deflection = Math.Max(0.05, diag / 2000.0);
        var vertices = new List<double>();
        var triangles = new List<int>();
        foreach (var shell in solid.Shells) {
            foreach (var face in shell.Faces) {
                face.GetTriangulation(deflection, out GeoPoint[] pts, out _, out int[] tris, out _);
                // Points are stored flat as x, y, z, so this is the index the face's first point
                // will have; adding it turns face-local triangle indices into indices of the
                // shared array.
                int baseIndex = vertices.Count / 3;
                foreach (var p in pts) { vertices.Add(p.x); vertices.Add(p.y); vertices.Add(p.z); }
                foreach (int t in tris) triangles.Add(baseIndex + t);
            }
        }
        var lines = new List<double>();
        foreach (var edge in solid.Edges) {
            var curve = edge.Curve3D;
            if (curve is null) continue;
            // Each segment adds both of its end points, so lines holds point pairs, six numbers
            // per segment.
            int n = curve is Line ? 1 : CurveSegments;
            var p0 = curve.PointAt(0.0);
            for (int i = 1; i <= n; i++) {
                var p1 = curve.PointAt(i / (double)n);
                Add(p0); Add(p1);
                p0 = p1;
            }
        }
        void Add(GeoPoint p) { lines.Add(p.x); lines.Add(p.y); lines.Add(p.z); }
        return new DisplayMesh(vertices.ToArray(), triangles.ToArray(), lines.ToArray());
    }

    /// <summary>
    /// The extent the part's own geometry has: for a placed solid, the extent before
    /// its placement is applied. With the placement applied, every file whose parts
    /// carry their own placement — <i>mine.stp</i>, for instance — reports the same
    /// overall space, because each is drawn from its assembly's zero.
    /// </summary>
    private static Vec3 OwnSizeOf(Solid solid) {
        Solid shape = solid;
        // The part's own geometry, without the placement CADability enters as user data.
        if (solid.UserData.ContainsData("STEP.Location")
            && solid.UserData.GetData("STEP.Location") is ModOp placement) {
            shape = (Solid)solid.Clone();
            // Modify changes the solid in place, which is why it runs on the clone: the captured
            // original is still used by the other delegates.
            shape.Modify(placement.GetInverse());
        }
        var extent = shape.GetExtent(0.0);
        return new Vec3(extent.Xmax - extent.Xmin, extent.Ymax - extent.Ymin, extent.Zmax - extent.Zmin);
    }

    private static double Sq(double v) => v * v;
}
