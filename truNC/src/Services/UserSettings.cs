/*
 * Holds the per-user preferences as one mutable object that System.Text.Json writes to and reads
 * from settings.json. Load deserialises the file and then Normalize forces every value back onto
 * the choices defined here, so the rest of the program only ever sees known strings. Any failure
 * to load gives the defaults with CouldNotRead set. The preferences window edits a Clone, CopyFrom
 * carries the edits back onto the held object, and Save then writes it. Exports read
 * ExportOptions, which turns the string choices into a fresh record of flags.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using truNC.Export;
using truNC.Export.Btl;

namespace truNC.Services;

/// <summary>
/// The engine's settings. The specification requires that the program store a
/// small file of user preferences in a per-user data folder; this is that file,
/// and <see cref="DefaultFolder"/> is that folder.
///
/// Everything a user can change is a property with a default, so an absent key
/// or a corrupt file costs nothing: it reads as the defaults. Values are
/// normalised on load, so a hand-edited file cannot hold a choice the engine
/// does not offer.
/// </summary>
public sealed class UserSettings
{
    /// <summary>Overrides <see cref="DefaultFolder"/>. The test harness uses it
    /// so as not to write into, or read from, the real machine's settings.</summary>
    public const string FolderOverrideVariable = "TRUNC_TEST_SETTINGS_DIR";
    public const string FileName = "settings.json";

    // -----------------------------------------------------------------
    // Choices as strings, so the file reads as itself
    // -----------------------------------------------------------------

    public const string Btl106 = "10.6";
    /// <summary>
    /// BtlVersion holds either Btl106 or Btlx, and only Btlx makes ExportOptions pass BtlxVersion
    /// on; the other choice strings map to flags the same way, by a comparison with one of these
    /// constants.
    /// </summary>
    public const string Btlx = "BTLx";

    public const string DesignationTreeName = "TreeName";
    public const string DesignationText = "Text";

    public const string GrainMatchSection = "MatchSection";
    public const string GrainLongest = "Longest";

    public const string OrientAsk = "Ask";
    public const string OrientViewOnly = "ViewOnly";
    public const string OrientMovesBtl = "MovesBtl";

    public const string NameThenCode = "NameThenCode";
    public const string CodeThenName = "CodeThenName";
    public const string WeightZero = "Zero";
    public const string WeightSteel = "Steel7850";
    public const string FaceFurther = "Further";
    public const string FaceNearer = "Nearer";
    public const string MirrorFlipY = "FlipY";
    public const string MirrorFlipX = "FlipX";

    // -----------------------------------------------------------------
    // Defaults — one place, so this does not have to be true on three of them
    // -----------------------------------------------------------------

    /// <summary>The selection highlight's default colour.</summary>
    public const string DefaultHighlightColour = "#4F7BC4";

    public bool ShowSelectPartTip { get; set; } = true;
    public bool ShowDuplicatesMessage { get; set; } = true;
    public bool HideDuplicates { get; set; }
    public bool RenameBySlowDoubleClick { get; set; } = true;
    public string HighlightColour { get; set; } = DefaultHighlightColour;

    /// <summary>Good colour choices for the highlight.</summary>
    public static readonly IReadOnlyList<(string Name, string Colour)> HighlightPresets = new[]
    {
        ("Blue", "#4F7BC4"), ("Teal", "#3FA7A0"), ("Green", "#5BAF5B"),
        ("Amber", "#D9A23A"), ("Violet", "#9B6BD3"),
    };
    public bool FitOnOpen { get; set; } = true;
    /// <summary>
    /// Holds either ResetViewShown or ResetViewSelection, which are declared below; Normalize
    /// resets anything else to ResetViewShown.
    /// </summary>
    public string ResetViewFits { get; set; } = ResetViewShown;
    public bool ConfirmReplace { get; set; } = true;
    public bool ShowHiddenItems { get; set; } = true;
    /// <summary>Whether hidden items are exported as well as shown.</summary>
    public bool ExportHiddenItems { get; set; }
    public const string ResetViewShown = "Shown";
    public const string ResetViewSelection = "Selection";
    public bool SortTree { get; set; } = true;

    // ---- BTL --------------------------------------------------------
    public string BtlVersion { get; set; } = Btl106;
    /// <summary>
    /// Used only when BtlVersion is Btlx. Normalize keeps the value only when BtlxWriter.Versions
    /// lists it, and otherwise sets it back to BtlxWriter.DefaultVersion.
    /// </summary>
    public string BtlxVersion { get; set; } = BtlxWriter.DefaultVersion;
    public string BtlPrepend { get; set; } = "";
    public string BtlAppend { get; set; } = "";
    public string BtlDesignation { get; set; } = DesignationTreeName;
    /// <summary>
    /// Normalize turns a blank or null value here, and in BtlNoMaterial, back into NONE.
    /// </summary>
    public string BtlNoDescription { get; set; } = BtlExporter.None;
    public string BtlNoMaterial { get; set; } = BtlExporter.None;
    public string BtlGrain { get; set; } = GrainMatchSection;
    public string BtlOrient { get; set; } = OrientAsk;

    // ---- NC1 --------------------------------------------------------
    public string Nc1Prepend { get; set; } = "";
    public string Nc1Append { get; set; } = "";
    public string Nc1ProfileOrder { get; set; } = NameThenCode;
    public string Nc1WeightPerMetre { get; set; } = WeightZero;

    // ---- DXF --------------------------------------------------------
    public string DxfPrepend { get; set; } = "";
    public string DxfAppend { get; set; } = "";
    public string DxfDefaultFace { get; set; } = FaceFurther;
    public string DxfMirror { get; set; } = MirrorFlipY;
    public bool ShowExportFacesAtStart { get; set; }

    /// <summary>
    /// The export settings as the engine's own record, built fresh from what is
    /// held — so a record handed to one export cannot stay the same object as
    /// the one handed to the next.
    /// </summary>
    [JsonIgnore]
    public ExportOptions ExportOptions => new()
    {
        DxfPrepend = DxfPrepend,
        DxfAppend = DxfAppend,
        Nc1Prepend = Nc1Prepend,
        Nc1Append = Nc1Append,
        BtlPrepend = BtlPrepend,
        BtlAppend = BtlAppend,
        BtlxVersion = BtlVersion == Btlx ? BtlxVersion : null,
        BtlNoDescriptionTreeName = BtlDesignation == DesignationTreeName,
        BtlNoDescription = BtlNoDescription,
        BtlNoMaterial = BtlNoMaterial,
        BtlGrainLongest = BtlGrain == GrainLongest,
        Nc1CodeBeforeName = Nc1ProfileOrder == CodeThenName,
        Nc1SteelWeight = Nc1WeightPerMetre == WeightSteel,
        DxfDefaultNearer = DxfDefaultFace == FaceNearer,
        DxfMirrorX = DxfMirror == MirrorFlipX,
    };

    /// <summary>
    /// Only Load sets this, on failure, and both Save and Clone clear it. JsonIgnore keeps it out
    /// of the file, and its private setter keeps it out of CopyFrom.
    /// </summary>
    [JsonIgnore]
    public bool CouldNotRead { get; private set; }

    /// <summary>
    /// The value must be exactly # followed by six hex digits: #4f7bc4 passes, while #4F7BC, 4F7BC4
    /// and null fail.
    /// </summary>
    public static bool IsColour(string? s) => s is not null && Regex.IsMatch(s, "^#[0-9A-Fa-f]{6}$");

    /// <summary>Whether a text put before or after a name can be part of a
    /// file name.</summary>
    public static bool IsFileNamePart(string? s) =>
        s is not null && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// An override variable that is empty counts as unset, because the pattern needs a length above
    /// zero.
    /// </summary>
    public static string DefaultFolder =>
        Environment.GetEnvironmentVariable(FolderOverrideVariable) is { Length: > 0 } over
            ? over
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "truNC");

    public static UserSettings Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        try
        {
            // A missing file is not a failure: it gives the defaults with CouldNotRead left false.
            if (!File.Exists(path)) return new UserSettings();
            // A file that holds only null deserialises to null, and the throw sends it to the same
            // catch as malformed JSON; keys missing from the file keep their initialiser defaults.
            var loaded = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path))
                ?? throw new JsonException("empty");
            // Normalising is needed only for a read object, since a fresh default object already
            // holds valid choices.
            loaded.Normalize();
            return loaded;
        }
        catch (Exception) { return new UserSettings { CouldNotRead = true }; }
    }

    /// <summary>Brings anything out of the file back to a choice the engine offers.</summary>
    private void Normalize()
    {
        // A string the file set to null fails each test here and is replaced, by the default
        // choice, by NONE or by an empty text.
        if (!IsColour(HighlightColour)) HighlightColour = DefaultHighlightColour;
        if (ResetViewFits != ResetViewShown && ResetViewFits != ResetViewSelection)
            ResetViewFits = ResetViewShown;
        if (BtlVersion != Btl106 && BtlVersion != Btlx) BtlVersion = Btl106;
        if (!BtlxWriter.Versions.Contains(BtlxVersion)) BtlxVersion = BtlxWriter.DefaultVersion;
        if (BtlGrain != GrainMatchSection && BtlGrain != GrainLongest) BtlGrain = GrainMatchSection;
        if (BtlOrient != OrientAsk && BtlOrient != OrientViewOnly && BtlOrient != OrientMovesBtl)
            BtlOrient = OrientAsk;
        if (Nc1ProfileOrder != NameThenCode && Nc1ProfileOrder != CodeThenName)
            Nc1ProfileOrder = NameThenCode;
        if (Nc1WeightPerMetre != WeightZero && Nc1WeightPerMetre != WeightSteel)
            Nc1WeightPerMetre = WeightZero;
        if (DxfDefaultFace != FaceFurther && DxfDefaultFace != FaceNearer) DxfDefaultFace = FaceFurther;
        if (DxfMirror != MirrorFlipY && DxfMirror != MirrorFlipX) DxfMirror = MirrorFlipY;
        if (BtlDesignation != DesignationTreeName && BtlDesignation != DesignationText)
            BtlDesignation = DesignationTreeName;
        // The two names written in the BTL are never empty.
        if (string.IsNullOrWhiteSpace(BtlNoDescription)) BtlNoDescription = BtlExporter.None;
        if (string.IsNullOrWhiteSpace(BtlNoMaterial)) BtlNoMaterial = BtlExporter.None;
        // A text that cannot be part of a file name is dropped.
        if (!IsFileNamePart(DxfPrepend)) DxfPrepend = "";
        if (!IsFileNamePart(DxfAppend)) DxfAppend = "";
        if (!IsFileNamePart(Nc1Prepend)) Nc1Prepend = "";
        if (!IsFileNamePart(Nc1Append)) Nc1Append = "";
        if (!IsFileNamePart(BtlPrepend)) BtlPrepend = "";
        if (!IsFileNamePart(BtlAppend)) BtlAppend = "";
    }

    /// <summary>A copy to edit in the preferences window, so Cancel costs nothing.</summary>
    public UserSettings Clone()
    {
        // A shallow copy is enough because every setting is either a bool or an immutable string.
        var copy = (UserSettings)MemberwiseClone();
        // The edited copy must not carry the read failure of the held object.
        copy.CouldNotRead = false;
        return copy;
    }

    /// <summary>Copies every choice from another — for carrying a clone's edits
    /// back onto the one held, so only one object is ever read elsewhere.</summary>
    public void CopyFrom(UserSettings other)
    {
        // GetSetMethod() returns only public setters, so CouldNotRead and the get-only
        // ExportOptions are skipped, while every public settable property is copied without being
        // listed here.
        foreach (var p in typeof(UserSettings).GetProperties().Where(p => p.GetSetMethod() is not null))
            p.SetValue(this, p.GetValue(other));
    }

    public bool Save(string folder)
    {
        try
        {
            // Creates the folder on the first save; the call does nothing when the folder already
            // exists.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, FileName),
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            // A file that was just written can be read again, so the failure flag is cleared. Any
            // exception returns false and leaves the flag as it was.
            CouldNotRead = false;
            return true;
        }
        catch (Exception) { return false; }
    }
}
