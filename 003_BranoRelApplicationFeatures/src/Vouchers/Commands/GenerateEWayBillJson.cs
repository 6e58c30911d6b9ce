/*
 * Builds e-Way Bill data from a posted Sales, POS Invoice or Purchase voucher and keeps a stored
 * copy of it. The validator checks the request's IDs and transport fields, and the handler then
 * loads the voucher with its type, ledger lines and item lines (with stock item and unit). It
 * rejects the wrong category or status, then loads the company. From these it works out the
 * sender, the receiver, the item tax split and the totals. Purchases make the counterparty the
 * sender and the company the receiver, and other categories do the reverse. The result is
 * serialized into an EWayBillRecord, saved, and returned.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

public class GenerateEWayBillJsonCommandValidator : AbstractValidator<GenerateEWayBillJsonCommand>
{
    public GenerateEWayBillJsonCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.Transport.TransMode).NotEmpty();
        RuleFor(x => x.Transport.VehicleType).NotEmpty();
        // A distance of zero or less fails with this message, so the user must enter the real
        // transport distance.
        RuleFor(x => x.Transport.DistanceKm).GreaterThan(0).WithMessage("Distance (km) is required for an e-Way Bill - enter the actual transport distance, not 0.");
    }
}

public class GenerateEWayBillJsonCommandHandler : IRequestHandler<GenerateEWayBillJsonCommand, EWayBillDto>
{
    private readonly IApplicationDbContext _db;

    public GenerateEWayBillJsonCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<EWayBillDto> Handle(GenerateEWayBillJsonCommand request, CancellationToken cancellationToken)
    {
        var voucher = await _db.Vouchers
            .Include(v => v.VoucherType)
            .Include(v => v.Lines).ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines).ThenInclude(l => l.StockItem).ThenInclude(s => s!.Unit)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);

        // The property pattern also rejects a voucher whose VoucherType did not load and is null.
        if (voucher.VoucherType is not { Category: VoucherCategory.Sales or VoucherCategory.PosInvoice or VoucherCategory.Purchase })
            throw new ConflictException("e-Way Bill JSON can only be generated for a Sales, POS Invoice or Purchase voucher.");
        if (voucher.Status != VoucherStatus.Posted)
            throw new ConflictException("e-Way Bill JSON can only be generated for a Posted voucher.");

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("Company", request.CompanyId);

        var isPurchase = voucher.VoucherType.Category == VoucherCategory.Purchase;
        // The counterparty is the ledger on the line with the largest amount, whichever side it is
        // on. With no lines it is null, and every fallback below that uses it gives null.
        var counterparty = voucher.Lines.OrderByDescending(l => l.Amount).FirstOrDefault()?.Ledger;

        var buyerName = voucher.BuyerName ?? counterparty?.Name;
        // A blank or whitespace GSTIN on the voucher falls back to the ledger, while the other
        // buyer fields fall back only when they are null.
        var buyerGstin = string.IsNullOrWhiteSpace(voucher.BuyerGstin) ? counterparty?.Gstin : voucher.BuyerGstin;
        var buyerAddress = voucher.BuyerAddress ?? counterparty?.Address;
        var buyerState = voucher.BuyerState ?? counterparty?.State;

        // Consignee data applies only when ShipToSameAsBuyer is false and at least one consignee
        // field is set. Each missing consignee field then falls back to its buyer value on its
        // own.
        var shipToDiffers = !voucher.ShipToSameAsBuyer &&
                            (voucher.ConsigneeName != null || voucher.ConsigneeAddress != null || voucher.ConsigneeState != null || voucher.ConsigneeGstin != null);
        var toTrdName = shipToDiffers ? voucher.ConsigneeName ?? buyerName : buyerName;
        var toGstin = shipToDiffers ? voucher.ConsigneeGstin ?? buyerGstin : buyerGstin;
        var toAddr1 = shipToDiffers ? voucher.ConsigneeAddress ?? buyerAddress : buyerAddress;
        var toStateName = shipToDiffers ? voucher.ConsigneeState ?? buyerState : buyerState;

        // Both states must be known and differ, ignoring case and surrounding spaces. If either is
        // blank, the supply is treated as intra-state and split into CGST and SGST.
        var isInterState = !string.IsNullOrWhiteSpace(company.State)
            && !string.IsNullOrWhiteSpace(buyerState)
            && !string.Equals(company.State!.Trim(), buyerState!.Trim(), StringComparison.OrdinalIgnoreCase);

        var items = voucher.ItemLines.Select(l =>
        {
            // A missing stock item or rate counts as 0%. At 18% an intra-state line gets 9 and 9,
            // and an inter-state line gets IGST 18.
            var rate = l.StockItem?.GstRatePercent ?? 0m;
            return new EWayBillItemDto(
                l.StockItem?.Name ?? "(unknown item)",
                l.StockItem?.HsnCode,
                l.Quantity,
                l.StockItem?.Unit?.Symbol,
                l.Amount,
                isInterState ? 0m : rate / 2,
                isInterState ? 0m : rate / 2,
                isInterState ? rate : 0m);
        }).ToList();

        // An amount of 1000 at 18% gives 180 of tax, so CGST is 90 and SGST is the same 90.
        var totalCgst = isInterState ? 0m : voucher.ItemLines.Sum(l => l.Amount * (l.StockItem?.GstRatePercent ?? 0m) / 100m) / 2m;
        var totalSgst = totalCgst;
        var totalIgst = isInterState ? voucher.ItemLines.Sum(l => l.Amount * (l.StockItem?.GstRatePercent ?? 0m) / 100m) : 0m;
        var totalInvValue = voucher.ItemLines.Sum(l => l.Amount);

        var debitTotal = voucher.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
        var creditTotal = voucher.Lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
        // The larger of the debit and credit ledger totals becomes TotInvValue. For example,
        // debits and credits of 11800 each give 11800.
        var nonAdvanceValue = Math.Max(debitTotal, creditTotal);

        // A purchase uses the supplier's reference number when one is set, and otherwise the
        // voucher's own number.
        var docNo = isPurchase ? (string.IsNullOrWhiteSpace(voucher.ReferenceNumber) ? voucher.VoucherNumber : voucher.ReferenceNumber!) : voucher.VoucherNumber;
        var fromAddr1 = isPurchase ? counterparty?.Address : voucher.DispatchFromAddress ?? company.Address;
        var fromPincode = isPurchase ? counterparty?.PinCode : voucher.DispatchFromPincode ?? company.PinCode;
        // On sales the consignee pincode is used whenever it is set, even when shipToDiffers is
        // false.
        var toPincode = isPurchase ? company.PinCode : voucher.ConsigneePincode ?? counterparty?.PinCode;

        var fromName = isPurchase ? counterparty?.Name ?? "" : company.Name;
        var toGstinCell = isPurchase ? company.Gstin : toGstin;
        var toName = isPurchase ? company.Name : toTrdName ?? "";
        var toAddr = isPurchase ? company.Address : toAddr1;

        // SupplyType is "I" for purchases and "O" otherwise. Dates use invariant dd/MM/yyyy.
        // IsMandatory compares TotInvValue against 50000, so 49999 gives false and 50000 gives
        // true.
        var result = new EWayBillDto(
            SupplyType: isPurchase ? "I" : "O",
            SubSupplyType: "Supply",
            DocType: "INV",

            DocNo: docNo,
            DocDate: voucher.VoucherDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),

            FromGstin: isPurchase ? counterparty?.Gstin : company.Gstin,
            FromTrdName: fromName,
            FromAddr1: fromAddr1,
            FromPincode: fromPincode,
            FromStateCode: GstStateCodes.TryGetCode(isPurchase ? counterparty?.State : voucher.DispatchFromState ?? company.State),

            ToGstin: toGstinCell,
            ToTrdName: toName,
            ToAddr1: toAddr,
            ToPincode: toPincode,
            ToStateCode: isPurchase ? GstStateCodes.TryGetCode(company.State) : GstStateCodes.TryGetCode(toStateName),

            ItemList: items,
            TotalValue: totalInvValue,
            CgstValue: totalCgst,
            SgstValue: totalSgst,
            IgstValue: totalIgst,
            TotInvValue: nonAdvanceValue,

            TransporterId: request.Transport.TransporterId,
            TransporterName: request.Transport.TransporterName,
            TransMode: request.Transport.TransMode,
            TransDistance: request.Transport.DistanceKm,
            VehicleNumber: request.Transport.VehicleNumber,
            VehicleType: request.Transport.VehicleType,
            TransDocNo: request.Transport.TransDocNo,
            TransDocDate: request.Transport.TransDocDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),

            IsMandatory: nonAdvanceValue >= 50000m);

        // Each call adds a new record holding the JSON snapshot, so repeated calls for one voucher
        // store several records.
        _db.EWayBillRecords.Add(new EWayBillRecord(request.CompanyId, voucher.Id, JsonSerializer.Serialize(result)));
        await _db.SaveChangesAsync(cancellationToken);

        return result;
    }
}
