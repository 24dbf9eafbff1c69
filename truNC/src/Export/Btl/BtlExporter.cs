/*
 * Turns a list of exported parts into a plan of BTL elements, then writes that plan to a BTL or
 * BTLX file. Plan recognizes each part's geometry as a timber member and picks the orientation it
 * is worked in. PlanPart then builds end cuts, drillings and notches from the first copy, and
 * groups every copy that matches that shape in some turned frame into one element. Parts that
 * cannot be planned carry a skip reason instead; forced ones get bounding blocks from Blank. Write
 * numbers the planned parts and copies in order and passes them to the chosen writer.
 */
using truNC.Model;

namespace truNC.Export.Btl;

/// <summary>Exports timber parts as BTL or BTLX.</summary>
public static class BtlExporter
{
    public const string None = "NONE";

    /// <summary>
    /// Lengths and points count as the same if they are within this, in millimetres.
    /// </summary>
    private const double Tol = 0.01;

    /// <summary>The output file name the export gives the model</summary>
    public static string FileName(CadModel model, ExportOptions? options = null) =>
        ExportOptions.Stem(options?.BtlPrepend ?? "", Path.GetFileNameWithoutExtension(model.Path),
            options?.BtlAppend ?? "") + (options?.BtlxVersion != null ? ".btlx" : ".btl");

    /// <summary>
    /// What will be written: the BTL elements each part becomes (see <see cref="PlanPart"/>), or the reason a part is skipped.
    /// </summary>
    public static IReadOnlyList<BtlPlanItem> Plan(IReadOnlyList<ExportPart> parts, ExportOptions? options = null,
        IReadOnlySet<AssemblyNode>? forced = null)
    {
        // Recognition runs once for every part before any planning, because choosing one member's
        // orientation needs the results of all the others; a part with no geometry gets a
        // non-member result with its own reason.
        var timber = parts.Select(p => p.Node.Geometry == null
                ? new TimberResult(null, "no solid geometry", false)
                : TimberRecognizer.Recognize(p.Node.Geometry.Brep)).ToList();

        var plan = new List<BtlPlanItem>();
        for (int i = 0; i < parts.Count; i++)
        {
            TimberResult r = timber[i];
            if (!r.IsMember)
            {
                // A forced part with geometry that is not a timber member is written as blanks (see <see cref="Blank"/>),
                // so what is ticked still gets into the file.
                if (forced != null && forced.Contains(parts[i].Node) && parts[i].Node.Geometry != null)
                {
                    plan.AddRange(Blank(parts[i]));
                    continue;
                }
                // The message tells unsupported processing apart from a shape that is not a
                // straight rectangular member, and always ends with the recognizer's own reason.
                plan.Add(new BtlPlanItem(parts[i],null,
                    (r.ProcessingNotSupported ? "skipped — processing not supported yet" : "skipped — not a straight rectangular member") + $": {r.Reason}"));
                continue;
            }
            // The orientation is chosen here and not in the recognizer, because it depends on the other plain members
            // (see <see cref="Grain"/>).
            var others = timber.Where((x, j) => j != i && x.IsMember && !x.Member!.HasFeatures).Select(x => x.Member!).ToList();
            // With the longest-grain option set, the first orientation is used as it is. Otherwise
            // Grain compares against the plain members, those without features, leaving out the
            // current part.
            var planned = PlanPart(parts[i],options?.BtlGrainLongest == true ? r.Orientations[0] : Grain(r, others)).ToList();
            // A forced part whose processing cannot be written gets blanks in place of the skipped items.
            if (forced != null && forced.Contains(parts[i].Node) && planned.Any(x => !x.WillWrite))
                planned = planned.SelectMany(x => x.WillWrite ? new[] { x } : Blank(x.Part)).ToList();
            plan.AddRange(planned);
        }
        // Items come out in part order, and one part may add several: one per group of matching
        // copies, or one per box size for blanks.
        return plan;
    }

