/*
 * Immutable positional records holding the data sent to open a shift, close it with a cash count,
 * and run the day close.
 */
using System.Net.Http.Json;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Client bodies for the shift and the day end — small extra records.
/// </summary>
public record StartShiftRequest(
    DateOnly Date, string ShiftName, string CounterNumber, string CashierName,
    decimal OpeningFloat, string? CashierId = null);

/// <summary>
/// Denomination counts default to zero and the text fields to null, so a close can pass only
/// ActualCash.
/// </summary>
public record CloseShiftRequest(
    decimal ActualCash,
    int Notes2000 = 0, int Notes500 = 0, int Notes200 = 0, int Notes100 = 0, int Notes50 = 0,
    int Notes20 = 0, int Notes10 = 0, int Notes5 = 0, int Coins2 = 0, int Coins1 = 0,
    string? SupervisorName = null, string? ClosingRemarks = null);

public record ExecuteDayCloseRequest(
    DateOnly Date, string ClosedBy, decimal CashHandoverOrBankDeposit,
    decimal ClosingCashCarriedForward, string? Remarks = null);
