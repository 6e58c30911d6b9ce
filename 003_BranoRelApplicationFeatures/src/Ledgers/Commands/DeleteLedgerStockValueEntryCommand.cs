/*
 * A request, returning no value, to delete one stock value entry identified by company, ledger and
 * entry ids.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record DeleteLedgerStockValueEntryCommand(
    Guid CompanyId,
    Guid LedgerId,
    Guid EntryId) : IRequest, ICompanyScopedRequest;
