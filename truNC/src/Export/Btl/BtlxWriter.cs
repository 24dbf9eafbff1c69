/*
 * Builds a BTLx XML document from general export data, a list of parts and their names, and saves
 * it to a path. Write checks the version and assembles the header and project, then adds one Part
 * element per part. Part adds one Transformation per copy, each with a deterministic GUID, and
 * hands each process to Process. Process maps the process key to a JackRafterCut, DoubleCut, Lap
 * or Drilling element. Every length, angle and coordinate passes through Number, so values are
 * invariant-culture with a fixed maximum of decimals, and every free text passes through Text.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using truNC.Model;

namespace truNC.Export.Btl;

/// A BTLx document. The schema fixes the element names for every version
/// truNC writes; "Version" is one attribute.
public static class BtlxWriter
{
    /// <summary>
    /// Listed in Versions, so Write accepts it.
    /// </summary>
    public const string DefaultVersion = "2.3.1";

    /// Every version truNC writes, oldest first.
    public static readonly IReadOnlyList<string> Versions =
        ["2.0.0", "2.1.0", "2.2.0", "2.3.0", "2.3.1"];

    /// <summary>
    /// Serves both as the document's default namespace and as the prefix of every schema URL; for
    /// example, SchemaUrl("2.3.1") yields this followed by /btlx/BTLx_2_3_1.xsd.
    /// </summary>
    public const string Namespace = "https://www.design2machine.com";

    private static readonly XNamespace Ns = Namespace;
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// The schema document a file names must be the one it follows.
    public static string SchemaUrl(string version) =>
        Namespace + "/btlx/BTLx_" + version.Replace('.', '_') + ".xsd";

    public static void Write(string path, BtlGeneral general,
        IReadOnlyList<BtlPart> parts, IReadOnlyList<string> partNames, string version)
    {
        // Checked before anything is built or the file is created, so an unknown version leaves
        // any existing file at path untouched.
        if (!Versions.Contains(version))
            throw new ArgumentException("BTLx " + version + " is not a version truNC writes.",
                nameof(version));
        // Only the file name, not its folder, feeds the GUIDs, so the same source name in two
        // folders gives the same identifiers.
        var sourceName = Path.GetFileName(general.SourceFile);
        // partNames is read by the same index as parts, so it must have at least as many entries
        // as there are parts.
        var doc = new XElement(Ns + "BTLx",
            new XAttribute("xmlns", Namespace),
            new XAttribute("Version", version),
            new XAttribute("Language", "en"),
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(Xsi + "schemaLocation", Namespace + " " + SchemaUrl(version)),
            new XElement(Ns + "FileHistory",
                new XElement(Ns + "InitialExportProgram",
                    new XAttribute("ProgramName", "truNC"),
                    new XAttribute("ProgramVersion", AppInfo.VersionText),
                    new XAttribute("FileName", Text(general.ExportFile)),
                    // Invariant, because the schema dates in ISO.
                    new XAttribute("Date", general.ExportTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    new XAttribute("Time", general.ExportTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture)))),
            new XElement(Ns + "Project",
                new XAttribute("Name", Text(BtlWriter.ProjectName(general.SourceFile))),
                new XAttribute("SourceFile", Text(general.SourceFile)),
                new XElement(Ns + "Parts",
                    parts.Select((p, i) => Part(p, sourceName, partNames[i])))));
        // No byte-order mark, tab indentation and CRLF line ends, with any newline inside values
        // replaced by CRLF as well.
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            IndentChars = "\t",
            NewLineChars = "\r\n",
            NewLineHandling = NewLineHandling.Replace,
        };
        // File.Create overwrites an existing file; the writer is disposed before the stream, so
        // its buffered output reaches the file.
        using var stream = File.Create(path);
        using var writer = XmlWriter.Create(stream, settings);
        new XDocument(new XDeclaration("1.0", "UTF-8", null), doc).Save(writer);
    }

    private static XElement Part(BtlPart p, string sourceName, string partName)
    {
        // Count is the number of copies, and copy i gets GUID copy number i+1; order number,
        // colour, grain direction and reference side are the same constants for every part.
        // Processings is left out when there are no processes, because a null content item adds
        // nothing to an XElement.
        return new XElement(Ns + "Part",
            new XAttribute("SingleMemberNumber", p.SingleMemberNumber),
            new XAttribute("OrderNumber", 0),
            new XAttribute("Designation", Text(p.Designation)),
            new XAttribute("Group", Text(p.Group)),
            new XAttribute("Material", Text(p.Material)),
            new XAttribute("Count", p.Copies.Count),
            new XAttribute("Length", Mm(p.Length)),
            new XAttribute("Height", Mm(p.Height)),
            new XAttribute("Width", Mm(p.Width)),
            new XElement(Ns + "Transformations",
                p.Copies.Select((c, i) => new XElement(Ns + "Transformation",
                    new XAttribute("GUID", Guid(sourceName, partName, p.SingleMemberNumber, i + 1)),
                    new XElement(Ns + "Position",
                        Point("ReferencePoint", c.Origin, Mm),
                        Point("XVector", c.X, Dir),
                        Point("YVector", c.Y, Dir))))),
            new XElement(Ns + "Colour",
                new XAttribute("Red", 255), new XAttribute("Green", 168),
                new XAttribute("Blue", 0), new XAttribute("Transparency", 0)),
            new XElement(Ns + "GrainDirection",
                new XAttribute("X", 1), new XAttribute("Y", 0), new XAttribute("Z", 0),
                new XAttribute("Align", "no")),
            new XElement(Ns + "ReferenceSide",
                new XAttribute("Side", 2), new XAttribute("Align", "no")),
            p.Processes.Count == 0 ? null : new XElement(Ns + "Processings",
                p.Processes.Select((pr, i) => Process(pr, i + 1))));
    }

    /// <summary>
    /// ProcessID comes from id, which Part numbers from 1 in list order.
    /// </summary>
    private static XElement Process(BtlProcess pr, int id)
    {
        // First throws if the named parameter is missing, so each branch needs all the P values it
        // reads.
        double P(string name) => pr.Parameters.First(x => x.Name == name).Value;
        // Only the first space-separated token counts; "2-010-3 rest" gives 2, 010 and 3, which
        // becomes a JackRafterCut oriented at start on reference plane 3.
        var key = pr.Key.Split(' ')[0].Split('-');
        bool cut = key.Length == 3 && (key[0] == "1" || key[0] == "2") && (key[1] == "010" || key[1] == "011");
        bool drilling = key.Length == 3 && key[0] == "4" && key[1] == "040";
        bool notch = key.Length == 3 && key[0] == "4" && key[1] == "032";
        // An unrecognised key stops the whole export with an exception instead of being skipped.
        if (!cut && !drilling && !notch)
            throw new InvalidOperationException("BTLx: \"" + pr.Key +
                "\" is not a process truNC writes.");
        // ReferencePlaneID is the third key field; int.Parse throws if it is not a number.
        var head = new object[]
        {
            new XAttribute("Name", Text(pr.Comment)),
            new XAttribute("Process", "yes"),
            new XAttribute("Priority", 0),
            new XAttribute("ProcessID", id),
            new XAttribute("ReferencePlaneID", int.Parse(key[2], CultureInfo.InvariantCulture)),
        };
        if (notch)
        {
            // P04 is read as bit flags, and a clear bit means that face is limited; with P04 = 5,
            // start and front get "no", while end and back get "yes".
            int p04 = (int)Math.Round(P("P04"));
            string Limited(int bit) => (p04 & bit) == 0 ? "yes" : "no";
            // A key with 4 and 032 is written as a Lap with fixed angle, inclination, slope and
            // lead values; only start, length, width and depth come from parameters.
            return new XElement(Ns + "Lap", head,
                new XElement(Ns + "Orientation", "start"),
                new XElement(Ns + "StartX", Mm(P("P01"))),
                new XElement(Ns + "StartY", Mm(P("P02"))),
                new XElement(Ns + "Angle", "90"),
                new XElement(Ns + "Inclination", "90"),
                new XElement(Ns + "Slope", "0"),
                new XElement(Ns + "Length", Mm(P("P12"))),
                new XElement(Ns + "Width", Mm(P("P13"))),
                new XElement(Ns + "Depth", Mm(P("P11"))),
                new XElement(Ns + "LeadAngleParallel", "yes"),
                new XElement(Ns + "LeadAngle", "90"),
                new XElement(Ns + "LeadInclinationParallel", "yes"),
                new XElement(Ns + "LeadInclination", "90"),
                new XElement(Ns + "MachiningLimits",
                    new XAttribute("FaceLimitedStart", Limited(1)),
                    new XAttribute("FaceLimitedEnd", Limited(2)),
                    new XAttribute("FaceLimitedFront", Limited(4)),
                    new XAttribute("FaceLimitedBack", Limited(8)),
                    new XAttribute("FaceLimitedTop", "yes"),
                    new XAttribute("FaceLimitedBottom", "yes")));
        }
        if (drilling)
        {
            // A key with 4 and 040 is written as a Drilling, and a through process leaves its
            // depth unlimited.
            return new XElement(Ns + "Drilling", head,
                new XElement(Ns + "StartX", Mm(P("P01"))),
                new XElement(Ns + "StartY", Mm(P("P02"))),
                new XElement(Ns + "Angle", Mm(P("P06"))),
                new XElement(Ns + "Inclination", Mm(P("P07"))),
                new XElement(Ns + "DepthLimited", pr.Through ? "no" : "yes"),
                new XElement(Ns + "Depth", Mm(P("P11"))),
                new XElement(Ns + "Diameter", Mm(P("P12"))));
        }
        // Shared by both cuts: a first key field of 2 orients at the start, 1 at the end.
        var positioning = new object[]
        {
            head,
            new XElement(Ns + "Orientation", key[0] == "2" ? "start" : "end"),
            new XElement(Ns + "StartX", Mm(P("P01"))),
            new XElement(Ns + "StartY", Mm(P("P02"))),
        };
        // Field 010 gives a JackRafterCut with a start depth; 011 gives a DoubleCut with two angle
        // and inclination pairs.
        return key[1] == "010"
            ? new XElement(Ns + "JackRafterCut", positioning,
                new XElement(Ns + "StartDepth", Mm(P("P03"))),
                new XElement(Ns + "Angle", Mm(P("P06"))),
                new XElement(Ns + "Inclination", Mm(P("P07"))))
            : new XElement(Ns + "DoubleCut", positioning,
                new XElement(Ns + "Angle1", Mm(P("P06"))),
                new XElement(Ns + "Inclination1", Mm(P("P07"))),
                new XElement(Ns + "Angle2", Mm(P("P08"))),
                new XElement(Ns + "Inclination2", Mm(P("P09"))));
    }

    /// <summary>
    /// f sets the precision: Mm for the reference point, Dir for the direction vectors.
    /// </summary>
    private static XElement Point(string name, Vec3 v, Func<double, string> f) =>
        new(Ns + name,
            new XAttribute("X", f(v.X)),
            new XAttribute("Y", f(v.Y)),
            new XAttribute("Z", f(v.Z)));

    /// <summary>
    /// Three decimals, with trailing zeros dropped: 12.3456 becomes "12.346" and 12.5 stays "12.5".
    /// </summary>
    public static string Mm(double value) => Number(value, 3);

    /// <summary>
    /// Four decimals, for the components of direction vectors.
    /// </summary>
    public static string Dir(double value) => Number(value, 4);

    private static string Number(double value, int decimals)
    {
        double scale = Math.Pow(10, decimals);
        // The inner rounding to three places absorbs floating noise before rounding half away from
        // zero: a scaled value that lands just under 2000.5 is lifted to 2000.5, then rounds to
        // 2001, giving "2.001".
        double v = Math.Round(Math.Round(value * scale, 3), MidpointRounding.AwayFromZero);
        // Catches values that round to zero from either side, so -0.0004 gives "0" and never a
        // negative zero.
        if (v == 0) return "0";
        return (v / scale).ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
    }

    /// A stable GUID: the same file, member and copy always get the same one.
    public static string Guid(string sourceFileName, string partName,
        int singleMemberNumber, int copy)
    {
        // Changing the salt, any input field or their order changes every GUID a re-export
        // produces.
        const string salt = "truNC BTLx";
        byte[] hash = System.Security.Cryptography.SHA1.HashData(
            Encoding.UTF8.GetBytes(
                $"{salt}\n{sourceFileName}\n{partName}\n{singleMemberNumber}\n{copy}"));
        // SHA-1 gives 20 bytes; the first 16 form the GUID.
        var bytes = hash[..16];
        // Sets version 5 (name-based SHA-1) in byte 6 and the RFC 4122 variant in byte 8.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        var hex = Convert.ToHexString(bytes);
        // Upper-case hex in braces, grouped 8-4-4-4-12.
        return $"{{{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}}}";
    }

    /// XML 1.0 is narrower than the CLR's char: what it cannot hold becomes '?'.
    private static string Text(string s) =>
        new((s ?? "").Select(c => XmlConvert.IsXmlChar(c) ? c : '?').ToArray());
}
