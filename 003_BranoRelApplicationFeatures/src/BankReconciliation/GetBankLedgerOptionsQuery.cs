/*
 * Returns one company's cash/bank ledgers as id and name pairs for a picker. The ledger lookup is
 * left to ReconciliationPosting.BankLedgersAsync, so the ledger list here matches the one the
 * reconciliation posting code uses.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>A cash/bank ledger the operator can pin a statement to.</summary>
public record BankLedgerOptionDto(Guid Id, string Name);

public record GetBankLedgerOptionsQuery(Guid CompanyId) : IRequest<IReadOnlyList<BankLedgerOptionDto>>, ICompanyScopedRequest;

public class GetBankLedgerOptionsQueryHandler : IRequestHandler<GetBankLedgerOptionsQuery, IReadOnlyList<BankLedgerOptionDto>>
{
    private readonly IApplicationDbContext _db;
    public GetBankLedgerOptionsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<BankLedgerOptionDto>> Handle(GetBankLedgerOptionsQuery request, CancellationToken ct)
    {
        var ledgers = await ReconciliationPosting.BankLedgersAsync(_db, request.CompanyId, ct);
        // Only Id and Name are copied into each option, and the result keeps the order the helper
        // returned.
        return ledgers.Select(l => new BankLedgerOptionDto(l.Id, l.Name)).ToList();
    }
}
