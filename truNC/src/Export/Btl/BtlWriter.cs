/*
 * Turns part records into BTL text: a fixed header and [GENERAL] section, then for each part a
 * [PART] block with its copies' transformations and its processes, numbered from 1 within each
 * part. Lengths are written as 8-character whole numbers of 1/100 mm and directions as whole
 * millionths. Text values are quoted, with anything outside printable ASCII replaced. The whole
 * text is built in memory with CRLF line ends and written in one call, so a value that does not
 * fit its field throws before any file is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using truNC.Model;

namespace truNC.Export.Btl
{
    // The BTL part model: what one piece needs to be written as BTL.
    //
    // Each part is written with its copies, each copy carrying its own
    // transformation (origin plus X and Y direction), followed by the
    // part's processes in the given order.

    public sealed record BtlCopy(int Uid, Vec3 Origin, Vec3 X, Vec3 Y);

    public sealed record BtlProcess(string Key, IReadOnlyList<(string Name, double Value)> Parameters,
        string Comment)
    {
        public bool Through { get; init; }
    }

    /// <summary>
    /// COUNT comes from Copies.Count, and Length, Height and Width are written as millimetre values
    /// in 1/100 mm fields.
    /// </summary>
    public sealed record BtlPart(int SingleMemberNumber, string Designation, string Group, string Material,
        double Length, double Height, double Width,
        IReadOnlyList<BtlCopy> Copies, IReadOnlyList<BtlProcess> Processes);

    public sealed record BtlGeneral(DateTime ExportTime, string SourceFile, string ExportFile);

    public static class BtlWriter
    {
        public const string Colour = "R:255 G:168 B:0 A:100";

        public static void Write(string path, BtlGeneral general, IReadOnlyList<BtlPart> parts)
        {
            var sb = new StringBuilder();
            // Every line ends in CRLF whatever platform runs this, because the ending is appended
            // by hand rather than taken from the environment.
            void L(string line) { sb.Append(line); sb.Append("\r\n"); }

            L("VERSION: \"BTL V10.6\"");
            L("BUILD: \"10602\"");
            L("[GENERAL]");
            // Only the source file's name without folder or extension is kept: "frame.stp" gives
            // "frame".
            L("PROJECTNAME: " + Q(ProjectName(general.SourceFile)));
            // The invariant culture keeps the date and time digits and separators the same on
            // every machine.
            L("EXPORTDATE: " + Q(general.ExportTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            L("EXPORTTIME: " + Q(general.ExportTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
            L("EXPORTRELEASE: " + Q("truNC " + AppInfo.VersionText));
            L("LANGUAGE: \"en\"");
            L("RANGE: STANDARD");
            L("SCALEUNIT: 2");                        // coordinates carried in 1/100 mm
            L("COMPUTERNAME: " + Q(null));
            L("USER: " + Q(null));
            L("SOURCEFILE: " + Q(general.SourceFile));
            L("EXPORTFILE: " + Q(general.ExportFile));
            L("RECESS: AUTOMATIC");

            foreach (var part in parts)
            {
                L("[PART]");
                L("SINGLEMEMBERNUMBER: " + part.SingleMemberNumber.ToString(CultureInfo.InvariantCulture));
                L("ASSEMBLYNUMBER: " + Q(null));
                L("ORDERNUMBER: 0");
                L("DESIGNATION: " + Q(part.Designation));
                L("ANNOTATION: " + Q(null));
                L("STOREY: " + Q(null));
                L("GROUP: " + Q(part.Group));
                L("PACKAGE: " + Q(null));
                L("MATERIAL: " + Q(part.Material));
                L("TIMBERGRADE: " + Q(null));
                L("QUALITYGRADE: " + Q(null));
                L("COUNT: " + part.Copies.Count.ToString(CultureInfo.InvariantCulture));
                L("LENGTH: " + Length(part.Length));
                L("HEIGHT: " + Length(part.Height));
                L("WIDTH: " + Length(part.Width));
                L("");
                // Each copy gets a UID line and one TRANSFORMATION line: the origin written as
                // lengths and the X and Y axes written as directions.
                foreach (var c in part.Copies)
                {
                    L("UID: " + c.Uid.ToString(CultureInfo.InvariantCulture));
                    L($"TRANSFORMATION: OX:{Length(c.Origin.X)} OY:{Length(c.Origin.Y)} OZ:{Length(c.Origin.Z)} " +
                      $"XX:{Direction(c.X.X)} XY:{Direction(c.X.Y)} XZ:{Direction(c.X.Z)} " +
                      $"YX:{Direction(c.Y.X)} YY:{Direction(c.Y.Y)} YZ:{Direction(c.Y.Z)}");
                }
                L("REFERENCESIDE: SIDE: 2 ALIGN: NO ");
                // Process numbering restarts at 1 for every part.
                int ident = 1;
                foreach (var p in part.Processes)
                {
                    L("PROCESSKEY: " + p.Key);
                    // Every parameter value goes through Length, so each one is written as an
                    // 8-character field in 1/100 mm.
                    L("PROCESSPARAMETERS: " + string.Join(" ", p.Parameters.Select(x => x.Name + ":" + Length(x.Value))));
                    L("PROCESSIDENT: " + ident++.ToString(CultureInfo.InvariantCulture));
                    L("PROCESSINGQUALITY: AUTOMATIC");
                    L("COMMENT: " + Q(p.Comment));
                }
            }
            // ASCII loses nothing here, because Q has already replaced every character outside
            // space to '~' in the quoted texts.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(sb.ToString()));
        }

        public static string ProjectName(string sourceFile) => Path.GetFileNameWithoutExtension(sourceFile);

        /// Mm value: 1/100 mm field, 8 digits, rounded to a whole 1/100 mm.
        public static string Length(double value) => Field(value, 100);

        /// Run-out direction: 1/1000000 field.
        public static string Direction(double value) => Field(value, 1_000_000);

        // Rounded to 3 decimals first to absorb floating-point residue
        // before the final rounding to a whole unit.
        private static string Field(double value, double factor)
        {
            // 12.345 mm times 100 is 1234.5; rounding to 3 decimals first turns a product like
            // 1234.4999999999 into 1234.5, and rounding away from zero then gives 1235, written
            // "00001235". A negative value gets a sign and 7 digits: -12.34 gives "-0001234".
            var s = ((long)Math.Round(Math.Round(value * factor, 3), MidpointRounding.AwayFromZero))
                .ToString("00000000;-0000000", CultureInfo.InvariantCulture);
            // Eight characters allow at most 999999.99 mm and at least -99999.99 mm; 1000000 mm
            // gives "100000000", which throws.
            if (s.Length > 8)
                throw new InvalidOperationException($"{value} does not fit a BTL value of 8 characters (RANGE STANDARD).");
            return s;
        }

        private static string Q(string? text)
        {
            // Null, empty and blank texts all become a quoted single space, the form every empty
            // field in the file takes.
            if (string.IsNullOrWhiteSpace(text)) return "\" \"";
            // A double quote becomes an apostrophe, and control characters or anything above '~'
            // become '?': "Länge" is written "L?nge".
            var safe = text!.Select(c => c == '"' ? '\'' : c < ' ' || c > '~' ? '?' : c).ToArray();
            return '"' + new string(safe) + '"';
        }
    }
}
