using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// The Ledger xlsx's Statutory block — the ledger's own GST rate and TDS/TCS information.
/// A value here is applied only when the File gave one; a blank cell keeps the current value.
/// </summary>
public static class LedgerTaxFields
{
    private static string Get(Dictionary<string, string> row, params string[] keys) => MasterImportCells.Get(row, keys);

    private static decimal? Num(Dictionary<string, string> row, params string[] keys) =>
        MasterImportCells.TryNumber(Get(row, keys), out var value) ? value : null;

    private static bool? YesNo(Dictionary<string, string> row, params string[] keys) =>
        ValidateNewMastersCommandHandler.ParseYesNo(Get(row, keys));

    /// <summary>Applies only the statutory fields (GST rate, TDS/TCS) the File states.</summary>
    public static void Apply(Ledger ledger, Dictionary<string, string> row) => ApplyCorrection(ledger, row, includeBehaviour: false);

    /// <summary>
    /// Applies the statutory fields and, when <paramref name="includeBehaviour"/> is set, also
    /// bill-wise, cost centres, interest, the credit period and the active state. A blank cell is
    /// "not stated" and keeps the current value rather than falling to off/0.
    /// Returns true when anything changed.
    /// </summary>
    public static bool ApplyCorrection(Ledger ledger, Dictionary<string, string> row, bool includeBehaviour = true)
    {
        var changed = false;

        if (includeBehaviour)
        {
            var billWise = YesNo(row, "Bill-wise Details", "Bill-wise", "Billwise");
            var costCentres = YesNo(row, "Cost Centres Applicable", "Cost Centres");
            var interest = YesNo(row, "Interest Applicable", "Interest");
            // Fractional days are truncated toward zero and negatives become 0, e.g. 30.9 gives 30
            // and -5 gives 0.
            var creditDays = Num(row, "Credit Period Days", "CreditPeriodDays") is { } days
                ? (int?)Math.Max(0, (int)days)
                : null;
            var nextBillWise = billWise ?? ledger.IsBillWiseTrackingEnabled;
            var nextCostCentres = costCentres ?? ledger.IsCostCentresApplicable;
            var nextInterest = interest ?? ledger.IsInterestApplicable;
            var nextCreditDays = creditDays ?? ledger.CreditPeriodDays;
            if (nextBillWise != ledger.IsBillWiseTrackingEnabled
                || nextCostCentres != ledger.IsCostCentresApplicable
                || nextInterest != ledger.IsInterestApplicable
                || nextCreditDays != ledger.CreditPeriodDays)
            {
                // The credit limit is passed back unchanged because the File has no column for it.
                ledger.ConfigureBehaviour(nextBillWise, nextCostCentres, nextInterest, ledger.CreditLimit, nextCreditDays);
                changed = true;
            }

            // Active/Inactive is honoured only when the File names it: an empty cell keeps the
            // record's own state rather than re-activating a deliberately-rested ledger.
            var active = YesNo(row, "Active", "Is Active");
            // A null (blank or unreadable) cell matches neither branch, so the current state
            // stays.
            if (active == false && ledger.IsActive)
            {
                ledger.Deactivate();
                changed = true;
            }
            else if (active == true && !ledger.IsActive)
            {
                ledger.Activate();
                changed = true;
            }
        }

        // A blank or unparseable rate gives null and leaves the ledger's rate alone.
        if (MasterImportCells.GstRate(Get(row, "Ledger GST Rate %", "Ledger GST %"), out _) is { } rate
            && rate != ledger.GstRatePercent)
        {
            ledger.SetGstRatePercent(rate);
            changed = true;
        }

        var tdsApplicable = YesNo(row, "TDS Applicable", "TDS");
        var tcsApplicable = YesNo(row, "TCS Applicable", "TCS");
        var tdsSection = Get(row, "TDS Section");
        var tcsSection = Get(row, "TCS Section");
        var tdsRate = Num(row, "TDS Rate %", "TDS Rate");
        var tcsRate = Num(row, "TCS Rate %", "TCS Rate");
        // With no TDS/TCS cell stated at all, the current configuration is left untouched.
        if (tdsApplicable == null && tcsApplicable == null && tdsSection.Length == 0 && tcsSection.Length == 0 && tdsRate == null && tcsRate == null)
        {
            return changed;
        }

        // An explicit Yes/No wins; otherwise a section or rate alone switches TDS on, and with
        // neither the current flag is kept.
        var tdsOn = tdsApplicable ?? (tdsSection.Length > 0 || tdsRate != null || ledger.IsTdsDeductable);
        var tcsOn = tcsApplicable ?? (tcsSection.Length > 0 || tcsRate != null || ledger.IsTcsCollectable);
        var nextTdsSection = tdsSection.Length > 0 ? tdsSection : ledger.TdsSection;
        var nextTcsSection = tcsSection.Length > 0 ? tcsSection : ledger.TcsSection;
        var nextTdsRate = tdsRate ?? ledger.TdsRatePercent;
        var nextTcsRate = tcsRate ?? ledger.TcsRatePercent;
        // When a side stays off, a differing section or rate on that side alone does not count as
        // a change; it is still passed on if the other side triggers the call.
        if (tdsOn != ledger.IsTdsDeductable || tcsOn != ledger.IsTcsCollectable
            || (tdsOn && (nextTdsSection != ledger.TdsSection || nextTdsRate != ledger.TdsRatePercent))
            || (tcsOn && (nextTcsSection != ledger.TcsSection || nextTcsRate != ledger.TcsRatePercent)))
        {
            ledger.SetTdsTcsConfig(tdsOn, nextTdsSection, nextTdsRate, tcsOn, nextTcsSection, nextTcsRate);
            changed = true;
        }

        return changed;
    }
}
