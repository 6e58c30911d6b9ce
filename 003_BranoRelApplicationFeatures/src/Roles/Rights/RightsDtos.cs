using System.Collections.Generic;

namespace BranoRel.Application.Features.Roles.Rights;

/// <summary>One assignable voucher type (a column of the <see cref="RightsTabDto"/> grid).</summary>
public sealed record RightsColumnDto(string Key, string Label);

/// <summary>One grid row of a rights tab — a feature, report, master form or company function.</summary>
public sealed record RightsRowDto(
    string Key,
    string Name,
    string Group,
    IReadOnlyDictionary<string, bool> Cells,
    IReadOnlyList<string> Linked,
    string? Note = null,
    IReadOnlyList<string>? Locked = null);

/// <summary>One named section of the access-rights matrix.</summary>
public sealed record RightsTabDto(
    string Key,
    string Label,
    IReadOnlyList<RightsColumnDto> Columns,
    IReadOnlyList<RightsRowDto> Rows,
    string? Note = null);

/// <summary>
/// A role with its full access-rights matrix — tabs, each a grid of rows (feature or function)
/// against columns (voucher types, or Yes/No).
/// </summary>
/// <param name="RoleId">Null when describing a template copied from a ready-made profile or another role.</param>
public sealed record RoleRightsDto(
    Guid? RoleId,
    string Name,
    string? Description,
    bool IsSystemDefined,
    bool FullAccess,
    int? MaxBackdatedVoucherDays,
    DateOnly? BackdatedVoucherCutoffDate,
    IReadOnlyList<RightsTabDto> Tabs);

/// <summary>
/// A copyable role template — either one of the ready-made profiles or, with
/// <c>IsReadyMade=false</c>, a seeded system role.
/// </summary>
public sealed record RightsStartDto(string Key, string Name, string? Description, bool IsReadyMade);
