/*
 * Part of the small replacement for the CADability library, written for truNC.
 * Reads the exchange structure of a STEP file (ISO 10303-21): the DATA section's instances, each
 * #id = TYPE(parameters); or, for a complex instance, #id = (TYPE_A(...) TYPE_B(...));. A
 * parameter is a string ('it''s' reads as it's), a number, an enumeration (.T.), a reference
 * (#12), unset ($), derived (*), a list in parentheses or a typed value such as
 * LENGTH_MEASURE(25.4). Strings are kept as written, apart from the doubled quote. Text that does
 * not follow this grammar throws a StepSyntaxException saying where.
 */
using System.Globalization;
using System.Text;

namespace CADability.GeoObject
{
    internal sealed class StepSyntaxException : Exception
    {
        public StepSyntaxException(string message) : base(message) { }
    }

    /// <summary>A reference to another instance.</summary>
    internal readonly record struct StepRef(int Id);

    /// <summary>An enumeration value such as .T. or .MILLI.</summary>
    internal sealed record StepEnum(string Name);

    /// <summary>A typed parameter such as LENGTH_MEASURE(25.4).</summary>
    internal sealed record StepTyped(string Type, List<object> Parameters);

    /// <summary>One instance: one record (Type, Parameters) for a simple instance, several for a complex one.</summary>
    internal sealed class StepInstance
    {
        public StepInstance(int id, List<StepTyped> records) { Id = id; Records = records; }
        public int Id { get; }
        public List<StepTyped> Records { get; }
        /// <summary>The type of a simple instance, or null for a complex one.</summary>
        public string Type => Records.Count == 1 ? Records[0].Type : null;
        public List<object> Parameters => Records[0].Parameters;
        /// <summary>The parameters of the record of that type, or null.</summary>
        public List<object> Part(string type) => Records.FirstOrDefault(r => r.Type == type)?.Parameters;
    }

    internal sealed class StepParser
    {
        private readonly string text;
        private int pos;

        private StepParser(string text) { this.text = text; }

        /// <summary>Every instance of the DATA sections, by id.</summary>
        public static Dictionary<int, StepInstance> Parse(string text)
        {
            var parser = new StepParser(text);
            var instances = new Dictionary<int, StepInstance>();
            parser.Expect("ISO-10303-21");
            parser.Expect(";");
            bool data = false;
            while (true)
            {
                string keyword = parser.Keyword();
                if (keyword == "END-ISO-10303-21") break;
                if (keyword == "DATA")
                {
                    // DATA may carry parameters in later editions: DATA('name', ('schema'));
                    parser.Skip();
                    if (parser.Peek() == '(') parser.Parameters();
                    parser.Expect(";");
                    data = true;
                    while (true)
                    {
                        parser.Skip();
                        if (parser.Peek() != '#') break;
                        var instance = parser.Instance();
                        instances[instance.Id] = instance;
                    }
                    parser.Expect("ENDSEC");
                    parser.Expect(";");
                }
                else if (keyword == "HEADER")
                {
                    parser.Expect(";");
                    while (true)
                    {
                        string entity = parser.Keyword();
                        if (entity == "ENDSEC") break;
                        parser.Parameters();
                        parser.Expect(";");
                    }
                    parser.Expect(";");
                }
                else throw parser.Error("a section (HEADER or DATA) expected, found " + keyword);
            }
            if (!data) throw parser.Error("no DATA section");
            return instances;
        }

        private StepInstance Instance()
        {
            pos++; // '#'
            int id = (int)Integer();
            Expect("=");
            Skip();
            var records = new List<StepTyped>();
            if (Peek() == '(')
            {
                pos++;
                while (true)
                {
                    Skip();
                    if (Peek() == ')') { pos++; break; }
                    string type = Keyword();
                    records.Add(new StepTyped(type, Parameters()));
                }
            }
            else
            {
                string type = Keyword();
                records.Add(new StepTyped(type, Parameters()));
            }
            Expect(";");
            if (records.Count == 0) throw Error("an empty complex instance #" + id);
            return new StepInstance(id, records);
        }

        /// <summary>A parenthesised parameter list.</summary>
        private List<object> Parameters()
        {
            Expect("(");
            var list = new List<object>();
            Skip();
            if (Peek() == ')') { pos++; return list; }
            while (true)
            {
                list.Add(Value());
                Skip();
                char c = Peek();
                pos++;
                if (c == ')') return list;
                if (c != ',') throw Error("',' or ')' expected");
            }
        }

        private object Value()
        {
            Skip();
            char c = Peek();
            switch (c)
            {
                case '\'': return String();
                case '"':
                    int close = text.IndexOf('"', pos + 1);
                    if (close < 0) throw Error("unclosed binary");
                    string binary = text.Substring(pos + 1, close - pos - 1);
                    pos = close + 1;
                    return binary;
                case '#': pos++; return new StepRef((int)Integer());
                case '$': pos++; return null;
                case '*': pos++; return new StepEnum("*");
                case '(': return Parameters();
                case '.':
                    int end = text.IndexOf('.', pos + 1);
                    if (end < 0) throw Error("unclosed enumeration");
                    var name = text.Substring(pos + 1, end - pos - 1).Trim().ToUpperInvariant();
                    pos = end + 1;
                    return new StepEnum(name);
            }
            if (char.IsDigit(c) || c == '-' || c == '+') return Number();
            if (char.IsLetter(c) || c == '_')
            {
                string type = Keyword();
                return new StepTyped(type, Parameters());
            }
            throw Error($"unexpected '{c}'");
        }

        private string String()
        {
            var s = new StringBuilder();
            pos++;
            while (true)
            {
                if (pos >= text.Length) throw Error("unclosed string");
                char c = text[pos++];
                if (c == '\'')
                {
                    if (pos < text.Length && text[pos] == '\'') { s.Append('\''); pos++; continue; }
                    return s.ToString();
                }
                s.Append(c);
            }
        }

        private double Number()
        {
            int start = pos;
            while (pos < text.Length && (char.IsDigit(text[pos]) || "+-.eE".Contains(text[pos]))) pos++;
            if (!double.TryParse(text.AsSpan(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                throw Error("bad number " + text.Substring(start, pos - start));
            return v;
        }

        private double Integer()
        {
            Skip();
            int start = pos;
            while (pos < text.Length && char.IsDigit(text[pos])) pos++;
            if (start == pos) throw Error("a number expected");
            return double.Parse(text.AsSpan(start, pos - start), CultureInfo.InvariantCulture);
        }

        private string Keyword()
        {
            Skip();
            int start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '-')) pos++;
            if (start == pos) throw Error("a keyword expected");
            return text.Substring(start, pos - start).ToUpperInvariant();
        }

        private void Expect(string token)
        {
            Skip();
            if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0)
                throw Error($"'{token}' expected");
            pos += token.Length;
        }

        private char Peek() => pos < text.Length ? text[pos] : throw Error("unexpected end of file");

        /// <summary>Skips white space and comments.</summary>
        private void Skip()
        {
            while (pos < text.Length)
            {
                if (char.IsWhiteSpace(text[pos])) pos++;
                else if (text[pos] == '/' && pos + 1 < text.Length && text[pos + 1] == '*')
                {
                    int end = text.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                    pos = end < 0 ? text.Length : end + 2;
                }
                else break;
            }
        }

        private StepSyntaxException Error(string what)
        {
            int line = 1;
            for (int i = 0; i < Math.Min(pos, text.Length); i++) if (text[i] == '\n') line++;
            return new StepSyntaxException($"{what} at line {line}");
        }
    }
}
