/*
 * Immutable positional record holding one ledger's parent group name, opening balance with a debit
 * flag, and its tax and contact details as plain strings.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Closing balance, GUID and alias may be left out and then default to null; the closing-balance
/// debit flag defaults to false.
/// </summary>
public record ParsedTallyLedger(
    string Name,
    string ParentGroupName,
    decimal OpeningBalance,
    bool OpeningBalanceIsDebit,
    string Gstin,
    string GstRegistrationTypeRaw,
    string State,
    string PinCode,
    string Address,
    string Email,
    string PhoneNumber,
    string Pan,
    decimal? ClosingBalance = null,
    bool ClosingBalanceIsDebit = false,
    string? TallyGuid = null,
    string? Alias = null);
