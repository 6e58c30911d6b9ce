using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Historical E-Invoice record backfill handler.
/// <para>
/// Iterates every POSTED SALES/DEBIT_NOTE voucher for the request's company that has no
/// e-invoice record yet and delegates each one to <see cref="AutoGenerateEInvoiceRecordCommand"/>.
/// A per-voucher exception is isolated so a single failure does not abort the historical sweep.
/// </para>
/// </summary>
public class BackfillEInvoiceRecordsCommandHandler
    : IRequestHandler<BackfillEInvoiceRecordsCommand, BackfillEInvoiceRecordsResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly ILogger<BackfillEInvoiceRecordsCommandHandler> _logger;

    public BackfillEInvoiceRecordsCommandHandler(
        IApplicationDbContext db, ISender sender, ILogger<BackfillEInvoiceRecordsCommandHandler> logger)
    {
        _db = db;
        _sender = sender;
        _logger = logger;
    }

    public async Task<BackfillEInvoiceRecordsResultDto> Handle(
        BackfillEInvoiceRecordsCommand request, CancellationToken cancellationToken)
    {
        // ── All reads scoped to request.CompanyId ─────────────────────────────────────
        var processedVoucherIds = await _db.EInvoiceRecords
            .AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId)
            .Select(r => r.VoucherId)
            .Distinct()
            .ToListAsync(cancellationToken);
        // A HashSet makes each pending check constant-time, so filtering stays linear in the
        // candidate count rather than candidates times records.
        var processedSet = processedVoucherIds.ToHashSet();

        // POSTED SALES / DEBIT_NOTE vouchers in this company; those that already
        // carry an EInvoiceRecord are excluded below.
        var candidateIds = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == VoucherStatus.Posted
                        && (v.VoucherType.Category == VoucherCategory.Sales
                            || v.VoucherType.Category == VoucherCategory.DebitNote))
            .Select(v => v.Id)
            .ToListAsync(cancellationToken);

        // The filter runs in memory against the snapshot taken above, so a record created by
        // another process after that read is not seen here and falls to the per-row command.
        var pending = candidateIds.Where(id => !processedSet.Contains(id)).ToList();

        var provisioned = 0;
        var skipped = 0; // rows where generation produced no record or failed

        // Vouchers are sent one at a time and awaited, so each per-row command finishes before the
        // next begins.
        foreach (var voucherId in pending)
        {
            try
            {
                var produced = await _sender.Send(
                    new AutoGenerateEInvoiceRecordCommand(request.CompanyId, voucherId),
                    cancellationToken);

                // A false result counts as skipped, so Provisioned + Skipped always equals
                // pending.Count.
                if (produced) provisioned++; else skipped++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Isolate a per-voucher failure — never abort the sweep.
                skipped++;
                // Drop the failed row's tracked changes so later vouchers do not save them again.
                if (_db is DbContext dbContext) dbContext.ChangeTracker.Clear();
                // Cancellation is excluded from the catch, so an aborted request stops the sweep
                // instead of marking every remaining voucher as skipped.
                _logger.LogWarning(ex,
                    "e-Invoice record backfill failed for voucher {VoucherId} (skipped, sweep continues)",
                    voucherId);
            }
        }

        // Example: 10 candidates with 4 already recorded gives 6 pending; 5 succeed and 1 throws,
        // returning (6, 5, 1).
        return new BackfillEInvoiceRecordsResultDto(pending.Count, provisioned, skipped);
    }
}
