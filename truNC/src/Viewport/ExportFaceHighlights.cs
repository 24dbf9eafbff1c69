/*
 * Works out which (part, face) pairs get a red export-face marker for the current frame. When the
 * show-all toggle is on, each drawn part contributes its chosen face, or else a computed default
 * face. The picked face from the face-selection state is then added for its part. Default faces
 * are costly to derive, so they are remembered per part and per `DefaultNearer` setting until
 * `Clear` is called.
 */
using System.Collections.Generic;
using System.Linq;
using truNC.Export;
using truNC.Model;
using truNC.ViewModels;

namespace truNC.Viewport;

/// <summary>
/// The faces Show Export Faces paints red this frame: the PER-FACE view toggle's faces
/// (the user's chosen export faces), and the FACE PICKED in Select Export Faces — whatever the chosen set is. Off,
/// none; default faces are computed only when asked for and then remembered.
/// </summary>
public sealed class ExportFaceHighlights
{
    /// <summary>The status line while the mode is on — shared by both routes that switch it on (the toolbar button
    /// and the Log menu's “Export Faces…”).</summary>
    public const string ActiveStatusText = "Show Export Faces active";

    /// <summary>
    /// Keyed by node and the `DefaultNearer` flag, so flipping that flag derives new defaults
    /// rather than reusing the other side's. The `int?` value also remembers a null result, so a
    /// part with no default face is not recomputed on each call.
    /// </summary>
    private readonly Dictionary<(AssemblyNode Part, bool Nearer), int?> _defaults = new();

    /// <summary>Drop the remembered default faces (they are derived from the model), so they are derived again on the
    /// next request.</summary>
    public void Clear() => _defaults.Clear();

    /// <summary>
    /// The (part, face) pairs to highlight, in drawn order; each face is its chosen export face, falling back to the
    /// default export face, falling back to none. <paramref name="showAll"/> is the View-menu toggle; <paramref
    /// name="faces"/> is Select Export Faces' state — its picked face of its active part, which is painted too, so the
    /// part's whole chosen set stays visible while another face is being pondered. No model gives an empty list.
    /// </summary>
    public IReadOnlyList<(TreeNodeViewModel Part, int Face)> For(MainViewModel vm, IReadOnlyList<TreeNodeViewModel> drawn,
        bool showAll, FaceSelection faces)
    {
        var result = new List<(TreeNodeViewModel Part, int Face)>();
        var model = vm.Model;
        // With no model loaded, nothing is highlighted, not even the picked face.
        if (model is null) return result;
        if (showAll)
            foreach (var part in drawn)
            {
                if (Current(model, part) is { } chosen) result.Add((part, chosen));
            }
        // The reference check keeps each part to one entry. If show-all already added the picked
        // part, that entry keeps its chosen or default face, and the picked face is not appended.
        if (faces.IsActive && faces.Part is { } picked && faces.CurrentFace is { } current && !result.Any(r => ReferenceEquals(r.Part, picked)))
            result.Add((picked, current));   // when the part is in Drawing too, it is highlighted once, not twice
        return result;
    }

    /// <summary>The TopPanel caption: how many export faces are being marked.</summary>
    public static string Caption(int highlighted) =>
        $"Show Export Faces on · {highlighted} export face{(highlighted == 1 ? "" : "s")} highlighted red";

    private int? Current(CadModel model, TreeNodeViewModel part)
    {
        // Assemblies and parts without geometry never get a face, chosen or default.
        if (part.IsAssembly || part.Node.Geometry is not { } geometry) return null;
        if (model.ExportFaces.Chosen(part.FileName) is { } chosen) return chosen;
        var nearer = model.ExportFaces.DefaultNearer;
        // The first lookup for a (node, nearer) pair computes and stores the default. Later calls
        // for the same pair read it back, even when the stored value is null.
        if (!_defaults.TryGetValue((part.Node, nearer), out var face))
            _defaults[(part.Node, nearer)] = face = ExportFaces.Default(geometry.Brep, nearer);
        return face;
    }
}
