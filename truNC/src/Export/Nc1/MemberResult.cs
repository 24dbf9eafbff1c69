/*
 * Immutable records carry a beam's length, section sizes, perimeter and hole list to the export,
 * wrapped in a result that holds either that beam or the reason it was skipped.
 */
namespace truNC.Export.Nc1;

/// <summary>Ein Bohrloch am Träger (Fläche, Lage X/Y, Durchmesser).</summary>
public sealed record MemberHole(char Face, double X, double Y, double Diameter);

/// <summary>
/// Ein Träger aus einem Bauteil mit Walzstahl-Profil: Länge, Querschnittsmaße, Querschnittsumfang und Bohrungen.
/// </summary>
public sealed record IMember(double Length, double Height, double FlangeWidth, double FlangeThickness,
    double WebThickness, double Radius, double SectionPerimeter, IReadOnlyList<MemberHole> Holes);

/// <summary>
/// Ergebnis der Profil-Klassifikation: entweder ein Träger (<see cref="Member"/>) oder ein Grund
/// (<see cref="Reason"/>), warum das Bauteil nicht als Träger ausgegeben wird; <see cref="ProfileNotSupported"/>
/// kennzeichnet ein nicht unterstütztes Profil.
/// </summary>
public sealed record MemberResult(IMember? Member, string? Reason, bool ProfileNotSupported = false)
{
    /// <summary>
    /// True exactly when Member is set, so a result that also carries a Reason still counts as a
    /// member.
    /// </summary>
    public bool IsMember => Member is not null;
}
