/*
 * Builds and maintains the WPF 3D scene for the drawn parts. `Show` rebuilds one shaded mesh plus
 * an edge-line visual per part, using cached tessellations, and records two lookup maps. One map,
 * from model to part, serves picking; the other, from part to model, serves in-place recolouring.
 * `Show` then recomputes display-frame bounds, fits the grid to them and redraws the export-face
 * markers. Parts and markers hang under two roots that share one orientation transform, so
 * changing `Orientation` turns both without a rebuild. Selection, markers and camera framing all
 * work from the state left by the last `Show`. Call `Show` before picking, framing or counting
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using truNC.Model;
using truNC.ViewModels;

namespace truNC.Viewport;

/// <summary>
/// Owns the 3D scene: one visual per drawn part with its edges, the selection colour, picking under the cursor,
/// the export-face markers and the grid plane. Parts are built in the model's own coordinates; the display
/// orientation maps them into the Y-up viewport.
/// </summary>
public sealed class SceneBuilder
{
    private readonly HelixViewport3D _viewport;
    private readonly GridLinesVisual3D _grid;
    private readonly ModelVisual3D _partsRoot = new();
    private readonly ModelVisual3D _highlightRoot = new();
    /// <summary>
    /// Tessellation per part view model, kept across `Show` calls until `Forget` or `ClearCache`
    /// drops it.
    /// </summary>
    private readonly Dictionary<TreeNodeViewModel, PartMesh> _cache = new();
    /// <summary>
    /// Reverse map used by `PartAt` to turn a hit model back into its part. It holds only what the
    /// last `Show` drew.
    /// </summary>
    private readonly Dictionary<GeometryModel3D, TreeNodeViewModel> _shownParts = new();
    /// <summary>
    /// Lets `SetSelected` and `SetSelectedColour` recolour drawn parts without rebuilding the
    /// scene.
    /// </summary>
    private readonly Dictionary<TreeNodeViewModel, GeometryModel3D> _modelOf = new();
    /// <summary>
    /// Marker meshes per node and face index. A null value is cached too, for faces out of range or
    /// without triangles, so they are not retried.
    /// </summary>
    private readonly Dictionary<(AssemblyNode, int), MeshGeometry3D?> _highlightCache = new();
    private IReadOnlyList<(TreeNodeViewModel Part, int Face)> _highlights = Array.Empty<(TreeNodeViewModel, int)>();   // export faces to mark red
    /// <summary>
    /// May hold parts that are not drawn. They pick up the selection colour if a later `Show` draws
    /// them.
    /// </summary>
    private HashSet<TreeNodeViewModel> _selected = new();
    /// <summary>
    /// Not readonly, because `SetSelectedColour` replaces it with a new frozen group.
    /// </summary>
    private Material SelectedMaterial = MakeSelectedMaterial(Color.FromRgb(0x4f, 0x7b, 0xc4));
    private static readonly Material FaceMaterial = MakeFaceMaterial();
    private static readonly Color EdgeColor = Color.FromRgb(0xbf, 0xbf, 0xbf);
    private static readonly Color GridColor = Color.FromRgb(0x26, 0x26, 0x26);
    private static readonly Material HighlightMaterial = MakeHighlightMaterial();   // export face marker

    public SceneBuilder(HelixViewport3D viewport, GridLinesVisual3D grid)
    {
        _viewport = viewport;
        _grid = grid;
        // Parts and the export-face markers each have a root in the model frame; both roots turn with the display
        // orientation together.
        _viewport.Children.Add(_partsRoot);
        // The marker root is added after the parts root, so it sits later among the viewport's
        // children.
        _viewport.Children.Add(_highlightRoot);
    }

    /// <summary>
    /// The current orientation as a transform, applied to both roots and to bounds computed in
    /// `Show` and `ResetViewToSelection`.
    /// </summary>
    private Transform3D _turn = Transform3D.Identity;

    /// <summary>The display orientation: the parts build in the model's own Cartesian frame, and the active
    /// orientation carries them into the Y-up viewport uniformly, so the parts and their export-face markers turn
    /// together. Re-applies itself to the parts already drawn.</summary>
    public Orientation? Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            // WPF multiplies row vectors by the matrix, so each orientation row fills a column and
            // `Shift` fills the offset row. A point p maps to (Row0·p + Shift.X, Row1·p + Shift.Y,
            // Row2·p + Shift.Z).
            _turn = value is null ? Transform3D.Identity : new MatrixTransform3D(new Matrix3D(
                value.Row0.X, value.Row1.X, value.Row2.X, 0,
                value.Row0.Y, value.Row1.Y, value.Row2.Y, 0,
                value.Row0.Z, value.Row1.Z, value.Row2.Z, 0,
                value.Shift.X, value.Shift.Y, value.Shift.Z, 1));
            // Setting the root transform moves the existing children at once. `Bounds` and the
            // grid still reflect the old orientation until the next `Show`.
            _partsRoot.Transform = _turn;
            _highlightRoot.Transform = _turn;   // export-face markers share the model frame
        }
    }
    private Orientation? _orientation;

    /// <summary>How many export-face markers are currently drawn.</summary>
    public int HighlightCount => _highlightRoot.Children.Count;

    /// <summary>The bounds of the parts last drawn — for the active orientation only; recomputed by every
    /// <see cref="Show"/>.</summary>
    public Rect3D Bounds { get; private set; } = Rect3D.Empty;

    /// <summary>Stop holding tessellations for parts that left the scene. They are only ever added, so a machined part
    /// (tens of thousands of triangles) would otherwise stay in memory. Export faces marked for those parts go too,
    /// since they only ever drew on top of them.</summary>
    public void Forget(IEnumerable<TreeNodeViewModel> parts)
    {
        // Marker cache keys hold the node, not the view model, so entries are matched by reference
        // on `part.Node`. `ToList` snapshots the keys, since removing entries while enumerating
        // the live key collection would throw.
        foreach (var part in parts)
        {
            _cache.Remove(part);
            foreach (var key in _highlightCache.Keys.Where(k => ReferenceEquals(k.Item1, part.Node)).ToList())
                _highlightCache.Remove(key);
        }
    }

    /// <summary>Forget every tessellation and the export-face marks — for example on a style change, when the cached
    /// per-part data is stale.</summary>
    public void ClearCache()
    {
        // Only `_highlights` is reset here. Marker visuals already on screen stay until the next
        // `Show` or `SetHighlights` redraws them.
        _cache.Clear();
        _highlightCache.Clear();
        _highlights = Array.Empty<(TreeNodeViewModel, int)>();
    }

    /// <summary>How many parts are currently drawn selected.</summary>
    public int SelectedCount => _modelOf.Keys.Count(_selected.Contains);

    /// <summary>Recolours the current selection in place (no rebuild) and remembers it for the next
    /// <see cref="Show"/>.</summary>
    public void SetSelected(IEnumerable<TreeNodeViewModel> parts)
    {
        // Replaces the whole selection rather than adding to it. Any part missing from `parts` is
        // painted back to the face material.
        _selected = new HashSet<TreeNodeViewModel>(parts);
        foreach (var (part, model) in _modelOf)
            Paint(model, _selected.Contains(part));
    }

    private void Paint(GeometryModel3D model, bool selected)
    {
        var material = selected ? SelectedMaterial : FaceMaterial;
        // Compares by reference, so an unchanged material is left alone and its property setters
        // are not called again.
        if (model.Material != material)
        {
            model.Material = material;
            model.BackMaterial = material;
        }
    }

    /// <summary>Shows the given parts, the given selection drawn in the selection colour.</summary>
    public void Show(IReadOnlyList<TreeNodeViewModel> parts, IEnumerable<TreeNodeViewModel> selected)
    {
        _selected = new HashSet<TreeNodeViewModel>(selected);
        Show(parts);
    }

    /// <summary>Shows the given parts with their edges (grey, selected ones in the selection colour), fits the grid
    /// to them and redraws the export-face markers.</summary>
    public void Show(IReadOnlyList<TreeNodeViewModel> parts)
    {
        // Everything from the previous frame is discarded. Tessellations survive in `_cache`, so a
        // redraw only rebuilds cheap visuals.
        _partsRoot.Children.Clear();
        _shownParts.Clear();
        _modelOf.Clear();   // parts that are no longer drawn are not selected ones any more
        var bounds = Rect3D.Empty;
        foreach (var part in parts)
        {
            // Parts without geometry are not drawn. They are absent from `_shownParts`, so they
            // can never be picked or get a marker.
            if (part.Node.Geometry is not { } geometry) continue;
            // The cache is keyed by view-model instance. A new view model for the same node
            // tessellates again.
            if (!_cache.TryGetValue(part, out var mesh)) _cache[part] = mesh = Tessellator.Tessellate(geometry);

            var material = _selected.Contains(part) ? SelectedMaterial : FaceMaterial;
            // The back material matches the front, so triangles seen from behind are shaded the
            // same instead of vanishing.
            var model = new GeometryModel3D(mesh.Faces, material) { BackMaterial = material };
            _shownParts[model] = part;
            _modelOf[part] = model;
            // Each part adds two children, its shaded mesh and then its edge lines. Only the mesh
            // is registered in the lookup maps.
            _partsRoot.Children.Add(new ModelVisual3D { Content = model });
            _partsRoot.Children.Add(new LinesVisual3D
            {
                Points = mesh.Edges, Color = EdgeColor, Thickness = 1.0,
            });
            // Bounds in the display frame: they feed the camera fit and the grid.
            bounds.Union(_turn.TransformBounds(mesh.Bounds));
        }
        Bounds = bounds;
        FitGrid(bounds);
        // Must come after `_shownParts` is rebuilt, because markers are drawn only for parts shown
        // in this frame.
        DrawHighlights();
    }

    /// <summary>
    /// The part (and the point on it) under a viewport position — the first drawn part mesh the ray hits, with the
    /// hit point interpolated from its triangle; null when no part is hit.
    /// </summary>
    public (TreeNodeViewModel Part, Vec3 Point)? PartAt(Point position)
    {
        (TreeNodeViewModel Part, Vec3 Point)? hit = null;
        // Viewport3D hit results arrive nearest first, so stopping at the first registered mesh
        // returns the front-most part.
        VisualTreeHelper.HitTest(_viewport.Viewport, null, result =>
        {
            // Hits on edge lines, markers or the grid are not keys in `_shownParts`, so they pass
            // through with `Continue`.
            if (result is RayMeshGeometry3DHitTestResult r &&
                r.ModelHit is GeometryModel3D gm && _shownParts.TryGetValue(gm, out var part))
            {
                // Barycentric interpolation on the hit triangle. Weights (0.5, 0.25, 0.25) over
                // corners (0,0,0), (4,0,0) and (0,4,0) give (1,1,0). The positions are mesh
                // coordinates, so the point is in the model frame, before the orientation
                // transform.
                var triangle = r.MeshHit.Positions;
                var corner1 = triangle[r.VertexIndex1];
                var corner2 = triangle[r.VertexIndex2];
                var corner3 = triangle[r.VertexIndex3];
                double w1 = r.VertexWeight1, w2 = r.VertexWeight2, w3 = r.VertexWeight3;
                hit = (part, new Vec3(
                    w1 * corner1.X + w2 * corner2.X + w3 * corner3.X,
                    w1 * corner1.Y + w2 * corner2.Y + w3 * corner3.Y,
                    w1 * corner1.Z + w2 * corner2.Z + w3 * corner3.Z));
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(position));
        return hit;
    }

    /// <summary>Mark faces red in the 3D view — Export Faces mode. Empty clears the marks.
    /// Each marker sits a fraction of a millimetre off its face so it draws over the part; the markers live in the
    /// model frame and turn with the display orientation.</summary>
    public void SetHighlights(IReadOnlyList<(TreeNodeViewModel Part, int Face)> highlights)
    {
        // The list is kept so every later `Show` redraws the same markers against the newly drawn
        // parts.
        _highlights = highlights;
        DrawHighlights();
    }

    /// <summary>(Re)draws the export-face markers for the currently shown parts. Each part's highlighted face(s)
    /// are offset a fraction of a millimetre along that face's outward normal so they draw over the part, and are kept
    /// in a separate visual so they never touch view fitting, the grid, or the part meshes.</summary>
    private void DrawHighlights()
    {
        _highlightRoot.Children.Clear();
        // A set, because the loop below tests membership once per highlight.
        var shown = new HashSet<TreeNodeViewModel>(_shownParts.Values);
        foreach (var (part, faceIndex) in _highlights)
        {
            if (!shown.Contains(part) || part.Node.Geometry is not { } geometry) continue;
            // The first request for a (node, face) pair builds and stores its mesh, null included.
            // Later redraws reuse it.
            if (!_highlightCache.TryGetValue((part.Node, faceIndex), out var mesh))
                _highlightCache[(part.Node, faceIndex)] = mesh = HighlightMesh(geometry, faceIndex);
            if (mesh is null) continue;
            // The marker mesh is in the model frame; the display orientation maps it together with the parts.
            _highlightRoot.Children.Add(new ModelVisual3D { Content = new GeometryModel3D(mesh, HighlightMaterial) { BackMaterial = HighlightMaterial } });
        }
    }

    /// <summary>Mesh of the triangles of <paramref name="geometry"/>'s face <paramref name="faceIndex"/>, moved
    /// slightly outward along the face normal (<see cref="FaceGeometry.OutwardNormal"/>, else the face's plane normal)
    /// so the marker hugs that face only. Only the face's own triangles are copied; null for a face index out of range
    /// or a face without triangles.</summary>
    private static MeshGeometry3D? HighlightMesh(PartGeometry geometry, int faceIndex)
    {
        // Out-of-range indices, negatives included, give no marker rather than an exception.
        if (faceIndex < 0 || faceIndex >= geometry.Brep.Faces.Count) return null;
        var display = geometry.Mesh;
        // `TrianglesOf` yields triangle numbers. Each one addresses three entries in
        // `display.Triangles`, which in turn index flat x, y, z triples in `Positions`.
        var triangles = FaceGeometry.TrianglesOf(display, geometry.Brep.Faces[faceIndex]);
        if (triangles.Count == 0) return null;
        // When no outward normal is found, the face's plane normal is used instead.
        var normal = FaceGeometry.OutwardNormal(geometry, faceIndex) ?? FaceGeometry.PlaneNormal(geometry.Brep.Faces[faceIndex]);

        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
        // Steps through the flat coordinate array one x, y, z triple at a time. The `i + 2` bound
        // skips a trailing incomplete triple.
        for (var i = 0; i + 2 < display.Positions.Length; i += 3)   // the whole part, not just this face, to size the nudge
        {
            minX = Math.Min(minX, display.Positions[i]); maxX = Math.Max(maxX, display.Positions[i]);
            minY = Math.Min(minY, display.Positions[i + 1]); maxY = Math.Max(maxY, display.Positions[i + 1]);
            minZ = Math.Min(minZ, display.Positions[i + 2]); maxZ = Math.Max(maxZ, display.Positions[i + 2]);
        }
        var diagonal = new Vec3(maxX - minX, maxY - minY, maxZ - minZ).Length;
        // A diagonal of 100 gives 0.02, so the 0.05 floor applies. A diagonal of 1000 gives 0.2.
        var offset = Math.Max(0.05, diagonal / 5000.0);   // a fraction of a millimetre — enough to win the depth test against the face, negligible for size

        var mesh = new MeshGeometry3D();
        foreach (var triangle in triangles)
            for (var k = 0; k < 3; k++)
            {
                // Every corner is copied as a new position, three per triangle, with sequential
                // indices. Shared vertices are duplicated and each copy is pushed along the same
                // normal.
                var v = display.Triangles[3 * triangle + k];
                mesh.Positions.Add(new Point3D(
                    display.Positions[3 * v] + offset * normal.X,
                    display.Positions[3 * v + 1] + offset * normal.Y,
                    display.Positions[3 * v + 2] + offset * normal.Z));
                mesh.TriangleIndices.Add(mesh.Positions.Count - 1);
            }
        // Frozen because the mesh is cached and reused across every redraw.
        mesh.Freeze();
        return mesh;
    }

    /// <summary>Frames every part last drawn (ViewCube "home").</summary>
    public void ResetView() => ResetView(Bounds);

    /// <summary>The ViewCube "cube with selection" operation: frame the parts this builder has selected. No selection
    /// (or only parts not shown, e.g. an unchecked assembly component) frames everything, so the key never just stops
    /// responding.</summary>
    public void ResetViewToSelection()
    {
        var bounds = Rect3D.Empty;
        // Only parts drawn in the last `Show` with a cached tessellation count, and their bounds
        // go through the current orientation like `Bounds` does.
        foreach (var (part, model) in _modelOf)
            if (_selected.Contains(part) && _cache.TryGetValue(part, out var mesh))
                bounds.Union(_turn.TransformBounds(mesh.Bounds));
        // An empty selection box falls back to all drawn parts. If nothing is drawn, the call
        // below leaves the camera as it is.
        ResetView(bounds.IsEmpty ? Bounds : bounds);
    }

    private void ResetView(Rect3D bounds)
    {
        // With nothing to frame, the camera keeps both its direction and its position.
        if (bounds.IsEmpty) return;
        // The default framing is axonometric from the front corner with z up, not Helix's stock axonometric.
        var camera = _viewport.Camera;
        if (camera is not null)
        {
            // Looks along -x, +y and downward, with z as up. `ZoomExtents` then sets the distance.
            camera.LookDirection = new Vector3D(-1, 1, -0.8);
            camera.UpDirection = new Vector3D(0, 0, 1);   // z is the model's up, in every view
        }
        // An animation time of zero applies the framing in a single step.
        _viewport.ZoomExtents(bounds, 0);   // immediate; the animation felt like the app was struggling
    }

    /// <summary>Current view camera (position, look direction, up direction) — for snapshotting before a session's NC
    /// animation, so these may be set later on the camera.</summary>
    public (Point3D Position, Vector3D LookDirection, Vector3D UpDirection)? SaveCamera()
    {
        var camera = _viewport.Camera;
        // `Point3D` and `Vector3D` are structs, so the tuple is a copy that later camera moves do
        // not change.
        return camera is null ? null : (camera.Position, camera.LookDirection, camera.UpDirection);
    }

    /// <summary>Applies a <see cref="SaveCamera"/> snapshot, or nothing when it is absent.</summary>
    public void RestoreCamera((Point3D Position, Vector3D LookDirection, Vector3D UpDirection)? saved)
    {
        // With no snapshot or no camera, the view is left unchanged.
        if (saved is null || _viewport.Camera is not { } camera) return;
        camera.Position = saved.Value.Position;
        camera.LookDirection = saved.Value.LookDirection;
        camera.UpDirection = saved.Value.UpDirection;
    }

    /// <summary>Recolours the current selection (its diffuse colour; the specular sheen is kept). The caller caches the
    /// chosen colour (the view-settings file) — this only applies it to what is on screen.</summary>
    public void SetSelectedColour(Color colour)
    {
        // Parts that are not selected keep the face material. Later `Show` and `Paint` calls use
        // the new material through the field.
        SelectedMaterial = MakeSelectedMaterial(colour);
        foreach (var (part, model) in _modelOf)
            if (_selected.Contains(part)) { model.Material = SelectedMaterial; model.BackMaterial = SelectedMaterial; }
    }

    /// <summary>The current selection colour as "#RRGGBB".</summary>
    public string SelectedColourText
    {
        get
        {
            // The cast holds because `MakeSelectedMaterial` is the only source of this field, and
            // it always builds a group with a diffuse child.
            var brush = ((MaterialGroup)SelectedMaterial).Children.OfType<DiffuseMaterial>().First().Brush as SolidColorBrush;
            return brush is null ? "" : $"#{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}";
        }
    }

    /// <summary>Zooms toward the view centre; factor &lt; 1 zooms in.</summary>
    public void Zoom(double factor)
    {
        var camera = _viewport.Camera;
        if (camera is null) return;
        // The target sits one look vector ahead of the camera, and scaling the look vector keeps
        // that target fixed. From (0,0,10) looking (0,0,-10), a factor of 0.5 gives look (0,0,-5)
        // at position (0,0,5).
        var centre = camera.Position + camera.LookDirection;
        var look = camera.LookDirection * factor;
        camera.LookDirection = look;
        camera.Position = centre - look;
    }

    /// <summary>The grid spans the part with room to draw symmetric tool paths around it, and its spacing is a power
    /// of ten.</summary>
    private void FitGrid(Rect3D b)
    {
        if (b.IsEmpty) return;
        // For an 80×40×20 box, size is 120 and spacing is 10^floor(log10(60)), which is 10. The
        // grid is ceil(120/10)·10, so 120. Sizes below 1 are clamped, so the spacing never drops
        // below 0.1.
        var size = Math.Max(Math.Max(b.SizeX, b.SizeY), b.SizeZ) * 1.5;
        var spacing = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(size, 1.0) / 2)));
        var grid = Math.Ceiling(size / spacing) * spacing;
        // X and Y centre on the display-frame bounds. Z is the bounds' lowest Z without an
        // orientation, and 0 with one.
        _grid.Center = new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, Orientation is null ? b.Z : 0);
        _grid.Width = grid;
        _grid.Length = grid;
        _grid.MajorDistance = spacing;
        _grid.MinorDistance = spacing / 4;
        _grid.Thickness = grid / 1500;
        _grid.Fill = new SolidColorBrush(GridColor);
    }

    private static Material MakeHighlightMaterial()
    {
        var group = new MaterialGroup
        {
            Children =
            {
                new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(0xd8, 0x1e, 0x1e))),   // solid red body
                new EmissiveMaterial(new SolidColorBrush(Color.FromRgb(0x60, 0x08, 0x08))),  // keeps it readable on shadowed faces
            },
        };
        // Frozen and static, so every marker across all redraws shares one immutable material.
        group.Freeze();
        return group;
    }
    private static Material MakeSelectedMaterial(Color colour)
    {
        var group = new MaterialGroup
        {
            Children =
            {
                new DiffuseMaterial(new SolidColorBrush(colour)),
                new SpecularMaterial(new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)), 30),
            },
        };
        group.Freeze();   // shared across every selected part — immutable so WPF can optimize it
        return group;
    }

    /// <summary>
    /// The one shared material for every part that is not selected.
    /// </summary>
    private static Material MakeFaceMaterial()
    {
        var group = new MaterialGroup
        {
            Children =
            {
                new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(0x4a, 0x4a, 0x4a))),  // neutral grey
                new SpecularMaterial(new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)), 30),
            },
        };
        group.Freeze();
        return group;
    }

}
