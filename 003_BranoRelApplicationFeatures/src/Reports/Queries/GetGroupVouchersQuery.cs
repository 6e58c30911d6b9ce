using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Both-sides voucher dump for a whole <see cref="AccountGroup"/> — for
/// each voucher carrying at least one ledger in the group, returns one
/// row per distinct ledger-line inside the group, so the UI can roll
/// each voucher up into 'this amount hit <group>'. Companion to
/// <see cref="GetLedgerVouchersQuery"/> — same shape, different
/// predicate (single ledger → whole group).
/// </summary>
public record GetGroupVouchersQuery(
    Guid CompanyId,
    Guid GroupId,
    DateOnly FromDate,
    DateOnly ToDate) : IRequest<GroupVouchersDto>, ICompanyScopedRequest;
