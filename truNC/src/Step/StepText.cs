/*
 * Parses the DATA section of a STEP Part 21 text into a map from entity id to the entity's text,
 * then answers questions by following '#' references through that map. Parse walks the text one
 * character at a time. It tracks only whether it is inside a quoted string, and it ends a
 * statement at each ';' found outside one. Every query uses the private helpers TypeOf, Refs and
 * Strings, which read an entity's type name, its referenced ids and its unescaped strings straight
 * from the text. Product names are the shared key: materials, descriptions and hidden-part paths
 * all reach a PRODUCT, either through ProductNameOf or through its name attribute.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace truNC.Step;

/// <summary>
/// Reads a STEP Part 21 file as what it is — entities by id, their strings and
/// references — and with no opinion about truNC or Inventor.
///
/// What the file says about units and names is then just a fact about the file,
/// so the program reads it the same way whoever wrote the file.
/// </summary>
public sealed class StepText
{
    // One statement of Part 21's general sections. Within a statement a STEP
    // string is always escaped ('') and a multi-line comment is always
    // /* … */, so finding these needs no grammar at all.
    private static readonly Regex Ref = new(@"#(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the body of the string with its doubled quotes still doubled; Strings turns each
    /// '' back into a single quote.
    /// </summary>
    private static readonly Regex QuotedString = new(@"'((?:[^']|'')*)'", RegexOptions.Compiled);
    /// <summary>
    /// Maps each entity id to everything after '=' in its statement, trimmed; Parse fills it once
    /// and everything else only reads it.
    /// </summary>
    private readonly Dictionary<int, string> _entities;

    private StepText(Dictionary<int, string> entities) => _entities = entities;

    public int Count => _entities.Count;

    public static StepText Read(string path) => Parse(File.ReadAllText(path));

    public static StepText Parse(string text)
    {
        var entities = new Dictionary<int, string>();
        // Everything before DATA; is skipped; a text with no DATA; gives an empty store, so every
        // query then returns empty results or null.
        var start = text.IndexOf("DATA;", StringComparison.Ordinal);
        if (start < 0) return new StepText(entities);

        var statement = new StringBuilder();
        var inString = false;
        // start + 5 steps past the five characters of DATA;.
        for (var i = start + 5; i < text.Length; i++)
        {
            var ch = text[i];
            // Inside a string every character belongs to the statement, including ';' and line
            // breaks, so a ';' inside a name never ends the statement.
            if (inString)
            {
                statement.Append(ch);
                if (ch != '\'') continue;
                // A doubled quote is an escaped quote and keeps the string open; both characters
                // are kept so that Strings can unescape them later.
                if (i + 1 < text.Length && text[i + 1] == '\'')
                {
                    statement.Append('\'');
                    i++;
                }
                else inString = false;
                continue;
            }

            if (ch == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) break;
                // end + 1 points at the closing '/', and the loop's i++ then moves past it.
                i = end + 1;
                continue;
            }
            if (ch == '\'')
            {
                inString = true;
                statement.Append(ch);
                continue;
            }
            // Line breaks outside strings are dropped without putting a space in their place, so a
            // statement written over several lines is stored as one line.
            if (ch == '\r' || ch == '\n') continue;
            if (ch != ';')
            {
                statement.Append(ch);
                continue;
            }

            var entry = statement.ToString().Trim();
            statement.Clear();
            if (entry == "ENDSEC") break; // the DATA section's own terminator
            // Example: the statement #12 = PRODUCT('P1','Bracket','',(#3)); is stored under key 12
            // with the text PRODUCT('P1','Bracket','',(#3)).
            var eq = entry.IndexOf('=');
            // A statement that is not of the form #id = … is skipped, as is one whose id is not an
            // integer; when an id appears twice, the last statement wins.
            if (entry.StartsWith('#') && eq > 1 &&
                int.TryParse(entry.AsSpan(1, eq - 1).Trim(), out var id))
                entities[id] = entry[(eq + 1)..].Trim();
        }
        return new StepText(entities);
    }

    /// <summary>
    /// Returns null for an id the file never defines, so each caller can skip a dangling reference
    /// with a simple null test.
    /// </summary>
    public string? Entity(int id) => _entities.TryGetValue(id, out var e) ? e : null;

    private static string TypeOf(string entity)
    {
        // Returns the text before the first '(', upper-cased, so PRODUCT('a') gives PRODUCT; a
        // complex entity that starts with '(' gives an empty type and fails every type test.
        var paren = entity.IndexOf('(');
        return (paren < 0 ? entity : entity[..paren]).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Returns every #n in the order it appears, so callers pick attributes by position: the first
    /// reference in the list is the entity's first reference attribute.
    /// </summary>
    private static int[] Refs(string entity) =>
        Ref.Matches(entity).Select(m => int.Parse(m.Groups[1].Value)).ToArray();

    private static string[] Strings(string entity) =>
        QuotedString.Matches(entity).Select(m => m.Groups[1].Value.Replace("''", "'")).ToArray();

    // -----------------------------------------------------------------
    // The units the file declares
    //
    // Length is read from the representation contexts the file states its
    // shapes in. A file that declares none, or declares two different ones,
    // is left for the program to ask about.
    // -----------------------------------------------------------------

    /// <summary>The length unit the file declares, lower-cased; null when it
    /// declares none or declares more than one.</summary>
    public string? LengthUnit()
    {
        // Kept as a set, so several contexts that name the same unit still count as one.
        var units = new HashSet<string>();
        foreach (var entity in _entities.Values)
        {
            // One context per unit in practice, but the list is followed
            // rather than assumed.
            var assigned = Regex.Match(entity, @"GLOBAL_UNIT_ASSIGNED_CONTEXT\s*\(\s*\(([^)]*)\)",
                RegexOptions.IgnoreCase);
            if (!assigned.Success) continue;
            // Group 1 is the text inside the inner parentheses, which is the list of unit ids the
            // context assigns.
            foreach (var id in Refs(assigned.Groups[1].Value))
            {
                var unit = Entity(id);
                // The unit is tested by its text rather than its type, so a complex entity that
                // lists LENGTH_UNIT beside SI_UNIT still counts.
                if (unit is null || !unit.Contains("LENGTH_UNIT", StringComparison.OrdinalIgnoreCase)) continue;
                var name = UnitName(unit);
                if (name is not null) units.Add(name);
            }
        }
        // Example: one context with SI_UNIT(.MILLI.,.METRE.) and another with
        // CONVERSION_BASED_UNIT('INCH' give two names, and so the result is null.
        return units.Count == 1 ? units.First() : null;
    }

    private static string? UnitName(string unitEntity)
    {
        // A named unit: CONVERSION_BASED_UNIT('INCH' ...
        var named = Regex.Match(unitEntity, @"CONVERSION_BASED_UNIT\s*\(\s*'([^']*)'",
            RegexOptions.IgnoreCase);
        // Example: CONVERSION_BASED_UNIT('INCH',#5) gives inch.
        if (named.Success) return named.Groups[1].Value.Trim().ToLowerInvariant();

        // An SI unit: SI_UNIT($,.METRE.), SI_UNIT(.MILLI.,.METRE.) …
        var si = Regex.Match(unitEntity, @"SI_UNIT\s*\(\s*(\.[A-Z]+\.|\$)\s*,\s*\.([A-Z]+)\.\s*\)",
            RegexOptions.IgnoreCase);
        if (!si.Success) return null;
        // Example: SI_UNIT(.MILLI.,.METRE.) gives milli + metre = millimetre. In
        // SI_UNIT($,.METRE.) the prefix is $, which becomes empty, so the result is metre.
        var prefix = si.Groups[1].Value.Trim('.').ToLowerInvariant();
        return (prefix == "$" ? "" : prefix) + si.Groups[2].Value.ToLowerInvariant();
    }

    // -----------------------------------------------------------------
    // Material names, for STEP files that carry no shapes
    // -----------------------------------------------------------------

    // A PROPERTY_DEFINITION_REPRESENTATION says a DESCRIPTIVE_REPRESENTATION_ITEM
    // is the value of a PROPERTY_DEFINITION about a product definition. In AP203
    // that item is how a rolled part comes to carry the name of its material.
    public Dictionary<string, SortedSet<string>> MaterialsByProductName()
    {
        // Keys and values are compared ordinally, so names that differ only in case stay apart;
        // each set keeps its materials sorted, with duplicates collapsed.
        var materials = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (var entity in _entities.Values)
        {
            if (TypeOf(entity) != "PROPERTY_DEFINITION_REPRESENTATION") continue;
            // The first reference is read as the property definition and the second as its
            // representation.
            var pair = Refs(entity);
            if (pair.Length < 2) continue;
            var definition = Entity(pair[0]);
            var representation = Entity(pair[1]);
            if (definition is null || representation is null ||
                TypeOf(definition) != "PROPERTY_DEFINITION") continue;
            var def = Strings(definition);
            // The definition's second string must be material name, in any letter case; any other
            // property is skipped.
            if (def.Length < 2 ||
                !def[1].Equals("material name", StringComparison.OrdinalIgnoreCase)) continue;
            // The last reference of the property definition is taken as the product definition
            // that the property describes.
            var product = ProductNameOf(Refs(definition).LastOrDefault());
            if (product is null) continue;
            // The representation refers to more than its items, so only
            // DESCRIPTIVE_REPRESENTATION_ITEMs are used, each by its first string; an empty name
            // adds nothing.
            foreach (var id in Refs(representation))
            {
                var item = Entity(id);
                if (item is null || TypeOf(item) != "DESCRIPTIVE_REPRESENTATION_ITEM") continue;
                var name = Strings(item).FirstOrDefault() ?? "";
                if (name.Length == 0) continue;
                // A product name reached from several definitions collects the materials of all of
                // them into one set.
                if (!materials.TryGetValue(product, out var seen))
                    materials[product] = seen = new SortedSet<string>(StringComparer.Ordinal);
                seen.Add(name);
            }
        }
        return materials;
    }

    // -----------------------------------------------------------------
    // Descriptions, which under some conventions are notes
    //
    // Keyed by the product's name. A PRODUCT carries the description as a
    // string attribute directly:
    //   PRODUCT('id','name','description',$)
    // -----------------------------------------------------------------

    public Dictionary<string, SortedSet<string>> DescriptionsByProductName()
    {
        // Products that share a name pool their descriptions into one set; a blank description
        // adds nothing, so a name whose products have no description gets no key.
        var descriptions = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (var entity in _entities.Values)
        {
            if (TypeOf(entity) != "PRODUCT") continue;
            var attrs = Strings(entity);   // [id, name, description, ...]
            if (attrs.Length < 3 || string.IsNullOrWhiteSpace(attrs[2])) continue;
            var key = attrs[1];            // keyed by name (STEP "id" is like "PART_000")
            if (!descriptions.TryGetValue(key, out var seen))
                descriptions[key] = seen = new SortedSet<string>(StringComparer.Ordinal);
            seen.Add(attrs[2]);
        }
        return descriptions;
    }

    // -----------------------------------------------------------------
    // Which parts a designer switched off
    //
    // A file holds every part as a solid, shown or not. The ones that are off
    // are named by an INVISIBILITY through CONTEXT_DEPENDENT_OVER_RIDING_STYLED_ITEMs,
    // each saying "this whole chain of parts is off".
    //
    // Each is a path down the assembly, so it identifies a part inside a copy
    // no name could tell apart.
    // -----------------------------------------------------------------

    // Each path is a sequence of (product name, 0-based index among copies).
    public IReadOnlyList<IReadOnlyList<(string Name, int Copy)>> HiddenOccurrencePaths()
    {
        var paths = new List<IReadOnlyList<(string, int)>>();

        // ---- the items each invisibility names ----
        var invisibilities = _entities.Values
            .Where(e => TypeOf(e) == "INVISIBILITY")
            .SelectMany(Refs)
            .ToList();
        // With no INVISIBILITY there is nothing hidden, so the occurrence tables below are never
        // built.
        if (invisibilities.Count == 0) return paths;

        // Maps each occurrence id to its parent definition and its component definition, taken
        // from its first two references.
        var nauo = new Dictionary<int, (int Parent, int Component)>();
        foreach (var (id, entity) in _entities)
        {
            if (TypeOf(entity) != "NEXT_ASSEMBLY_USAGE_OCCURRENCE") continue;
            var r = Refs(entity);
            if (r.Length >= 2) nauo[id] = (r[0], r[1]);
        }

        // the shape representation relationship that places an occurrence → that occurrence
        var byRelationship = new Dictionary<int, int>();
        foreach (var entity in _entities.Values)
        {
            if (TypeOf(entity) != "CONTEXT_DEPENDENT_SHAPE_REPRESENTATION") continue;
            var r = Refs(entity);
            if (r.Length < 2) continue;
            // The second reference must be a PRODUCT_DEFINITION_SHAPE. Its last reference is kept
            // only when it is a known occurrence, so shapes that belong to plain product
            // definitions drop out.
            var pds = Entity(r[1]);
            if (pds is null || TypeOf(pds) != "PRODUCT_DEFINITION_SHAPE") continue;
            var definition = Refs(pds).LastOrDefault();
            if (nauo.ContainsKey(definition)) byRelationship[r[0]] = definition;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in invisibilities)
        {
            var item = Entity(id);
            if (item is null || TypeOf(item) != "CONTEXT_DEPENDENT_OVER_RIDING_STYLED_ITEM") continue;
            // The styled item's last parenthesised list is read as the chain of placement
            // relationships; cutting the text there leaves out its earlier references. Example:
            // …ITEM('',(#7),#9,#11,(#20,#21)) keeps only #20 and #21.
            var parenthesis = item.LastIndexOf('(');
            if (parenthesis < 0) continue;
            // References that place no occurrence are dropped, and each occurrence is counted
            // once.
            var chain = Refs(item[parenthesis..])
                .Where(byRelationship.ContainsKey)
                .Select(r => byRelationship[r])
                .Distinct()
                .ToList();
            if (chain.Count == 0) continue;
            var ordered = Order(chain, nauo);
            // A chain that is not one unbroken line down the assembly is skipped.
            if (ordered is null) continue;
            var path = ordered
                .Select(o => (ProductNameOf(nauo[o].Component) ?? "", CopyIndex(o, nauo)))
                .ToList();
            // Example key: Frame#0/Bolt#2. A part named by two styled items is therefore reported
            // once.
            var key = string.Join("/", path.Select(p => $"{p.Item1}#{p.Item2}"));
            if (seen.Add(key)) paths.Add(path);
        }

        return paths;
    }

    // The occurrences a chain passes through, topmost first.
    private static List<int>? Order(List<int> chain, Dictionary<int, (int Parent, int Component)> nauo)
    {
        // The top is the one occurrence whose parent is not another member's component. Example: A
        // places Frame under the root and B places Bolt in Frame; B's parent is A's component, so
        // A is the top and the result is [A, B].
        var top = chain.Where(o => !chain.Any(p => p != o && nauo[p].Component == nauo[o].Parent)).ToList();
        if (top.Count != 1) return null;           // not a single path
        var ordered = new List<int> { top[0] };
        while (ordered.Count < chain.Count)
        {
            var next = chain.FirstOrDefault(o =>
                !ordered.Contains(o) && nauo[o].Parent == nauo[ordered[^1]].Component);
            // FirstOrDefault gives 0 when nothing continues the chain, and that ends the chain as
            // not a single path.
            if (next == 0) return null;
            ordered.Add(next);
        }
        return ordered;
    }

    // Among copies of the same product directly under one parent, the occurrences
    // are kept in file order — the same order the model's own tree is built in —
    // so the number of earlier ones with that name is the copy's 0-based position.
    private int CopyIndex(int occurrence, Dictionary<int, (int Parent, int Component)> nauo)
    {
        var (parent, component) = nauo[occurrence];
        var name = ProductNameOf(component);
        // Copies are counted by entity id below this occurrence. Example: siblings #40, #42 and
        // #45 with the same name give #45 the copy index 2.
        return nauo.Count(kv => kv.Value.Parent == parent && kv.Key < occurrence &&
                                ProductNameOf(kv.Value.Component) == name);
    }

    private string? ProductNameOf(int productDefinitionId)
    {
        var definition = Entity(productDefinitionId);
        // The prefix tests accept any type name that begins with PRODUCT_DEFINITION or
        // PRODUCT_DEFINITION_FORMATION, and the first PRODUCT reached wins.
        if (definition is null || !TypeOf(definition).StartsWith("PRODUCT_DEFINITION", StringComparison.Ordinal))
            return null;
        foreach (var formId in Refs(definition))
        {
            var form = Entity(formId);
            if (form is null || !TypeOf(form).StartsWith("PRODUCT_DEFINITION_FORMATION", StringComparison.Ordinal))
                continue;
            foreach (var productId in Refs(form))
            {
                var product = Entity(productId);
                // PRODUCT('id','name','description', …) — the name is the second.
                if (product is not null && TypeOf(product) == "PRODUCT")
                    return Strings(product).Skip(1).FirstOrDefault() ?? Strings(product).FirstOrDefault();
            }
        }
        // Returns null when the chain of references to a PRODUCT breaks.
        return null;
    }
}
