using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;

namespace BranoRel.Application.Features.Pos.Queries;

/// <summary>Lists cashier shifts with optional date/counter/status filters.</summary>
public record GetCashierShiftsQuery(
    Guid CompanyId,
    DateOnly? Date = null,
    string? CounterNumber = null,
    ShiftStatus? Status = null) : IRequest<IReadOnlyList<CashierShiftDto>>, ICompanyScopedRequest;