    /// <summary>
    /// Blanks for a forced part: <b>one element per distinct box size</b> among its copies, each a plain block the size of
    /// the box, with a quantity for the copies and the frame of each copy's box.
    /// </summary>
    public static IEnumerable<BtlPlanItem> Blank(ExportPart part)
    {
        // Copies without geometry are left out, so a blank's quantity counts only copies that have
        // a solid.
        var boxes = part.AllCopies.Where(c => c.Geometry != null)
            .Select(c => (node: c, box: BoxOf(c.Geometry!))).ToList();
        while (boxes.Count > 0)
        {
            var (length, height, width, frame) = boxes[0].box;
            // Each pass takes the first remaining box as reference and gathers every box within
            // Tol of it in all three sizes. Example: copies of 2000×100×50, 2000.005×100×50 and
            // 1500×100×50 give two blanks, with quantities 2 and 1.
            var group = boxes.Where(b => Math.Abs(b.box.length - length) <= Tol && Math.Abs(b.box.height - height) <= Tol &&
                Math.Abs(b.box.width - width) <= Tol).ToList();
            // The reference is always in its own group, so each pass removes at least one entry
            // and the loop ends.
            boxes.RemoveAll(group.Contains);
            var member = new TimberMember(length, height, width, frame.X, frame.Y,
                frame.Z, Array.Empty<BrepFace>(), Array.Empty<BrepFace>());
            // The item carries no processes, and its frame list holds each copy's own box frame in
            // the same order as Copies.
            yield return new BtlPlanItem(part with { Node = group[0].node, Quantity = group.Count, Copies = group.Select(s => s.node).ToList() },
                member, null, Array.Empty<BtlProcess>(), group.Select(s => s.box.frame).ToList(), true);
        }
    }

    /// <summary>
    /// The smallest box around the geometry, from its mesh and its vertices, tried along each pair of perpendicular
    /// flat-face normals, with the frame at its lowest corner.
    /// </summary>
    private static (double length, double height, double width, BtlFrame frame) BoxOf(PartGeometry geometry)
    {
        var pts = new List<Vec3>();
        double[] pos = geometry.Mesh.Positions;
        // Mesh positions are a flat array of x, y, z triples; an incomplete trailing triple is
        // ignored.
        for (int j = 0; j + 2 < pos.Length; j += 3) pts.Add(new Vec3(pos[j], pos[j + 1], pos[j + 2]));
        pts.AddRange(geometry.Brep.Vertices);
        var normals = geometry.Brep.Faces.Where(FaceGeometry.IsFlat).Select(FaceGeometry.PlaneNormal).ToList();
        (Vec3 x, Vec3 y, Vec3 z) best = (new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1));
        double bestVolume = Volume(best);
        // The world axes are only a starting value: the first perpendicular pair of face normals
        // always replaces them, whatever its volume, so they are kept only when the part has no
        // two perpendicular flat faces.
        bool cross = false;
        for (int i = 0; i < normals.Count; i++)
            for (int j = i + 1; j < normals.Count; j++)
            {
                Vec3 x = Unit(normals[i]), y = Unit(normals[j]);
                // Both normals are unit length here, so the dot product is the cosine and pairs
                // more than 1e-6 from perpendicular are passed over.
                if (Math.Abs(Vec3.Dot(x, y)) > 1e-6) continue;
                Vec3 z = x ^ y;
                double v = Volume((x, y, z));
                // A later pair must beat the best volume by more than 1e-6, so among equal boxes
                // the first pair found stays.
                if (!cross || v < bestVolume - 1e-6) { best = (x, y, z); bestVolume = v; cross = true; }
            }
        // Sorting by extent makes the longest direction the length and the shortest the width.
        // Example: world-aligned points spanning 2000 in X, 100 in Y and 50 in Z give 2000, 100
        // and 50 with the world axes.
        var sizes = new[] { best.x, best.y, best.z }.Select(d => (axis: PositiveAxis(d), dimension: Dimension(d)))
            .OrderByDescending(s => s.dimension).ToList();
        // Z is rebuilt as X×Y so the frame stays right-handed after the flips; only its sign can
        // differ from the third sorted axis, so its extent is the same.
        Vec3 axisX = sizes[0].axis, axisY = sizes[1].axis, axisZ = axisX ^ axisY;
        // The origin sums each axis's smallest projection, so every point has non-negative
        // coordinates in this frame.
        return (sizes[0].dimension, sizes[1].dimension, sizes[2].dimension,
            new BtlFrame(Min(axisX) * axisX + Min(axisY) * axisY + Min(axisZ) * axisZ, axisX, axisY));

