using System.Globalization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Queries;

/// <summary>
/// Builds the GST e-Invoice JSON for a posted Sales or POS voucher, so the taxpayer can
/// generate the IRN on the portal. This is a READ - nothing is registered or otherwise
/// mutated, and the voucher must already be posted.
///
/// Each line's tax is computed from its own rate and its own amount - never apportioned
/// across lines. TotInvVal is the voucher's own total (the larger of its debit and credit
/// sums); whatever the summed line values don't cover goes in as the round-off.
/// </summary>
public record GetEInvoiceJsonQuery(Guid CompanyId, Guid VoucherId) : IRequest<EInvoiceDto>, ICompanyScopedRequest;

/// <summary>
/// Read-only handler: loads one voucher with its lines, ledgers, stock items and units, checks it
/// can be e-invoiced, and returns the DTO without saving anything.
/// </summary>
public class GetEInvoiceJsonQueryHandler : IRequestHandler<GetEInvoiceJsonQuery, EInvoiceDto>
{
    private readonly IApplicationDbContext _db;

    public GetEInvoiceJsonQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<EInvoiceDto> Handle(GetEInvoiceJsonQuery request, CancellationToken cancellationToken)
    {
        var voucher = await _db.Vouchers
            .Include(v => v.VoucherType)
            .Include(v => v.Lines).ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines).ThenInclude(l => l.StockItem).ThenInclude(s => s!.Unit)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Accounting.Voucher), request.VoucherId);

        // A voucher with no loaded type has a null category and is rejected here too, along with
        // every non-Sales, non-POS category.
        if (voucher.VoucherType?.Category is not (BranoRel.Domain.Enums.VoucherCategory.Sales or BranoRel.Domain.Enums.VoucherCategory.PosInvoice))
        {
            throw new ConflictException("e-Invoice JSON can only be generated for a Sales or POS Invoice voucher.");
        }

        if (voucher.Status != BranoRel.Domain.Enums.VoucherStatus.Posted)
        {
            throw new ConflictException("e-Invoice JSON can only be generated for a Posted voucher.");
        }

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Accounting.Company), request.CompanyId);

        // The party is the ledger on the largest line - also the fall-back source for the
        // party's GSTIN/name/address when the voucher doesn't carry its own buyer snapshot.
        var party = voucher.Lines.OrderByDescending(l => l.Amount).FirstOrDefault()?.Ledger;

        // A whitespace-only buyer GSTIN on the voucher counts as absent, but the other buyer
        // fields fall back only when they are null, so an empty string on the voucher wins over
        // the party's value.
        var buyerGstin = !string.IsNullOrWhiteSpace(voucher.BuyerGstin) ? voucher.BuyerGstin : party?.Gstin;
        var buyerName = voucher.BuyerName ?? party?.Name ?? "(unknown party)";
        var buyerAddress = voucher.BuyerAddress ?? party?.Address;
        var buyerState = voucher.BuyerState ?? party?.State;
        var buyerPincode = voucher.BuyerPincode ?? party?.PinCode;
        var buyerPhone = voucher.BuyerPhoneNumber ?? party?.PhoneNumber;
        // The email always comes from the party ledger; the voucher snapshot has no buyer email.
        var buyerEmail = party?.Email;

        // The GSTIN is checked only after both sources are tried, so a voucher with no snapshot
        // still passes when the party ledger has one.
        if (string.IsNullOrWhiteSpace(buyerGstin))
        {
            throw new ConflictException("The party on this voucher has no GSTIN - e-Invoicing only applies to B2B supplies.");
        }

        // If either state is blank the supply is treated as intra-state, so the tax is split into
        // CGST and SGST rather than reported as IGST.
        var sellerState = company.State?.Trim();
        var buyerStateTrim = buyerState?.Trim();
        bool isInterState = !string.IsNullOrEmpty(sellerState) && !string.IsNullOrEmpty(buyerStateTrim)
            && !string.Equals(sellerState, buyerStateTrim, StringComparison.OrdinalIgnoreCase);

        // Every line needs an HSN code. Fail fast here, naming the offending items.
        var itemsMissingHsn = voucher.ItemLines.Where(l => string.IsNullOrWhiteSpace(l.StockItem?.HsnCode)).Select(l => l.StockItem?.Name ?? "(unknown item)").Distinct().ToList();
        // This check runs before any line is built, so every invalid item is reported in one
        // message instead of failing on the first.
        if (itemsMissingHsn.Count > 0)
        {
            throw new ConflictException(
                $"Cannot generate e-Invoice JSON: HSN Code is missing on: {string.Join(", ", itemsMissingHsn)}. Set it on each item's Stock Item master first.");
        }

        // Per-line tax computed INDEPENDENTLY from the line's own rate + amount - never apportioned
        // across lines.
        var itemList = voucher.ItemLines.Select((l, i) =>
        {
            // An item with no stock item or no rate gets a 0% rate, so its line tax is zero and it
            // still appears on the invoice.
            decimal rate = l.StockItem?.GstRatePercent ?? 0m;
            // The line tax is not rounded. For example, 333.33 at 18% gives 59.9994, which is
            // split into 29.9997 CGST and 29.9997 SGST.
            decimal lineTax = l.Amount * rate / 100m;

            // CGST and SGST are each exactly half of the line tax, so the two always add back to
            // lineTax.
            decimal cgst = isInterState ? 0m : lineTax / 2m;
            decimal sgst = isInterState ? 0m : lineTax / 2m;
            decimal igst = isInterState ? lineTax : 0m;

            return new EInvoiceItemDto(
                (i + 1).ToString(),
                l.StockItem?.Name ?? "(unknown item)",
                "N",
                l.StockItem?.HsnCode,
                l.Quantity,
                l.StockItem?.Unit?.Symbol,
                l.Rate,
                l.Amount,
                l.Amount,
                rate,
                igst, cgst, sgst,
                l.Amount + lineTax);
        }).ToList();

        // The header totals are sums of the unrounded line values, so they can carry more than two
        // decimal places.
        decimal assVal = itemList.Sum(i => i.AssAmt);
        decimal cgstVal = itemList.Sum(i => i.CgstAmt);
        decimal sgstVal = itemList.Sum(i => i.SgstAmt);
        decimal igstVal = itemList.Sum(i => i.IgstAmt);

        // TotInvVal = the voucher's own total (the larger of its debit and credit sums); the part
        // of it the summed line values don't cover is reported as the round-off.
        decimal totInvVal = Math.Max(
            voucher.Lines.Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Debit).Sum(l => l.Amount),
            voucher.Lines.Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Credit).Sum(l => l.Amount));
        // Despite its name, taxSum is the assessable value plus all taxes, which is the invoice
        // value before round-off.
        decimal taxSum = assVal + cgstVal + sgstVal + igstVal;
        // For example, if the voucher total is 1180.00 and the lines sum to 1179.9994, the
        // round-off is 0.00; only this difference is rounded to two places.
        decimal roundOff = Math.Round(totInvVal - taxSum, 2, MidpointRounding.AwayFromZero);

        // Ship-to details are sent only when the consignee differs from the buyer and at least one
        // consignee field is set; a consignee pincode alone is not enough.
        var shipDtls = !voucher.ShipToSameAsBuyer && (voucher.ConsigneeName != null || voucher.ConsigneeAddress != null || voucher.ConsigneeState != null || voucher.ConsigneeGstin != null)
            ? new EInvoiceShipDtlsDto(
                voucher.ConsigneeGstin, voucher.ConsigneeName ?? buyerName,
                voucher.ConsigneeAddress, null,
                voucher.ConsigneePincode ?? party?.PinCode,
                GstStateCodes.TryGetCode(voucher.ConsigneeState))
            : null;

        // Dispatch details are included when a dispatch address or pincode is present; the state
        // and pincode fall back to the company's own values.
        var dispDtls = !string.IsNullOrWhiteSpace(voucher.DispatchFromAddress) || !string.IsNullOrWhiteSpace(voucher.DispatchFromPincode)
            ? new EInvoiceDispDtlsDto(
                company.Name, voucher.DispatchFromAddress, null,
                voucher.DispatchFromPincode ?? company.PinCode,
                GstStateCodes.TryGetCode(voucher.DispatchFromState ?? company.State))
            : null;

        // The buyer's state code is passed twice, once as the state and once as the
        // place-of-supply position.
        return new EInvoiceDto(
            "1.1",
            new EInvoiceTranDtlsDto("GST", "B2B", "N", "N"),
            new EInvoiceDocDtlsDto("INV", voucher.VoucherNumber, voucher.VoucherDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
            new EInvoicePartyDtlsDto(
                company.Gstin, company.Name,
                company.Address, null,
                company.PinCode, GstStateCodes.TryGetCode(company.State),
                company.PhoneNumber, company.Email, null),
            new EInvoicePartyDtlsDto(
                buyerGstin, buyerName,
                buyerAddress, null,
                buyerPincode, GstStateCodes.TryGetCode(buyerState),
                buyerPhone, buyerEmail, GstStateCodes.TryGetCode(buyerState)),
            itemList,
            new EInvoiceValDtlsDto(assVal, cgstVal, sgstVal, igstVal, totInvVal, roundOff),
            shipDtls,
            dispDtls);
    }
}
