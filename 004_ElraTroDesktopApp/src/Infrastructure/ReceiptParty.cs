using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// The party of a receipt or payment that has no party ledger of its own, picked from its lines:
/// a receipt's party is the credited account (the one the money came from), a payment's the
/// debited one (the one paid). Other categories have no such rule.
/// </summary>
public static class ReceiptParty
{
    public static Guid? Pick(string? voucherCategory, IEnumerable<(Guid LedgerId, bool IsDebit, decimal Amount)> lines)
    {
        bool? wantDebit = voucherCategory switch
        {
            "Receipt" => false,
            "Payment" => true,
            _ => null,
        };
        if (wantDebit is null) return null;
        var line = lines.Where(l => l.IsDebit == wantDebit && l.LedgerId != Guid.Empty)
            .OrderByDescending(l => l.Amount)
            .FirstOrDefault();
        return line.LedgerId == Guid.Empty ? null : line.LedgerId;
    }
}
