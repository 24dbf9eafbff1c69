/*
 * Holds the state of the export-face mode for one MainViewModel. Start turns the mode on and may
 * pick the selected part, PickPart, PickFaceAt and PickFace act within it, and End turns it off
 * and hands back the earlier selection. The chosen face itself is stored in the model's
 * ExportFaces, so ending the mode does not undo it. Picks made while inactive, or without a part
 * that has geometry, do nothing.
 */
using truNC.Export;
using truNC.Model;

namespace truNC.ViewModels;

/// <summary>
/// Choosing a part's export face: while active, one part is picked and one of its flat faces can be chosen as the face it is exported on.
/// </summary>
public sealed class FaceSelection
{
    public const string ActiveStatusText = "Face selection active";
    public const string PickAPartText = "Face selection: click a part in the 3D view or in the tree";
    public const string NotAnAssemblyText = "Pick a part, not an assembly";
    public const string OtherPartsHiddenText = "Other parts hidden";

    readonly MainViewModel _vm;
    /// <summary>
    /// The selection at Start, kept so End can hand it back; End clears it.
    /// </summary>
    TreeNodeViewModel? _before;

    public FaceSelection(MainViewModel vm) => _vm = vm;

    public bool IsActive { get; private set; }

    /// <summary>
    /// The part whose export face is being chosen; null until one is picked.
    /// </summary>
    public TreeNodeViewModel? Part { get; private set; }

    /// <summary>
    /// Why the last pick did not take; null while there is nothing to say.
    /// </summary>
    public string? Notice { get; private set; }

    /// <summary>
    /// The part's export face as ExportFaces.Current gives it; null without a part with geometry or without a model.
    /// </summary>
    public int? CurrentFace => Part?.Node.Geometry is { } geometry && _vm.Model is { } model
        ? ExportFaces.Current(model, Part!.FileName, geometry.Brep)
        : null;

    /// <summary>
    /// True only when the model holds an explicit choice for the part; a default face alone leaves
    /// it false, and Caption words the two cases differently.
    /// </summary>
    public bool IsChosen => Part != null && _vm.Model?.ExportFaces.Chosen(Part.FileName) != null;

    /// <summary>
    /// The status text: the part and its export face, with any notice in front.
    /// </summary>
    public string Caption
    {
        get
        {
            string caption;
            if (Part == null)
            {
                caption = PickAPartText;
            }
            else if (CurrentFace is not { } face)
            {
                caption = Part.Name + " has no flat face, so it has no export face · " + OtherPartsHiddenText;
            }
            else if (IsChosen)
            {
                // Face indexes are zero-based, so face 0 is shown as Face #1.
                caption = $"{Part.Name} · Face #{face + 1} selected as export face (highlighted red) · {OtherPartsHiddenText}";
            }
            else
            {
                caption = $"{Part.Name} · Face #{face + 1} is the export face (default, highlighted red) · {OtherPartsHiddenText} · Click a flat face to choose another";
            }
            return Notice == null ? caption : Notice + " · " + caption;
        }
    }

    /// <summary>
    /// Turns the mode on, remembering the selection; a selected part that is not an assembly is picked right away.
    /// </summary>
    public void Start()
    {
        IsActive = true;
        _before = _vm.Selected;
        Part = null;
        Notice = null;
        // An assembly is not passed on here, so the user is asked to pick a part instead of seeing
        // a refusal notice.
        if (_vm.Selected is { IsAssembly: false } part)
        {
            PickPart(part);
        }
    }

    /// <summary>
    /// Picks a part; Notice says why an assembly, an unchecked part or a part without a solid is refused.
    /// </summary>
    public void PickPart(TreeNodeViewModel? node)
    {
        if (!IsActive)
        {
            return;
        }
        // Part is cleared first, so a refused pick leaves no part picked rather than the earlier
        // one; a null node clears both Part and Notice.
        Part = null;
        // The arms are tested in order, so an unchecked assembly gets the assembly notice.
        Notice = node switch
        {
            null => null,
            { IsAssembly: true } => NotAnAssemblyText,
            { IsChecked: not true } => node.Name + " is unchecked: check it to choose its export face",
            { Node.Geometry: null } => node.Name + " has no solid, so it has no export face",
            _ => null,
        };
        if (node != null && Notice == null)
        {
            Part = node;
        }
    }

    /// <summary>
    /// Picks the flat face at a point on the part; a pick off any flat face sets Notice instead.
    /// </summary>
    public void PickFaceAt(Vec3 point)
    {
        if (Part?.Node.Geometry is not { } geometry)
        {
            return;
        }
        if (ExportFaces.FaceAt(geometry.Brep, point) is not { } face)
        {
            Notice = ExportFaces.NotFlatText;
            return;
        }
        PickFace(face);
    }

    /// <summary>
    /// ExportFaces.Choose through the model.
    /// </summary>
    public void PickFace(int faceIndex)
    {
        if (Part?.Node.Geometry is null ||
            _vm.Model is not { } model)
        {
            return;
        }
        // Choose is given the part's copies from CopiesOf; its result becomes Notice, so a null
        // result clears any earlier notice.
        Notice = ExportFaces.Choose(model, Part.FileName, ExportFaces.CopiesOf(model, Part.Node), faceIndex);
    }

    /// <summary>
    /// Turns the mode off and returns what was selected before it started.
    /// </summary>
    public TreeNodeViewModel? End()
    {
        TreeNodeViewModel? before = _before;
        IsActive = false;
        Part = null;
        Notice = null;
        _before = null;
        return before;
    }
}
