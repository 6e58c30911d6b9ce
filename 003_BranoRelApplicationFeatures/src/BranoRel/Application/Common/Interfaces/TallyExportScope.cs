namespace BranoRel.Application.Common.Interfaces;

/// <summary>Which branches and which Tally company an export / live push is scoped to.</summary>
public sealed record TallyExportScope(
    IReadOnlyCollection<Guid>? BranchIds = null,
    string? TallyCompanyName = null);
