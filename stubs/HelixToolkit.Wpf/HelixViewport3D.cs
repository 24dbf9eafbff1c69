/*
 * A plain stand-in for HelixToolkit.Wpf, the 3D viewport library truNC draws with. It is not that
 * library: it holds only what truNC calls, on top of WPF's own Viewport3D. HelixViewport3D hosts a
 * Viewport3D with a perspective camera and a light; ZoomExtents moves the camera back along its
 * look direction until the bounds fill the view. GridLinesVisual3D draws a square grid of thin
 * lines in the z = Center.Z plane, and LinesVisual3D draws line segments, each as a thin quad.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf;

/// <summary>A control hosting a Viewport3D; its XAML content goes into the viewport's children.</summary>
[ContentProperty(nameof(Children))]
public class HelixViewport3D : ContentControl
{
    public HelixViewport3D()
    {
        Viewport = new Viewport3D
        {
            Camera = new PerspectiveCamera(new Point3D(10, -10, 10), new Vector3D(-10, 10, -10), new Vector3D(0, 0, 1), 45),
        };
        Viewport.Children.Add(new ModelVisual3D { Content = new DirectionalLight(Colors.White, new Vector3D(-1, 1, -1)) });
        Content = new Border { Background = Brushes.Transparent, Child = Viewport };
    }

    public Viewport3D Viewport { get; }

    public Visual3DCollection Children => Viewport.Children;

    public ProjectionCamera? Camera => Viewport.Camera as ProjectionCamera;

    /// <summary>Frames the bounds: the camera looks at their centre from far enough to see them whole.</summary>
    public void ZoomExtents(Rect3D bounds, double animationTime = 0)
    {
        if (bounds.IsEmpty || Camera is not { } camera) return;
        var centre = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        double radius = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2;
        double fieldOfView = camera is PerspectiveCamera p ? p.FieldOfView : 45;
        double distance = Math.Max(radius, 1e-3) / Math.Sin(fieldOfView * Math.PI / 360);
        var look = camera.LookDirection;
        look.Normalize();
        camera.LookDirection = look * distance;
        camera.Position = centre - camera.LookDirection;
    }
}

/// <summary>Line segments: each pair of Points is one segment.</summary>
public class LinesVisual3D : ModelVisual3D
{
    public Point3DCollection Points { get => _points; set { _points = value; Build(); } }
    public Color Color { get => _color; set { _color = value; Build(); } }
    public double Thickness { get => _thickness; set { _thickness = value; Build(); } }

    private Point3DCollection _points = new();
    private Color _color = Colors.Black;
    private double _thickness = 1;

    private void Build()
    {
        var mesh = new MeshGeometry3D();
        for (int i = 0; i + 1 < _points.Count; i += 2) Segment(mesh, _points[i], _points[i + 1], _thickness * 0.1);
        var material = new DiffuseMaterial(new SolidColorBrush(_color));
        Content = new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    /// <summary>A segment as a thin quad, widened across the segment.</summary>
    internal static void Segment(MeshGeometry3D mesh, Point3D a, Point3D b, double width)
    {
        var along = b - a;
        var across = Vector3D.CrossProduct(along, Math.Abs(along.Z) < 0.9 * along.Length ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
        if (across.Length == 0) return;
        across.Normalize();
        across *= width / 2;
        int first = mesh.Positions.Count;
        foreach (var p in new[] { a - across, a + across, b + across, b - across }) mesh.Positions.Add(p);
        foreach (var k in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(first + k);
    }
}

/// <summary>A square grid of lines in the plane z = Center.Z.</summary>
public class GridLinesVisual3D : ModelVisual3D
{
    public Point3D Center { get => _center; set { _center = value; Build(); } }
    public double Width { get => _width; set { _width = value; Build(); } }
    public double Length { get => _length; set { _length = value; Build(); } }
    public double MajorDistance { get => _major; set { _major = value; Build(); } }
    public double MinorDistance { get => _minor; set { _minor = value; Build(); } }
    public double Thickness { get => _thickness; set { _thickness = value; Build(); } }
    public Brush Fill { get => _fill; set { _fill = value; Build(); } }

    private Point3D _center;
    private double _width = 10, _length = 10, _major = 10, _minor = 2.5, _thickness = 0.01;
    private Brush _fill = Brushes.Gray;

    private void Build()
    {
        var mesh = new MeshGeometry3D();
        double step = _minor > 0 ? _minor : 1;
        int lines = (int)Math.Min(2000, Math.Max(_width, _length) / step);
        for (int i = 0; i <= lines; i++)
        {
            double x = -_length / 2 + i * _length / Math.Max(1, lines), y = -_width / 2 + i * _width / Math.Max(1, lines);
            LinesVisual3D.Segment(mesh, _center + new Vector3D(x, -_width / 2, 0), _center + new Vector3D(x, _width / 2, 0), _thickness);
            LinesVisual3D.Segment(mesh, _center + new Vector3D(-_length / 2, y, 0), _center + new Vector3D(_length / 2, y, 0), _thickness);
        }
        Content = new GeometryModel3D(mesh, new DiffuseMaterial(_fill)) { BackMaterial = new DiffuseMaterial(_fill) };
    }
}
