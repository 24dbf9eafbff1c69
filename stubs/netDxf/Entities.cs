/*
 * The 2D entities of the netDxf replacement. Each writes itself as one DXF entity on layer 0:
 * a Line from (0,0) to (10,0) becomes LINE with groups 10/20/30 = 0,0,0 and 11/21/31 = 10,0,0.
 */
namespace netDxf.Entities
{
    /// <summary>An entity of the drawing.</summary>
    public abstract class EntityObject
    {
        /// <summary>
        /// Fixed at layer 0, with no colour, linetype or handle, in this stub; netDxf entities
        /// carry a Layer property, which only defaults to layer 0.
        /// </summary>
        internal abstract void Write(DxfCodeWriter dxf);

        internal static void Start(DxfCodeWriter dxf, string type)
        {
            dxf.Add(0, type);
            dxf.Add(8, "0");
        }

        internal static void Point(DxfCodeWriter dxf, int code, Vector2 p)
        {
            dxf.Add(code, p.X);
            dxf.Add(code + 10, p.Y);
            dxf.Add(code + 20, 0.0);
        }
    }

    /// <summary>The entities of a drawing, in the order they were added.</summary>
    public class EntityCollection : List<EntityObject>
    {
    }

    public class Line : EntityObject
    {
        public Line(Vector2 startPoint, Vector2 endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
        public Vector2 StartPoint { get; }
        public Vector2 EndPoint { get; }

        internal override void Write(DxfCodeWriter dxf)
        {
            Start(dxf, "LINE");
            Point(dxf, 10, StartPoint);
            Point(dxf, 11, EndPoint);
        }
    }

    public class Circle : EntityObject
    {
        public Circle(Vector2 center, double radius) { Center = center; Radius = radius; }
        public Vector2 Center { get; }
        public double Radius { get; }

        internal override void Write(DxfCodeWriter dxf)
        {
            Start(dxf, "CIRCLE");
            Point(dxf, 10, Center);
            dxf.Add(40, Radius);
        }
    }

    /// <summary>An arc running counter-clockwise from StartAngle to EndAngle, in degrees.</summary>
    public class Arc : EntityObject
    {
        public Arc(Vector2 center, double radius, double startAngle, double endAngle)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        public Vector2 Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }

        internal override void Write(DxfCodeWriter dxf)
        {
            Start(dxf, "ARC");
            Point(dxf, 10, Center);
            dxf.Add(40, Radius);
            dxf.Add(50, StartAngle);
            dxf.Add(51, EndAngle);
        }
    }

    public class Polyline2DVertex
    {
        public Polyline2DVertex(double x, double y) { Position = new Vector2(x, y); }
        public Vector2 Position { get; }
    }

    /// <summary>An open polyline of straight segments, written as LWPOLYLINE.</summary>
    public class Polyline2D : EntityObject
    {
        public Polyline2D(IEnumerable<Polyline2DVertex> vertexes) { Vertexes = vertexes.ToList(); }
        public List<Polyline2DVertex> Vertexes { get; }

        internal override void Write(DxfCodeWriter dxf)
        {
            Start(dxf, "LWPOLYLINE");
            dxf.Add(90, Vertexes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Flag 70 is fixed at 0 here, so the polyline is always open and no bulge or width is
            // written; netDxf's Polyline2D has an IsClosed property and a bulge on each vertex.
            dxf.Add(70, "0");
            foreach (var v in Vertexes)
            {
                dxf.Add(10, v.Position.X);
                dxf.Add(20, v.Position.Y);
            }
        }
    }
}
