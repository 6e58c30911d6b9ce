namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// A designed print layout as the "Print with" choices see it: its id and name, whether it is
/// active, and the document categories it is the default for.
/// </summary>
public sealed record DesignedLayoutInfo(Guid Id, string Name, bool IsActive, IReadOnlyList<string> DefaultFor);
