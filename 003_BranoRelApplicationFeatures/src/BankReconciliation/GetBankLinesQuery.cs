/*
 * Lists one company's imported statement lines for review. Lines are narrowed by a status keyword
 * and an optional text search, sorted newest first and capped at 500, then mapped by
 * ReconciliationPosting.ToDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>Imported statement lines, filtered by status and an optional text search.</summary>
public record GetBankLinesQuery(Guid CompanyId, string Status, string? Search)
    : IRequest<IReadOnlyList<StatementLineDto>>, ICompanyScopedRequest;

public class GetBankLinesQueryHandler : IRequestHandler<GetBankLinesQuery, IReadOnlyList<StatementLineDto>>
{
    private readonly IApplicationDbContext _db;
    public GetBankLinesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<StatementLineDto>> Handle(GetBankLinesQuery request, CancellationToken ct)
    {
        var query = _db.BankStatementLines.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId);

        // Null or unrecognised statuses fall back to unmatched, so "pending" lists unmatched
        // lines. Trimming and lower-casing make " ALL " return every status.
        query = (request.Status ?? "unmatched").Trim().ToLowerInvariant() switch
        {
            "matched" => query.Where(l => l.Status == BankLineStatus.Matched),
            "ignored" => query.Where(l => l.Status == BankLineStatus.Ignored),
            "all" => query,
            _ => query.Where(l => l.Status == BankLineStatus.Unmatched),
        };

        // A whitespace-only search counts as no search. Otherwise a line matches when its
        // description, or its reference if present, contains the trimmed text.
        var search = request.Search?.Trim();
        if (!string.IsNullOrEmpty(search))
            query = query.Where(l => l.Description.Contains(search) ||
                                     (l.Reference != null && l.Reference.Contains(search)));

        // A historical statement can run to thousands of lines.
        var rows = await query.OrderByDescending(l => l.LineDate).ThenByDescending(l => l.CreatedAtUtc)
            .Take(500).ToListAsync(ct);
        return rows.Select(ReconciliationPosting.ToDto).ToList();
    }
}
