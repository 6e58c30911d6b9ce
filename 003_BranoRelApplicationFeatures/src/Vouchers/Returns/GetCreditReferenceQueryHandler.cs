using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// Resolves the slip number a cashier typed to a single credit reference of the requested kind for
/// one company.
/// </summary>
public sealed class GetCreditReferenceQueryHandler : IRequestHandler<GetCreditReferenceQuery, CreditReferenceDto>
{
    private readonly IApplicationDbContext _db;
    public GetCreditReferenceQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<CreditReferenceDto> Handle(GetCreditReferenceQuery request, CancellationToken ct)
    {
        // Any kind other than Exchange is labelled as a sales return in the not-found error.
        var kindLabel = request.Kind == CreditReferenceKind.Exchange ? "Exchange" : "Sales return";
        var number = request.Number?.Trim() ?? "";
        // A null or all-whitespace number is reported as not found for the chosen kind, before any
        // query is run.
        if (number.Length == 0) throw new NotFoundException(kindLabel, number);

        // The slip must belong to this company and match the kind AND number the cashier entered. If
        // the same voucher number exists but as the other kind, treat it as NOT FOUND (the operator has
        // chosen a kind explicitly; we don't silently redirect to the kind we'd prefer).
        var matches = await _db.CreditNoteReferences.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), r => r.VoucherId, v => v.Id, (r, v) => new { r, v })
            .Where(x => x.r.CompanyId == request.CompanyId
                        && x.r.Kind == request.Kind
                        && x.v.VoucherNumber == number)
            .OrderByDescending(x => x.v.VoucherDate)
            .Select(x => x.r.VoucherId)
            .Take(20)
            .ToListAsync(ct);
        if (matches.Count == 0) throw new NotFoundException(kindLabel, number);

        // Only the up to 20 newest-dated matches are read; if CreditReferenceReader returns no
        // rows for them, First() below throws InvalidOperationException rather than
        // NotFoundException.
        var rows = await CreditReferenceReader.ReadAsync(_db, request.CompanyId, matches, ct);
        // Prefer slips that still have an amount available; then those without a problem; then the
        // newest. Returning the "best" candidate lets one slip drive the flow on the first try.
        return rows
            .OrderByDescending(r => r.Available > 0)
            .ThenByDescending(r => r.Problem == null)
            .ThenByDescending(r => r.Date)
            .First();
    }
}
