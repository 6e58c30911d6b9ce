/*
 * Defines a MediatR request for a party's statement, carrying an optional ledger and an optional
 * date range.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Queries;

/// <summary>
/// Every parameter defaults to null, so the request can be sent with no arguments; its response
/// type is PartyStatementDto.
/// </summary>
public record GetPartyStatementQuery(
    Guid? LedgerId = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null)
    : IRequest<PartyStatementDto>;
