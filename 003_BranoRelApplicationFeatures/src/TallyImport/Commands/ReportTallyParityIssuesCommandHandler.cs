using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>Attaches <i>what</i> each side has for every flagged voucher (type, number, date, amount) so the screen is actionable.</summary>
public class ReportTallyParityIssuesCommandHandler : IRequestHandler<ReportTallyParityIssuesCommand, TallyParityReportResultDto>
{
    // Bounded so a whole-period voucher list can't blow a single statement's row limit.
    private const int IdChunk = 500;
    private readonly IApplicationDbContext _db;

    public ReportTallyParityIssuesCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<TallyParityReportResultDto> Handle(ReportTallyParityIssuesCommand request, CancellationToken ct)
    {
        // Only the audit kinds are kept, one entry per voucher.
        var audits = (request.Extras ?? Array.Empty<TallyReportedExtraDto>())
            .Where(e => TallySyncIssueKinds.AuditKinds.Contains(e.Kind!, StringComparer.OrdinalIgnoreCase))
            .GroupBy(e => e.VoucherId).Select(g => g.First()).ToList();

        // ── name every voucher type of the company up front ──
        var typeNames = await _db.VoucherTypes.AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId)
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        // ── the fingerprint (type, date, amount, ledgers) of each flagged voucher, which is what finds
        //    the "changed" twin further below ──
        var facts = new Dictionary<Guid, TallyVoucherFacts>();
        // Flagged ids are queried in batches of IdChunk so each query's id list stays bounded; a
        // voucher fetched twice simply overwrites its own entry.
        foreach (var ids in audits.Select(w => w.VoucherId).Distinct().Chunk(IdChunk))
            foreach (var f in await TallyVoucherFingerprint.LoadAsync(_db, request.CompanyId,
                         v => ids.Contains(v.Id), ct))
                facts[f.Id] = f;

        // ── every live voucher on the flagged dates: the candidates for a twin ──
        var extraIds = audits.Select(w => w.VoucherId).ToHashSet();
        // Only dates of live flagged vouchers are searched, since cancelled ones are skipped below
        // and never need a twin.
        var days = facts.Values.Where(f => f.Status != VoucherStatus.Cancelled)
            .Select(f => f.Date).Distinct().ToList();
        var inTally = new List<TallyVoucherFacts>();
        // Dates are batched at 200 per query, so a period with many flagged days still makes
        // bounded queries.
        foreach (var day in days.Chunk(200))
            inTally.AddRange(await TallyVoucherFingerprint.LoadAsync(_db, request.CompanyId,
                v => day.Contains(v.VoucherDate) && v.Status != VoucherStatus.Cancelled, ct));

        // ── build the counter-sides and persist ──
        var notes = new List<TallyIssueNote>();
        foreach (var w in audits)
        {
            // A flagged id with no fingerprint (not found for this company) or a cancelled voucher
            // produces no note at all.
            if (!facts.TryGetValue(w.VoucherId, out var f) || f.Status == VoucherStatus.Cancelled) continue;
            // Maps the incoming kind to its canonical spelling, so the switch below and the stored
            // kind match however the caller cased it.
            var kind = TallySyncIssueKinds.All.First(k => k.Equals(w.Kind, StringComparison.OrdinalIgnoreCase));

            string reason = kind switch
            {
                "Duplicate" => "A second copy of a voucher that Tally holds only once (same type, number "
                               + "and date). Cancel this copy.",
                "ErpOnly" => "Entered in ConnectERP and not found in Tally for this period - not exported "
                             + "to Tally yet, or deleted in Tally.",
                _ => "Imported from Tally earlier, but Tally no longer has it for this period (deleted, "
                     + "re-created or changed to another voucher type in Tally). If Tally really removed "
                     + "it, cancel it here.",
            };

            string? otherType = null, otherNumber = null;
            decimal? otherAmount = null;
            // Only the missing-in-Tally kind looks for a twin; duplicates and ERP-only entries
            // keep their fixed text.
            if (kind == "NotInTally")
            {
                // The same entry on the same day, for the same amount and ledgers, under another voucher
                // type: naming that twin turns this into a fact instead of a question.
                var twin = inTally.FirstOrDefault(c => c.Id != f.Id && !extraIds.Contains(c.Id)
                    && c.TypeId != f.TypeId && TallyVoucherFingerprint.IsSameEntry(f, c));
                // The twin must be another voucher, not itself flagged, and of a different type;
                // the first such match wins.
                if (twin is not null)
                {
                    // A type id absent from this company's types falls back to a placeholder
                    // instead of failing.
                    otherType = typeNames.GetValueOrDefault(twin.TypeId, "(unknown type)");
                    otherNumber = twin.Number;
                    otherAmount = twin.Debit;
                    reason = $"Tally no longer has this voucher, but it does have {otherType} No. "
                             + $"{otherNumber} for the same date, amount and ledgers - this is most likely "
                             + "the same entry that was changed to another voucher type in Tally. Cancel "
                             + "this old one if the new one is correct.";
                }
            }

            // Every kept voucher yields exactly one note; the other-side fields stay null unless a
            // twin was found.
            notes.Add(new TallyIssueNote(kind, f.Id, reason,
                typeNames.GetValueOrDefault(f.TypeId, "(unknown type)"),
                f.Number, f.Date, f.Debit,
                otherType, otherNumber, null,
                otherAmount, null));
        }

        // The recorder gets the window and the authoritative flag along with the notes, and
        // returns how many findings it stored and how many it pruned.
        var (stored, pruned) = await TallySyncIssueRecorder.ApplyAuditAsync(_db, request.CompanyId,
            request.WindowFrom, request.WindowTo, request.Authoritative, notes, ct);
        return new TallyParityReportResultDto(stored, pruned);
    }
}