        double Volume((Vec3 x, Vec3 y, Vec3 z) t) => Dimension(t.x) * Dimension(t.y) * Dimension(t.z);
        // Extents are projections of every collected point onto the direction, which gives
        // millimetres only for unit directions.
        double Dimension(Vec3 d) => pts.Max(p => Vec3.Dot(d, p)) - pts.Min(p => Vec3.Dot(d, p));
        double Min(Vec3 d) => pts.Min(p => Vec3.Dot(d, p));
    }

    static Vec3 Unit(Vec3 v) => 1 / v.Length * v;

    /// <summary>
    /// The direction, flipped if need be so that its largest component is positive.
    /// </summary>
    static Vec3 PositiveAxis(Vec3 d)
    {
        double x = Math.Abs(d.X), y = Math.Abs(d.Y), z = Math.Abs(d.Z);
        double most = x >= y && x >= z ? d.X : y >= z ? d.Y : d.Z;
        // Ties go to X before Y before Z. Example: (0.6, −0.8, 0) has its largest magnitude in Y,
        // which is negative, so it becomes (−0.6, 0.8, 0).
        return most < 0 ? -1 * d : d;
    }

    /// <summary>
    /// The orientation the part is worked with: the first one the recognizer found if its cross-section (height and width)
    /// matches one of the other members', otherwise the first later one that does, otherwise the first.
    /// </summary>
    static TimberMember Grain(TimberResult r, IReadOnlyList<TimberMember> others)
    {
        TimberMember flat = r.Orientations[0];
        // Height is compared with height and width with width, never swapped. Example: if another
        // member is 200 high and 80 wide and the first orientation is 80 high and 200 wide, the
        // first later orientation that is 200 by 80 is taken.
        bool edgewise(TimberMember m) => others.Any(o => Math.Abs(o.Height - m.Height) <= Tol && Math.Abs(o.Width - m.Width) <= Tol);
        // With no other plain members nothing matches, and the first orientation is used.
        return edgewise(flat) ? flat : r.Orientations.Skip(1).FirstOrDefault(edgewise) ?? flat;
    }

    /// <summary>
    /// What one timber part becomes in BTL: its end cuts and, if it has features, its drillings and notches, as one element
    /// for all copies that fit the first copy's shape and further elements for the copies that do not.
    /// </summary>
    static IEnumerable<BtlPlanItem> PlanPart(ExportPart part, TimberMember member)
    {
        IReadOnlyList<AssemblyNode> copies = part.AllCopies;
        // Shape and processing are taken from the first copy.
        Brep brep = copies[0].Geometry!.Brep;
        // The frame's X runs along the member axis and its Y along the height direction, with Z as
        // their cross product.
        BtlFrame box = FrameOf(brep, member.Axis, member.HeightDir);

        IReadOnlyList<BtlProcess> features = Array.Empty<BtlProcess>();
        if (member.HasFeatures)
        {
            var f = BtlFeatures.Find(brep, box, member);
            // This and each later failure skip the whole part with all its copies, not only the
            // copy that was examined.
            if (f.Reason != null) { yield return new BtlPlanItem(part, null, $"skipped — processing not supported yet: {f.Reason}"); yield break; }

            var (notches, notchReason) = BtlNotches.For(member, f.Notches);
            if (notches == null) { yield return new BtlPlanItem(part, null, $"skipped — processing not supported yet: {notchReason ?? f.Reason}"); yield break; }

            // Drillings first, notches after.
            features = BtlDrillings.For(member, f.Holes).Concat(notches).ToList();
        }

        // End cuts are found for every member, with or without features, and come first in the
        // process list.
        var (processes, reason) = BtlEndCuts.For(member, brep, box);
        if (processes == null) { yield return new BtlPlanItem(part, null, $"skipped — processing not supported yet: {reason}"); yield break; }
        var shape = processes.Concat(features).ToList();

        // The shape's points in the first copy's own frame, to compare the other copies with.
        var points = ShapePoints(brep).Select(box.Local).ToList();

        // Copies that fit the shape in some frame of their own go into one element; the rest are planned again as a part
        // of their own.
        var written = new List<(AssemblyNode node, BtlFrame frame)> { (copies[0], box) };
        var rest = new List<AssemblyNode>();
        foreach (AssemblyNode copy in copies.Skip(1))
        {
            // A copy that is moved or turned still joins the element if its points match in some
            // frame; that frame is kept with it.
            BtlFrame? frame = Fit(copy.Geometry!.Brep, member, points);
            if (frame != null) written.Add((copy, frame));
            else rest.Add(copy);
        }

        // The frame list lines up one-to-one with Copies, starting with the first copy and its own
        // frame.
        yield return new BtlPlanItem(part with { Node = written[0].node, Quantity = written.Count, Copies = written.Select(f => f.node).ToList() },
            member, null, shape, written.Select(f => f.frame).ToList());

        if (rest.Count > 0)
        {
            // The copies that do not fit, as a part of their own in an orientation of the same size.
            var restPart = part with { Node = rest[0], Quantity = rest.Count, Copies = rest };
            // The first leftover copy becomes the reference of the next call, which always writes
            // it, so each level writes at least one copy and the leftovers shrink until none
            // remain. Its orientation is restricted to the sizes already planned.
            var orientation = TimberRecognizer.Recognize(rest[0].Geometry!.Brep).Orientations.First(o => SameSize(o, member));
            foreach (var item in PlanPart(restPart, orientation)) yield return item;
        }
    }

    /// <summary>The frame in which <paramref name="brep"/>'s points match <paramref name="shape"/>, if one does: over the orientations of <paramref name="part"/>'s size, both ways along each axis, and with either side up if the cross-section is square.</summary>
    static BtlFrame? Fit(Brep brep, TimberMember part, IReadOnlyList<Vec3> shape)
    {
        IReadOnlyList<Vec3> points = ShapePoints(brep);
        // Different point counts can never match, so no frames are tried.
        if (points.Count != shape.Count) return null;
        var members = TimberRecognizer.Recognize(brep).Orientations.Where(x => SameSize(x, part));
        foreach (var m in members)
        {
            // With a square cross-section height and width are interchangeable, so both are tried
            // as the frame's Y axis.
            var directions = Math.Abs(m.Height - m.Width) <= Tol ? new[] { m.HeightDir, m.WidthDir } : new[] { m.HeightDir };
            foreach (Vec3 y in directions)
                foreach (var (s, t) in new[] { (1.0, 1.0), (-1.0, 1.0), (1.0, -1.0), (-1.0, -1.0) })
                {
                    // FrameOf makes Z the cross product of the two axes, so each of the four sign
                    // pairs turns the part and never mirrors it; a mirrored copy fits only if its
                    // shape is symmetric.
                    BtlFrame frame = FrameOf(brep, s * m.Axis, t * y);
                    var local = points.Select(frame.Local).ToList();
                    // The match is checked both ways within Tol: every copy point must lie near a
                    // shape point and every shape point near a copy point. The first frame that
                    // passes is returned.
                    if (local.All(v => shape.Any(s => (s - v).Length <= Tol)) && shape.All(s => local.Any(v => (s - v).Length <= Tol)))
                        return frame;
                }
        }
        return null;
    }

    /// <summary>The points that describe <paramref name="brep"/>'s shape: its vertices, or if it has cylindrical faces the ends of the flat faces' edges and the middle of each cylinder on its axis.</summary>
    static IReadOnlyList<Vec3> ShapePoints(Brep brep)
    {
        if (!brep.Faces.Any(f => f.Surface is BrepCylinder)) return brep.Vertices;
        var points = new List<Vec3>();
        // Points within Tol of one already listed are dropped, so an edge shared by two faces adds
        // its ends once.
        void add(Vec3 p) { if (!points.Any(q => (q - p).Length <= Tol)) points.Add(p); }
        foreach (BrepFace f in brep.Faces.Where(f => f.Surface is BrepPlane))
            foreach (BrepCurve c in f.Outline) { add(c.PointAt(0)); add(c.PointAt(1)); }
        foreach (BrepFace f in brep.Faces.Where(f => f.Surface is BrepCylinder))
        {
            var cyl = (BrepCylinder)f.Surface!;
            Vec3 axis = Unit(cyl.Axis);
            // The face's boundary points and vertices are projected onto its axis, measured from
            // the cylinder's location.
            var ends = FaceGeometry.Boundaries(f).SelectMany(l => l).Concat(f.Vertices).Select(p => Vec3.Dot(axis, p - cyl.Location)).ToList();
            // The midpoint of the smallest and largest projections stands for the whole cylinder.
            // Example: location at the origin, axis (0, 0, 1), boundary from z = 20 to z = 80
            // gives the point (0, 0, 50).
            add(cyl.Location + (ends.Min() + ends.Max()) / 2 * axis);
        }
        return points;
    }

    static bool SameSize(TimberMember a, TimberMember b) =>
        Math.Abs(a.Length - b.Length) <= Tol && Math.Abs(a.Height - b.Height) <= Tol && Math.Abs(a.Width - b.Width) <= Tol;

    /// <summary>A frame from its X and Y axes, with its origin at the brep's lowest extent along each axis.</summary>
    static BtlFrame FrameOf(Brep brep, Vec3 x, Vec3 y)
    {
        Vec3 z = x ^ y;
        // Only the brep's vertices are used here, not the mesh points BoxOf also takes.
        double near(Vec3 d) => brep.Vertices.Min(v => Vec3.Dot(d, v));
        return new BtlFrame(near(x) * x + near(y) * y + near(z) * z, x, y);
    }

    /// <summary>Writes the non-skipped parts of a plan into <paramref name="folder"/>.</summary>
    public static BtlExportReport Write(IReadOnlyList<BtlPlanItem> plan, string folder, CadModel model, DateTime exportTime,
        ExportOptions? options = null, string? fileName = null)
    {
        var skipped = plan.Where(p => !p.WillWrite).Select(p => (p.Part, p.SkipReason!)).ToList();
        var done = plan.Where(p => p.WillWrite).ToList();
        // With nothing to write, no file is created and the report has no path.
        if (done.Count == 0) return new BtlExportReport(null, Array.Empty<ExportPart>(), skipped);

        options ??= ExportOptions.Default;

        // A file name can be handed in in place of the one FileName gives.
        string path = Path.Combine(folder, fileName ?? FileName(model, options));
        // One number per part and one per copy, in the order they are written.
        int uid = 1;
        // uid runs on across all parts, so every copy gets a distinct number, while number counts
        // parts.
        int number = 1;
        var btlParts = new List<BtlPart>();
        foreach (BtlPlanItem d in done)
        {
            TimberMember m = d.Member!;
            // Each copy at its frame, turned by the export orientation if one is set.
            var copies = d.Frames.Select(f =>
            {
                Orientation? orientation = options.BtlOrientation;
                // ToList runs the selection at once, so copy numbers follow plan order.
                int id = uid++;
                // The origin is moved as a point with Apply and the axes are turned as directions
                // with Turn.
                return orientation == null ? new BtlCopy(id, f.Origin, f.X, f.Y)
                    : new BtlCopy(id, orientation.Apply(f.Origin), orientation.Turn(f.X), orientation.Turn(f.Y));
            }).ToList();
            // The description comes from the model's part properties; failing that, the option
            // chooses between the tree name and the fixed no-description text. A missing group
            // becomes an empty string.
            btlParts.Add(new BtlPart(number++, PartProperties.DescriptionOf(d.Part.Node.Name, model) ?? (options.BtlNoDescriptionTreeName ? d.Part.Name : options.BtlNoDescription),
                d.Part.Group ?? "", Material(d.Part.Node.Name, model, options.BtlNoMaterial),
                m.Length, m.Height, m.Width, copies, d.Processes));
        }
        var general = new BtlGeneral(exportTime, model.Path, path);
        // A BTLX version selects the BTLX writer, which also receives the part names, matching the
        // extension FileName picks; otherwise plain BTL is written.
        if (options.BtlxVersion is { } version) BtlxWriter.Write(path, general, btlParts,
            done.Select(m => m.Part.Name).ToList(), version);
        else BtlWriter.Write(path, general, btlParts);

        // The report lists the written plan parts together with the skipped ones and their
        // reasons.
        return new BtlExportReport(path, done.Select(p => p.Part).ToList(), skipped);
    }

    /// <summary>The part's material, or <paramref name="none"/> if the file says nothing for it.</summary>
    static string Material(string name, CadModel model, string none) =>
        PartProperties.MaterialOf(name, model) is var m && m != PartProperties.NotInFile ? m : none;
}
