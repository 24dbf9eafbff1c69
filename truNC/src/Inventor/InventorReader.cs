/*
 * Reads a part or assembly file through the Apprentice COM server and turns it into a CadModel of
 * placed solid bodies. Read runs one Session on its own STA thread and waits for it to finish. The
 * Session walks assembly occurrences recursively and composes each placement with its parent's. It
 * caches each part file's bodies by file name, so a part placed many times is read only once.
 * Along the way it gathers skipped counts, missing references, notes on hidden bodies, and
 * materials and descriptions keyed by node name.
 */
using System.Runtime.InteropServices;
using truNC.Model;

namespace truNC.Inventor;

/// <summary>
/// Reads Inventor part and assembly files through the Inventor Apprentice
/// Server, on a dedicated STA thread.
/// </summary>
public sealed class InventorReader : IModelReader
{
    public string FileTypeName => "Inventor files";

    public IReadOnlyList<string> Extensions { get; } = [".ipt", ".iam"];

    public CadModel Read(string path)
    {
        // Checking availability first gives a plain message before any thread or COM object is
        // created.
        string? blocker = ApprenticeAvailability.Problem();
        if (blocker != null) throw new InventorReadException(blocker);

        // The thread writes these captured locals, and Join makes its writes visible here.
        CadModel? model = null;
        Exception? error = null;
        // Apprentice is a COM server; the whole session gets its own STA thread.
        var thread = new Thread(() =>
        {
            try { model = new Session(path).Read(); }
            catch (Exception ex) { error = ex; }
        })
        { IsBackground = true, Name = "Apprentice reader" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the caller, so Read is synchronous even though the work runs on another
        // thread.
        thread.Join();

        // Exceptions that already carry a user-facing message are rethrown unchanged; any other
        // failure is wrapped with the file name.
        if (error is InventorReadException) throw error;
        if (error != null)
            throw new InventorReadException(
                $"Apprentice Server could not read {Path.GetFileName(path)}: {error.Message}");
        // When no error was captured, Session.Read returned normally, so model is set.
        return model!;
    }

    // Document type constants (kPartDocumentObject, kAssemblyDocumentObject).
    const int PartDocument = 12290;
    const int AssemblyDocument = 12291;
    const double MmPerCm = 10.0;

    static readonly Dictionary<int, string> LengthUnits = new()
    {
        [11268] = "centimetre",
        [11269] = "millimetre",
        [11270] = "metre",
        [11271] = "micron",
        [11272] = "inch",
        [11273] = "foot",
        [11274] = "yard",
        [11275] = "mile",
    };

    /// <summary>
    /// Returns a named value from the "Design Tracking Properties" set, or null when that value is
    /// blank, whitespace or cannot be read for any reason.
    /// </summary>
    static string? Property(dynamic doc, string name)
    {
        try
        {
            string? value = doc.PropertySets["Design Tracking Properties"][name].Value?.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception) { return null; }
    }

    /// <summary>One reading; holds the state shared across parts.</summary>
    sealed class Session
    {
        readonly string path;
        /// <summary>
        /// Per-file cache: part file name (compared case-insensitively) maps to the part's number,
        /// material, description, unplaced body data and its count of non-solid bodies.
        /// </summary>
        readonly Dictionary<string, (string? Name, string? Material, string? Description,
            IReadOnlyList<InventorGeometry.PartData> Bodies, int Skipped)> _parts =
            new(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _notes = [];
        /// <summary>
        /// Missing references are collected across the whole tree, so one error can list every
        /// absent file, sorted and without duplicates.
        /// </summary>
        readonly SortedSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by node name; each name keeps a sorted set of distinct values, because one name
        /// may carry several materials or descriptions.
        /// </summary>
        readonly Dictionary<string, SortedSet<string>> _materials = new(StringComparer.Ordinal);
        readonly Dictionary<string, SortedSet<string>> _descriptions = new(StringComparer.Ordinal);
        int _skipped;

        public Session(string path) => this.path = path;

        public CadModel Read()
        {
            dynamic app = Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid(ApprenticeAvailability.Clsid), true))!;
            dynamic? doc = null;
            try
            {
                doc = app.Open(path);
                int type = (int)doc.DocumentType;
                int lengthUnits = (int)doc.UnitsOfMeasure.LengthUnits;

                AssemblyNode root;
                if (type == PartDocument)
                {
                    // standalone is true here, so an empty part raises an error rather than being
                    // counted as skipped.
                    AssemblyNode? only = PartNode(doc, Placement.Identity, standalone: true);
                    if (only == null) throw new InventorReadException("The part holds no solids.");
                    root = only;
                }
                else if (type == AssemblyDocument)
                {
                    List<AssemblyNode> nodes = Occurrences(doc.ComponentDefinition.Occurrences, Placement.Identity);
                    // The check runs only after the full walk, so the user sees every missing file
                    // at once instead of only the first.
                    if (_missing.Count > 0)
                        throw new InventorReadException(
                            $"{Path.GetFileName(path)} uses files that were not found:\n  "
                            + string.Join("\n  ", _missing)
                            + "\nPut them next to the assembly (or where the assembly expects them) "
                            + "and open it again.");
                    if (nodes.Count == 0) throw new InventorReadException("The assembly holds no solids.");
                    root = AssemblyNode.Assembly(Property(doc, "Part Number"), nodes);
                }
                else throw new InventorReadException(
                    $"{Path.GetFileName(path)} is not an Inventor part or assembly.");

                // An unrecognised units code gives a null unit name rather than an error.
                return new CadModel(path, [root], _skipped,
                    LengthUnits.GetValueOrDefault(lengthUnits), _materials, _descriptions, _notes);
            }
            finally
            {
                // Close, then release the COM objects.
                if (doc != null)
                {
                    // The document is closed before its COM reference is released, and a failing
                    // Close does not stop the release.
                    try { doc.Close(); } catch { }
                    Marshal.FinalReleaseComObject(doc);
                }
                try { app.Close(); } catch { }
                Marshal.FinalReleaseComObject(app);
            }
        }

        /// <summary>
        /// Returns one node per visible occurrence that yields solids. COM collections are 1-based,
        /// hence the loop from 1 to Count.
        /// </summary>
        List<AssemblyNode> Occurrences(dynamic occurrences, Placement parent)
        {
            var nodes = new List<AssemblyNode>();
            int count = (int)occurrences.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic occurrence = occurrences.Item(i);
                // Suppressed occurrences are dropped without adding to the skipped count.
                if ((bool)occurrence.Suppressed) continue;    // hidden or excluded
                dynamic descriptor = occurrence.ReferencedDocumentDescriptor;
                if ((bool)descriptor.ReferenceMissing)
                {
                    _missing.Add((string)descriptor.FullDocumentName);
                    continue;
                }
                // The occurrence's local transformation is scaled by MmPerCm and then composed
                // onto the parent placement, so nested parts end up in root coordinates.
                Placement placement = parent.Then(Placement.FromInventor(occurrence.Transformation, MmPerCm));
                int definitionType = (int)occurrence.DefinitionDocumentType;
                if (definitionType == PartDocument)
                {
                    AssemblyNode? node = PartNode(occurrence.Definition.Document, placement, standalone: false);
                    if (node != null) nodes.Add(node);
                }
                else if (definitionType == AssemblyDocument)
                {
                    // Sub-assemblies recurse with the composed placement, and a sub-assembly that
                    // yields nothing is dropped without being counted.
                    List<AssemblyNode> subNodes = Occurrences(occurrence.Definition.Occurrences, placement);
                    if (subNodes.Count > 0)
                    {
                        AssemblyNode group = AssemblyNode.Assembly(
                            Property(occurrence.Definition.Document, "Part Number"), subNodes);
                        nodes.Add(group);
                    }
                }
                else _skipped++;
            }
            return nodes;
        }

