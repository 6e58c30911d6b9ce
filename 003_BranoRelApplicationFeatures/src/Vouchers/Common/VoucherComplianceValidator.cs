using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>
/// Pincode / vehicle-number / transport-distance / mode-of-transport compliance for e-Way Bill and
/// e-Invoice on sales invoices, checked at save time.
///
/// Validation only - it never derives or invents a Pincode, vehicle number, distance, or mode of
/// transport that the user hasn't entered. Every missing detail is collected and the save is rejected
/// with a single validation error:
/// - <i>e-Way Bill:</i> when the company has it enabled and the invoice value meets the company's
///   e-Way Bill threshold - mode of transport, distance, vehicle/transport document number and a
///   delivery Pincode are required.
/// - <i>e-Invoice:</i> when the company has it enabled and the buyer has a GSTIN - a buyer/delivery
///   Pincode is required.
/// - <i>Dispatch details:</i> when the company requires them before saving, a vehicle or transport
///   document number is required even if the e-Way Bill doesn't apply.
/// </summary>
public static class VoucherComplianceValidator
{
    /// <summary>
    /// Throws ValidationAppException carrying every missing field at once; returns normally when
    /// nothing is missing or the check does not apply.
    /// </summary>
    public static async Task EnsureDispatchAndStatutoryDetailsAsync(
        IApplicationDbContext db,
        VoucherCategory category,
        Guid companyId,
        List<VoucherLineInput> lines,
        Guid? partyLedgerId,
        string? buyerGstin,
        string? buyerPincode,
        string? consigneePincode,
        string? transportMode,
        string? vehicleNumber,
        string? transportDocNo,
        decimal? distanceKm,
        CancellationToken cancellationToken)
    {
        // Only the two invoice categories are checked; every other voucher saves without these
        // rules.
        if (category != VoucherCategory.Sales && category != VoucherCategory.PosInvoice)
            return;

        var company = await db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        // An unknown company skips all checks instead of failing the save.
        if (company is null) return;

        // With no explicit party, the ledger on the largest line is taken as the buyer. Ties keep
        // the first such line in input order; with no lines, no party is looked up.
        var partyLedgerIdForCheck = partyLedgerId
            ?? lines.OrderByDescending(l => l.Amount).FirstOrDefault()?.LedgerId;
        string? buyerGstinForCheck = null, consigneePincodeForCheck = null;
        // Without a party ledger, the GSTIN and Pincode arguments are ignored too, so e-Invoice
        // never applies and any e-Way Bill check reports a missing Pincode.
        if (partyLedgerIdForCheck.HasValue)
        {
            var party = await db.Ledgers.AsNoTracking()
                .Where(l => l.Id == partyLedgerIdForCheck.Value)
                .Select(l => new { l.Gstin, l.PinCode })
                .FirstOrDefaultAsync(cancellationToken);
            // Typed values win over ledger values; blank or whitespace input counts as not
            // entered. A ledger id that matches no row leaves both checks null.
            buyerGstinForCheck = string.IsNullOrWhiteSpace(buyerGstin) ? party?.Gstin : buyerGstin;
            // Pincode precedence: consignee, then buyer, then the party ledger's own Pincode.
            consigneePincodeForCheck = string.IsNullOrWhiteSpace(consigneePincode)
                ? (string.IsNullOrWhiteSpace(buyerPincode) ? party?.PinCode : buyerPincode)
                : consigneePincode;
        }

        // Invoice value - the larger of the debit-side and credit-side totals.
        var taxableValue = Math.Max(
            lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount),
            lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount));

        var hasPartyIdentifier = !string.IsNullOrWhiteSpace(buyerGstinForCheck);
        // The threshold is inclusive: with a threshold of 50000, an invoice of exactly 50000 needs
        // an e-Way Bill.
        var isEWayBillApplicable = company.IsEWayBillApplicable && taxableValue >= company.EWayBillThreshold;
        var isEInvoiceApplicable = company.IsEInvoiceApplicable && hasPartyIdentifier;

        var errors = new Dictionary<string, string[]>();
        if (isEWayBillApplicable)
        {
            var hasVehicleNumber = !string.IsNullOrWhiteSpace(vehicleNumber) || !string.IsNullOrWhiteSpace(transportDocNo);
            if (string.IsNullOrWhiteSpace(transportMode))
                errors["TransportMode"] = [$"Mode of transport is required - this invoice is Rs. {taxableValue:0.##}, and e-Way Bill applies at Rs. {company.EWayBillThreshold:0.##} and above for this company."];
            // Zero and negative distances count as missing.
            if (!distanceKm.HasValue || distanceKm <= 0m)
                errors["DistanceKm"] = ["Transport distance (km) is required for an e-Way Bill - enter the actual distance, not 0."];
            if (!hasVehicleNumber)
                errors["VehicleNumber"] = ["Vehicle number (or a transport document number, for rail/air/ship) is required for an e-Way Bill."];
            if (string.IsNullOrWhiteSpace(consigneePincodeForCheck))
                errors["BuyerPincode"] = ["A delivery Pincode is required for an e-Way Bill - set it on the invoice's Party Details, or on the party ledger itself."];
        }
        // TryAdd keeps the e-Way Bill Pincode message when both rules flag the same field.
        if (isEInvoiceApplicable && string.IsNullOrWhiteSpace(consigneePincodeForCheck))
            errors.TryAdd("BuyerPincode", ["Buyer Pincode is required for e-Invoice (IRP) filing on a B2B supply - set it on the invoice's Party Details, or on the party ledger itself."]);

        // Separate from the e-Way Bill check above: lets a company make dispatch/vehicle details a hard
        // prerequisite on every invoice save, even when the e-Way Bill doesn't apply to that invoice.
        if (!isEWayBillApplicable && company.RequireDispatchDetailsBeforeSave && string.IsNullOrWhiteSpace(vehicleNumber) && string.IsNullOrWhiteSpace(transportDocNo))
            errors["VehicleNumber"] = ["Dispatch/vehicle details are required before saving an invoice (Settings > GST Configuration > \"Require dispatch details before saving invoice\")."];

        if (errors.Count > 0)
            throw new ValidationAppException(errors);
    }
}
