using System.Globalization;
using System.Text.Json.Nodes;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Generates an e-Way Bill for a voucher through a GSP (GSTN Suvidha Provider).
/// When an eligible voucher has an IRN the e-Way Bill is raised against it (IRP-bound flow); otherwise a
/// "standalone" e-Way Bill is generated from the voucher details.
///
/// On a GSP failure the <see cref="EWayBillRecord"/> row is marked Failed and the exception rethrown.
/// On success the record row created by <c>GenerateEWayBillJsonCommand</c> is transitioned to
/// Acknowledged with the GSP's EWB number / validity dates.
/// </summary>
public class GenerateEWayBillViaGspCommandHandler : IRequestHandler<GenerateEWayBillViaGspCommand, GspEWayBillResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _currentUser;
    private readonly IMediator _mediator;
    private readonly IGspClient _gspClient;
    private readonly ILogger<GenerateEWayBillViaGspCommandHandler> _logger;

    public GenerateEWayBillViaGspCommandHandler(IApplicationDbContext db, IMediator mediator,
        IGspClient gspClient, ILogger<GenerateEWayBillViaGspCommandHandler> logger,
        ICurrentUserService? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
        _mediator = mediator;
        _gspClient = gspClient;
        _logger = logger;
    }

    public async Task<GspEWayBillResultDto> Handle(GenerateEWayBillViaGspCommand request, CancellationToken ct)
    {
        var voucher = await _db.Vouchers.Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);
        // Branch Sync: generating the GSP e-Way Bill is refused when the voucher may not be changed.
        await BranchSync.Policy.BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher,
            "generate the e-Way Bill for", ct);

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // Reuse the existing JSON command: it persists the EWayBillRecord row and computes the DTO.
        var dto = await _mediator.Send(new GenerateEWayBillJsonCommand(request.CompanyId, request.VoucherId, request.Transport), ct);

        // The row just persisted by the JSON command is taken as the newest record for this
        // voucher by GeneratedAtUtc. FirstAsync throws if no row exists.
        var record = await _db.EWayBillRecords
            .Where(r => r.VoucherId == request.VoucherId)
            .OrderByDescending(r => r.GeneratedAtUtc).FirstAsync(ct);

        var isIrnBound = voucher.VoucherType?.Category is VoucherCategory.StockJournal or VoucherCategory.Sales or VoucherCategory.PosInvoice
            && !string.IsNullOrWhiteSpace(voucher.Irn);
        try
        {
            // The IRN-bound call sends only transport details. A missing transporter id is sent as
            // an empty string. Distance is truncated to whole kilometres, so 12.9 km becomes 12.
            // The transport document date is formatted as dd/MM/yyyy.
            GspEWayBillResult result = isIrnBound
                ? await _gspClient.GenerateEWayBillForIrnAsync(company, voucher.Irn!,
                    request.Transport.TransporterId ?? "", request.Transport.TransporterName,
                    request.Transport.TransMode, (int)request.Transport.DistanceKm,
                    request.Transport.TransDocNo, request.Transport.TransDocDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    request.Transport.VehicleNumber, request.Transport.VehicleType, ct)
                : await _gspClient.GenerateStandaloneEWayBillAsync(company, BuildStandaloneRequestJson(dto), ct);

            // NIC DocDate/ValidUpto are zoneless, already-IST wall clocks ("dd/MM/yyyy hh:mm:ss tt"
            // or "yyyy-MM-dd HH:mm:ss") - carry the date digits as-is, never convert.
            var issued = ParseNicDateTime(result.EwbDate) ?? BusinessClock.Today;
            // A null ValidUpto leaves the validity date empty. An unparseable one also yields null
            // rather than failing the acknowledgement.
            var validUntil = result.ValidUpto is null ? (DateOnly?)null : ParseNicDateTime(result.ValidUpto);
            // The record changes only after the GSP call returns. Any exception other than
            // GspApiException propagates with the record left unsaved in its prior state.
            record.MarkAcknowledged(result.EwbNumber, issued, validUntil);
            await _db.SaveChangesAsync(ct);
            return new GspEWayBillResultDto(result.EwbNumber, result.EwbDate, result.ValidUpto);
        }
        catch (GspApiException ex)
        {
            // Only GSP rejections are recorded on the row. The failure is saved and then rethrown,
            // so the caller still sees the error while the record shows Failed.
            _logger.LogWarning(ex, "GSP rejected e-Way Bill generation for voucher {VoucherId}", request.VoucherId);
            record.RecordGspFailure(ex.NicErrorCodes?.Length > 0 ? $"[{ex.NicErrorCodes}] {ex.Message}" : ex.Message);
            await _db.SaveChangesAsync(ct);
            throw;
        }
    }

    /// <summary>Parses a NIC zoneless "yyyy-MM-dd HH:mm:ss" / "dd/MM/yyyy hh:mm:ss tt" wall clock to its date digits.</summary>
    private static DateOnly? ParseNicDateTime(string s)
    {
        // The exact formats are tried first so day-first dates are not misread. For example,
        // "05/04/2024 10:00:00 AM" gives 5 April. The general parse is only a fallback. The time
        // part is dropped, and no time-zone conversion happens.
        string[] formats = ["yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy HH:mm:ss"];
        if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return DateOnly.FromDateTime(dt);
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var any)
            ? DateOnly.FromDateTime(any) : null;
    }

    /// <summary>
    /// Builds the standalone (non-IRN) e-Way Bill request JSON in EWB-API shape from the normalised DTO.
    /// </summary>
    private static string BuildStandaloneRequestJson(EWayBillDto dto)
    {
        // Each item's unit is mapped to a UQC code. The shared flag is passed by ref so the
        // mapping can mark that some unit had no mapping. The flag is not read after the loop.
        var items = new JsonArray();
        var unmappedUnit = false;
        foreach (var i in dto.ItemList)
        {
            // This is evaluated per item, so the first item without a numeric HSN code throws a
            // ConflictException and no request is built.
            var uqc = GstUqcCodes.GetUqc(i.QtyUnit, out unmappedUnit);
            items.Add(new JsonObject
            {
                ["productName"] = i.ProductName,
                ["productDesc"] = i.ProductName,
                ["hsnCode"] = RequireHsnCode(i.HsnCode, i.ProductName),
                ["quantity"] = i.Quantity,
                ["qtyUnit"] = uqc,
                ["taxableAmount"] = i.TaxableAmount,
                ["cgstRate"] = i.CgstRate,
                ["sgstRate"] = i.SgstRate,
                ["igstRate"] = i.IgstRate
            });
        }

        // The supplier and recipient fall back to "URP" when no GSTIN is held. Their address lines
        // fall back to the trade name. Both the actual and the declared state codes come from the
        // same DTO value.
        var request = new JsonObject
        {
            ["supplyType"] = dto.SupplyType,
            ["subSupplyType"] = "1",
            ["subSupplyDesc"] = "",
            ["docType"] = dto.DocType,
            ["docNo"] = dto.DocNo,
            ["docDate"] = dto.DocDate,
            ["fromGstin"] = dto.FromGstin ?? "URP",
            ["fromTrdName"] = dto.FromTrdName,
            ["fromAddr1"] = dto.FromAddr1 ?? dto.FromTrdName,
            ["fromPlace"] = (dto.FromAddr1 ?? dto.FromTrdName).Length <= 50 ? (dto.FromAddr1 ?? dto.FromTrdName) : (dto.FromAddr1 ?? dto.FromTrdName)[..50],
            ["fromPincode"] = RequirePincode(dto.FromPincode, "The supplier"),
            ["actFromStateCode"] = RequireStateCode(dto.FromStateCode, "The supplier"),
            ["fromStateCode"] = RequireStateCode(dto.FromStateCode, "The supplier"),
            ["toGstin"] = dto.ToGstin ?? "URP",
            ["toTrdName"] = dto.ToTrdName,
            ["toAddr1"] = dto.ToAddr1 ?? dto.ToTrdName,
            ["toPlace"] = (dto.ToAddr1 ?? dto.ToTrdName).Length <= 50 ? (dto.ToAddr1 ?? dto.ToTrdName) : (dto.ToAddr1 ?? dto.ToTrdName)[..50],
            ["toPincode"] = RequirePincode(dto.ToPincode, "The recipient"),
            ["actToStateCode"] = RequireStateCode(dto.ToStateCode, "The recipient"),
            ["toStateCode"] = RequireStateCode(dto.ToStateCode, "The recipient"),
            ["transactionType"] = 1,
            ["totalValue"] = dto.TotalValue,
            ["cgstValue"] = dto.CgstValue,
            ["sgstValue"] = dto.SgstValue,
            ["igstValue"] = dto.IgstValue,
            ["cessValue"] = 0,
            ["cessNonAdvolValue"] = 0,
            ["otherValue"] = 0,
            ["totInvValue"] = dto.TotInvValue,
            ["transMode"] = dto.TransMode,
            ["transDistance"] = dto.TransDistance.ToString(CultureInfo.InvariantCulture),
            ["transporterName"] = dto.TransporterName ?? "",
            ["transporterId"] = dto.TransporterId ?? "",
            ["transDocNo"] = dto.TransDocNo ?? "",
            ["transDocDate"] = dto.TransDocDate ?? "",
            ["vehicleNo"] = dto.VehicleNumber ?? "",
            ["vehicleType"] = dto.VehicleType,
            ["itemList"] = items
        };
        // Cess and other values are always sent as 0. The sub-supply type is always "1", and the
        // transaction type is always 1.
        return request.ToJsonString();
    }

    // The numeric sub-object requirements (PIN / state code / HSN): a missing or non-numeric value
    // is reported as a conflict before anything is sent.
    internal static int RequirePincode(string? pin, string label)
    {
        // int.TryParse accepts a leading sign or whitespace, so "+560001" passes as 560001. A
        // leading zero is lost in the returned number.
        if (string.IsNullOrWhiteSpace(pin) || !int.TryParse(pin, out var value))
            throw new ConflictException($"{label} has no PIN code on file - add one before generating an e-Way Bill.");
        return value;
    }

    internal static int RequireStateCode(string? code, string label)
    {
        // The text is parsed to an int, so "07" is sent as 7. A blank or non-numeric code stops
        // the request before anything reaches the GSP.
        if (string.IsNullOrWhiteSpace(code) || !int.TryParse(code, out var value))
            throw new ConflictException($"{label}'s state could not be matched to a GST state code - check the state name on file.");
        return value;
    }

    internal static int RequireHsnCode(string? hsn, string itemName)
    {
        // The whole HSN must fit in an int and be digits only. Any letter or separator is refused.
        if (string.IsNullOrWhiteSpace(hsn) || !int.TryParse(hsn, out var value))
            throw new ConflictException($"Stock item \"{itemName}\" has no numeric HSN code on file - set one before generating an e-Way Bill.");
        return value;
    }
}
