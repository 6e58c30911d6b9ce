/*
 * Immutable value record describing one voucher as a numbered bill row on a load sheet.
 */
using System;
namespace ElraTro.Desktop.App.ViewModels;
/// <summary>
/// Compared with the candidate row, it drops status, route id and load sheet links and adds a
/// nullable PartyBalance.
/// </summary>
public sealed record LoadSheetBillRow(
    int Sequence,
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string Kind,
    Guid? PartyLedgerId,
    string PartyName,
    string? PartyAddress,
    string? PartyPhone,
    string? RouteName,
    int ItemCount,
    decimal Quantity,
    decimal Amount,
    decimal Weight,
    decimal? PartyBalance);
