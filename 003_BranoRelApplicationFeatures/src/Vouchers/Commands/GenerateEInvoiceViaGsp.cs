using System.Globalization;
using System.Text.Json;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Entities.Compliance;
using MediatR;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Vouchers.Commands;

public record GenerateEInvoiceViaGspCommand(Guid CompanyId, Guid VoucherId) : IRequest<EInvoiceGspResultDto>, ICompanyScopedRequest;

/// <summary>Outcome of the portal's inline acknowledgement — IRN + QR are what a printed tax invoice needs.</summary>
public record EInvoiceGspResultDto(string Irn, string AckNo, string AckDate, string SignedInvoice, string SignedQrCode);

/// <summary>
/// Files an e-invoice through the tax service provider and records the outcome on a single
/// EInvoiceRecord per voucher, on success or on rejection.
/// </summary>
public class GenerateEInvoiceViaGspCommandHandler : IRequestHandler<GenerateEInvoiceViaGspCommand, EInvoiceGspResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IMediator _mediator;
    private readonly IGspClient _gspClient;
    private readonly ILogger<GenerateEInvoiceViaGspCommandHandler> _logger;

    public GenerateEInvoiceViaGspCommandHandler(
        IApplicationDbContext db, IMediator mediator, IGspClient gspClient,
        ILogger<GenerateEInvoiceViaGspCommandHandler> logger, ICurrentUserService? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser!;
        _mediator = mediator;
        _gspClient = gspClient;
        _logger = logger;
    }

    public async Task<EInvoiceGspResultDto> Handle(GenerateEInvoiceViaGspCommand request, CancellationToken ct)
    {
        // Load voucher + company up front so a misconfigured portal fails before any payload work.
        var voucher = await _db.Vouchers
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("Voucher", request.VoucherId);

        // A standalone replica owns only its standalone-sale vouchers (Phases 6-7). No-op on a master,
        // inside its own branches, and on a supplier branch.
        await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher, "generate the e-Invoice for", ct);

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException("Company", request.CompanyId);

        // One voucher carries exactly one IRN — refuse another attempt rather than minting a second.
        if (!string.IsNullOrWhiteSpace(voucher.Irn))
            throw new ConflictException("This voucher already has an IRN. Cancel it on the government portal first if it genuinely needs re-filing.");

        // Reuse the same payload builder the "download JSON" path uses, so the two routes
        // can't drift apart.
        var payload = await _mediator.Send(new GetEInvoiceJsonQuery(request.CompanyId, request.VoucherId), ct);
        // This exact serialized text is both sent to the provider and stored on the record, so the
        // stored snapshot matches what was filed.
        var requestJson = JsonSerializer.Serialize(payload);

        // At most one ledger row per voucher.
        var existingRecord = await _db.EInvoiceRecords
            .FirstOrDefaultAsync(r => r.VoucherId == request.VoucherId, ct);

        try
        {
            // Only GspApiException is caught below; any other failure leaves the voucher and
            // records unsaved.
            var result = await _gspClient.GenerateEInvoiceAsync(company, requestJson, ct);

            // Derive date-of-acknowledgement from the portal's own value.
            var ackDate = DateTime.TryParseExact(
                result.AckDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsedAck)
                ? DateOnly.FromDateTime(parsedAck)
                : BusinessClock.Today;

            // Unparseable acknowledgement dates fall back to today's business date, while the
            // returned DTO still echoes the provider's raw string.
            voucher.SetEInvoiceDetails(result.Irn, result.AckNo, ackDate, result.SignedQrCode);

            if (existingRecord is null)
            {
                // First attempt — build the ledger row, then mark acknowledged immediately.
                var record = new EInvoiceRecord(request.CompanyId, request.VoucherId, requestJson, alreadyAcknowledged: false);
                record.MarkAcknowledgedViaGsp(result.SignedInvoice, result.SignedQrCode);
                _db.EInvoiceRecords.Add(record);
            }
            else
            {
                // Retry after an earlier failure — reset, re-snapshot, then mark acknowledged.
                existingRecord.Regenerate(requestJson);
                existingRecord.MarkAcknowledgedViaGsp(result.SignedInvoice, result.SignedQrCode);
            }

            await _db.SaveChangesAsync(ct);

            return new EInvoiceGspResultDto(result.Irn, result.AckNo, result.AckDate, result.SignedInvoice, result.SignedQrCode);
        }
        catch (GspApiException ex)
        {
            // Persist the portal's reason verbatim so there's a full diagnostic trail and the business
            // user sees exactly what the portal rejected — the invoice stays untouched so they can fix it and retry.
            _logger.LogWarning(ex, "GSP rejected e-Invoice generation for voucher {VoucherId}", request.VoucherId);

            // Error codes are prefixed in brackets when present, e.g. codes "2150" and message
            // "Duplicate IRN" become "[2150] Duplicate IRN".
            var errorMessage = ex.NicErrorCodes is { Length: > 0 }
                ? $"[{ex.NicErrorCodes}] {ex.Message}"
                : ex.Message;

            if (existingRecord is null)
            {
                var record = new EInvoiceRecord(request.CompanyId, request.VoucherId, requestJson, alreadyAcknowledged: false);
                record.RecordGspFailure(errorMessage);
                _db.EInvoiceRecords.Add(record);
            }
            else
            {
                // Retry of a failed attempt — record the new failure on the existing row.
                existingRecord.RecordGspFailure(errorMessage);
            }

            // The failure is saved before rethrowing so the diagnostic row survives while the
            // caller still sees the error; the voucher itself gets no IRN.
            await _db.SaveChangesAsync(ct);
            throw;
        }
    }
}
