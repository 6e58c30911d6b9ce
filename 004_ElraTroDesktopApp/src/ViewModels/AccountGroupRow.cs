namespace ElraTro.Desktop.App.ViewModels;

using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Domain.Enums;

/// <summary>
/// Row presentation model for the AccountGroupList grid.  Decomposes the
/// AccountGroupDto into grid-friendly fields so the Avalonia
/// DataGrid can bind directly without a converter.
/// </summary>
public sealed record AccountGroupRow(AccountGroupDto Dto, string? ParentGroupName)
{
    /// <summary>
    /// Each property reads through to Dto on every get, so the grid always shows the wrapped DTO's
    /// current values; only ParentGroupName is held separately on the row.
    /// </summary>
    public string           Name                => Dto.Name;
    public GroupNature      Nature              => Dto.Nature;
    public bool             AffectsGrossProfit  => Dto.AffectsGrossProfit;
    public bool             IsSystemDefined     => Dto.IsSystemDefined;
}
