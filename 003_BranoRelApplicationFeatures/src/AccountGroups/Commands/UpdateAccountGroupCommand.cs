/*
 * A MediatR request that carries the new values for one account group in one company, and its
 * handler returns an AccountGroupDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.AccountGroups.Commands;

public record UpdateAccountGroupCommand(
    Guid CompanyId,
    Guid AccountGroupId,
    string Name,
    Guid? ParentGroupId,
    bool AffectsGrossProfit,
    GroupNature? Nature = null,
    BalanceType? NormalBalance = null) : IRequest<AccountGroupDto>, ICompanyScopedRequest;
