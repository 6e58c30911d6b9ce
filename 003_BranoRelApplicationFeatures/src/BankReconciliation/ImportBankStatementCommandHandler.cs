using MediatR;

using Microsoft.EntityFrameworkCore;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>
/// Imports a bank statement as pure persistence: normalise → soft-dedup via the
/// business hash → store. Only credit lines are stored (money in). Lines whose
/// hash is already stored for the company count as duplicates and are not
/// stored again. The automatic match pass runs after every import.
/// </summary>
public class ImportBankStatementCommandHandler
    : IRequestHandler<ImportBankStatementCommand, ImportBankStatementResult>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly IDateTimeProvider _clock;
    private readonly ICurrentUserService _user;

    public ImportBankStatementCommandHandler(
        IApplicationDbContext db, ISender sender, IDateTimeProvider clock, ICurrentUserService user)
    {
        _db = db;
        _sender = sender;
        _clock = clock;
        _user = user;
    }

    public async Task<ImportBankStatementResult> Handle(ImportBankStatementCommand request, CancellationToken ct)
    {
        var importId = Guid.NewGuid();
        // A blank or whitespace-only file name is stored as "statement"; other names are stored
        // trimmed.
        var fileName = string.IsNullOrWhiteSpace(request.FileName) ? "statement" : request.FileName!.Trim();

        // Normalise: round credits to cents; debit lines are outgoings and are
        // out of this feature's scope (money in only).
        var prepared = new List<BankLineInput>();
        var skipped = 0;
        foreach (var l in request.Lines)
        {
            // A line is dropped when it has no credit, a zero or negative credit, or any positive
            // debit, so mixed lines never count as money in.
            if (!l.Credit.HasValue || l.Credit.Value <= 0 || (l.Debit ?? 0) > 0)
            {
                skipped++;
                continue;
            }
            // Rounding is away from zero, so 12.345 becomes 12.35 rather than the banker's 12.34;
            // the hash and the stored amount both use this value.
            prepared.Add(l with { Credit = Math.Round(l.Credit.Value, 2, MidpointRounding.AwayFromZero) });
        }

        // Deterministic occurrence counter for identical lines + the hash per line.
        var sameSecond = new Dictionary<string, int>();
        var hashed = new List<(BankLineInput Line, string Hash)>();
        foreach (var l in prepared)
        {
            var trail = $"{l.Date:yyyyMMdd}|{l.Description}|{l.Reference}|{l.Credit:F2}";
            // Identical lines in one file get occurrence numbers 1, 2, 3, so two genuine equal
            // payments on the same day hash differently and both survive deduplication.
            var second = sameSecond.TryGetValue(trail, out var n) ? n + 1 : 1;
            sameSecond[trail] = second;
            hashed.Add((l, BankMatchMath.LineHash(l.Date, l.Description, l.Reference, l.Credit!.Value, second)));
        }

        // Soft deduplication: anything already stored (same company) is a duplicate,
        // not an error, and is not stored a second time.
        var hashes = hashed.Select(h => h.Hash).ToList();
        var existing = new HashSet<string>();
        // Hashes are queried in chunks of 1000 to keep each IN list bounded; an empty import sends
        // no query at all.
        foreach (var chunk in hashes.Chunk(1000))
        {
            var seen = await _db.BankStatementLines.AsNoTracking()
                .Where(b => b.CompanyId == request.CompanyId
                            && chunk.Contains(b.LineHash))
                .Select(b => b.LineHash)
                .ToListAsync(ct);
            foreach (var h in seen)
                existing.Add(h);
        }

        var imported = 0;
        foreach (var (l, hash) in hashed)
        {
            // Only hashes stored earlier are checked, which is why the occurrence number matters
            // for repeats within one file.
            if (existing.Contains(hash))
                continue;
            _db.BankStatementLines.Add(new BankStatementLine(
                request.CompanyId, importId, fileName,
                l.Date, l.Description, l.Reference, l.Credit!.Value, l.Balance, hash));
            imported++;
        }

        // Nothing is saved when every line was skipped or already stored.
        if (imported > 0)
            await _db.SaveChangesAsync(ct);

        // Always run the automatic match pass, whether or not new lines were imported.
        var autoMatched = await ReconciliationPosting.AutoMatchAsync(
            _db, _sender, _clock, request.CompanyId, request.BankLedgerId, _user.UserId, ct);

        // The duplicate count is the credit lines that survived filtering minus those newly
        // stored; skipped counts the filtered-out lines.
        return new ImportBankStatementResult(importId, request.Lines.Count, imported,
            prepared.Count - imported, skipped, autoMatched);
    }
}
