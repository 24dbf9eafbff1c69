/*
 * A small working replacement for the part of the netDxf library that truNC's DxfWriter calls,
 * written from those calls and the public DXF reference. A DxfDocument collects header comments,
 * the drawing unit and 2D entities, and Save writes them as an ASCII DXF file: the comments as
 * 999 groups, a HEADER section with $ACADVER and $INSUNITS, and an ENTITIES section holding
 * LINE, CIRCLE, ARC and LWPOLYLINE entities on layer 0. Numbers are written in invariant culture,
 * so a point at x = 2.5 is written as 2.5 in every locale.
 */
using System.Globalization;
using System.Text;
using netDxf.Entities;
using netDxf.Header;

namespace netDxf
{
    /// <summary>A 2D point or vector.</summary>
    public readonly struct Vector2
    {
        public Vector2(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    /// <summary>A DXF drawing: header comments, drawing variables and entities.</summary>
    public class DxfDocument
    {
        /// <summary>Comment lines written at the top of the file.</summary>
        public List<string> Comments { get; } = new();
        public HeaderVariables DrawingVariables { get; } = new();
        public EntityCollection Entities { get; } = new();

        /// <summary>Writes the drawing as an ASCII DXF file.</summary>
        public void Save(string file)
        {
            var dxf = new DxfCodeWriter();
            foreach (var comment in Comments) dxf.Add(999, comment);
            dxf.Add(0, "SECTION");
            dxf.Add(2, "HEADER");
            dxf.Add(9, "$ACADVER");
            dxf.Add(1, "AC1015");
            dxf.Add(9, "$INSUNITS");
            dxf.Add(70, ((int)DrawingVariables.InsUnits).ToString(CultureInfo.InvariantCulture));
            dxf.Add(0, "ENDSEC");
            dxf.Add(0, "SECTION");
            dxf.Add(2, "ENTITIES");
            foreach (var entity in Entities) entity.Write(dxf);
            dxf.Add(0, "ENDSEC");
            dxf.Add(0, "EOF");
            File.WriteAllText(file, dxf.ToString(), new UTF8Encoding(false));
        }
    }

    /// <summary>Builds DXF text, one group code line and one value line per group.</summary>
    internal sealed class DxfCodeWriter
    {
        private readonly StringBuilder text = new();
        public void Add(int code, string value) => text.Append(code).Append('\n').Append(value).Append('\n');
        public void Add(int code, double value) => Add(code, value.ToString("R", CultureInfo.InvariantCulture));
        public override string ToString() => text.ToString();
    }
}

namespace netDxf.Header
{
    /// <summary>The header variables a drawing carries.</summary>
    public class HeaderVariables
    {
        public Units.DrawingUnits InsUnits { get; set; } = Units.DrawingUnits.Unitless;
    }
}

namespace netDxf.Units
{
    /// <summary>The drawing units, numbered as $INSUNITS numbers them.</summary>
    public enum DrawingUnits
    {
        Unitless = 0,
        Inches = 1,
        Millimeters = 4,
    }
}
