/*
 * Settles the files an export would write over, before anything is written. Each file that
 * already exists is asked about in turn (Replace, Rename or Cancel, perhaps for all the rest);
 * then the files to rename are asked for new names in one list, each offered a free name such as
 * "plate (2).dxf". A name that cannot be used (blank, a character no file name may have, a file
 * that exists, or a name another file of this export takes) is asked for again with its problem,
 * until every name can be used or the user cancels.
 */
namespace truNC.Export;

/// <summary>The existing-file questions of an export.</summary>
public static class ExistingFiles
{
    public const string BlankText = "the name is empty";
    public const string BadCharacterText = "the name has a character a file name cannot have";
    public const string ExistsText = "a file of that name is already in the folder";
    public const string TakenText = "another file of this export has that name";

    /// <summary>
    /// The new name of each target to rename (a bare file name in the same folder); a target left
    /// out keeps its name and replaces the file. Null when the user cancels.
    /// </summary>
    public static Dictionary<ExportTarget, string>? Resolve(IReadOnlyList<ExportTarget> targets, IExistingFilesPrompt prompt)
    {
        var renames = new Dictionary<ExportTarget, string>();
        // A target with a blank folder is never written (ExportRun.Folder fails it), so it asks nothing.
        var existing = targets.Where(t => !string.IsNullOrWhiteSpace(t.Folder) && File.Exists(t.FullPath)).ToList();
        var toRename = new List<ExportTarget>();
        ExistingAnswer? forAll = null;
        // Each file is asked about with the number still to come; an answer "for all" is given to
        // the rest without asking.
        for (int i = 0; i < existing.Count; i++)
        {
            var answer = forAll ?? prompt.Ask(existing[i], existing.Count - i - 1);
            if (answer.ForAll) forAll = answer;
            if (answer.Action == ExistingAction.Cancel) return null;
            if (answer.Action == ExistingAction.Rename) toRename.Add(existing[i]);
        }
        if (toRename.Count == 0) return renames;

        // Names this export writes: every file that keeps its name, and each rename once given.
        var used = new HashSet<string>(targets.Except(toRename).Select(t => Path.GetFullPath(t.FullPath)), StringComparer.OrdinalIgnoreCase);
        var offered = new HashSet<string>(used, StringComparer.OrdinalIgnoreCase);
        var rows = toRename.Select(t => new RenameRow(t, Suggestion(t, offered), null!)).ToList();
        while (true)
        {
            var names = prompt.Rename(rows);
            if (names == null) return null;
            // Names are settled in list order, each against those settled before it: when two rows
            // are given one name, the first keeps it and the second is asked again as taken. Only
            // the rows with a problem come back, with the name given and why it cannot be used.
            var again = new List<RenameRow>();
            for (int i = 0; i < rows.Count; i++)
            {
                var target = rows[i].File;
                var name = WithExtension(names[i]?.Trim() ?? "", target);
                var problem = Problem(target, name, used);
                if (problem == null)
                {
                    renames[target] = name;
                    used.Add(Path.GetFullPath(Path.Combine(target.Folder, name)));
                }
                else again.Add(new RenameRow(target, name, problem));
            }
            if (again.Count == 0) return renames;
            rows = again;
        }
    }

    /// <summary>The first of "stem (2).ext", "stem (3).ext" … that is free, taken for this export.</summary>
    static string Suggestion(ExportTarget target, HashSet<string> taken)
    {
        var stem = Path.GetFileNameWithoutExtension(target.FileName);
        var ext = Path.GetExtension(target.FileName);
        for (int n = 2; ; n++)
        {
            var name = $"{stem} ({n}){ext}";
            var full = Path.GetFullPath(Path.Combine(target.Folder, name));
            if (!File.Exists(full) && taken.Add(full)) return name;
        }
    }

    /// <summary>The name with the target's extension, which the dialog says is kept.</summary>
    static string WithExtension(string name, ExportTarget target)
    {
        var ext = Path.GetExtension(target.FileName);
        return name.Length == 0 || name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? name : name + ext;
    }

    static string? Problem(ExportTarget target, string name, HashSet<string> used)
    {
        if (name.Length == 0) return BlankText;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return BadCharacterText;
        var full = Path.GetFullPath(Path.Combine(target.Folder, name));
        if (File.Exists(full)) return ExistsText;
        return used.Contains(full) ? TakenText : null;
    }
}
