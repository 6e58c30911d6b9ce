/*
 * Compares one company's vouchers in the ERP over an audit date range against the parsed Tally
 * vouchers, and builds a per-type parity report. Vouchers claimed by the import become numeric
 * identity keys. These keys sort each unclaimed, non-cancelled ERP voucher into a category. The
 * audit returns null when it is off, its range is missing or reversed, or it fails for any reason
 * other than cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyVouchersCommandHandler
{
    private async Task<TallyErpAuditDto?> BuildAuditAsync(
        ImportTallyVouchersCommand request,
        IReadOnlyList<ParsedTallyVoucher> parsed,
        IReadOnlySet<Guid> claimed,
        bool reliable,
        CancellationToken ct)
    {
        // A range with both dates is required, and the bounds are inclusive, so AuditFrom equal to
        // AuditTo audits a single day.
        if (request.Audit == TallyAuditMode.Off || request.AuditFrom is null || request.AuditTo is null ||
            request.AuditTo.Value < request.AuditFrom.Value) return null;

        // Failures are logged and yield null, so a broken audit never fails the import itself,
        // while cancellation still propagates through the exception filter.
        try
        {
            var from = request.AuditFrom.Value;
            var to   = request.AuditTo.Value;

            var typeNames = await _db.VoucherTypes.AsNoTracking()
                .Where(vt => vt.CompanyId == request.CompanyId)
                .ToDictionaryAsync(vt => vt.Id, vt => vt.Name, ct);

            var erpRows = await _db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == request.CompanyId
                         && v.VoucherDate >= from && v.VoucherDate <= to)
                .Select(v => new
                {
                    v.Id, v.IdempotencyKey, v.VoucherTypeId, v.VoucherNumber,
                    v.VoucherDate, v.Status, v.CreatedByUserId, v.CreatedAtUtc,
                })
                .ToListAsync(ct);

            // Keys come from every claimed ERP row in range, including cancelled ones, and claimed
            // rows with digit-less numbers add no key.
            var reliableNumericKeys = new HashSet<(Guid Type, string Number, DateOnly Date)>();
            foreach (var erp in erpRows)
            {
                // An ERP row the import did not claim cannot vouch for a key, so only claimed rows
                // seed the set.
                if (!claimed.Contains(erp.Id)) continue;
                if (GetNumericVoucherKey(
                        erp.VoucherTypeId, erp.VoucherNumber, erp.VoucherDate) is { } rk)
                    reliableNumericKeys.Add(rk);
            }

            var tallySystemId = SystemUsers.TallyImportUserId;
            // Cancelled ERP vouchers drop out of every later count, the extra rows and the
            // per-type totals.
            var live = erpRows.Where(r => r.Status != VoucherStatus.Cancelled).ToList();

            var extraRows = new List<(Guid Id, Guid Key, Guid TypeId, string Number,
                                       DateOnly Date, string Category, bool TallySystem,
                                       DateTimeOffset Created)>();
            foreach (var e in live)
            {
                // Claimed vouchers are matched to Tally and are therefore not extras.
                if (claimed.Contains(e.Id)) continue;
                var tallySystem = e.CreatedByUserId == tallySystemId;
                var isDup = GetNumericVoucherKey(
                                e.VoucherTypeId, e.VoucherNumber, e.VoucherDate) is { } ek
                            && reliableNumericKeys.Contains(ek);
                // Vouchers created by someone other than the Tally system user are ErpOnly.
                // System-created ones count as Duplicate when a claimed voucher shares their
                // numeric key, and otherwise as NotInTally.
                var category = !tallySystem ? "ErpOnly" : isDup ? "Duplicate" : "NotInTally";
                extraRows.Add((e.Id, e.IdempotencyKey, e.VoucherTypeId, e.VoucherNumber,
                               e.VoucherDate, category, tallySystem, e.CreatedAtUtc));
            }

            // The Tally side of the totals counts only non-cancelled parsed vouchers, and the
            // cancelled remainder is reported separately.
            var matchedVouchers = parsed.Where(p => !p.IsCancelled).ToList();

            // Type names group case-insensitively, and an ERP type missing from typeNames falls
            // under "(unknown type)".
            var erpByType = live.GroupBy(e => TypeName(typeNames, e.VoucherTypeId), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            var tallyByType = matchedVouchers.GroupBy(p => p.VoucherTypeName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            var extraByType = extraRows.GroupBy(x => TypeName(typeNames, x.TypeId), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            // Rows cover the union of ERP and Tally type names, and a side lacking a type reports
            // zero. For example, 10 live ERP "Sales" vouchers, 8 from Tally and 2 extras give
            // ("Sales", 8, 10, 2).
            var typeRows = erpByType.Keys
                .Concat(tallyByType.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new TallyAuditTypeRowDto(
                    n,
                    tallyByType.GetValueOrDefault(n),
                    erpByType.GetValueOrDefault(n),
                    extraByType.GetValueOrDefault(n)))
                .ToList();

            // Only the earliest 5000 extra rows by date are listed. The final flag shows
            // truncation, while the category totals still count every extra row.
            const int auditExtraCap = 5000;
            return new TallyErpAuditDto(
                reliable, from, to,
                matchedVouchers.Count, parsed.Count - matchedVouchers.Count,
                live.Count,
                extraRows.Count(e => e.Category == "Duplicate"),
                extraRows.Count(e => e.Category == "NotInTally"),
                extraRows.Count(e => e.Category == "ErpOnly"),
                typeRows,
                extraRows.OrderBy(e => e.Date).Take(auditExtraCap).Select(e => new TallyErpExtraDto(
                    e.Id, e.Key, TypeName(typeNames, e.TypeId), e.Number, e.Date,
                    e.Category, e.TallySystem, e.Created)).ToList(),
                extraRows.Count > auditExtraCap);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The requested bounds are logged as passed, so the message still reads correctly when
            // a failure occurs after they were unpacked.
            _logger.LogWarning(ex, "Tally parity audit of {From}..{To} failed", request.AuditFrom, request.AuditTo);
            return null;
        }
    }

    /// <summary>
    /// Names an ERP type for grouping and display, with a fixed placeholder when the id is absent
    /// from the company's type map.
    /// </summary>
    private static string TypeName(IReadOnlyDictionary<Guid, string> typeNames, Guid typeId) =>
        typeNames.TryGetValue(typeId, out var name) ? name : "(unknown type)";

    /// <summary>
    /// Type, number and date of a voucher whose number carries digits; null for a blank or
    /// digit-less number, which cannot identify a voucher reliably.
    /// </summary>
    private static (Guid Type, string Number, DateOnly Date)? GetNumericVoucherKey(Guid typeId, string? number, DateOnly date) =>
        number is not null && number.Any(char.IsDigit) ? IdentityKey(typeId, number, date) : null;
}
