/*
 * Account group as returned by the create command and the list query.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.AccountGroups.Dtos;

public record AccountGroupDto(
    Guid Id,
    Guid CompanyId,
    string Name,
    Guid? ParentGroupId,
    GroupNature Nature,
    BalanceType NormalBalance,
    bool IsSystemDefined,
    bool AffectsGrossProfit);