        AssemblyNode? PartNode(dynamic partDoc, Placement placement, bool standalone)
        {
            string fileName = (string)partDoc.FullFileName;
            // On a cache miss the bodies are read once, unplaced. Later occurrences of the same
            // file only place the cached data.
            if (!_parts.TryGetValue(fileName, out var part))
            {
                var bodies = new List<dynamic>();
                int nonSolid = 0;
                dynamic surfaceBodies = partDoc.ComponentDefinition.SurfaceBodies;
                for (int i = 1; i <= (int)surfaceBodies.Count; i++)
                {
                    dynamic body = surfaceBodies.Item(i);
                    // Bodies that are not solid are counted as skipped.
                    if ((bool)body.IsSolid) bodies.Add(body);
                    else nonSolid++;
                }

                string? partNumber = Property(partDoc, "Part Number");
                string name = partNumber ?? Path.GetFileName(fileName);
                var mapped = new List<InventorGeometry.PartData>();
                for (int i = 0; i < bodies.Count; i++)
                {
                    // The message names the body, e.g. "solid body 2 of 3" when there are three
                    // solids.
                    string what = bodies.Count == 1 ? "its solid body"
                        : $"solid body {i + 1} of {bodies.Count}";
                    // A failing body aborts the whole read. An InventorReadException passes
                    // through unwrapped.
                    try { mapped.Add(InventorGeometry.Read(bodies[i])); }
                    catch (Exception ex) when (ex is not InventorReadException)
                    {
                        throw new InventorReadException(
                            $"{name}: {what} could not be read ({ex.Message}). Nothing is shown.");
                    }
                    // Because this runs only on a cache miss, a hidden body is noted once per part
                    // file, not once per placement.
                    if (!(bool)bodies[i].Visible)
                        _notes.Add($"{name}: {what} is hidden in Inventor; it is included.");
                }
                part = (partNumber, (string?)Property(partDoc, "Material"),
                    (string?)Property(partDoc, "Description"), mapped, nonSolid);
                _parts[fileName] = part;
            }
            // This is added on every placement. For example, a part with one non-solid body that
            // is placed three times adds 3.
            _skipped += part.Skipped;
            if (part.Bodies.Count == 0)
            {
                if (!standalone) _skipped++;   // a part with no solids is skipped-with-count
                return null;
            }
            // A single solid becomes a leaf node. Several solids become a group of leaves that
            // share the part's name and placement.
            AssemblyNode node = part.Bodies.Count == 1
                ? AssemblyNode.Part(part.Name, InventorGeometry.Place(part.Bodies[0], placement))
                : AssemblyNode.Assembly(part.Name, part.Bodies
                    .Select(b => AssemblyNode.Part(part.Name, InventorGeometry.Place(b, placement)))
                    .ToList());
            Remember(_materials, node.Name, part.Material);
            Remember(_descriptions, node.Name, part.Description);
            return node;
        }

        /// <summary>
        /// Creates the set on a name's first value. Null values are ignored, so names without a
        /// value get no entry.
        /// </summary>
        static void Remember(Dictionary<string, SortedSet<string>> byName, string name, string? value)
        {
            if (value == null) return;
            if (!byName.TryGetValue(name, out var set))
                byName[name] = set = new SortedSet<string>(StringComparer.Ordinal);
            set.Add(value);
        }
    }
}
